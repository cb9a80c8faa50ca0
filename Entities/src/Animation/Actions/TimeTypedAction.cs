/*
 * Provides an abstract, MessagePack-serialized animation action that is generic over its time type
 * and holds three stores: legacy curves, AnimX curves (fCurves) keyed by absolute paths of the
 * form "referenceKey|relativePath", and constraint containers. Helper methods build those paths by
 * resolving a reference with FindReference and joining its key and a component path with '|'.
 * ResetClipPass and PlayCurvesPass walk the fCurves under curveThreadLock and keep only paths
 * under the target's key. They resolve the rest of each path on the target component and write
 * either a neutral default or a blended curve value into it, with root transform updates frozen
 * meanwhile. PlayConstraintsPass evaluates constraint containers, and Deserialize restores all
 * three stores after loading.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Entities.Abstractions.Helper;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Animation.AnimXCurves.Collections;
using Entities.Animation.Constraints;
using Entities.Animation.Constraints.Collection;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Layers;
using Entities.Helper;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Animation.Actions
{
    /// <summary>
    /// Subclasses fix the time type and supply execution options and curve factories; the generic
    /// constraints tie the curve, collection and container types together so containers evaluate
    /// the same curve type.
    /// </summary>
    [MessagePackObject()]
    public abstract class TimeTypedAction<TimeType, CurveType, CurveCollectionType, ConstraintContainerType, ConstraintCollectionType> : BaseAction
        where CurveType : CurveWithTimeDimension<TimeType>
        where CurveCollectionType : TypedCurveCollection<TimeType, CurveType>, new()
        where ConstraintContainerType : TypedConstraintContainer<TimeType, CurveType, CurveCollectionType>, new()
        where ConstraintCollectionType : TypedConstraintCollection<TimeType, CurveType, CurveCollectionType,
            ConstraintContainerType>, new()
    {
        /// <summary>
        /// Kept under the serialized key "Curves"; Deserialize still restores it and points each
        /// curve back at this action.
        /// </summary>
        [Key("Curves")] [Obsolete("Replaced by fCurves")]
        public CurveCollectionType curves { get; set; } = new CurveCollectionType();

        /// <summary>
        /// Curves here are keyed by absolute path "referenceKey|relativePath"; the play and reset
        /// passes read them only while holding curveThreadLock.
        /// </summary>
        [Key("fCurves")]
        public AnimXCurveCollection fCurves { get; set; } = new AnimXCurveCollection();

        [Key("Constraints")]
        [ExposedProperty("Constraints")]
        public ConstraintCollectionType constraints { get; set; } = new ConstraintCollectionType();

        /// <summary>
        /// Excluded from serialization.
        /// </summary>
        [IgnoreMember] protected Serilog.ILogger _logger { get; } = Logger.GetLogger<TimeTypedAction<TimeType, CurveType, CurveCollectionType, ConstraintContainerType, ConstraintCollectionType>>();

        /// <summary>
        /// PlayConstraintsPass calls this once per pass and shares the returned options among all
        /// containers it evaluates, setting isPostProcess on it for a post-process constraint.
        /// </summary>
        public abstract BaseConstraint.ExecutionOptions GetExecutionOptions(TimeType timetype);
        
        public abstract IAnimationCurve CreateDefaultFCurveForType(Type type, int preAllocKeys = 0,
            bool allocateOnlyCapacity = true, int resizeAlignment = 1);

        public abstract IAnimationCurve CreateSampledFCurveForType(Type type, TimeLong startTime, double samplingRate,
            int preAllocKeys = 0, bool allocateOnlyCapacity = true, int resizeAlignment = 1);

        [Obsolete("Replaced by baseFCurves")]
        [IgnoreMember] public override CurveCollection baseCurves => (CurveCollection) curves;
        /// <summary>
        /// Expose the typed stores through BaseAction's untyped members; the constraint and legacy
        /// curve casts require the typed collections to derive from the base collection types.
        /// </summary>
        [IgnoreMember] public override AnimationCurveCollection baseFCurves => fCurves;
        [IgnoreMember] public override ConstraintCollection baseConstraints => (ConstraintCollection) constraints;

        public Type GetTimeType() => typeof(TimeType);

        public override void AddConstraint(BaseConstraint constraint)
        {
            // Each constraint is wrapped in its own container inside the collection.
            baseConstraints.AddConstraintInContainer(constraint);
        }

        public override void RemoveConstraint(Guid constraintId)
        {
            // Constraints live inside containers, so removal first finds the container holding the
            // constraint with this id and removes that container.
            var cc = baseConstraints.GetConstraintContainerById(constraintId);
            baseConstraints.RemoveConstraintContainer(cc);
        }

        /// <summary>
        /// Writes a neutral default into every property of the target that has a curve under the
        /// target's key, without evaluating any curve; returns at once if the target or its
        /// component is null.
        /// </summary>
        public void ResetClipPass(BaseAnimatableReference target)
        {
            if (target == null || target.target.component == null)
            {
                return;
            }

            // Root transform updates are frozen while the properties are written and unfrozen only
            // after the curve lock is released.
            target.target.component.entity.root.transform.FreezeInternalUpdate();
            var referenceKeyLength = target.GetKey().Length;
            lock (fCurves.curveThreadLock)
            {
                foreach (var path in fCurves.paths)
                {
                    // A path belongs to the target only if the character right after the key is
                    // '|': with key "Arm", "Arm|pos.x" passes, while "Armor|pos.x" fails because
                    // path[3] is 'o'; the length check keeps that index in range.
                    if (path.Length >= referenceKeyLength + 1 && path[referenceKeyLength] == '|')
                    {
                        if (path.StartsWith(target.GetKey()))
                        {
                            // Dropping the key and separator turns "Arm|pos.x" into "pos.x", which
                            // the component resolves to an animatable property; paths that do not
                            // resolve are skipped.
                            var relativePath = path.AsSpan().Slice(referenceKeyLength + 1);
                            var ap = target.target.component.ResolvePath(relativePath.ToString());
                            if (ap != null)
                            {
                                var accessor = ap.targetProperty;
                                var defaultValue = GetDefaultValue(accessor.AccessorType, ap.IsScale());
                                accessor.SetValue(defaultValue);
                            }
                        }
                    }
                }
            }

            target.target.component.entity.root.transform.UnFreezeInternalUpdate();
        }

        /// <summary>
        /// Scale floats and vectors reset to one and other floats and vectors to zero, rotations
        /// and matrices to identity, time types to zero and bools to false. Enums get 0f, the float
        /// form that PlayCurvesPass casts enum curve values from. Any other type yields the boxed
        /// int 0.
        /// </summary>
        private static object GetDefaultValue(Type propertyType, bool isScale)
        {
            object animXvalue = 0;
            if (propertyType == typeof(float))
            {
                animXvalue = isScale ? 1f : 0f;
            }
            else if (propertyType == typeof(Vector3))
            {
                animXvalue = isScale ? Vector3.One : Vector3.Zero;
            }
            else if (propertyType == typeof(Quaternion))
            {
                animXvalue = Quaternion.Identity;
            }
            else if (propertyType == typeof(TimeLong))
            {
                animXvalue = TimeLong.zero;
            }
            else if (propertyType == typeof(Time))
            {
                animXvalue = Time.zero;
            }
            else if (propertyType == typeof(bool))
            {
                animXvalue = false;
            }
            else if (propertyType == typeof(Matrix4x4))
            {
                animXvalue = Matrix4x4.Identity;
            }
            else if (propertyType.IsEnum)
            {
                animXvalue = 0f;
            }

            return animXvalue;
        }

        /// <summary>
        /// For each curve under the target's key, evaluates it at time, converts the result to the
        /// property's current runtime type, blends it with the current value via blendMethod and
        /// writes the blend back; returns early on a null target or component.
        /// </summary>
        public void PlayCurvesPass(TimeType time, BlendMethod blendMethod, BaseAnimatableReference target)
        {
            if (target == null || target.target.component == null)
            {
                return;
            }

            target.target.component.entity.root.transform.FreezeInternalUpdate();
            var referenceKey = target.GetKey();
            var referenceKeyLength = referenceKey.Length;
            lock (fCurves.curveThreadLock)
            {
                // Times the curve loop; the tracker is stopped before the lock is released.
                fCurves.TimeTracker.Start();
                foreach (var kvp in fCurves.pathedCurves)
                {
                    var path = kvp.Key;
                    if (path.Length >= referenceKeyLength + 1 && path[referenceKeyLength] == '|')
                    {
                        if (path.StartsWith(referenceKey))
                        {
                            var relativePath = path.AsSpan().Slice(referenceKeyLength + 1);
                            var ap = target.target.component.ResolvePath(relativePath.ToString());
                            if (ap != null)
                            {
                                var accessor = ap.targetProperty;
                                var animXvalue = accessor.GetValue();
                                var fcurve = kvp.Value;
                                var propertyType = accessor.AccessorType;
                                var defaultValue = GetDefaultValue(propertyType, ap.IsScale());
                                // time is boxed and cast to ITime, so TimeType must implement
                                // ITime or this cast throws.
                                var t = (ITime) time;
                                defaultValue = fcurve.Evaluate(t);

                                // The branch is chosen by the current value's runtime type, not
                                // AccessorType: an enum property reads the curve result as a
                                // float, truncates it and converts it to that enum, so 2.7f
                                // becomes the member with value 2.
                                if (animXvalue.GetType().IsEnum)
                                {
                                    defaultValue = (int) (float) defaultValue;
                                    defaultValue = Enum.ToObject(animXvalue.GetType(), (int) defaultValue);
                                }
                                else if (defaultValue is float)
                                {
                                    var animfloat = (float) defaultValue;
                                    switch (animXvalue)
                                    {
                                        case bool _:
                                            defaultValue = animfloat > 0 ? true : false;
                                            break;
                                        case int _:
                                            defaultValue = (int) animfloat;
                                            break;
                                        case TimeLong _:
                                            defaultValue = TimeLong.Seconds(animfloat);
                                            break;
                                        case float _:
                                            break;
                                        default:
                                            throw new NotSupportedException(
                                                $"Value of property is not supported: '{animXvalue}:{animXvalue?.GetType().ToString() ?? "<NULL>"}'");
                                    }
                                }

                                // The scale flag is passed to the blend alongside the current
                                // value and the converted curve value.
                                var tval = blendMethod.Evaluate(animXvalue, defaultValue, ap.IsScale());
                                accessor.SetValue(tval);
                            }
                        }
                    }
                }

                fCurves.TimeTracker.Stop();
            }

            target.target.component.entity.root.transform.UnFreezeInternalUpdate();
            fCurves.TimeTracker.ToString();
        }

        /// <summary>
        /// Evaluates containers in order with one options object for this time; containers that are
        /// not the typed container are skipped by the as-cast.
        /// </summary>
        public virtual bool PlayConstraintsPass(ReadOnlySpan<BaseAnimatableReference> animatables,
            TimeType time, BlendMethod blendmethod, bool ImmediatePass = false, IPostProcessable postProcessable = null)
        {
            var options = this.GetExecutionOptions(time);
            foreach (var _container in constraints.containers)
            {
                // Without postProcessable, only containers whose ApplyInLayerImmediately equals
                // ImmediatePass run.
                if (postProcessable == null)
                {
                    if (_container.constraint.ApplyInLayerImmediately != ImmediatePass)
                    {
                        continue;
                    }
                }
                else
                {
                    // With postProcessable, every container before the one holding it is evaluated
                    // regardless of ApplyInLayerImmediately.
                    if (postProcessable == _container.constraint)
                        //PostProcessable constraints are never directly applied
                    {
                        // The cast succeeds because this constraint is the same object as
                        // postProcessable; it is evaluated, with isPostProcess set, only when it
                        // is PostProcessInclusive.
                        if (((IPostProcessable) _container.constraint).PostProcessInclusive)
                        {
                            options.isPostProcess = true;
                            (_container as TypedConstraintContainer<TimeType, CurveType, CurveCollectionType>)?.Evaluate(animatables, options);
                        }

                        // Returning true ends the pass, so containers after the post-process
                        // constraint are not evaluated; false means it was not found or none was
                        // given.
                        return true;
                    }
                }
                
                (_container as TypedConstraintContainer<TimeType, CurveType, CurveCollectionType>)?.Evaluate(animatables, options);

            }

            return false;
        }

        /// <summary>
        /// Resolves the target's key to this action's own reference, then collects under the curve
        /// lock every fCurve path that IsPathForReference accepts for that reference's key. The
        /// result is a fresh list that can be iterated without the lock, and it is empty when no
        /// reference is found.
        /// </summary>
        protected IEnumerable<string> GetValidCurvePathsForTarget(BaseAnimatableReference target)
        {
            var paths = new List<string>();
            // Get reference key, find references where reference part of the curve path
            var reference = FindReference(target.GetKey());
            var referenceKey = reference?.GetKey();
            if (reference != null)
            {
                lock (fCurves.curveThreadLock)
                {
                    foreach (var path in fCurves.paths)
                    {
                        if (!path.IsPathForReference(referenceKey, '|'))
                        {
                            continue;
                        }

                        paths.Add(path);
                    }
                }
            }

            return paths;
        }

        #region serialization

        public override void Deserialize(Persistence.IWorld.IWorldOfEntities world)
        {
            // Base state is restored first, then the legacy curves, each relinked to this action,
            // then the AnimX curves of every constraint container, and last the action's own
            // fCurves.
            base.Deserialize(world);
            curves.Deserialize();
            foreach (var curve in curves.GetAllCurves())
            {
                curve.actionReference = this;
            }

            foreach (var container in constraints.GetConstraintConstainers())
            {
                container.xCurves.Deserialize();
            }

            
            //AnimX

            fCurves.Deserialize();
        }

        public void CloneConstraints(TimeTypedAction<TimeType, CurveType, CurveCollectionType, ConstraintContainerType, ConstraintCollectionType> srcaction)
        {
            // This action's containers are replaced, not merged, by copies of the source's
            // containers.
            constraints.containers.Clear();
            foreach (var container in (srcaction.baseConstraints as ConstraintCollectionType).GetConstraintConstainers())
            {
                constraints.containers.Add(container.Copy());
            }
        }

        public void CloneAnimatables(TimeTypedAction<TimeType, CurveType, CurveCollectionType, ConstraintContainerType, ConstraintCollectionType> srcaction)
        {
            animatables.Clear();
            foreach (var animatable in srcaction.animatables)
            {
                // Each new reference reuses the source's key and target component rather than the
                // source reference object.
                animatables.Add(new AnimatableReference(animatable.GetKey(), animatable.target.component));
            }
        }

        public void CloneFCurves(TimeTypedAction<TimeType, CurveType, CurveCollectionType, ConstraintContainerType, ConstraintCollectionType> srcaction)
        {
            // fCurves.CopyCurves performs the copy; this method adds no other step.
            fCurves.CopyCurves(srcaction.fCurves);
        }

        #endregion

        #region curves
        
        [Obsolete("Use GetFCurve instead")]
        public CurveType GetCurve(string reference, string path)
        {
            var animRef = FindReference(reference);
            if (animRef != null)
            {
                return curves.GetCurve(StringUtils.Combine(animRef.GetKey(), path, '|'));
            }

            Logger.GetLogger<TimeTypedAction<TimeType, CurveType, CurveCollectionType, ConstraintContainerType, ConstraintCollectionType>>().Warning("Cannot find AnimatableReference for '" + reference + "'");
            return null;
        }

        [Obsolete("Use TryGetFCurve instead")]
        public bool TryGetCurve(string reference, string path, out CurveType curve)
        {
            var animRef = FindReference(reference);
            if (animRef != null)
            {
                curve = curves.GetCurve(StringUtils.Combine(animRef.GetKey(), path, '|'));
                return curve != null;
            }

            curve = null;
            return false;
        }
        
        [Obsolete("Use AddFCurve instead")]
        public void AddCurve(string reference, string path, CurveType curve)
        {
            var animRef = FindReference(reference);
            if (animRef != null)
            {
                var absoluteName = StringUtils.Combine(animRef.GetKey(), path, '|');
                curves.AddCurve(absoluteName, curve);
                curve.actionReference = this;
                curve.path = absoluteName;
            }
            else
            {
                throw new InvalidOperationException(
                    "Unable to add curve for given reference " + reference + " and path " + path +
                    ". Reference cannot be found.");
            }
        }
        
        [Obsolete("Use RemoveFCurve instead")]
        public void RemoveCurve(string reference, string path)
        {
            var animRef = FindReference(reference);
            if (animRef != null)
            {
                if (TryGetCurve(reference, path, out var c))
                {
                    c.actionReference = null;
                }

                this.curves.RemoveCurveIfExists(StringUtils.Combine(animRef.GetKey(), path, '|'));
            }
        }

        /// <summary>
        /// The id is used as the absolute path as-is, with no reference lookup.
        /// </summary>
        public virtual void AddFCurve(string id, IAnimationCurve curve)
        {
            fCurves.AddCurve(id, curve);
        }

        /// <summary>
        /// Unlike the legacy AddCurve, the curve gets no back-reference or path; throws
        /// InvalidOperationException when the reference cannot be found.
        /// </summary>
        public void AddFCurve(string reference, string path, IAnimationCurve curve)
        {
            var animRef = FindReference(reference);
            if (animRef != null)
            {
                var absoluteName = StringUtils.Combine(animRef.GetKey(), path, '|');
                fCurves.AddCurve(absoluteName, curve);
            }
            else
            {
                throw new InvalidOperationException(
                    "Unable to add animx curve for given reference " + reference + " and path " + path +
                    ". Reference cannot be found.");
            }
        }

        /// <summary>
        /// When a curve already exists at id, its keys are copied from the given curve and that
        /// instance is not stored, so anything already holding the existing curve sees the new
        /// data.
        /// </summary>
        public void AddFCurveIfNotExist(string id, IAnimationCurve curve)
        {
            var c = this.fCurves.GetCurve(id);
            if (c == null)
            {
                fCurves.AddCurve(id, curve);
            }
            else
            {
                c.CopyFrom(curve);
            }
        }

        /// <summary>
        /// Paths and curves are paired by index; the count comes from paths, so curves must be at
        /// least as long or indexing throws.
        /// </summary>
        public void AddFCurves(string reference, AnimatablePath[] paths, IAnimationCurve[] curves)
        {
            var animRef = FindReference(reference);
            if (animRef != null)
            {
                var count = paths.Length;
                for (var i = 0; i < count; i++)
                {
                    //paths given as local component paths get converted to reference + path
                    var absoluteName = StringUtils.Combine(animRef.GetKey(), paths[i].ToString(), '|');
                    fCurves.AddCurve(absoluteName, curves[i]);
                }
            }
            else
            {
                throw new InvalidOperationException("Unable to add fcurves for given reference " + reference +
                                                    ". Reference cannot be found.");
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the reference cannot be found; otherwise returns
        /// whatever fCurves holds at "key|path".
        /// </summary>
        public IAnimationCurve GetFCurve(string reference, string path)
        {
            var animRef = FindReference(reference);
            if (animRef != null)
            {
                return fCurves.GetCurve(StringUtils.Combine(animRef.GetKey(), path, '|'));
            }

            throw new InvalidOperationException("Cannot find AnimatableReference for '" + reference + "' and path " +
                                                path);
        }

        /// <summary>
        /// The id is taken as the absolute path; returns true only for a non-null curve.
        /// </summary>
        public bool TryGetFCurve(string id, out IAnimationCurve curve)
        {
            curve = fCurves.GetCurve(id);
            return curve != null;
        }

        public bool TryGetFCurve(string reference, string path, out IAnimationCurve curve)
        {
            var animRef = FindReference(reference);
            if (animRef != null)
            {
                curve = fCurves.GetCurve(StringUtils.Combine(animRef.GetKey(), path, '|'));
                return curve != null;
            }
            curve = null;
            return false;
        }

        public virtual IAnimationCurve GetFCurve(string id)
        {
            return fCurves.GetCurve(id);
        }

        /// <summary>
        /// The referenceKey is joined with each path directly, with no FindReference lookup as in
        /// RemoveFCurve(reference, path).
        /// </summary>
        public void RemoveFCurves(string referenceKey, AnimatablePath[] paths)
        {
            foreach (var path in paths)
            {
                fCurves.RemoveCurveIfExists(StringUtils.Combine(referenceKey, path.ToString(), '|'));
            }
        }

        public virtual void RemoveFCurve(string id)
        {
            fCurves.RemoveCurveIfExists(id);
        }

        /// <summary>
        /// An unknown reference leaves the curves untouched without error.
        /// </summary>
        public virtual void RemoveFCurve(string reference, string path)
        {
            // Find animatable reference, construct path
            var animRef = FindReference(reference);
            if (animRef != null)
            {
                fCurves.RemoveCurveIfExists(StringUtils.Combine(animRef.GetKey(), path, '|'));
            }
        }

        /// <summary>
        /// Only the AnimX curves are cleared; legacy curves and constraints stay.
        /// </summary>
        public virtual void RemoveAllFCurves()
        {
            fCurves.Clear();
        }
        #endregion
    }
}
