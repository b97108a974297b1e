/*
 * Builds Message objects addressed to the weave target, each wrapping a ClientMessage whose
 * Command names the action and whose Payload carries its arguments. Every Message gets the source
 * string given to the constructor, and Url is copied only when it has been set on the builder. The
 * builder holds no other state, so one instance can produce many messages.
 */
using System.Collections.Generic;

namespace ElroZo.Api
{
    public class WeaveRequest
    {
        /// <summary>
        /// Stamped as Source on every message this builder produces.
        /// </summary>
        private readonly string _source;

        /// <summary>
        /// Optional; when null, the Url of built messages is left unassigned.
        /// </summary>
        public string Url { get; set; }

        public WeaveRequest( string source )
        {
            _source = source;
        }

        /// <summary>
        /// Sends an arbitrary command with the caller's payload dictionary placed in the
        /// ClientMessage unchanged.
        /// </summary>
        public Message Custom( string command, Dictionary<string,object> payload )
        {
            var clientMessage = new ClientMessage
            {
                Command = command,
                Payload = payload
            };

            var message = new Message
            {
                Target = "weave",
                Content = clientMessage,
                Source = _source
            };

            // Skips the assignment when unset, so Message keeps whatever Url it starts with.
            if ( Url != null )
            {
                message.Url = Url;
            }

            return message;
        }

        /// <summary>
        /// Payload holds the entity name under entity and the id array under ids.
        /// </summary>
        public Message SetSelection( string entity, string[] ids )
        {
            var payload = new Dictionary<string, object>
            {
                { "entity", entity },
                { "ids", ids }
            };

            var clientMessage = new ClientMessage
            {
                Command = "com.renvotor.SetSelection",
                Payload = payload
            };

            var message = new Message
            {
                Target = "weave",
                Content = clientMessage,
                Source = _source
            };

            if ( Url != null )
            {
                message.Url = Url;
            }

            return message;
        }

        /// <summary>
        /// Payload holds only the entity key, with no ids.
        /// </summary>
        public Message ClearSelection( string entity )
        {
            var payload = new Dictionary<string, object>
            {
                { "entity", entity }
            };

            var clientMessage = new ClientMessage
            {
                Command = "com.renvotor.ClearSelection",
                Payload = payload
            };

            var message = new Message
            {
                Target = "weave",
                Content = clientMessage,
                Source = _source
            };

            if ( Url != null )
            {
                message.Url = Url;
            }

            return message;
        }

        /// <summary>
        /// No Payload is assigned; the ClientMessage carries only the command.
        /// </summary>
        public Message BringToFront(  )
        {
            var clientMessage = new ClientMessage
            {
                Command = "com.renvotor.BringToFront",
            };

            var message = new Message
            {
                Target = "weave",
                Content = clientMessage,
                Source = _source
            };

            if ( Url != null )
            {
                message.Url = Url;
            }

            return message;
        }

        /// <summary>
        /// Command-only message, built the same way as BringToFront and EndUpdate.
        /// </summary>
        public Message BeginUpdate()
        {
            var clientMessage = new ClientMessage
            {
                Command = "com.renvotor.BeginUpdate",
            };

            var message = new Message
            {
                Target = "weave",
                Content = clientMessage,
                Source = _source
            };

            if ( Url != null )
            {
                message.Url = Url;
            }

            return message;
        }

        public Message EndUpdate()
        {
            var clientMessage = new ClientMessage
            {
                Command = "com.renvotor.EndUpdate",
            };

            var message = new Message
            {
                Target = "weave",
                Content = clientMessage,
                Source = _source
            };

            if ( Url != null )
            {
                message.Url = Url;
            }

            return message;
        }
    }
}
