/*
 * Base for named, Guid-identified scene objects that are serialized with MessagePack under the
 * keys "name" and "guid", and that track a syncing state. The syncing state is a pair of flags,
 * isSyncing and isSyncingFailed. Every setter changes them under one lock and raises
 * onSyncingChanged with the new isSyncing value, so listeners run while the lock is held.
 */
using System;
using Entities.Persistence;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities
{
    [MessagePackObject]
    public abstract class SceneElement : ISceneElement, IHaveGuid, IHaveSyncing
    {
        internal event EventHandler<Guid> onGuidChange;
        
        [Key("name")]
        [ExposedProperty("Name")]
        public virtual string name { get; set; }

        [Key("guid")]
        public Guid guid { get; set; }

        [IgnoreMember]
        public bool isSyncing { get; private set; }
        [IgnoreMember]
        public bool isSyncingFailed { get; private set; }

        [IgnoreMember]
        private readonly object isSyncingListenerLock = new object();
        public event EventHandler<bool> onSyncingChanged;

        /// <summary>
        /// A new element gets a generated Guid; the Guid overload keeps an identity that already
        /// exists.
        /// </summary>
        public SceneElement() => guid = GuidFactory.GenerateUniqueGuid();
        public SceneElement(Guid guid) => this.guid = guid;
        
        public void ChangeId(Guid newGuid)
        {
            guid = newGuid;
            onGuidChange?.Invoke(this, newGuid);
        }

        /// <summary>
        /// Starting a sync (true) clears any earlier failure. Passing false leaves the failure flag
        /// as it was.
        /// </summary>
        public void SetIsSyncing(bool value)
        {
            lock (isSyncingListenerLock)
            {
                isSyncing = value;
                if (value)
                {
                    isSyncingFailed = false;
                }
                onSyncingChanged?.Invoke(this, isSyncing);
            }
        }

        /// <summary>
        /// Complete means neither in progress nor failed. A fresh element, with both flags false,
        /// already counts as complete.
        /// </summary>
        public bool IsSyncingComplete() => !isSyncing && !isSyncingFailed;

        public void SetSyncingComplete()
        {
            lock (isSyncingListenerLock) 
            {
                isSyncing = false;
                isSyncingFailed = false;
                onSyncingChanged?.Invoke(this, isSyncing);
            }
        }

        /// <summary>
        /// Both completion and failure report isSyncing as false to listeners, so a handler must
        /// read isSyncingFailed to tell them apart.
        /// </summary>
        public void SetSyncingFailed()
        {
            lock (isSyncingListenerLock) 
            {
                isSyncing = false;
                isSyncingFailed = true;
                onSyncingChanged?.Invoke(this, isSyncing);
            }
        }
    }
}
