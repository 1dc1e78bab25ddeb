using System;

namespace VirtFsService.VirtualFs.Usn
{
    /// <summary>
    /// An exception that occurs when a USN diff engine operation fails.
    /// </summary>
    public class UsnException : Exception
    {
        /// <summary>
        /// Creates an instance of the UsnException class.
        /// </summary>
        public UsnException()
        {
        }

        /// <summary>
        /// Creates an instance of the UsnException class.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public UsnException(string message) : base(message)
        {
        }

        /// <summary>
        /// Creates an instance of the UsnException class.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="inner">The inner exception.</param>
        public UsnException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
