/*
 * Dictionary of named dynamic values that an addin returns and that BaseAddin wraps as a reply
 * payload.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElroZo.Api
{
    [Serializable]
    public class ClientResponse : Dictionary<string, dynamic>
    {
        public ClientResponse()
        {
        }

        protected ClientResponse(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
