/*
 * BaseAction is the serializable base for scene actions that animate one or more referenced
 * components through curves and constraints. It keeps the list of named animatable references,
 * forwards constraint lookups to the collection each subclass provides, and exposes curve edits as
 * methods tagged with Syncable and one of the string constants declared here. Two curve systems
 * live side by side: legacy TimeCurve collections reached through baseCurves, and AnimX float
 * curves reached through baseFCurves. Deserialize marks an action holding legacy curves as version
 * 0, and MigrateFromVersion0ToVersion1 then copies those curves into AnimX curves on the
 * TimeAction subtype. Curve edits end by asking the collection, when it has the expected concrete
 * type, to refresh its time range.
 */
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;
using Entities.Animation.AnimXCurves;
using Entities.Animation.AnimXCurves.Collections;
using Entities.Animation.Constraints;
using Entities.Animation.Constraints.Collection;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Keys.TimeKeys;
using Entities.Components.Animation;
using Entities.Connection;
using Entities.Helper;
using Entities.Persistence;
using Entities.Synchronization;
using MessagePack;
using System;
using System.Collections.Generic;

namespace Entities.Animation.Actions
{
    /// <summary>
    /// The Union tags 0, 1 and 2 let MessagePack write and read the concrete subtype when a field
    /// is typed as BaseAction; because keyAsPropertyName is false, every serialized member needs an
    /// explicit Key.
    /// </summary>
    [MessagePackObject(false)]
    [Union(0, typeof(TimeAction))]
    [Union(1, typeof(SpatialAction))]
    [Union(2, typeof(RotationalAction))]
    public abstract class BaseAction : SceneElement, ISynchronizedMemberPathSegment
    {
        /// <summary>
        /// Key of the reference that every new action starts with in animatables;
        /// targetReferenceKey returns it unless a subclass overrides it, and RemoveReference
        /// refuses to remove that key.
        /// </summary>
        public const string MAIN_TARGET_REFERENCE_KEY = "*MainTarget*";
        public const string ROOT_LAYER_NAME = "Root Layer";

        /// <summary>
        /// Excluded from serialization and filled in by the constructor, which MessagePack also
        /// calls, so deserialized instances get a logger too.
        /// </summary>
        [IgnoreMember]
        private readonly Serilog.ILogger _logger;

        /// <summary>
        /// Operation names for the legacy TimeCurve methods in the public legacy region; each is
        /// the Syncable name of one method there.
        /// </summary>
        [Obsolete("Do not use. Use MOVE_KEY_FCURVE instead.")]
        public const string MOVE_KEY = "MoveKey";
        [Obsolete("Do not use. Use MOVE_MULTIPLE_KEYS_FCURVE instead.")]
        public const string MOVE_MULTIPLE_KEYS = "MoveMultipleKeys";
        [Obsolete("Do not use. Use ADD_KEY_FCURVE instead.")]
        public const string ADD_KEY = "AddKey";
        [Obsolete("Do not use. Use REMOVE_KEY_FCURVE instead.")]
        public const string REMOVE_KEY = "RemoveKey";
        [Obsolete("Do not use. Use CLEAR_AND_ADD_KEY_FCURVE instead.")]
        public const string CLEAR_AND_ADD_KEY = "ClearAndAddKey";
        [Obsolete("Do not use. Use CLEAR_AND_ADD_KEYS_FCURVE instead.")]
        public const string CLEAR_AND_ADD_KEYS = "ClearAndAddKeys";
        [Obsolete("Do not use. Use ADD_CURVE_FCURVE instead.")]
        public const string ADD_CURVE = "AddCurve";
        [Obsolete("Do not use. Use REMOVE_CURVE_FCURVE instead.")]
        public const string REMOVE_CURVE = "RemoveCurve";

