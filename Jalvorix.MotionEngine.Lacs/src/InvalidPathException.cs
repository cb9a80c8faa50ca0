/*
 * Thrown for an invalid animation path, and carries that path so callers can report or inspect it.
 */
using System;
using Jalvorix.MotionEngine.AnimationPath;

namespace Jalvorix.MotionEngine.Lacs
{
    /// <summary>
    /// Exception Handler of where an <see cref="IAnimationPath"/> is not valid, i.e. just misspelled.
    /// </summary>
    [Serializable]
    public class InvalidPathException : Exception
    {
        public IAnimationPath Path { get; }

        /// <summary>
        /// Leaves Path null.
        /// </summary>
        public InvalidPathException()
        {
        }

        /// <summary>
        /// Builds the message from the path's ToString. A null path interpolates as empty text,
        /// giving " is not a valid path".
        /// </summary>
        public InvalidPathException(IAnimationPath path)
            : base($"{path} is not a valid path")
        {
            this.Path = path;
        }
        
        public InvalidPathException(IAnimationPath path, string message)
            : base(message)
        {
            this.Path = path;
        }

        /// <summary>
        /// Keeps the underlying exception as InnerException alongside the path and the custom
        /// message.
        /// </summary>
        public InvalidPathException(IAnimationPath path, string message, Exception innerException)
            : base(message, innerException)
        {
            this.Path = path;
        }
    }
}
