// Stand-in for Crestron's SDK (Crestron.RAD.DeviceTypes.ExtensionDevice): the host sees an extension through its
// connection and its committed properties, and presses the extension's UI items through DoCommand.
using System;
using System.Collections.Generic;
using Crestron.RAD.Common.BasicDriver;

namespace Crestron.RAD.DeviceTypes.ExtensionDevice
{
    public abstract class AExtensionDevice : ABaseDriver
    {
        private readonly Dictionary<string, object> _changed = new Dictionary<string, object>();
        private bool _connected;

        public event Action<string, object> PropertyChanged;

        public bool Connected
        {
            get { return _connected; }
            set
            {
                _connected = value;
                PropertyChanged?.Invoke(nameof(Connected), value);
            }
        }

        protected void SetProperty(string key, object value)
        {
            lock (_changed)
            {
                _changed[key] = value;
            }
        }

        public void Commit()
        {
            lock (_changed)
            {
                foreach (KeyValuePair<string, object> property in _changed)
                {
                    PropertyChanged?.Invoke(property.Key, property.Value);
                }
                _changed.Clear();
            }
        }

        public abstract void DoCommand(string command);
    }
}
