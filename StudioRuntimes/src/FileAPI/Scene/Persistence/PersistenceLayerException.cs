using System;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    /// <summary>
    /// Creates a custom exception specific to the persistence layer for scenes.
    /// Errors in the persistence layer will throw this type of exception
    /// which if catched can tell the user that something specific in the letter of the persistence layer was effected
    /// </summary>
    public class PersistenceLayerException : Exception
    {
        /// <summary>
        /// Instantiates a new custom <see cref="Exception"/> object for persistence layer exceptions.
        /// <see cref="Exception.Exception()"/> for more details
        /// </summary>
        public PersistenceLayerException()
        {
            //Nothing to do here
        }

        /// <summary>
        /// Instantiates a new custom <see cref="Exception"/> object for persistence layer exceptions.
        /// <see cref="Exception.Exception(string)"/> for more details
        /// </summary>
        public PersistenceLayerException(string message) : base(message)
        {
        }

        /// <summary>
        /// Instantiates a new custom <see cref="Exception"/> object for persistence layer exceptions.
        /// <see cref="Exception.Exception(string, Exception)"/> for more details
        /// </summary>
        public PersistenceLayerException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
