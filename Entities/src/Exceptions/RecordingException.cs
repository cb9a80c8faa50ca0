/*
 * A base exception for recording errors, plus one concrete case for an empty clip.
 */
using System;

namespace Entities.Exceptions
{
    public class RecordingException : Exception
    {
        /// <summary>
        /// Protected, so only derived types such as EmptyClipException can be thrown; the inner
        /// exception defaults to null.
        /// </summary>
        protected RecordingException(string message, Exception innerException = null)
            : base(message, innerException) { }
    }

    public class EmptyClipException : RecordingException
    {
        public EmptyClipException(string message, Exception innerException = null)
            : base(message, innerException) { }
    }
}
