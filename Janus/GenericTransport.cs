using Crestron.RAD.Common.Transports;

namespace Janus.Crestron.Common
{
    // The Arcam library owns the connection, so this transport has no I/O of its own.
    public class GenericTransport : ISerialTransport
    {
        public void Stop()
        {
        }
    }
}
