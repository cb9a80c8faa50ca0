/*
 * Compares local and online copies of synced records and turns each difference into a SyncingPair
 * tagged with a SyncPairStatus for callers to act on. Most comparers run two passes: first over
 * the local items, looking up their online match by ID (preset_id for presets), then over the
 * online items, looking up the local match. Each record is judged from both sides, so one ID can
 * yield more than one pair. Variants differ in which statuses they can produce and which
 * timestamps they compare: last_modified, localLastModified against localSyncTimestamp, or
 * server_sync_ts. Inputs are not modified; each call returns a new list.
 */
using System.Collections.Generic;
using System.Linq;

using Entities.Abstractions.Helper;
using Entities.Persistence.Texture;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;
using Serilog;
using StudioRuntimes.Syncing.Pair;

namespace StudioRuntimes.Syncing
{
    /// <summary>
    /// Shared timestamp constants and a clock that returns the current time in Unix milliseconds.
    /// </summary>
    public static class TimestampHelper
    {
        public const long ALL = -1;
        /// <summary>
        /// A localSyncTimestamp equal to this marks an item that was never synced; the
        /// dictionary-based CheckSyncingStatus&lt;T&gt; uses it to tell NewLocal from
        /// PermanentlyDeletedOnline.
        /// </summary>
        internal const long NOT_SYNCED_TIMESTAMP = 0;

        /// <summary>
        /// Reads the same clock as SyncingHelper.GetUnixNow, exposed publicly.
        /// </summary>
        public static long GetUnixNow()
        {
            return Entities.Helper.TimeHelper.NowInUnixMilliseconds();
        }
    }

    internal static class SyncingHelper
    {
        internal static long GetUnixNow()
        {
            return Entities.Helper.TimeHelper.NowInUnixMilliseconds();
        }

        /// <summary>
        /// Logger scoped to this class, used for the per-item verbose and debug messages below.
        /// </summary>
        private static readonly ILogger s_logger = Logger.GetLogger().ForContext(typeof(SyncingHelper));

        /// <summary>
        /// Reports only items present on both sides. The result is ModifiedLocalDiff when the local
        /// copy changed since its last sync, and ModifiedOnlineDiff when the server copy has a
        /// newer server_sync_ts. Items found on one side only produce no pair, and both lookups
        /// scan the other list linearly.
        /// </summary>
        internal static List<SyncingPair<RmpAssetBase>> CheckSyncingStatusForRmpAssets(IReadOnlyList<RmpAsset> localItems,
            IReadOnlyList<RmpAsset> onlineItems)
        {
            List<SyncingPair<RmpAssetBase>> syncingPairs = new List<SyncingPair<RmpAssetBase>>();
            // Iterates a copy of the input list, so the loop enumerates a snapshot of localItems.
            foreach (RmpAsset localItem in new List<RmpAsset>(localItems))
            {
                RmpAsset onlineItem = onlineItems.FirstOrDefault(x => x.ID == localItem.ID);

                if (onlineItem != null)
                {
                    // Skips the item when it is deleted locally but still alive online; every
                    // other deletion combination is checked for local changes.
                    if (!localItem.is_deleted || onlineItem.is_deleted)
                    {
                        // Example: localLastModified 500 and localSyncTimestamp 400 mean an edit
                        // after the last sync, giving ModifiedLocalDiff; equal values give
                        // nothing.
                        if (localItem.localLastModified > localItem.localSyncTimestamp)
                        {
                            s_logger.Debug("Newer local item version to sync in database");
                            syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.ModifiedLocalDiff));
                        }
                    }
                }
            }

