/*
 * Data contract for the envelope passed over the named pipes: where it goes and comes from, its
 * type, either a content or an error, a header and a url.
 */
using System.Runtime.Serialization;

namespace ElroZo.Api
{
    [DataContract]
    public class Message
    {
        private ExtensionDataObject _extensionDataObjectValue;

        public ExtensionDataObject ExtensionData
        {
            get { return _extensionDataObjectValue; }
            set { _extensionDataObjectValue = value; }
        }

        [DataMember(IsRequired = true, Name = "target")]
        public string Target { get; set; }

        /// <summary>
        /// Reply address. SendAsync sets it to the response pipe name, and BaseAddin copies it into
        /// the reply's Target.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "source")]
        public string Source { get; set; }

        /// <summary>
        /// BaseAddin sets this to response on replies and sends no success reply to requests of
        /// type call.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "type")]
        public string Type { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "content")]
        public ClientMessage Content { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "error")]
        public ClientError Error { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "header")]
        public MessageHeader Header { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "url")]
        public string Url { get; set; }
    }
}
