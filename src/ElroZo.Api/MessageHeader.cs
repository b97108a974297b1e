/*
 * Dictionary header carried on each Message. Send adds sessionId and userName, and SendAsync sets
 * clientid and messageid.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ElroZo.Api
{
    [Serializable]
    public class MessageHeader : Dictionary<string, dynamic>
    {
        public MessageHeader()
        {
        }

        protected MessageHeader(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
