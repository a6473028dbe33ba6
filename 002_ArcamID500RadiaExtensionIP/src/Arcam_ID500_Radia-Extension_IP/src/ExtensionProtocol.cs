/*
 * Turns platform user-attribute writes into UserAttributeChanged events, which Extension
 * subscribes to in Initialize. The overrides for connection changes and received data do nothing,
 * since device traffic runs over the library's own TCP connection.
 */
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;
using System;
using Crestron.RAD.Common;
using Janus.Crestron.Arcam.AVA_AVP;
using Newtonsoft.Json;

namespace ExtensionSolution
{
    public class ExtensionProtocol : ABaseDriverProtocol
    {
        public event System.EventHandler<UserAttributesEventArgs> UserAttributeChanged;

        public ExtensionProtocol(ISerialTransport transport, byte id) : base(transport, id)
        { }

        protected override void ConnectionChangedEvent(bool connection)
        {
        }

        protected override void ChooseDeconstructMethod(ValidatedRxData validatedData)
        {
        }

        /// <summary>
        /// Each overload fills only its matching value field; the ushort overload writes into
        /// intAttributeValue. The other fields keep their defaults, so a handler must read the
        /// field that fits the attribute.
        /// </summary>
        public override void SetUserAttribute(string attributeID, string attributeValue)
        {

            UserAttributesEventArgs e = new UserAttributesEventArgs();
            e.attributeID = attributeID;
            e.stringAttributeValue = attributeValue;
            UserAttributeChanged(this, e);
        }

        public override void SetUserAttribute(string attributeID, bool attributeValue)
        {
            UserAttributesEventArgs e = new UserAttributesEventArgs();
            e.attributeID = attributeID;
            e.boolAttributeValue = attributeValue;
            UserAttributeChanged(this, e);
        }

        public override void SetUserAttribute(string attributeID, ushort attributeValue)
        {
            UserAttributesEventArgs e = new UserAttributesEventArgs();
            e.attributeID = attributeID;
            e.intAttributeValue = attributeValue;
            UserAttributeChanged(this, e);
        }
    }
}