        /// <summary>
        /// Operation names for the AnimX curve methods; they differ from the legacy names only by
        /// the _FCURVE suffix.
        /// </summary>
        public const string MOVE_KEY_FCURVE = "MoveKey_FCURVE";
        public const string MOVE_MULTIPLE_KEYS_FCURVE = "MoveMultipleKeys_FCURVE";
        public const string ADD_KEY_FCURVE = "AddKey_FCURVE";
        public const string REMOVE_KEY_FCURVE = "RemoveKey_FCURVE";
        public const string CLEAR_AND_ADD_KEY_FCURVE = "ClearAndAddKey_FCURVE";
        public const string CLEAR_AND_ADD_KEYS_FCURVE = "ClearAndAddKeys_FCURVE";
        public const string ADD_CURVE_FCURVE = "AddCurve_FCURVE";
        public const string REMOVE_CURVE_FCURVE = "RemoveCurve_FCURVE";

        /// <summary>
        /// Names of the two Syncable version methods, ChangeVersionNumber and
        /// MigrateFromVersion0ToVersion1.
        /// </summary>
        public const string MIGRATE_FROM_VERSION_0_TO_VERSION_1 = "migrate_from_0_to_1";
        public const string CHANGE_VERSION_NUMBER = "change_ver_number";

        /// <summary>
        /// Legacy curves; legacyCurveCount reads from here, and a nonzero count is what marks the
        /// action for migration.
        /// </summary>
        [IgnoreMember]
        [Obsolete("Replaced by baseFCurves")]
        public abstract CurveCollection baseCurves { get; }

        /// <summary>
        /// AnimX curves used by every _FCURVE method and by curveCount.
        /// </summary>
        [IgnoreMember]
        public abstract AnimationCurveCollection baseFCurves { get; }

        [IgnoreMember]
        public abstract ConstraintCollection baseConstraints { get; }

        public abstract void AddConstraint(BaseConstraint constraint);

        public abstract void RemoveConstraint(Guid constraintId);

        [Obsolete("Replaced by curveCount")]
        [IgnoreMember]
        public int legacyCurveCount => baseCurves.count;

        /// <summary>
        /// Counts only AnimX curves; legacy curves are counted by legacyCurveCount.
        /// </summary>
        [IgnoreMember]
        public int curveCount => baseFCurves.count;

        /// <summary>
        /// Key that RemoveReference protects; virtual so a subclass can name a different protected
        /// key.
        /// </summary>
        [IgnoreMember]
        public virtual string targetReferenceKey => MAIN_TARGET_REFERENCE_KEY;

        /// <summary>
        /// Serialized under the string key AnimatableKeys; the initializer adds the main target
        /// reference to every new instance before any data is read.
        /// </summary>
        [ExposedPropertyList("Animatable Keys", true, false, false, typeof(AnimatableReferenceKey), null, "GetFriendlyName")]
        [Key("AnimatableKeys")]
        public readonly EventList<BaseAnimatableReference> animatables = new EventList<BaseAnimatableReference>
        {
            new AnimatableReference(MAIN_TARGET_REFERENCE_KEY)
        };

        /// <summary>
        /// New actions start at 1, while Deserialize sets 0 when legacy curves are present, so 0
        /// means the AnimX migration has not yet been applied.
        /// </summary>
        [Key("asset_version")]
        public int version { get; set; } = 1;

        /// <summary>
        /// Marked as the MessagePack serialization constructor; its only work is creating the
        /// logger.
        /// </summary>
        [SerializationConstructor]
        public BaseAction()
        {
            _logger = Logger.GetLogger<BaseAction>();
        }

        /// <summary>
        /// Runs after reading: lets each reference resolve itself against the world, then sets
        /// version to 0 when any legacy curve remains, for example an action read with 3 legacy
        /// curves ends at version 0 whatever version it was saved with.
        /// </summary>
        public virtual void Deserialize(IWorld.IWorldOfEntities world)
        {
            animatables.ForEach(animatable => animatable.Deserialize(world));

            if (legacyCurveCount > 0)
            {
                version = 0;
            }
        }

        /// <summary>
        /// Resolves only the target object of each reference against the world, in list order;
        /// Deserialize handles the reference itself.
        /// </summary>
        public virtual void ResolveDependencies(IWorld.IWorldOfEntities world)
        {
            foreach (BaseAnimatableReference animatable in animatables)
            {
                animatable.target.Deserialize(world);
            }
        }

