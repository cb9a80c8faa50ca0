/*
 * Exception type for a missing humanoid component. It provides the usual parameterless, message,
 * and message-with-inner constructors, plus the protected constructor used for serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Entities.Character.Humanoid
{
	[Serializable]
    public class HumanoidComponentNotFoundException : Exception
    {
        public HumanoidComponentNotFoundException() { }
        public HumanoidComponentNotFoundException(string message) : base(message) { }
        public HumanoidComponentNotFoundException(string message, Exception inner) : base(message, inner) { }
        protected HumanoidComponentNotFoundException(
          SerializationInfo info,
          StreamingContext context) : base(info, context) { }
    }
}
