/*
 * Assigns values to a Syncable property or field through the member wrapper that the recursive
 * member search produced.
 */
using Entities.Connection;
using Entities.Helper;

namespace Entities.Synchronization
{
    public class SynchronizationProperty : SynchronizationMember
    {
        IMemberInfo member;

        public SynchronizationProperty(ISynchronizedMemberPathSegment memberContainer, IMemberInfo memberInfo) : base(memberContainer, memberInfo.member)
        {
            member = memberInfo;
        }

        public void SetValue(object value)
        {
            // The value goes through the stored wrapper, not the base class's memberInfo.
            member?.SetValue(value);
        }
    }
}
