/*
 * Connects the receiver driver over IP: Initialize builds a transport, wraps it in a protocol
 * bound to the given address and port, and initializes that protocol with the driver data.
 */
using System;
using Crestron.RAD.Common.Interfaces;
using Crestron.SimplSharp;
using AVReceiverSolution;
using Janus.Crestron.Common;

namespace AVReceiver_Arcam_AVA35_IP
{
    public class AVReceiver_Arcam_Receiver_IP : AVReceiverSolution.AVR, ITcp, ISerial, IDisposable
    {
        public AVReceiver_Arcam_Receiver_IP()
        {
        }

        int ITcp.Port => base.Port;

        public void Initialize(IPAddress ipAddress, int port)
        {
            ConnectionTransport = new GenericTransport();
            AVRProtocol protocol = new AVRProtocol(ConnectionTransport, Id, ipAddress.ToString(), port);
            // Hooked before the protocol is initialized with driver data.
            protocol.StateChange += ProtocolStateChange;
            DeviceProtocol = protocol;
            DeviceProtocol.Initialize(DriverData);
        }
    }
}