        /// <summary>
        /// Adds a new AnimatableReferenceKey when no entry has this key; otherwise it rewrites the
        /// key and target of the found entry in place and returns it.
        /// </summary>
        public AnimatableReferenceKey AddOrEditReference(string referenceKey, AnimatableComponent defaultTarget = null)
        {
            BaseAnimatableReference reference = FindReference(referenceKey);
            if (reference == null)
            {
                AnimatableReferenceKey newReference = new AnimatableReferenceKey(referenceKey, defaultTarget);
                animatables.Add(newReference);
                return newReference;
            }

            // Only AnimatableReferenceKey entries can be edited; any other reference type found
            // under the key raises ArgumentException and the list is left unchanged.
            if (reference is AnimatableReferenceKey referenceKeyItem)
            {
                referenceKeyItem.Key = referenceKey;
                referenceKeyItem.SetTarget(defaultTarget);
            }
            else
            {
                throw new ArgumentException("AnimatableReference is not of type 'AnimatableReferenceKey' and key cannot be modified.");
            }

            return referenceKeyItem;
        }

        /// <summary>
        /// Unlike AddOrEditReference, an existing key is an error here and raises an Exception
        /// naming the key instead of editing that entry.
        /// </summary>
        public AnimatableReferenceKey AddReference(string referenceKey, AnimatableComponent defaultTarget = null)
        {
            if (FindReference(referenceKey) == null)
            {
                AnimatableReferenceKey newReference = new AnimatableReferenceKey(referenceKey, defaultTarget);
                animatables.Add(newReference);
                return newReference;
            }

            throw new Exception($"Provided reference already exist '{referenceKey}'");
        }

        /// <summary>
        /// Returns false and logs a warning when the key is missing, while removing the protected
        /// main key throws, so callers must handle both outcomes.
        /// </summary>
        public bool RemoveReference(string referenceKey)
        {
            // Compared against the virtual targetReferenceKey, so the protected key follows any
            // subclass override.
            if (referenceKey == targetReferenceKey)
            {
                throw new ArgumentException("Cannot remove main target reference.");
            }

            BaseAnimatableReference reference = FindReference(referenceKey);
            if (reference != null)
            {
                animatables.Remove(reference);
                return true;
            }

            _logger.Warning($"Provided reference does not exist '{referenceKey}'");
            return false;
        }

        /// <summary>
        /// Matches by the string from GetKey with ordinal equality; callers treat a null result as
        /// no match.
        /// </summary>
        public BaseAnimatableReference FindReference(string referenceKey)
        {
            return animatables.Find(r => r.GetKey() == referenceKey);
        }

        /// <summary>
        /// Compares by object identity, not Equals, so only the same component instance counts as
        /// referenced.
        /// </summary>
        public bool HaveAnyReferenceTo(AnimatableComponent animatableComponent)
        {
            return animatables.Find(r => ReferenceEquals(r.target.component, animatableComponent)) != null;
        }

        public BaseConstraint GetConstraintById(Guid constraintId)
        {
            return baseConstraints.GetConstraintById(constraintId);
        }

        public BaseConstraint GetConstraintByIndex(int index)
        {
            return baseConstraints.GetConstraintByIndex(index);
        }

        public BaseConstraint GetFirstConstraintByType(Type type)
        {
            return baseConstraints.GetConstraintByType(type);
        }

        /// <summary>
        /// The generic overload casts the result of the Type overload, so a null result comes back
        /// as null.
        /// </summary>
        public T GetFirstConstraintByType<T>() where T : BaseConstraint
        {
            return (T)GetFirstConstraintByType(typeof(T));
        }

        public T GetFirstConstraintWithInterface<T>() where T : class
        {
            return baseConstraints.GetConstraintWithInterface<T>();
        }

        public List<T> GetFirstConstraintsWithInterface<T>() where T : class
        {
            return baseConstraints.GetConstraintsWithInterface<T>();
        }

        public BaseConstraint FindConstraint(Predicate<BaseConstraint> predicate)
        {
            return baseConstraints.FindConstraint(predicate);
        }

