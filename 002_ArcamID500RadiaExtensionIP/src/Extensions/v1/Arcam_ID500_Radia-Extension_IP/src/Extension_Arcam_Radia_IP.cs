using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.Interfaces;
using Crestron.SimplSharp;
using Crestron.RAD.Common;
using Janus.ExtensionUI;


namespace Janus.Crestron.Arcam.Radia
{

    /// <summary>
    /// This is the main file for the Extension driver.
    ///TCP-Telnet Extension
    /// </summary>
	public class Extension_Arcam_Radia_IP : ExtensionSolution.Extension
	{

        public Extension_Arcam_Radia_IP()
		{
		}


	}

}
