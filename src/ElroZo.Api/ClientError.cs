/*
 * Data contract for the error part of a reply Message: a readable message and, optionally, the
 * exception behind it.
 */
using System;
using System.Runtime.Serialization;

namespace ElroZo.Api
{
    [DataContract]
    public class ClientError
    {
        private ExtensionDataObject _extensionDataObjectValue;

        [DataMember(IsRequired = true, Name = "error")]
        public const bool Error = true;

        public ExtensionDataObject ExtensionData
        {
            get { return _extensionDataObjectValue; }
            set { _extensionDataObjectValue = value; }
        }

        [DataMember(EmitDefaultValue = false, IsRequired = true, Name = "message")]
        public string Message { get; set; }

        /// <summary>
        /// When present, MessageQueue.DoWork rethrows this exception to the awaiting caller.
        /// </summary>
        [DataMember(EmitDefaultValue = false, IsRequired = false, Name = "cause")]
        public Exception Cause { get; set; }
    }
}
