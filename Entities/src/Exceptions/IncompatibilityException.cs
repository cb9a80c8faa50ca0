/*
 * Exception raised for incompatibilities, with an optional inner exception for the underlying
 * cause.
 */
using System;

namespace Entities.Exceptions
{
    public class IncompatibilityException : Exception
    {
        public IncompatibilityException(string message) : base(message)
        {
        }

        public IncompatibilityException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
