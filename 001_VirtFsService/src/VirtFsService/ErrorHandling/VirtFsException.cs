/*
 * Defines the service's exception type; each constructor simply passes its arguments to Exception.
 */
using System;

namespace VirtFsService.ErrorHandling
{
    public class VirtFsException : Exception
    {
        public VirtFsException() { }

        public VirtFsException(string message) : base(message) { }

        public VirtFsException(string message, Exception inner) : base(message, inner) { }
    }
}
