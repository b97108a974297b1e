/*
 * Data contract for a request's content: a command name and a dynamic payload.
 */
using System.Runtime.Serialization;

namespace ElroZo.Api
{
    [DataContract]
    public class ClientMessage
    {
        private ExtensionDataObject _extensionDataObjectValue;

        public ExtensionDataObject ExtensionData
        {
            get { return _extensionDataObjectValue; }
            set { _extensionDataObjectValue = value; }
        }

        [DataMember(IsRequired = true, Name = "command")]
        public string Command { get; set; }

        /// <summary>
        /// MessageQueue.Send parses a string payload as JSON, so it travels as nested JSON rather
        /// than as a quoted string.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "payload")]
        public dynamic Payload { get; set; }
    }
}