        internal ConstraintContainer GetConstraintContainerByIndex(int index)
        {
            return baseConstraints.GetConstraintContainerByIndex(index);
        }

        internal ConstraintContainer GetConstraintContainerById(Guid constraintId)
        {
            return baseConstraints.GetConstraintContainerById(constraintId);
        }

        #region public legacy

        /// <summary>
        /// Legacy move: writes the new value, refuses a target time already held by another key,
        /// then moves the key; errors are logged and the call returns without throwing.
        /// </summary>
        [Obsolete("Do not use. Use MoveKey_FCURVE instead.")]
        [Syncable(MOVE_KEY)]
        public void MoveKey(string curvePath, int keyIndex, Time newTime, object newValue)
        {
            TimeCurve curve = baseCurves.GetBaseCurve(curvePath) as TimeCurve;
            if (curve == null)
            {
                return;
            }

            if (keyIndex < 0 || keyIndex >= curve.keyCount)
            {
                _logger.Error($"[MoveKey] Key index {keyIndex} is out of curve {curvePath} scope");
                return;
            }

            // The value is written before the time check below, so a move refused there still
            // leaves the key holding newValue.
            TimeCurveKey key = (TimeCurveKey)curve.GetBaseKeyAt(keyIndex);
            key.SetValue(newValue);

            // TimeHelper.AreEqual decides whether the closest key sits at newTime; if it does, the
            // key keeps its old time.
            TimeCurveKey closestKey = curve.FindClosestKey(newTime, out int closestIndex);
            if (closestKey != null && TimeHelper.AreEqual(newTime, (Time)closestKey.GetTime()))
            {
                _logger.Error($"[MoveKey] For curve {curvePath} trying to move key {keyIndex} on the existing key {closestIndex} with time {newTime}!");
                return;
            }

            curve.MoveKey(key, newTime);

            // Only a TimeCurveCollection gets the time range refresh; any other collection type
            // skips it.
            if (baseCurves is TimeCurveCollection timeCurveCollection)
                timeCurveCollection.RequestTimeRangeUpdate();
        }

        /// <summary>
        /// Legacy multi-move with an absolute time and value per entry; out-of-range entries are
        /// logged and skipped while valid ones still apply.
        /// </summary>
        [Obsolete("Do not use. Use MoveMultipleKeys_FCURVE instead.")]
        [Syncable(MOVE_MULTIPLE_KEYS)]
        public void MoveMultipleKeys(string curvePath, keyInfo[] keyInfos)
        {
            TimeCurve curve = baseCurves.GetBaseCurve(curvePath) as TimeCurve;
            if (curve == null)
            {
                return;
            }

            List<TimeCurveKey> keys = new List<TimeCurveKey>();
            List<keyInfo> validInfos = new List<keyInfo>();
            // Example: with 4 keys and entries at indices 1, 7 and 2, index 7 is logged and
            // dropped, keys holds keys 1 and 2, and validInfos holds their two entries.
            foreach (keyInfo info in keyInfos)
            {
                if (info.index < 0 || info.index >= curve.keyCount)
                {
                    _logger.Error($"[MoveMult] Key index {info.index} is out of curve {curvePath} scope");
                }
                else
                {
                    keys.Add(curve.GetKeyAt(info.index));
                    validInfos.Add(info);
                }
            }

            // keyInfos is rebuilt from validInfos so the loop below can index both lists with the
            // same i.
            keyInfos = validInfos.ToArray();

            for (int i = 0; i < keys.Count; i++)
            {
                // Keys are paired with keyInfos by position in keys. Entries skipped as out of
                // range were dropped from keyInfos above, so each key takes its own entry.
                keys[i].SetValue(keyInfos[i].value);

                TimeCurveKey closestKey = curve.FindClosestKey(keyInfos[i].time, out int closestIndex);
                if (closestKey != null && TimeHelper.AreEqual(keyInfos[i].time, (Time)closestKey.GetTime()))
                {
                    _logger.Error($"[MoveMult] For curve {curvePath} trying to move key {keyInfos[i].index} on the existing key {closestIndex} with time {keyInfos[i].time}!");
                }
                else
                {
                    curve.MoveKey(keys[i], keyInfos[i].time);
                }
            }

            if (baseCurves is TimeCurveCollection timeCurveCollection)
                timeCurveCollection.RequestTimeRangeUpdate();
        }

