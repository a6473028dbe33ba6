/*
 * Builds an extension's UI model from an XML resource and links it to the host in both directions.
 * EUIDefinition creates one item per recognised element, keyed by its Id. Items cache their
 * attribute values and forward them only once Bind supplies the host's property setter, which
 * replays the cache. Host commands come back through DoCommand to the matching item's action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Crestron.RAD.DeviceTypes.ExtensionDevice;

namespace Janus.CrestronHome
{
    public interface IUIItemInfo
    {
    }
}

namespace Janus.ExtensionUI
{
    // An extension whose UI is defined by the UiDefinition.xml that ships in its assembly. Item attributes reach the
    // host as properties "<item id>.<attribute>"; a host command "<item id>[.<part>]" presses that item.
    public abstract class EUIExtensionDevice : AExtensionDevice
    {
        private static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(EUIExtensionDevice).FullName);

        private EUIDefinition _definition;

        public event EventHandler LanguageTranslationsChanged;
        public event EventHandler UiDefinitionChanged;

        protected abstract void OnUICreated(EUIDefinition ui);
        protected abstract void OnUIBound(EUIDefinition ui);

        protected void BindToUI()
        {
            // The resource is looked up by this exact manifest name, in the assembly of the
            // concrete subclass rather than this base class.
            using (Stream xml = GetType().Assembly.GetManifestResourceStream("UiDefinition.xml"))
            {
                _definition = new EUIDefinition(XDocument.Load(xml));
            }
            // This runs before Bind, so attributes the subclass sets here are only cached; Bind
            // then sends them in one replay when it attaches SetProperty. OnUIBound runs
            // afterwards, and whatever it sets goes out immediately.
            OnUICreated(_definition);
            _definition.Bind(SetProperty);
            OnUIBound(_definition);
        }

        public override void DoCommand(string command)
        {
            // "NavDPad.Up" gives item NavDPad and part Up. "BackButton" gives part "", the key an
            // EUIButton's Action uses. Anything after a second dot is ignored. Until BindToUI has
            // run the definition is null, so every command is only logged.
            string[] parts = command.Split('.');
            EUIItem item = _definition?[parts[0]];
            if (item == null || !item.Press(parts.Length > 1 ? parts[1] : ""))
            {
                DBG.w("Unknown command " + command);
            }
        }

        protected void RaiseLanguageTranslationsChangedEvent()
        {
            LanguageTranslationsChanged?.Invoke(this, EventArgs.Empty);
        }

        protected void RaiseUiDefinitionChangedEvent()
        {
            UiDefinitionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class EUIDefinition
    {
        private readonly Dictionary<string, EUIItem> _items = new Dictionary<string, EUIItem>();

        internal EUIDefinition(XDocument xml)
        {
            // Every element is visited, at any depth, and unrecognised names are skipped. A
            // recognised element needs an Id attribute. A repeated Id replaces the earlier item,
            // and Tile keeps the last Tile seen.
            foreach (XElement element in xml.Root.Descendants())
            {
                string id = (string)element.Attribute("Id");
                switch (element.Name.LocalName)
                {
                    case "Tile": _items[id] = Tile = new EUITile(id); break;
                    case "Layout": _items[id] = new EUILayout(id); break;
                    case "TextDisplay": _items[id] = new EUITextDisplay(id); break;
                    case "DPad": _items[id] = new EUIDPad(id); break;
                    case "Button": _items[id] = new EUIButton(id); break;
                }
            }
        }

        public EUITile Tile { get; private set; }

        public EUIItem this[string id]
        {
            get
            {
                EUIItem item;
                // An unknown id yields null instead of throwing, which DoCommand relies on.
                return _items.TryGetValue(id, out item) ? item : null;
            }
        }

        internal void Bind(Action<string, object> setProperty)
        {
            foreach (EUIItem item in _items.Values)
            {
                item.Bind(setProperty);
            }
        }
    }

    public class EUIItem
    {
        /// <summary>
        /// Holds the last value per attribute, so Bind can replay state that was set before the
        /// host was attached.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        private readonly Dictionary<string, EUIAction> _actions = new Dictionary<string, EUIAction>();
        private Action<string, object> _setProperty;

        public EUIItem(string id)
        {
            Id = id;
        }

        public string Id { get; }

        protected void Set(string attribute, object value)
        {
            // The lock ties caching and forwarding to Bind's replay. A value set while Bind runs
            // waits for the replay to finish, so it is neither missed nor overwritten by an older
            // replayed value.
            lock (_values)
            {
                _values[attribute] = value;
                // The host sees the property as "<Id>.<attribute>", for example "Tile1.Status".
                // Before Bind, _setProperty is null and the value is only cached.
                _setProperty?.Invoke(Id + "." + attribute, value);
            }
        }

        protected EUIAction GetAction(string part)
        {
            EUIAction action;
            // Actions are created on first request, so a part becomes pressable only after its
            // property has been read.
            if (!_actions.TryGetValue(part, out action))
            {
                _actions[part] = action = new EUIAction();
            }
            return action;
        }

        internal void Bind(Action<string, object> setProperty)
        {
            lock (_values)
            {
                _setProperty = setProperty;
                foreach (KeyValuePair<string, object> value in _values)
                {
                    setProperty(Id + "." + value.Key, value.Value);
                }
            }
        }

        internal bool Press(string part)
        {
            EUIAction action;
            if (!_actions.TryGetValue(part, out action))
            {
                // A part never requested through GetAction is reported to DoCommand as unknown.
                return false;
            }
            action.Raise();
            return true;
        }
    }

    public class EUIAction
    {
        public event EventHandler OnCommand;

        internal void Raise()
        {
            // Pressing an action with no subscriber does nothing, yet Press still reports it as
            // handled.
            OnCommand?.Invoke(this, EventArgs.Empty);
        }
    }

    public struct EUIAttributeBool
    {
        public bool Value;

        /// <summary>
        /// The operator is explicit, so a bool has to be cast, as in Visible =
        /// (EUIAttributeBool)true.
        /// </summary>
        public static explicit operator EUIAttributeBool(bool value)
        {
            return new EUIAttributeBool { Value = value };
        }
    }

    public class EUITile : EUIItem
    {
        public EUITile(string id) : base(id) { }

        public string Icon { set { Set("Icon", value); } }
        public string Status { set { Set("Status", value); } }
    }

    public class EUILayout : EUIItem
    {
        public EUILayout(string id) : base(id) { }
    }

    public class EUITextDisplay : EUIItem
    {
        public EUITextDisplay(string id) : base(id) { }

        public string Line1Label { set { Set("Line1Label", value); } }
        public string Line2Label { set { Set("Line2Label", value); } }
        public string Line3Label { set { Set("Line3Label", value); } }
        public EUIAttributeBool Visible { set { Set("Visible", value.Value); } }
    }

    public class EUIDPad : EUIItem
    {
        public EUIDPad(string id) : base(id) { }

        public EUIAction ButtonPadUp => GetAction("Up");
        public EUIAction ButtonPadDown => GetAction("Down");
        public EUIAction ButtonPadLeft => GetAction("Left");
        public EUIAction ButtonPadRight => GetAction("Right");
        public EUIAction ButtonPadCenter => GetAction("Center");
    }

    public class EUIButton : EUIItem
    {
        public EUIButton(string id) : base(id) { }

        /// <summary>
        /// The empty part means a bare item id, with no dot, presses this button.
        /// </summary>
        public EUIAction Action => GetAction("");
        public string Label { set { Set("Label", value); } }
    }
}
