/*
 * Replaces an addin that failed to load: IsAvailable starts false, so its controller answers each
 * message with an error.
 */
using System;
using ElroZo.Api;

namespace ElroZo.Core
{
    /// <inheritdoc />
    internal class BadHandler : IAddin
    {
        public BadHandler(string name)
        {
        }

        public bool IsAvailable { get; set; }

        public void Process(Message message)
        {
            throw new NotSupportedException();
        }

    }
}
