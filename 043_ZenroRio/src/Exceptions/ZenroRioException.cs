/*
 * Defines the application's own exception type, with the standard set of Exception constructors.
 */
namespace ZenroRio.Exceptions {
    using System;
    using System.Runtime.Serialization;

    public class ZenroRioException : Exception
    {
        public ZenroRioException()
        {
        }

        public ZenroRioException(string message)
            : base(message)
        {
        }

        public ZenroRioException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets the exception be rebuilt during serialization.
        /// </summary>
        protected ZenroRioException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
