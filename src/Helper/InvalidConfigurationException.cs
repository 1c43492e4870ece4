/*
 * An exception type that carries only a message.
 */
using System;

namespace dramerio.Obiwan.Helper
{
    public class InvalidConfigurationException : Exception
    {
        public InvalidConfigurationException(string message) : base(message) { }
    }
}