        /// <summary>
        /// Legacy add: logs and returns when a key already sits at newTime, so times stay unique on
        /// the curve.
        /// </summary>
        [Obsolete("Do not use. Use AddKey_FCURVE instead.")]
        [Syncable(ADD_KEY)]
        public void AddKey(string curvePath, Time newTime, object newValue)
        {
            TimeCurve curve = baseCurves.GetBaseCurve(curvePath) as TimeCurve;
            if (curve == null)
            {
                return;
            }

            // The closest key's index is not needed here and is discarded.
            TimeCurveKey closestKey = curve.FindClosestKey(newTime, out int _);
            if (closestKey != null && TimeHelper.AreEqual(newTime, (Time)closestKey.GetTime()))
            {
                _logger.Error($"[AddKey] For curve {curvePath} failed to add key with time {newTime}, key is already exist!");
                return;
            }

            curve.AddKey(newTime, newValue);

            if (baseCurves is TimeCurveCollection timeCurveCollection)
                timeCurveCollection.RequestTimeRangeUpdate();
        }

        /// <summary>
        /// Logs and returns on an index outside 0 to keyCount minus 1 instead of throwing.
        /// </summary>
        [Obsolete("Do not use. Use RemoveKey_FCURVE instead.")]
        [Syncable(REMOVE_KEY)]
        public void RemoveKey(string curvePath, int keyIndex)
        {
            TimeCurve curve = baseCurves.GetBaseCurve(curvePath) as TimeCurve;
            if (curve == null)
            {
                return;
            }

            if (keyIndex < 0 || keyIndex >= curve.keyCount)
            {
                _logger.Error($"[RemoveKey] Key index {keyIndex} is out of curve {curvePath} scope");
                return;
            }

            TimeCurveKey key = (TimeCurveKey)curve.GetBaseKeyAt(keyIndex);
            curve.RemoveKey(key);

            if (baseCurves is TimeCurveCollection timeCurveCollection)
                timeCurveCollection.RequestTimeRangeUpdate();
        }

        /// <summary>
        /// Replaces every key on the curve with a single key at newTime.
        /// </summary>
        [Obsolete("Do not use. Use ClearAndAddKey_FCURVE instead.")]
        [Syncable(CLEAR_AND_ADD_KEY)]
        public void ClearAndAddKey(string curvePath, Time newTime, object newValue)
        {
            // Uses a direct cast with no null check, so a missing path or a curve that is not a
            // TimeCurve makes this call throw.
            TimeCurve curve = (TimeCurve)baseCurves.GetBaseCurve(curvePath);
            curve.ClearKeys();
            curve.AddKey(newTime, newValue);

            if (baseCurves is TimeCurveCollection timeCurveCollection)
                timeCurveCollection.RequestTimeRangeUpdate();
        }

        /// <summary>
        /// Clears the curve and then adds each entry in array order; an empty array leaves the
        /// curve with no keys.
        /// </summary>
        [Obsolete("Do not use. Use ClearAndAddKeys_FCURVE instead.")]
        [Syncable(CLEAR_AND_ADD_KEYS)]
        public void ClearAndAddKeys(string curvePath, keyInfo[] keyInfos)
        {
            TimeCurve curve = (TimeCurve)baseCurves.GetBaseCurve(curvePath);
            curve.ClearKeys();

            foreach (keyInfo info in keyInfos)
            {
                curve.AddKey(info.time, info.value);
            }

            if (baseCurves is TimeCurveCollection timeCurveCollection)
                timeCurveCollection.RequestTimeRangeUpdate();
        }