            foreach (RmpAsset onlineItem in onlineItems)
            {
                RmpAsset localItem = localItems.FirstOrDefault(x => x.ID == onlineItem.ID);

                if (localItem != null)
                {
                    // Mirror of the local check: skips items that are alive locally but deleted
                    // online.
                    if (localItem.is_deleted || !onlineItem.is_deleted)
                    {
                        // Example: online server_sync_ts 900 against local 800 gives
                        // ModifiedOnlineDiff; the same item may also have received
                        // ModifiedLocalDiff in the first pass.
                        if (onlineItem.server_sync_ts > localItem.server_sync_ts)
                        {
                            s_logger.Debug("Newer database item version to sync in local");
                            syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.ModifiedOnlineDiff));
                        }
                    }
                }
            }

            return syncingPairs;
        }

        /// <summary>
        /// Local-only check with no online side. Every item whose last_modified is later than its
        /// localSyncTimestamp becomes a ModifiedLocal pair with a null online item. An empty list
        /// yields an empty result.
        /// </summary>
        internal static List<SyncingPair<RmpAssetBase>> CheckSyncingStatus<T>(List<T> localItems) where T : RmpAssetBase
        {
            List<SyncingPair<RmpAssetBase>> syncingPairs = new List<SyncingPair<RmpAssetBase>>();

            foreach (RmpAssetBase localItem in new List<RmpAssetBase>(localItems))
            {
                // Example: last_modified 300 with localSyncTimestamp 0 gives ModifiedLocal;
                // last_modified 300 with localSyncTimestamp 300 gives nothing.
                if (localItem.last_modified > localItem.localSyncTimestamp)
                {
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, null, SyncPairStatus.ModifiedLocal));
                }
            }

            return syncingPairs;
        }

        /// <summary>
        /// Full two-way comparison by ID that uses last_modified only. Items missing on one side
        /// become NewLocal or NewOnline, and deletions become DeletedLocal or DeletedOnline.
        /// Otherwise the side with the later last_modified becomes ModifiedLocal or ModifiedOnline;
        /// equal timestamps produce no pair.
        /// </summary>
        internal static List<SyncingPair<RmpAssetBase>> CheckSyncingStatus<T>(IReadOnlyList<T> localItems,
            IReadOnlyList<T> onlineItems) where T : RmpAssetBase
        {
            List<SyncingPair<RmpAssetBase>> syncingPairs = new List<SyncingPair<RmpAssetBase>>();

            // first check for local pairs
            foreach (RmpAssetBase localItem in new List<RmpAssetBase>(localItems))
            {
                // If the online list holds duplicate IDs, the first match wins.
                RmpAssetBase onlineItem = onlineItems.FirstOrDefault(x => x.ID == localItem.ID);

                // A local item with no online match is always reported as NewLocal; unlike the
                // dictionary variant, this one does not consult its localSyncTimestamp.
                if (onlineItem == null)
                {
                    s_logger.Verbose("New local item to sync in database, {@item}", localItem);
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, null, SyncPairStatus.NewLocal));
                }
                else
                {
                    // A local deletion is pushed only when the online copy is still alive and the
                    // local change is newer; otherwise a newer local edit falls through to
                    // ModifiedLocal. Example: local deleted at 200, online alive at 150 gives
                    // DeletedLocal.
                    if (localItem.is_deleted && !onlineItem.is_deleted && localItem.last_modified > onlineItem.last_modified)
                    {
                        s_logger.Verbose("Deleted local item to sync in database, {@item}", localItem);
                        syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.DeletedLocal));
                    }
                    else if (localItem.last_modified > onlineItem.last_modified)
                    {
                        s_logger.Verbose("Newer local item version to sync in database, {@item}", localItem);
                        syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.ModifiedLocal));
                    }
                }
            }

            // then site missing local pairs
            foreach (RmpAssetBase onlineItem in onlineItems)
            {
                // Linear lookup, so the two passes cost on the order of local count times online
                // count comparisons.
                RmpAssetBase localItem = localItems.FirstOrDefault(x => x.ID == onlineItem.ID);

                if (localItem == null)
                {
                    s_logger.Verbose("New database item to sync in local, {@item}", onlineItem);
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(null, onlineItem, SyncPairStatus.NewOnline));
                }
                else
                {
                    // An online deletion wins over a live local copy without any timestamp
                    // comparison.
                    if (!localItem.is_deleted && onlineItem.is_deleted)
                    {
                        s_logger.Debug("Deleted online item to sync in local, {@item}", onlineItem);
                        syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.DeletedOnline));
                    }
                    else if (onlineItem.last_modified > localItem.last_modified)
                    {
                        // Example: with neither side deleted, online last_modified 250 against
                        // local 200 gives ModifiedOnline; the first pass added nothing for this
                        // item because 200 is not later than 250.
                        s_logger.Debug("Newer database item version to sync in local, {@item}", onlineItem);
                        syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.ModifiedOnline));
                    }
                }
            }

            return syncingPairs;
        }

        /// <summary>
        /// Dictionary form of the list-based RmpAsset comparer, with the same rules. Lookups use
        /// each item's ID as the key, so both dictionaries must be keyed by ID for items to match.
        /// </summary>
        internal static List<SyncingPair<RmpAssetBase>> CheckSyncingStatusForRmpAssets(IDictionary<string, RmpAsset> localItems,
            IDictionary<string, RmpAsset> onlineItems)
        {
            List<SyncingPair<RmpAssetBase>> syncingPairs = new List<SyncingPair<RmpAssetBase>>();

            // first check for local pairs
            foreach (RmpAsset localItem in new List<RmpAsset>(localItems.Values))
            {
                RmpAsset onlineItem = null;
                if (onlineItems.TryGetValue(localItem.ID, out RmpAsset item))
                {
                    onlineItem = item;
                }

                // Items present only locally are ignored here, as in the list variant.
                if (onlineItem != null)
                {
                    if (!localItem.is_deleted || onlineItem.is_deleted)
                    {
                        if (localItem.localLastModified > localItem.localSyncTimestamp)
                        {
                            s_logger.Debug("Newer local item version to sync in database");
                            syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.ModifiedLocalDiff));
                        }
                    }
                }
            }

            // then site missing local pairs
            foreach (RmpAsset onlineItem in onlineItems.Values)
            {
                RmpAsset localItem = null;
                if (localItems.TryGetValue(onlineItem.ID, out RmpAsset item))
                {
                    localItem = item;
                }

                if (localItem != null)
                {
                    if (localItem.is_deleted || !onlineItem.is_deleted)
                    {
                        if (onlineItem.server_sync_ts > localItem.server_sync_ts)
                        {
                            s_logger.Debug("Newer database item version to sync in local");
                            syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.ModifiedOnlineDiff));
                        }
                    }
                }
            }

            return syncingPairs;
        }

        /// <summary>
        /// Checks only the online side. An online texture is reported when the local texture
        /// library has no file with its md5 and a local record with the same ID exists. The pair is
        /// tagged NewOnline even though both sides are set. Online textures with no local record,
        /// or whose md5 is already in the library, are skipped.
        /// </summary>
        internal static List<SyncingPair<RmpAssetBase>> CheckSyncingStatusForRmpTextures(IDictionary<string, RmpTexture> localItems,
            IDictionary<string, RmpTexture> onlineItems, LocalTextureLibrary localTextureLibrary)
        {
            List<SyncingPair<RmpAssetBase>> syncingPairs = new List<SyncingPair<RmpAssetBase>>();

            // then site missing local pairs
            foreach (RmpTexture onlineItem in onlineItems.Values)
            {
                if (!localTextureLibrary.LibraryContainsTextureMd5(onlineItem.md5))
                {
                    // On a miss TryGetValue leaves localItem null, which the next check filters
                    // out.
                    localItems.TryGetValue(onlineItem.ID, out RmpTexture localItem);
                    
                    if (localItem != null)
                    {
                        syncingPairs.Add(new SyncingPair<RmpAssetBase>(
                            localItem,
                            onlineItem,
                            SyncPairStatus.NewOnline));
                    }
                }
            }

            return syncingPairs;
        }

        /// <summary>
        /// Dictionary form of the generic two-way comparer, keyed by ID, with one extra rule. A
        /// local item with no online match is NewLocal only if it was never synced, and
        /// PermanentlyDeletedOnline if it was.
        /// </summary>
        internal static List<SyncingPair<RmpAssetBase>> CheckSyncingStatus<T>(IDictionary<string, T> localItems,
            IDictionary<string, T> onlineItems) where T : RmpAssetBase
        {
            List<SyncingPair<RmpAssetBase>> syncingPairs = new List<SyncingPair<RmpAssetBase>>();

            // first check for local pairs
            foreach (T t in new List<T>(localItems.Values))
            {
                RmpAssetBase localItem =  t;
                RmpAssetBase onlineItem = null;
                if (onlineItems.TryGetValue(localItem.ID, out T o))
                {
                    onlineItem =  o;
                }

                if (onlineItem == null)
                {
                    // Example: localSyncTimestamp 0 gives NewLocal. A localSyncTimestamp of 5000
                    // means the item was synced before and is now absent from the server, giving
                    // PermanentlyDeletedOnline.
                    if (localItem.localSyncTimestamp == TimestampHelper.NOT_SYNCED_TIMESTAMP)
                    {
                        s_logger.Verbose("New local item to sync in database, {@item}", localItem);
                        syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, null, SyncPairStatus.NewLocal));
                    }
                    else
                    {
                        s_logger.Verbose("Local item not found on server any more, {@item}", localItem);
                        syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, null, SyncPairStatus.PermanentlyDeletedOnline));
                    }
                }
                else
                {
                    // Same deletion and modification rules as the list variant: a local deletion
                    // needs a live online copy and a newer local last_modified.
                    if (localItem.is_deleted && !onlineItem.is_deleted && localItem.last_modified > onlineItem.last_modified)
                    {
                        s_logger.Verbose("Deleted local item to sync in database, {@item}", localItem);
                        syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.DeletedLocal));
                    }
                    else if (localItem.last_modified > onlineItem.last_modified)
                    {
                        s_logger.Verbose("Newer local item version to sync in database, {@item}", localItem);
                        syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.ModifiedLocal));
                    }
                }
            }

            // then site missing local pairs
            foreach (T t in onlineItems.Values)
            {
                RmpAssetBase onlineItem = t;
                RmpAssetBase localItem = null;
                if (localItems.TryGetValue(onlineItem.ID, out T o))
                {
                    localItem =  o;
                }

                if (localItem == null)
                {
                    s_logger.Verbose("New database item to sync in local, {@item}", onlineItem);
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(null, onlineItem, SyncPairStatus.NewOnline));
                }
                else
                {
                    // Online deletions apply regardless of timestamps; otherwise only a strictly
                    // later online last_modified gives ModifiedOnline.
                    if (!localItem.is_deleted && onlineItem.is_deleted)
                    {
                        s_logger.Debug("Deleted online item to sync in local, {@item}", onlineItem);
                        syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.DeletedOnline));
                    }
                    else if (onlineItem.last_modified > localItem.last_modified)
                    {
                        s_logger.Debug("Newer database item version to sync in local, {@item}", onlineItem);
                        syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, onlineItem, SyncPairStatus.ModifiedOnline));
                    }
                }
            }

            return syncingPairs;
        }

        /// <summary>
        /// Preset comparer that returns SyncingPair&lt;RmpPreset&gt;. It matches items by preset_id
        /// instead of ID, so both dictionaries must be keyed by preset_id. Its rules follow the
        /// list-based generic comparer, so a local preset with no online match is always NewLocal
        /// and there is no PermanentlyDeletedOnline case.
        /// </summary>
        internal static List<SyncingPair<RmpPreset>> CheckSyncingStatus(IDictionary<string, RmpPreset> localItems,
            IDictionary<string, RmpPreset> onlineItems)
        {
            List<SyncingPair<RmpPreset>> syncingPairs = new List<SyncingPair<RmpPreset>>();

            // first check for local pairs
            foreach (RmpPreset localItem in new List<RmpPreset>(localItems.Values))
            {
                RmpPreset onlineItem = null;
                if (onlineItems.TryGetValue(localItem.preset_id, out RmpPreset item))
                {
                    onlineItem = item;
                }

                if (onlineItem == null)
                {
                    s_logger.Verbose("New local item to sync in database, {@item}", localItem);
                    syncingPairs.Add(new SyncingPair<RmpPreset>(localItem, null, SyncPairStatus.NewLocal));
                }
                else
                {
                    if (localItem.is_deleted && !onlineItem.is_deleted && localItem.last_modified > onlineItem.last_modified)
                    {
                        s_logger.Verbose("Deleted local item to sync in database, {@item}", localItem);
                        syncingPairs.Add(new SyncingPair<RmpPreset>(localItem, onlineItem, SyncPairStatus.DeletedLocal));
                    }
                    else if (localItem.last_modified > onlineItem.last_modified)
                    {
                        s_logger.Verbose("Newer local item version to sync in database, {@item}", localItem);
                        syncingPairs.Add(new SyncingPair<RmpPreset>(localItem, onlineItem, SyncPairStatus.ModifiedLocal));
                    }
                }
            }

            // then site missing local pairs
            foreach (RmpPreset onlineItem in onlineItems.Values)
            {
                RmpPreset localItem = null;
                if (localItems.TryGetValue(onlineItem.preset_id, out RmpPreset item))
                {
                    localItem =  item;
                }

                if (localItem == null)
                {
                    s_logger.Verbose("New database item to sync in local, {@item}", onlineItem);
                    syncingPairs.Add(new SyncingPair<RmpPreset>(null, onlineItem, SyncPairStatus.NewOnline));
                }
                else
                {
                    if (!localItem.is_deleted && onlineItem.is_deleted)
                    {
                        s_logger.Debug("Deleted online item to sync in local, {@item}", onlineItem);
                        syncingPairs.Add(new SyncingPair<RmpPreset>(localItem, onlineItem, SyncPairStatus.DeletedOnline));
                    }
                    else if (onlineItem.last_modified > localItem.last_modified)
                    {
                        s_logger.Debug("Newer database item version to sync in local, {@item}", onlineItem);
                        syncingPairs.Add(new SyncingPair<RmpPreset>(localItem, onlineItem, SyncPairStatus.ModifiedOnline));
                    }
                }
            }

            return syncingPairs;
        }

        /// <summary>
        /// Asset groups are compared by existence only. An ID present on one side gives NewLocal or
        /// NewOnline. Groups present on both sides never produce a pair, whatever their timestamps
        /// or deletion flags.
        /// </summary>
        internal static List<SyncingPair<RmpAssetBase>> CheckSyncingStatusForAssetGroups(IDictionary<string, RmpAssetGroup> localItems,
            IDictionary<string, RmpAssetGroup> onlineItems)
        {
            List<SyncingPair<RmpAssetBase>> syncingPairs = new List<SyncingPair<RmpAssetBase>>();

            // first check for local pairs
            foreach (RmpAssetBase localItem in new List<RmpAssetBase>(localItems.Values))
            {
                RmpAssetBase onlineItem = null;
                if (onlineItems.TryGetValue(localItem.ID, out RmpAssetGroup item))
                {
                    onlineItem =  item;
                }

                if (onlineItem == null)
                {
                    s_logger.Verbose("New local item to sync in database, {@item}", localItem);
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(localItem, null, SyncPairStatus.NewLocal));
                }
            }

            // then site missing local pairs
            foreach (RmpAssetBase onlineItem in onlineItems.Values)
            {
                RmpAssetBase localItem = null;
                if (localItems.TryGetValue(onlineItem.ID, out RmpAssetGroup item))
                {
                    localItem =  item;
                }

                if (localItem == null)
                {
                    s_logger.Verbose("New database item to sync in local, {@item}", onlineItem);
                    syncingPairs.Add(new SyncingPair<RmpAssetBase>(null, onlineItem, SyncPairStatus.NewOnline));
                }
            }

            return syncingPairs;
        }
    }
}
