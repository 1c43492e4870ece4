/*
 * Exception with a default message for the case where no configured server can be reached; it has
 * the usual message, inner-exception and serialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace dramerio.Obiwan.Upload
{
    
    [Serializable]
    public class NoServerReachedException : Exception
    {
        public NoServerReachedException() : base("Non of the servers in the settings.xml could be reached for uploading") { }
        public NoServerReachedException(string message) : base(message) { }
        public NoServerReachedException(string message, Exception inner) : base(message, inner) { }
        protected NoServerReachedException(
          SerializationInfo info,
          StreamingContext context) : base(info, context) { }
    }
}