        /// <summary>
        /// Works only when the action is a TimeAction; on other subtypes the cast throws
        /// InvalidCastException.
        /// </summary>
        [Obsolete("Do not use. Use SyncAddCurve_FCURVE instead.")]
        [Syncable(ADD_CURVE)]
        public void SyncAddCurve(string reference, string path, TimeCurve curve)
        {
            var newTimeAction = (TimeAction)this;
            // The received curve is deserialized before it is attached to the action.
            curve.Deserialize();
            newTimeAction.AddCurve(reference, path, curve);

            if (baseCurves is TimeCurveCollection timeCurveCollection)
                timeCurveCollection.RequestTimeRangeUpdate();
        }

        /// <summary>
        /// Also casts to TimeAction, so it throws on other subtypes.
        /// </summary>
        [Obsolete("Do not use. Use SyncRemoveCurve_FCURVE instead.")]
        [Syncable(REMOVE_CURVE)]
        public void SyncRemoveCurve(string reference, string path)
        {
            ((TimeAction)this).RemoveCurve(reference, path);

            if (baseCurves is TimeCurveCollection timeCurveCollection)
                timeCurveCollection.RequestTimeRangeUpdate();
        }

        #endregion

        /// <summary>
        /// Segment of the synchronized member path for this action, taken from its guid.
        /// </summary>
        [IgnoreMember]
        public string PathSegment => guid.ToString();

        /// <summary>
        /// Joins the fixed segment ClipAction with PathSegment through
        /// SerializedPropertyChange.BuildPath; subclasses may supply another path.
        /// </summary>
        [IgnoreMember]
        public virtual string TotalPath => SerializedPropertyChange.BuildPath(new[] { "ClipAction", PathSegment });

        /// <summary>
        /// Syncable setter that lets the version change be sent as its own operation.
        /// </summary>
        [Syncable(CHANGE_VERSION_NUMBER)]
        public void ChangeVersionNumber(int version)
        {
            this.version = version;
        }

        /// <summary>
        /// Copies legacy curves, on the action and on each constraint container, into AnimX curves
        /// and swaps in empty legacy collections; it does not change version, and it throws
        /// InvalidCastException unless the action is a TimeAction.
        /// </summary>
        [Syncable(MIGRATE_FROM_VERSION_0_TO_VERSION_1)]
        public void MigrateFromVersion0ToVersion1()
        {
            TimeAction timeAction = (TimeAction)this;

            if (legacyCurveCount > 0)
            {
                // The legacy collection is replaced only after its curves are copied, so the copy
                // reads the old keys.
                MigrateTimeCurveCollectionToAnimX(timeAction, timeAction.curves);
                timeAction.curves = new TimeCurveCollection();
            }

            // Each constraint container holds its own legacy curves, and each one is migrated and
            // emptied separately.
            foreach (TimeConstraintContainer container in timeAction.constraints.containers)
            {
                if (container.curves.count > 0)
                {
                    MigrateTimeCurveCollectionToAnimX(timeAction, container.curves);
                    container.curves = new TimeCurveCollection();
                }
            }
        }

        /// <summary>
        /// Copies each legacy curve into a new AnimX curve at the same path, key by key, with times
        /// converted from seconds to TimeLong.
        /// </summary>
        private void MigrateTimeCurveCollectionToAnimX(TimeAction timeAction, TimeCurveCollection timeCurveCollection)
        {
            foreach (TimeCurve legacyCurve in timeCurveCollection.GetAllCurves())
            {
                // A null entry stops the migration with an exception; curves copied earlier in the
                // loop stay added.
                if (legacyCurve == null)
                {
                    throw new NullReferenceException("AnimX migration does not support null curves");
                }

                // A path that already has an AnimX curve is skipped so existing AnimX data is
                // never overwritten.
                if (!timeAction.fCurves.DoesCurveExist(legacyCurve.path))
                {
                    Type valueType = legacyCurve.GetValueType();
                    IAnimationCurve newCurve = timeAction.CreateDefaultFCurveForType(valueType, legacyCurve.keyCount, true, 1);

                    for (int i = 0; i < legacyCurve.keyCount; i++)
                    {
                        TimeCurveKey key = legacyCurve.GetKeyAt(i);
                        // Example: a legacy key at 1.5 seconds becomes a key at TimeLong(1.5)
                        // holding the same value.
                        newCurve.AddKey(new TimeLong((double)key.time.GetSeconds()), key.GetValue());
                    }

                    timeAction.AddFCurve(legacyCurve.path, newCurve);
                }
                else
                {
                    // The log records both key counts so a skipped curve can be compared with the
                    // AnimX curve kept in its place.
                    _logger.Warning("MigrateTimeCurveCollectionToAnimX: curve already exists, skipping. {@path}, legacy keycount:{@leg_keycount}, animx keycount:{@animx_keycount}",
                        legacyCurve.path, legacyCurve.keyCount, timeAction.fCurves.GetCurve(legacyCurve.path).keyCount);
                }

                // Runs for copied and skipped curves alike, clearing each legacy curve's link back
                // to its action.
                legacyCurve.actionReference = null;
            }
        }

