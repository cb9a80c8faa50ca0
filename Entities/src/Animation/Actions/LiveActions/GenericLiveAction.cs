/*
 * Copies the animatable property values of another world's first entity into this action's curves,
 * one curve per animation target path under targetReferenceKey. MergeInputWorld writes one key at
 * time zero per path and creates a default curve when none exists. RecordInputWorld appends a key
 * per path at a given timestamp into curves taken from cachePathToCurve, optionally through
 * ConstKeyReducer. For each path the value comes either from the source entity's own property or
 * from the synced root entity's property at the same path string, depending on the path's
 * syncOnLiveInput attribute.
 */
using System.Collections.Generic;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using EntityTypes;
using MessagePack;
using Serilog;

namespace Entities.Animation.Actions.LiveActions
{
    public class GenericLiveAction : BaseLiveAction
    {

        [IgnoreMember]
        public override bool HasDirectDataAssignment
        {
            get { return false; }
        }

        /// <summary>
        /// Maps a path string (AnimatableAnimationTargetPath.ToString()) to the curve that
        /// RecordInputWorld writes into; its indexer throws KeyNotFoundException for any path it
        /// does not hold, and StopRecording sets it to null.
        /// </summary>
        [IgnoreMember] private Dictionary<string, IAnimationCurve> cachePathToCurve = new();

        /// <summary>
        /// Parameterless constructor with empty name, empty second argument and zero for the base;
        /// no members are set here.
        /// </summary>
        internal GenericLiveAction() : base("", "", 0)
        {

        }

        public GenericLiveAction(string name) : base(name, "", 0)
        {
        }

        /// <summary>
        /// Overwrites or creates a single time-zero key per path, so after a merge each curve
        /// starts with the current input value at time zero while any later keys are left in place.
        /// </summary>
        public void MergeInputWorld(Persistence.IWorld.WorldBase otherWorld, Entity syncedRootEntity)
        {
            var syncedComp = syncedRootEntity.AddComponentIfNotExist<AnimatableComponent>();
            // Only the first entity of the other world is read, and the component is added to it
            // if it has none.
            var sourceComp = otherWorld.Entities[0].AddComponentIfNotExist<AnimatableComponent>();
            var targetKey = targetReferenceKey;
            foreach (AnimatableAnimationTargetPath path in sourceComp.GetPathsForAnimationTargets())
            {
                string pathStr = path.ToString();

                // Looks the curve up by reference key and path string; a missing curve is created
                // with a default matching the property's accessor type and registered before it is
                // written.
                var curve = GetFCurve(targetKey, pathStr);
                if (curve == null)
                {
                    curve = CreateDefaultFCurveForType(path.targetProperty.AccessorType);
                    AddFCurve(targetKey, pathStr, curve);
                }

                object valueObject;
                // syncOnLiveInput picks the source entity's value; otherwise the path string is
                // resolved on the synced root entity, which must expose the same path.
                if (path.attribute.syncOnLiveInput)
                {
                    //then use own value of controller
                    valueObject = path.targetProperty.GetValue();
                }
                else
                {
                    //then use ui-value of avatar
                    valueObject = syncedComp.ResolvePath(pathStr).targetProperty.GetValue();
                }

                // TimeLong values are stored as seconds; here the result is left uncast, whereas
                // RecordInputWorld casts it to float.
                if (valueObject is TimeLong)
                {
                    valueObject = ((TimeLong) valueObject).GetSeconds();
                }

                // An empty curve gets its first key; otherwise key 0 has its value replaced and
                // its time forced back to zero.
                if (curve.keyCount == 0)
                {
                    curve.AddKey(TimeLong.zero, valueObject);
                }
                else
                {
                    curve.SetKeyValue(0,valueObject);
                    curve.SetKeyTime(0,TimeLong.zero);
                }
            }
            
        }

        protected override void PrepareRecordingFrameCacheInternal()
        {
            CreateRecordingAction();
        }

        public override bool StartRecording(TimeLong timeStamp)
        {
            // Forwards the base result unchanged; no extra state is set up here.
            bool started = base.StartRecording(timeStamp);
            if (!started) return false;

            return true;
        }

        public override void StopRecording()
        {
            // Clears the path-to-curve cache without calling the base StopRecording.
            cachePathToCurve = null;
        }

        /// <summary>
        /// Appends one sample per source path at timeStamp; cachePathToCurve must hold a curve for
        /// every path the source component reports.
        /// </summary>
        public void RecordInputWorld(TimeLong timeStamp, Persistence.IWorld.WorldBase otherWorld, Entity syncedRootEntity, bool useConstKeyReducer)
        {
            var syncedComp = syncedRootEntity.AddComponentIfNotExist<AnimatableComponent>();
            var sourceComp = otherWorld.Entities[0].AddComponentIfNotExist<AnimatableComponent>();
            
            // Paths are enumerated and values read while holding the source component's
            // AnimatableAccessLock, so the set of paths and their values are read under one lock.
            lock (sourceComp.AnimatableAccessLock)
            {
                foreach (AnimatableAnimationTargetPath path in sourceComp.GetPathsForAnimationTargets())
                {
                    string pathStr = path.ToString();

                    var curve = cachePathToCurve[pathStr];
                    object valueObject;
                    if (path.attribute.syncOnLiveInput)
                    {
                        //then use own value of controller
                        valueObject = path.targetProperty.GetValue();
                    }
                    else
                    {
                        //then use ui-value of avatar
                        valueObject = syncedComp.ResolvePath(pathStr).targetProperty.GetValue();
                    }


                    if (valueObject is TimeLong)
                    {
                        // TimeLong values are turned into float seconds so the later (float)
                        // unboxing succeeds.
                        valueObject = (float) ((TimeLong) valueObject).GetSeconds();
                    }

                    // The reducer is bypassed when the caller disables it or the path's attribute
                    // sets skipKeyReducer; in both cases every sample becomes a key.
                    if (!useConstKeyReducer || path.attribute.skipKeyReducer)
                    {
                        // (float)valueObject is an unboxing cast, so the property must yield a
                        // boxed float (or a TimeLong converted above), otherwise
                        // InvalidCastException is thrown.
                        curve.AddKey(timeStamp, (float)valueObject);
                    }
                    else
                    {
                        // This branch requires the cached curve to be a FloatCurve;
                        // ConstKeyReducer.AddKeyWithTest decides whether the key is actually
                        // added.
                        Entities.Helper.ConstKeyReducer.AddKeyWithTest((FloatCurve)curve, (float)valueObject, timeStamp);
                    }
                }
            }
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Generic input is recorded straight into curves (MergeInputWorld, RecordInputWorld), so
        /// this action has no constraints to set up or repoint.
        /// </summary>
        public override void InitializeConstraints(string animatableKey, BaseLiveInputComponent liveInputComponent, List<object> bundledCommands)
        {
        }

        public override void CheckConstraintsOnPair(string animatableKey, string animatableKey2, BaseClip clip,
            BaseLiveInputComponent liveInputComponent, Entities.Components.NewtonComponent newtonComponent, List<object> bundledCommands)
        {
        }
    }

    
}
