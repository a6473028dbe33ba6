using System;
using Crestron.RAD.Common.Interfaces;

namespace AVReceiver_Arcam_AVA35_IP
{
    public class AVReceiver_Arcam_Receiver_IP : AVReceiverSolution.AVR, ITcp, ISerial, IDisposable
    {
        public AVReceiver_Arcam_Receiver_IP()
        {
        }

        int ITcp.Port => base.Port;
    }
}
