/*
 * Common base for reflected sync targets. It records the container, the member, the Syncable name
 * and the full target path derived from them.
 */
using Entities.Connection;
using System.Reflection;

namespace Entities.Synchronization
{
    public abstract class SynchronizationMember
    {
        public string uniquePropertyTargetPath { get; private set; }
        public string friendlyName { get; private set; }
        /// <summary>
        /// Name is the C# member name, while friendlyName is the Syncable name used for matching.
        /// </summary>
        public string name => memberInfo.Name;

        protected ISynchronizedMemberPathSegment memberContainer { get; private set; }
        protected MemberInfo memberInfo { get; private set; }

        public SynchronizationMember(ISynchronizedMemberPathSegment memberContainer, MemberInfo memberInfo)
        {
            this.memberContainer = memberContainer;
            this.memberInfo = memberInfo;
            friendlyName = memberInfo.GetCustomAttribute<SyncableAttribute>().name;
            // For example, with Entity.Rename the path is built from the entity's TotalPath,
            // itself built from "Entity" and its guid, plus "entityRename".
            uniquePropertyTargetPath = SerializedPropertyChange.BuildPath(memberContainer.TotalPath, friendlyName);
        }
    }
}
