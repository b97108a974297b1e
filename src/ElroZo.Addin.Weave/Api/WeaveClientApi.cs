/*
 * Data contracts for browser pages: BrowserRegistration is the entry held for each connected page,
 * and WeaveClientRegistration is the reduced client id and url pair listed to pages in the
 * connected message. The lowercase DataMember names set the serialized keys, and EmitDefaultValue
 * false leaves null members out when the data contract serializer writes them.
 */
using System.Runtime.Serialization;

namespace ElroZo.Api
{
    [DataContract]
    public class WeaveClientRegistration
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember(IsRequired = true, EmitDefaultValue = false, Name = "clientid")]
        public string ClientId { get; set; } = null;

        [DataMember(IsRequired = true, EmitDefaultValue = false, Name = "url")]
        public string Url { get; set; } = null;
    }                     

    [DataContract]
    public class BrowserRegistration
    {
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember(IsRequired = true, EmitDefaultValue = false, Name = "userid")]
        public string UserId { get; set; } = null;

        [DataMember(IsRequired = true, EmitDefaultValue = false, Name = "clientid")]
        public string ClientId { get; set; } = null;

        [DataMember(IsRequired = true, EmitDefaultValue = false, Name = "url")]
        public string Url { get; set; } = null;

        [DataMember(IsRequired = true, EmitDefaultValue = false, Name = "title")]
        public string Title { get; set; } = null;
    }
}
