/*
 * Specializes the time-typed action to Time values and keeps two curve stores. The first, fCurves,
 * is filled by type-mapped factories and by moving or copying curve collections into it; the
 * second, the TimeCurve store curves, is reached only by obsolete members. Property edits (create,
 * remove, clear-and-key, key) find the AnimatableComponent under the entity root, resolve the
 * property name to an animatable path, fan out over attribute sub-targets where that applies, and
 * pass each path to a private Do_ helper. Each helper looks up curves by reference key and path
 * string. When lists are passed, it appends redo and undo commands, each built as a command path
 * followed by an argument array; the Syncable SYNC_ methods apply create commands on the receiving
 * side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Animation.AnimXCurves.Collections;
using Entities.Animation.Constraints;
using Entities.Animation.Constraints.Collection;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Curves.FlatTime;
using Entities.Animation.Curves.LinearCurves;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Connection;

using Entities.Helper;

using Entities.Persistence.Serializer;

using Entities.Synchronization;

using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;

using Quaternion = System.Numerics.Quaternion;

namespace Entities.Animation.Actions {

    [MessagePack.MessagePackObject]
    public class TimeAction : TimeTypedAction<Time, TimeCurve, TimeCurveCollection, TimeConstraintContainer, TimeConstraintCollection> {
        /// <summary>
        /// Still referenced by the Syncable attribute on SYNC_CreateCurve, so it has to keep this
        /// value for that handler to stay registered under the same name.
        /// </summary>
        [System.Obsolete("Replaced by CREATE_FCURVE")]
        public const string CREATE_CURVE = "CreateCurve";
        /// <summary>
        /// Used twice: as the command name written by Do_CreateCurveForProperty and as the Syncable
        /// key of SYNC_CreateFCurve. Changing it changes both ends together.
        /// </summary>
        public const string CREATE_FCURVE = "CreateFCurve";

        /// <summary>
        /// Computed from fCurves on every read. IgnoreMember keeps it out of the MessagePack
        /// payload, so it always reflects the live curves and is never restored from data.
        /// </summary>
        [MessagePack.IgnoreMember]
        [ExposedProperty("Data Range", false, false)]
        public TimeRangeLong dataRange => GetDataRange();

        [MessagePack.IgnoreMember]
        [ExposedProperty("Data FPS", false, false)]
        public TimeFrameRate dataFrameRate => GetDataRate();

        /// <summary>
        /// Maps a value type to a curve with SMALL keys using exact type equality. A class
        /// implementing ITime only matches if it is one of the listed types, since only
        /// typeof(ITime) itself is compared. Bool and any enum get a byte-sized float curve. Float,
        /// TimeLong, Time, ITime and int share one single-channel FloatCurve. For example,
        /// typeof(Time) yields FloatCurve.Small. A type matching nothing throws
        /// ArgumentOutOfRangeException. A null type fails every equality test and then throws on
        /// type.IsEnum.
        /// </summary>
        public override IAnimationCurve CreateDefaultFCurveForType(Type type, int preAllocKeys = 0, bool allocateOnlyCapacity = true, int resizeAlignment = 1) {
            if ( type == typeof(Vector3) )
                return new Vector3Curve(preAllocKeys, CurveKeyType.SMALL, allocateOnlyCapacity, resizeAlignment);

            if ( type == typeof(bool) )
                return FloatCurve.SmallByte(preAllocKeys, allocateOnlyCapacity, resizeAlignment);

            if ( type == typeof(Quaternion) )
                return new QuaternionCurve(preAllocKeys, CurveKeyType.SMALL, allocateOnlyCapacity, resizeAlignment);

            if ( type == typeof(float) || type == typeof(TimeLong) || type == typeof(Time) || type == typeof(ITime) || type == typeof(int) )
                return FloatCurve.Small(preAllocKeys, allocateOnlyCapacity, resizeAlignment);

            if ( type == typeof(Matrix4x4) )
                return new MatrixCurve(preAllocKeys, CurveKeyType.SMALL, allocateOnlyCapacity, resizeAlignment);

            if ( type.IsEnum )
                return FloatCurve.SmallByte(preAllocKeys, allocateOnlyCapacity, resizeAlignment);

            throw new ArgumentOutOfRangeException($"Unable to create default animx curve for type '{type.FullName}'");
        }

        /// <summary>
        /// Same type mapping as the default factory, but every curve uses the given key type (for
        /// example FULL, so baked keys keep their tangents).
        /// </summary>
        public IAnimationCurve CreateDefaultFCurveForType(Type type, int preAllocKeys, bool allocateOnlyCapacity, CurveKeyType keyType, int resizeAlignment = 1) {
            // Calls such as (type, 0, true, 1) do not reach this overload, because the int literal
            // 1 does not convert to CurveKeyType. Unlike the SMALL factory, bool and enums get a
            // plain FloatCurve with keyType here rather than a byte variant.
            if ( type == typeof(Vector3) )
                return new Vector3Curve(preAllocKeys, keyType, allocateOnlyCapacity, resizeAlignment);

            if ( type == typeof(Quaternion) )
                return new QuaternionCurve(preAllocKeys, keyType, allocateOnlyCapacity, resizeAlignment);

            if ( type == typeof(Matrix4x4) )
                return new MatrixCurve(preAllocKeys, keyType, allocateOnlyCapacity, resizeAlignment);

            if ( type == typeof(bool) || type.IsEnum || type == typeof(float) || type == typeof(TimeLong) || type == typeof(Time) || type == typeof(ITime) || type == typeof(int) )
                return new FloatCurve(preAllocKeys, keyType, allocateOnlyCapacity, resizeAlignment);

            throw new ArgumentOutOfRangeException($"Unable to create default animx curve for type '{type.FullName}'");
        }

        /// <summary>
        /// Sampled curves carry their own start time and sampling rate instead of per-key times.
        /// Bool and enums use SAMPLED_BYTE, and the other scalar types use SAMPLED. The same type
        /// set as the SMALL factory is accepted, with the same exception for anything else.
        /// </summary>
        public override IAnimationCurve CreateSampledFCurveForType(Type type, TimeLong startTime, double samplingRate, int preAllocKeys = 0, bool allocateOnlyCapacity = true, int resizeAlignment = 1) {
            if ( type == typeof(Vector3) )
                return new Vector3Curve(preAllocKeys, CurveKeyType.SAMPLED, startTime, samplingRate, allocateOnlyCapacity, resizeAlignment);

            if ( type == typeof(bool) )
                return new FloatCurve(preAllocKeys, CurveKeyType.SAMPLED_BYTE, startTime, samplingRate, allocateOnlyCapacity, resizeAlignment);

            if ( type == typeof(Quaternion) )
                return new QuaternionCurve(preAllocKeys, CurveKeyType.SAMPLED, startTime, samplingRate, allocateOnlyCapacity, resizeAlignment);

            if ( type == typeof(float) || type == typeof(TimeLong) || type == typeof(Time) || type == typeof(ITime) || type == typeof(int) )
                return new FloatCurve(preAllocKeys, CurveKeyType.SAMPLED, startTime, samplingRate, allocateOnlyCapacity, resizeAlignment);

            if ( type == typeof(Matrix4x4) )
                return new MatrixCurve(preAllocKeys, CurveKeyType.SAMPLED, startTime, samplingRate, allocateOnlyCapacity, resizeAlignment);

            if ( type.IsEnum )
                return new FloatCurve(preAllocKeys, CurveKeyType.SAMPLED_BYTE, startTime, samplingRate, allocateOnlyCapacity, resizeAlignment);

            throw new ArgumentOutOfRangeException($"Unable to create default animx curve for type '{type.FullName}'");
        }

        /// <summary>
        /// Moves rather than copies: after the add, the source collection is cleared, so the
        /// caller's collection is empty afterwards. The shrink runs inside the same lock as the
        /// add, so anyone taking curveThreadLock sees either the old state or the final trimmed
        /// one.
        /// </summary>
        public void MigrateCurves(AnimXCurveCollection xCurveCollection, TimeLong trimLength) {
            lock ( fCurves.curveThreadLock ) {
                fCurves.AddCurves(xCurveCollection, trimLength);
                xCurveCollection.Clear();
                fCurves.ShrinkToKeyCount();
            }
        }

        /// <summary>
        /// The MessagePack round trip produces new curve objects, so fCurves ends up holding none
        /// of the source's instances and the source collection is left unchanged. The copy's own
        /// Deserialize is run before it is added.
        /// </summary>
        public void CopyCurves(AnimXCurveCollection fCurveCollection, TimeLong trimLength) {
            lock ( fCurves.curveThreadLock ) {

                var serializer = new MessagePackDataSerializer();
                var b = serializer.Serialize(fCurveCollection);
                var copiedFCurveCollection = serializer.Deserialize<AnimXCurveCollection>(b);
                copiedFCurveCollection.Deserialize();

                fCurves.AddCurves(copiedFCurveCollection, trimLength);

                fCurves.ShrinkToKeyCount();
            }
        }

        /// <summary>
        /// Returns silently when no AnimatableComponent exists under the root. A name without '.'
        /// whose attribute has sub-targets gets one curve per sub-target and none for the whole
        /// property. For example, two sub-targets lead to two Do_ calls. A dotted name always
        /// yields a single curve.
        /// </summary>
        public void CreateCurveForProperty(EntityComponent component, string referenceKey, string propertyName, List<object> bundledCommands = null, List<object> undoBundledCommands = null) {
            if ( !component.entity.root.TryGetComponentInChildren(out AnimatableComponent animatableComponent) ) return;

            var path = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component, propertyName);

            if ( !propertyName.Contains('.') ) {
                if ( path is AnimatableAnimationTargetPath animationTargetPath
                     && animationTargetPath.attribute.hasSubTargets ) {
                    foreach ( var sub in animationTargetPath.attribute.subTargets ) {
                        var subpath = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component, propertyName, sub);
                        Do_CreateCurveForProperty(referenceKey, subpath, bundledCommands, undoBundledCommands);
                    }
                    return;
                }
            }

            Do_CreateCurveForProperty(referenceKey, path, bundledCommands, undoBundledCommands);
        }

        /// <summary>
        /// Unlike creation, there is no '.' check here: any path whose attribute has sub-targets
        /// removes the per-sub-target curves, never a curve for the whole path.
        /// </summary>
        public void RemoveCurveForProperty(EntityComponent component, string referenceKey, string propertyName, List<object> bundledCommands = null, List<object> undoBundledCommands = null) {
            if ( !component.entity.root.TryGetComponentInChildren(out AnimatableComponent animatableComponent) ) return;

            var path = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component, propertyName);

            if ( path is AnimatableAnimationTargetPath animationTargetPath
                 && animationTargetPath.attribute.hasSubTargets ) {
                foreach ( var sub in animationTargetPath.attribute.subTargets ) {
                    var subpath = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component, propertyName, sub);
                    Do_RemoveCurveForProperty(referenceKey, subpath.ToString(), bundledCommands, undoBundledCommands);
                }
                return;
            };

            Do_RemoveCurveForProperty(referenceKey, path.ToString(), bundledCommands, undoBundledCommands);
        }

        /// <summary>
        /// Reads the property's current value through the resolved path and keys that value via the
        /// overload below. The AnimatableComponent lookup is repeated there.
        /// </summary>
        public bool ClearAndKeyProperty(EntityComponent component, string referenceKey, string propertyName, List<object> bundledCommands = null, List<object> undoBundledCommands = null, bool autoSetAnimated = true) {
            if ( !component.entity.root.TryGetComponentInChildren(out AnimatableComponent animatableComponent) ) return false;

            var value = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component, propertyName).targetProperty.GetValue();

            return ClearAndKeyProperty(value, component, referenceKey, propertyName, bundledCommands, undoBundledCommands, autoSetAnimated);
        }

        /// <summary>
        /// Returns false when there is no AnimatableComponent and throws for string values. With
        /// autoSetAnimated, curves are created first so the Do_ helper finds them; without it, a
        /// missing curve only logs and returns false. On the sub-target branch, newValue is
        /// ignored, and each sub-target is keyed with its own current value. Because &amp;= does
        /// not short-circuit, every sub-target is processed even after a failure; the result is
        /// true only if all succeed.
        /// </summary>
        public bool ClearAndKeyProperty(object newValue, EntityComponent component, string referenceKey, string propertyName, List<object> bundledCommands = null, List<object> undoBundledCommands = null, bool autoSetAnimated = true) {
            if ( !component.entity.root.TryGetComponentInChildren(out AnimatableComponent animatableComponent) ) return false;

            //HACK; would be nicer if we could make this explicit somehow.
            if ( newValue is string ) {
                throw new ArgumentException("Value can not be a string");
            }

            if ( autoSetAnimated )
                CreateCurveForProperty(component, referenceKey, propertyName, bundledCommands, undoBundledCommands);

            var path = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component, propertyName);

            if ( !propertyName.Contains('.') ) {
                if ( path is AnimatableAnimationTargetPath animationTargetPath
                     && animationTargetPath.attribute.hasSubTargets ) {
                    bool result = true;
                    foreach ( var sub in animationTargetPath.attribute.subTargets ) {
                        var subpath = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component, propertyName, sub);
                        result &= Do_ClearAndKeyProperty(subpath.targetProperty.GetValue(), referenceKey, subpath, bundledCommands, undoBundledCommands);
                    }

                    return result;
                }
            }

            return Do_ClearAndKeyProperty(newValue, referenceKey, path, bundledCommands, undoBundledCommands);
        }

        /// <summary>
        /// Follows the same flow as ClearAndKeyProperty, but adds or replaces a single key at the
        /// given time instead of clearing the curve. On the sub-target branch, value is again
        /// replaced by each sub-target's current value.
        /// </summary>
        public bool KeyProperty(TimeLong time, object value, EntityComponent component, string referenceKey, string propertyName, List<object> bundledCommands = null, List<object> undoBundledCommands = null, bool autoSetAnimated = true) {
            if ( !component.entity.root.TryGetComponentInChildren(out AnimatableComponent animatableComponent) ) return false;

            if ( autoSetAnimated )
                CreateCurveForProperty(component, referenceKey, propertyName, bundledCommands, undoBundledCommands);

            var path = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component, propertyName);

            if ( !propertyName.Contains('.') ) {
                if ( path is AnimatableAnimationTargetPath animationTargetPath
                     && animationTargetPath.attribute.hasSubTargets ) {
                    bool result = true;
                    foreach ( var sub in animationTargetPath.attribute.subTargets ) {
                        var subPath = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component, propertyName, sub);
                        result &= Do_KeyProperty(time, subPath.targetProperty.GetValue(), referenceKey, subPath, bundledCommands, undoBundledCommands);
                    }
                    return result;
                }
            }

            return Do_KeyProperty(time, value, referenceKey, path, bundledCommands, undoBundledCommands);
        }

        /// <summary>
        /// Fails with false when the component has no readable value under that name. Otherwise it
        /// keys the current value at TimeLong.zero.
        /// </summary>
        public bool KeyProperty(EntityComponent component, string referenceKey, string propertyName, List<object> bundledCommands = null, List<object> undoBundledCommands = null, bool autoSetAnimated = true) {
            if ( !component.TryGetValueForProperty(propertyName, out object value) ) return false;
            return KeyProperty(TimeLong.zero, value, component, referenceKey, propertyName, bundledCommands, undoBundledCommands, autoSetAnimated);
        }

        /// <summary>
        /// Creating is a no-op when a curve already exists for the key and path, so repeated calls
        /// add no duplicate curves and no extra commands. The redo arguments (path, type name,
        /// assembly name, reference key) follow the parameter order of SYNC_CreateFCurve. Passing
        /// (0, true, 1) equals the defaults that SYNC_CreateFCurve gets from its one-argument call,
        /// so both sides build the same SMALL curve.
        /// </summary>
        private void Do_CreateCurveForProperty(string referenceKey, AnimatablePath animatablePath, List<object> bundleCommands, List<object> undoBundleCommands) {
            var newCurve = GetFCurve(referenceKey, animatablePath.ToString());

            if ( newCurve == null ) {
                newCurve = CreateDefaultFCurveForType(animatablePath.targetProperty.AccessorType, 0, true, 1);
                AddFCurve(referenceKey, animatablePath.ToString(), newCurve);
                bundleCommands?.AddRange(new object[] {
                                                             SerializedPropertyChange.BuildPath(TotalPath, CREATE_FCURVE),
                                                             new object[] {
                                                                           animatablePath.ToString(),
                                                                           animatablePath.targetProperty.AccessorType.ToString(),
                                                                           animatablePath.targetProperty.AccessorType.Assembly.ToString(),
                                                                           referenceKey
                                                                          }
                                                            });
                undoBundleCommands?.AddRange(new object[] {
                                                                 SerializedPropertyChange.BuildPath(TotalPath, REMOVE_CURVE_FCURVE),
                                                                 new object[] { referenceKey, animatablePath.ToString() }
                                                                });
            }
        }

        /// <summary>
        /// Undo records only key 0's value, re-keyed at time zero, and nothing is recorded when the
        /// curve is empty. The existing keys are then dropped and replaced by one key at zero.
        /// SetDirty follows the change.
        /// </summary>
        private bool Do_ClearAndKeyProperty(object newValue, string referenceKey, AnimatablePath animatablePath, List<object> bundledCommands, List<object> undoBundledCommands) {
            var curve = GetFCurve(referenceKey, animatablePath.ToString());

            if ( curve == null ) {
                _logger.Warning($"Curve not found in {name}");
                return false;
            }

            if ( undoBundledCommands != null && curve.keyCount > 0 ) {
                var value = curve.GetKeyValue(0);
                undoBundledCommands?.AddRange(new object[] {
                                                                 SerializedPropertyChange.BuildPath(TotalPath, CLEAR_AND_ADD_KEY_FCURVE),
                                                                 new object[] {
                                                                               curve.path,
                                                                               TimeLong.zero,
                                                                               value
                                                                              }
                                                                });
            }

            curve.Clear();
            curve.AddKey(TimeLong.zero, newValue);
            curve.SetDirty();

            bundledCommands?.AddRange(new object[] {
                                                         SerializedPropertyChange.BuildPath(TotalPath, CLEAR_AND_ADD_KEY_FCURVE),
                                                         new object[] {
                                                                       curve.path,
                                                                       TimeLong.zero,
                                                                       newValue
                                                                      }
                                                        });

            return true;
        }

        /// <summary>
        /// Only FloatCurve instances are accepted; any other curve kind throws. An exact key at the
        /// time is overwritten in place. For example, with keys at 0 and 10 and time 10, index 1 is
        /// rewritten, and undo writes the old value back at that index. With time 5, a key is added
        /// instead, and undo removes it by the index AddKey returned.
        /// </summary>
        private bool Do_KeyProperty(TimeLong time, object newValue, string referenceKey, AnimatablePath animatablePath, List<object> bundledCommands, List<object> undoBundledCommands) {
            var curve = GetFCurve(referenceKey, animatablePath.ToString());

            if ( curve == null ) {
                _logger.Warning($"Curve not found in {name} for {referenceKey} {animatablePath.ToString()}");
                return false;
            }

            if(!(curve is FloatCurve floatCurve)) {
                throw new NotImplementedException("Key Property only for single channel curves.");
            }
            else
            {
                var keyIndex = curve.GetNearestIndex(time);

                // GetNearestIndex can land on a neighbouring key, so the time equality check
                // decides between replacing and inserting. A result of -1 always leads to
                // insertion.
                if(keyIndex != -1 && curve.GetKeyTime(keyIndex) == time) {//move
                    var oldValue = curve.GetKeyValue(keyIndex);
                    curve.SetKeyValue(keyIndex, newValue);
                    curve.SetDirty();
                    bundledCommands?.AddRange(new object[] {
                                                            SerializedPropertyChange.BuildPath(TotalPath, MOVE_KEY_FCURVE),
                                                            new object[] {
                                                                          curve.path,
                                                                          keyIndex,
                                                                          time,
                                                                          newValue
                                                                         }
                                                           });
                    undoBundledCommands?.AddRange(new object[] {
                                                                 SerializedPropertyChange.BuildPath(TotalPath, MOVE_KEY_FCURVE),
                                                                 new object[] {
                                                                               curve.path,
                                                                               keyIndex,
                                                                               time,
                                                                               oldValue
                                                                              }
                                                                });
                }
                else {
                    var newIndex = curve.AddKey(time, newValue);
                    curve.SetDirty();
                    bundledCommands?.AddRange(new object[] {
                                                             SerializedPropertyChange.BuildPath(TotalPath, ADD_KEY_FCURVE),
                                                             new object[] {
                                                                           curve.path,
                                                                           time,
                                                                           newValue
                                                                          }
                                                            });
                    undoBundledCommands?.AddRange(new object[] {
                                                                 SerializedPropertyChange.BuildPath(TotalPath, REMOVE_KEY_FCURVE),
                                                                 new object[] {
                                                                               curve.path,
                                                                               newIndex
                                                                              }
                                                                });
                }
            }

            return true;
        }

        /// <summary>
        /// Missing curves are ignored with no commands. The undo command carries the removed curve
        /// object itself, so ADD_CURVE_FCURVE can put back the same keys.
        /// </summary>
        private void Do_RemoveCurveForProperty(string referenceKey, string animatablePath, List<object> bundleCommands, List<object> undoBundleCommands) {
            var fCurve = GetFCurve(referenceKey, animatablePath);
            if ( fCurve == null ) {
                return;
            }

            RemoveFCurve(referenceKey, animatablePath);

            bundleCommands?.AddRange(new object[] {
                                                         SerializedPropertyChange.BuildPath(TotalPath, REMOVE_CURVE_FCURVE),
                                                         new object[] { referenceKey, animatablePath }
                                                        });
            undoBundleCommands?.AddRange(new object[] {
                                                             SerializedPropertyChange.BuildPath(TotalPath, ADD_CURVE_FCURVE),
                                                             new object[] {
                                                                           referenceKey,
                                                                           animatablePath,
                                                                           fCurve
                                                                          }
                                                            });
            
        }

        /// <summary>
        /// Same order as the other actions: base restore first, then the constraint collection gets
        /// the world.
        /// </summary>
        public override void Deserialize(Persistence.IWorld.IWorldOfEntities world) {
            base.Deserialize(world);
            constraints.Deserialize(world);
        }

        /// <summary>
        /// Backs dataRange; reads fCurves each time with no caching.
        /// </summary>
        private TimeRangeLong GetDataRange() {
            return fCurves.range;
        }

        private TimeFrameRate GetDataRate() {
            return fCurves.rate;
        }

        /// <summary>
        /// Reads the range of the TimeCurve store curves, not fCurves, so it reflects only curves
        /// added through SYNC_CreateCurve or AddCurve.
        /// </summary>
        [Obsolete]
        public TimeRangeLong GetLegacyDataRange() {
            return curves.range;
        }

        /// <summary>
        /// Rebuilds a TimeLong from the Time's tick count, so constraint execution is driven by
        /// that tick value.
        /// </summary>
        public override BaseConstraint.ExecutionOptions GetExecutionOptions(Time timetype) {
            return new BaseConstraint.ExecutionOptions(TimeLong.Ticks(timetype.GetTicks()));
        }

        /// <summary>
        /// Resolves the type from name plus assembly, as written by older create commands, and
        /// stores the result in the TimeCurve store rather than in fCurves. If the type cannot be
        /// resolved, Type.GetType yields null and curve creation throws.
        /// </summary>
        [Syncable(CREATE_CURVE)]
        [Obsolete("Replaced by SYNC_CreateFCurve")]
        public void SYNC_CreateCurve(string animatablePath, string type, string assembly, string liveTargetReferenceKey) {
            var curveType = Type.GetType($"{type}, {assembly}");
            var curve = CreateDefaultCurveForType(curveType);
            AddCurve(liveTargetReferenceKey, animatablePath, curve);
        }

        [System.Obsolete("Kept for backwards compatibility")]
        private TimeCurve CreateDefaultCurveForType(Type type) {
            if (type == typeof(Vector3))
                return new LinearTimeVector3Curve();

            if (type == typeof(bool))
                return new FlatTimeBoolCurve();

            if (type == typeof(Quaternion))
                return new LinearTimeQuaternionCurve();

            if (type == typeof(float))
                return new LinearTimeFloatCurve();

            if (type == typeof(Time))
                return new LinearTimeTimeCurve();

            if (type == typeof(int))
                return new FlatTimeIntCurve();

            throw new Exception($"Unable to create default curve for type '{type.FullName}'");
        }

        /// <summary>
        /// Receives the four strings produced by Do_CreateCurveForProperty, in the same order. The
        /// one-argument factory call uses the SMALL defaults, matching the local creation. An
        /// unresolvable type name gives null, which makes the factory throw on type.IsEnum.
        /// </summary>
        [Syncable(CREATE_FCURVE)]
        public void SYNC_CreateFCurve(string animatablePath, string type, string assembly, string liveTargetReferenceKey) {
            var curveType = Type.GetType($"{type}, {assembly}");
            var fCurve = CreateDefaultFCurveForType(curveType);
            AddFCurve(liveTargetReferenceKey, animatablePath, fCurve);
        }
    }
}
