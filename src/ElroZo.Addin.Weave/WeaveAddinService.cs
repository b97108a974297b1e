/*
 * Declares the data-contract shapes used on the wire: client message, command, error and response
 * envelopes, the register/unregister request read from the service pipe, and a version record.
 * Wire names come from each DataMember Name, not from the property names. Members marked
 * EmitDefaultValue false are left out when they hold null or their type's default. Service.cs
 * builds WeaveClientMessage and WeaveClientError replies and deserializes WeaveServiceRequest from
 * the pipe.
 */
using System.Runtime.Serialization;
using ElroZo.Api;

namespace ElroZo.Addin.Weave
{
    [DataContract]
    internal class WeaveClientAddin
    {
        /// <summary>
        /// ExtensionData has no DataMember attribute, so under a data contract it is not part of
        /// the payload; the same holds for every type here.
        /// </summary>
        private ExtensionDataObject _extensionDataObjectValue;

        public ExtensionDataObject ExtensionData
        {
            get { return _extensionDataObjectValue; }
            set { _extensionDataObjectValue = value; }
        }

        [DataMember(IsRequired = true, Name = "name")]
        public string Name { get; set; }

        [DataMember(IsRequired = true, Name = "version")]
        public string Version { get; set; }
    }

    [DataContract]
    internal class WeaveClientCommand
    {
        private ExtensionDataObject _extensionDataObjectValue;

        public ExtensionDataObject ExtensionData
        {
            get { return _extensionDataObjectValue; }
            set { _extensionDataObjectValue = value; }
        }

        [DataMember(IsRequired = true, Name = "source")]
        public string Source { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "type")]
        public string Type { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "header")]
        public MessageHeader Header { get; set; }

        [DataMember(IsRequired = true, Name = "command")]
        public string Command { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "payload")]
        public object Payload { get; set; }
    }

    [DataContract]
    internal class WeaveClientError
    {
        private ExtensionDataObject _extensionDataObjectValue;

        [DataMember(IsRequired = true, Name = "error")]
        public const bool Error = true;

        public ExtensionDataObject ExtensionData
        {
            get { return _extensionDataObjectValue; }
            set { _extensionDataObjectValue = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "header")]
        public MessageHeader Header { get; set; }

        /// <summary>
        /// Service.cs fills this with the readable reason, such as no component running for the
        /// user.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "message")]
        public string Message { get; set; }
    }

    [DataContract]
    internal class WeaveClientMessage
    {
        private ExtensionDataObject _extensionDataObjectValue;

        public ExtensionDataObject ExtensionData
        {
            get { return _extensionDataObjectValue; }
            set { _extensionDataObjectValue = value; }
        }

        [DataMember(IsRequired = true, Name = "source")]
        public string Source { get; set; }

        [DataMember(IsRequired = true, Name = "target")]
        public string Target { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "type")]
        public string Type { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "header")]
        public MessageHeader Header { get; set; }

        /// <summary>
        /// Service.cs sets "switch" here, with a Payload holding the target port and a Header
        /// echoing the client id.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "command")]
        public string Command { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "payload")]
        public object Payload { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "url")]
        public string Url { get; set; }

        /// <summary>
        /// Typed object, so any JSON value can be carried as the title.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "title")]
        public object Title { get; set; }
    }

    [DataContract]
    internal class AddinVersion
    {
        private ExtensionDataObject _extensionDataObjectValue;

        public ExtensionDataObject ExtensionData
        {
            get { return _extensionDataObjectValue; }
            set { _extensionDataObjectValue = value; }
        }

        [DataMember(IsRequired = true, EmitDefaultValue = false, Name = "version")]
        public System.Version Version
        {
            set
            {
                String = value.ToString(2);
                Major  = value.Major;
                Minor  = value.Minor;
            }
        }

        [DataMember(IsRequired = true, EmitDefaultValue = false, Name = "string")]
        public string String { get; set; }

        [DataMember(IsRequired = true, EmitDefaultValue = false, Name = "major")]
        public int Major { get; set; }

        /// <summary>
        /// Unlike Major, Minor is written even at 0, so version 3.0 still emits "minor": 0.
        /// </summary>
        [DataMember(IsRequired = true, EmitDefaultValue = true, Name = "minor")]
        public int Minor { get; set; }
    }

    [DataContract]
    internal class WeaveClientResponse
    {
        private ExtensionDataObject _extensionDataObjectValue;

        /// <summary>
        /// A constant, so every response reports the type "response".
        /// </summary>
        [DataMember(Name = "type")]
        public const string Type = "response";

        public ExtensionDataObject ExtensionData
        {
            get { return _extensionDataObjectValue; }
            set { _extensionDataObjectValue = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "header")]
        public MessageHeader Header { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "payload")]
        public object Payload { get; set; }
    }

    [DataContract]
    internal class WeaveServiceRequest
    {
        private ExtensionDataObject _extensionDataObjectValue;

        /// <summary>
        /// The pipe name is used by the service's NamedPipeServerStream. Register and Unregister
        /// are the Type values the pipe loop acts on, compared exactly and case-sensitively.
        /// </summary>
        public const string ServicePipeName = "elrozoservice";
        public const string Register         = "register";
        public const string Unregister       = "unregister";

        public ExtensionDataObject ExtensionData
        {
            get { return _extensionDataObjectValue; }
            set { _extensionDataObjectValue = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "type")]
        public string Type { get; set; }

        /// <summary>
        /// Checked case-insensitively against the connecting pipe user's name, then lower-cased to
        /// form the map key.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "userid")]
        public string UserId { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "session")]
        public int Session { get; set; }

        /// <summary>
        /// Becomes the port in the switch message. A request that omits it deserializes as 0, and 0
        /// is also left out when serializing.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "port")]
        public int Port { get; set; }
    }

    [DataContract]
    internal class WeaveServiceResponse
    {
        private ExtensionDataObject _extensionDataObjectValue;

        /// <summary>
        /// Same values as the WeaveServiceRequest constants, naming the same pipe and request
        /// types.
        /// </summary>
        public const string ServicePipeName = "elrozoservice";
        public const string Register         = "register";
        public const string Unregister       = "unregister";

        public ExtensionDataObject ExtensionData
        {
            get { return _extensionDataObjectValue; }
            set { _extensionDataObjectValue = value; }
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "type")]
        public string Type { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "userid")]
        public string Userid { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false, Name = "port")]
        public int Port { get; set; }
    }
}
