// Stand-in for Crestron's SDK (Crestron.SimplSharp, Crestron.RAD.Common): only the types and members the drivers use.
using System;
using System.IO;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.RADAVReceiver;
using Crestron.SimplSharp;
using Newtonsoft.Json;

namespace Crestron.SimplSharp
{
    public class SimplSharpString
    {
        private readonly string _value;

        public SimplSharpString(string value)
        {
            _value = value;
        }

        public override string ToString()
        {
            return _value;
        }
    }

    public class IPAddress
    {
        private readonly string _address;

        public IPAddress(string address)
        {
            _address = System.Net.IPAddress.Parse(address).ToString();
        }

        public override string ToString()
        {
            return _address;
        }
    }
}

namespace Crestron.RAD.Common
{
    public class ValidatedRxData
    {
    }
}

namespace Crestron.RAD.Common.Enums
{
    public enum CommandAction
    {
        Press,
        Release
    }
}

namespace Crestron.RAD.Common.Attributes.Programming
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ProgrammableOperationAttribute : Attribute
    {
    }
}

namespace Crestron.RAD.Common.Interfaces
{
    public interface ITcp
    {
        int Port { get; }

        void Initialize(IPAddress ipAddress, int port);
    }

    public interface ISerial
    {
    }

    public interface IComPort
    {
        void Send(string message);
    }
}

namespace Crestron.RAD.Common.Transports
{
    public interface ISerialTransport
    {
        void Stop();
    }

    public class SimplTransport : ISerialTransport
    {
        public virtual void Send(string message, object options)
        {
        }

        public void Stop()
        {
        }
    }
}

namespace Crestron.RAD.Common.BasicDriver
{
    // The driver's own data, read as Crestron reads it: the JSON that ships inside the driver's assembly.
    public class DriverData
    {
        public AvrZoneData AvrZoneData { get; set; }
    }

    public abstract class ABaseDriver : IDisposable
    {
        protected ABaseDriver()
        {
            Stream data = GetType().Assembly.GetManifestResourceStream("DriverData.json");
            if (data != null)
            {
                using (StreamReader reader = new StreamReader(data))
                {
                    DriverData = JsonConvert.DeserializeObject<DriverData>(reader.ReadToEnd());
                }
            }
        }

        public byte Id { get; set; }
        public int Port { get; set; }
        public ISerialTransport ConnectionTransport { get; set; }
        public ABaseDriverProtocol DeviceProtocol { get; set; }
        public DriverData DriverData { get; protected set; }

        public virtual void Dispose()
        {
            DeviceProtocol?.Dispose();
        }
    }

    public abstract class ABaseDriverProtocol : IDisposable
    {
        /// <summary>
        /// The transport and id are dropped in this stub, while the SDK's base class keeps them and
        /// sends and receives through that transport.
        /// </summary>
        protected ABaseDriverProtocol(ISerialTransport transport, byte id)
        {
        }

        public virtual void Initialize(object driverData)
        {
        }

        protected virtual void ConnectionChangedEvent(bool connection)
        {
        }

        protected virtual void ChooseDeconstructMethod(ValidatedRxData validatedData)
        {
        }

        public virtual void SetUserAttribute(string attributeID, string attributeValue)
        {
        }

        public virtual void SetUserAttribute(string attributeID, bool attributeValue)
        {
        }

        public virtual void SetUserAttribute(string attributeID, ushort attributeValue)
        {
        }

        public virtual void Dispose()
        {
        }
    }
}
