/*
 * Calls a reflected Syncable method on the container it was found on.
 */
using Entities.Connection;
using System.Reflection;

namespace Entities.Synchronization
{
    public class SynchronizationMethod : SynchronizationMember
    {
        private MethodInfo methodInfo;

        public SynchronizationMethod(ISynchronizedMemberPathSegment memberContainer, MethodInfo methodInfo) : base(memberContainer, methodInfo)
        {
            this.methodInfo = methodInfo;
        }

        public void Execute()
        {
            // Invokes with no arguments, so this overload fits only parameterless methods.
            methodInfo.Invoke(memberContainer, new object[0]);
        }

        public void Execute(params object[] parameters)
        {
            // The arguments must match the method's parameter count and types, or reflection
            // throws; Rename, for example, needs one string.
            methodInfo.Invoke(memberContainer, parameters);
        }
    }
}
