/*
 * Receiver base class that only forwards construction to its parent.
 */
using Crestron.RAD.DeviceTypes.RADAVReceiver;

using Crestron.RAD.Common.Attributes.Programming;

namespace AVReceiverSolution
{
    public class AVR : ABasicAVReceiver
    {
        public AVR() : base()
        {

        }
    }
}