        #region public FCURVE

        /// <summary>
        /// Missing or non-float curves return silently, but a bad index throws
        /// InvalidOperationException, unlike the legacy MoveKey, which only logs.
        /// </summary>
        [Syncable(MOVE_KEY_FCURVE)]
        public void MoveKey_FCURVE(string curvePath, int keyIndex, TimeLong newTime, float newValue)
        {
            FloatCurve curve = baseFCurves.GetBaseCurve(curvePath) as FloatCurve;
            if (curve == null)
            {
                return;
            }

            if (keyIndex < 0 || keyIndex >= curve.keyCount)
            {
                throw new InvalidOperationException($"[MoveKey] Key index {keyIndex} is out of curve {curvePath} keys {curve.keyCount}");
            }

            // Sets time and value of the key in one call; no check against other keys' times is
            // made here.
            curve.SetKey(keyIndex, newTime, newValue);
            curve.SetDirty();
            if (baseFCurves is AnimXCurveCollection animCurveCollection)
                animCurveCollection.RequestTimeRangeUpdate();
        }

        /// <summary>
        /// Shifts the chosen keys by relative offsets rather than moving them to absolute
        /// positions.
        /// </summary>
        [Syncable(MOVE_MULTIPLE_KEYS_FCURVE)]
        public void MoveMultipleKeys_FCURVE(string curvePath, int[] keyIndices, TimeLong offsetTime, float offsetValue)
        {
            FloatCurve curve = baseFCurves.GetBaseCurve(curvePath) as FloatCurve;
            if (curve == null)
            {
                return;
            }

            // Every index is checked before any key changes, so one bad index throws and leaves
            // the whole curve untouched.
            for (int i = 0; i < keyIndices.Length; i++)
            {
                if (keyIndices[i] < 0 || keyIndices[i] >= curve.keyCount)
                {
                    throw new InvalidOperationException($"[MoveMult] Key index {keyIndices[i]} is out of curve {curvePath} keys {curve.keyCount}");
                }
            }

            // Each index gets both offsets; an index listed twice receives them twice, for example
            // index 2 listed twice with an offsetTime of 0.5 gets AddKeyTime called with 0.5
            // twice.
            for (int i = 0; i < keyIndices.Length; i++)
            {
                curve.AddKeyTime(keyIndices[i], offsetTime);
                curve.AddKeyValue(keyIndices[i], offsetValue);
            }

            curve.SetDirty();

            if (baseFCurves is AnimXCurveCollection animCurveCollection)
                animCurveCollection.RequestTimeRangeUpdate();
        }

        /// <summary>
        /// Accepts any curve type from baseFCurves, with no float cast, and returns silently when
        /// the path is missing.
        /// </summary>
        [Syncable(ADD_KEY_FCURVE)]
        public void AddKey_FCURVE(string curvePath, TimeLong newTime, object newValue)
        {
            var curve = baseFCurves.GetBaseCurve(curvePath);
            if (curve == null)
            {
                return;
            }

            curve.AddKey(newTime, newValue);
            curve.SetDirty();

            if (baseFCurves is AnimXCurveCollection animCurveCollection)
                animCurveCollection.RequestTimeRangeUpdate();
        }

        /// <summary>
        /// Same checks as MoveKey_FCURVE: a missing curve returns silently and a bad index throws.
        /// </summary>
        [Syncable(REMOVE_KEY_FCURVE)]
        public void RemoveKey_FCURVE(string curvePath, int keyIndex)
        {
            FloatCurve curve = baseFCurves.GetBaseCurve(curvePath) as FloatCurve;
            if (curve == null)
            {
                return;
            }

            if (keyIndex < 0 || keyIndex >= curve.keyCount)
            {
                throw new InvalidOperationException($"[RemoveKey] Key index {keyIndex} is out of curve {curvePath} keys {curve.keyCount}");
            }

            curve.RemoveKeyAt(keyIndex);
            curve.SetDirty();
            
            if (baseFCurves is AnimXCurveCollection animCurveCollection)
                animCurveCollection.RequestTimeRangeUpdate();
        }

        /// <summary>
        /// A missing curve here throws rather than returning, unlike the add and remove methods
        /// above.
        /// </summary>
        [Syncable(CLEAR_AND_ADD_KEY_FCURVE)]
        public void ClearAndAddKey_FCURVE(string curvePath, TimeLong newTime, object newValue)
        {
            var curve = baseFCurves.GetBaseCurve(curvePath);
            if (curve == null)
            {
                // The path is passed as the paramName argument of ArgumentNullException.
                throw new ArgumentNullException($"the desired curve {curvePath} is not found in the collection");
            }

            curve.Clear();
            curve.AddKey(newTime, newValue);
            curve.SetDirty();

            if (baseFCurves is AnimXCurveCollection animCurveCollection)
                animCurveCollection.RequestTimeRangeUpdate();
        }

        /// <summary>
        /// Sizes the float curve to the number of entries and then writes every entry starting at
        /// index 0.
        /// </summary>
        [Syncable(CLEAR_AND_ADD_KEYS_FCURVE)]
        public void ClearAndAddKeys_FCURVE(string curvePath, KeyInfo[] keyInfos)
        {
            var curve = baseFCurves.GetBaseCurve(curvePath) as FloatCurve;

            // The capacity comes from keyInfos.Length, so the array must hold exactly the keys the
            // curve should end with.
            curve.Allocate(keyInfos.Length, TimeLong.zero, 100d, false);
            curve.SetKeyInfos(0, keyInfos.Length, keyInfos);
            curve.SetDirty();

            if (baseFCurves is AnimXCurveCollection animCurveCollection)
                animCurveCollection.RequestTimeRangeUpdate();
        }
        
        /// <summary>
        /// Deserializes the received curve, then adds it through TimeAction.AddFCurve; the cast
        /// throws on other subtypes.
        /// </summary>
        [Syncable(ADD_CURVE_FCURVE)]
        public void SyncAddCurve_FCURVE(string reference, string path, IAnimationCurve curve)
        {
            var newTimeAction = (TimeAction)this;
            curve.Deserialize();
            newTimeAction.AddFCurve(reference, path, curve);
            if (baseFCurves is AnimXCurveCollection animCurveCollection)
                animCurveCollection.RequestTimeRangeUpdate();
        }

        /// <summary>
        /// Removes through TimeAction.RemoveFCurve and then refreshes the time range when the
        /// collection is an AnimXCurveCollection.
        /// </summary>
        [Syncable(REMOVE_CURVE_FCURVE)]
        public void SyncRemoveCurve_FCURVE(string reference, string path)
        {
            var newBaseAction = (TimeAction)this;
            newBaseAction.RemoveFCurve(reference, path);
            if (baseFCurves is AnimXCurveCollection animCurveCollection)
                animCurveCollection.RequestTimeRangeUpdate();
        }

        #endregion

        /// <summary>
        /// Entry used by the legacy multi-key methods; index is read only by MoveMultipleKeys,
        /// while ClearAndAddKeys uses only time and value.
        /// </summary>
        [MessagePackObject(false)]
        [Obsolete("Do not use anymore.")]
        public struct keyInfo
        {
            [Key("KeyInfoKeyIndex")]
            public int index;

            [Key("KeyInfoTime")]
            public Time time;

            [Key("KeyInfoValue")]
            public object value;
        }
    }
}
