/*
 * Holds the state shared by every layer kind: the action it plays, blend mode, time range, active
 * and hold-last-frame flags, a main target and a keyed list of animatable references. The list
 * mirrors the action's animatable keys. OnActionSet rebuilds it when the action changes, the key
 * added and removed hooks keep it in step, and a handler copies each main target change into entry
 * 0. Deserialize and ResolveDependencies pass the world to the main target and to each animatable
 * reference so they can be rebound after loading. Constraints are read from and added to the
 * action, matched by the animatable's key and the entity's path under it.
 */
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Entities.Abstractions;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Components.Reference;
using Entities.ExposedDetails;
using Entities.Helper;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using Serilog;

namespace Entities.Animation.Layers {

    /// <summary>
    /// Union keys 0 and 1 tag which subclass MessagePack writes and reads back for a
    /// BaseLayer-typed value, so changing them breaks loading of existing data.
    /// </summary>
    [Union(0, typeof(TimeActionInstanceLayer))]
    [Union(1, typeof(LiveTimeActionReferenceLayer))]
    [MessagePackObject(false)]
    public abstract class BaseLayer : IDisposable, IHaveGuid {
        [IgnoreMember]
        private readonly Serilog.ILogger _logger;

        [Key("holdlastframe")]
        [ExposedProperty("Hold Last Frame", false, false)]
        public bool holdLastFrame;

        /// <summary>
        /// Each subclass supplies the action, and it is not one of this class's serialized keys.
        /// </summary>
        [IgnoreMember]
        public abstract BaseAction action { get; }

        internal abstract void ResetDriversAndConstraints(ReadOnlySpan<BaseAnimatableReference> animatables);

        internal abstract void PlayAnimationPass(TimeLong time, ReadOnlySpan<BaseAnimatableReference> animatables, bool inClipSpace = true, bool forcePlay = false);

        internal abstract void PlaySimulationsPass(TimeLong time, ReadOnlySpan<BaseAnimatableReference> animatables);

        internal abstract bool PlayConstraints(TimeLong time, ReadOnlySpan<BaseAnimatableReference> animatables, bool immediatePass, IPostProcessable postProcessable);

        /// <summary>
        /// Raised only by RaiseChangeRequested, never by the layer's own setters.
        /// </summary>
        public event EventHandler onChangeRequested;

        [Key("guid")]
        public Guid guid { get; protected set; }

        /// <summary>
        /// It's a friendly name that could be used for ExposedProperties
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Name", false, false)]
        public virtual string FriendlyName => action?.name ?? "Empty Layer";

        [Key("BlendMode")]
        [ExposedProperty("Blend mode", false, false)]
        public BlendMode blendMode { get; set; }

        /// <summary>
        /// With this legacy property we need to support backward compatibility with the project that have range as TimeRange
        /// </summary>
        [Key("range")]
        public TimeRange rangeLegacy {
            // The property has only a setter, so it acts as a load path for old data that stored a
            // TimeRange under the "range" key and feeds that value into range.
            set {
                BackCompatibilityCopyRangeFrom(value);
            }
        }

        /// <summary>
        /// Used as the custom setter of the exposed Range property, so edits copy into the existing
        /// range object instead of replacing it.
        /// </summary>
        public void CopyRangeFrom(TimeRangeLong newRange) {
            range.CopyFrom(newRange);
        }

        /// <summary>
        /// Only a positive duration is copied: a legacy range of 0 seconds is ignored and range
        /// keeps its current value.
        /// </summary>
        private void BackCompatibilityCopyRangeFrom(TimeRange value) {
            if (value.duration.GetSeconds() > 0) {
                range.CopyFrom(value);
            }
        }

        [Key("active")]
        [ExposedProperty("Active", false, false)]
        public bool isLayerActive = true;

        [Key("mainTarget")]
        public ComponentReference<AnimatableComponent> mainTarget { get; private set; } = new ComponentReference<AnimatableComponent>();

        /// <summary>
        /// Starts with one "*MainTarget*" entry; entry 0 is the slot the main target handler writes
        /// to, and OnActionSet replaces the whole list.
        /// </summary>
        [Key("animatables")]
        [ExposedPropertyList("Animatables", false, false, true, typeof(AnimatableReference), null, "GetFriendlyName")]
        public readonly EventList<AnimatableReference> animatables = new EventList<AnimatableReference>() { new AnimatableReference("*MainTarget*") };

        [Key("curveShortcuts")]
        [ExposedPropertyList("Favourites", true, true, true, typeof(CurveReference), null, "GetFriendlyName")]
        public EventList<CurveReference> curveShortcuts { get; private set; } = new EventList<CurveReference>();

        /// <summary>
        /// [blend]  is deprecated. Please use blendMode instead.
        /// </summary>
        [Key("Blend")]
        public IAnimationCurve blend { get; set; } = new FloatCurve(0, CurveKeyType.SMALL, TimeLong.zero, 100);

        /// <summary>
        /// Serialized under "rangeLong"; the legacy "range" key writes into this same object.
        /// </summary>
        [Key("rangeLong")]
        [ExposedProperty("Range", false, false, customSetter = nameof(CopyRangeFrom))]
        public TimeRangeLong range = new TimeRangeLong();

        /// <summary>
        /// Each construction generates a fresh guid, which SetGuid can replace. The handler
        /// subscribed here keeps animatables[0] following the main target until Dispose removes it.
        /// </summary>
        public BaseLayer() {
            _logger = Logger.GetLogger<BaseLayer>();
            guid = GuidFactory.GenerateUniqueGuid();
            mainTarget.onValueChange += MainTarget_onValueChange;
        }

        /// <summary>
        /// The main target is rebound first, then each animatable, then the action's own
        /// dependencies; live actions are skipped at that last step.
        /// </summary>
        public virtual void ResolveDependencies(IWorldOfEntities world) {
            mainTarget.Deserialize(world);
            foreach (var animatable in animatables) {
                animatable.target.Deserialize(world);
            }

            if (action != null) {
                if (action is BaseLiveAction == false) {
                    action.ResolveDependencies(world);
                }
            }
        }

        public virtual string GetFriendlyName() {
            return FriendlyName;
        }

        /// <summary>
        /// Also writes the component into the action's first animatable reference, so an action
        /// that is set needs at least one. Because of the null-conditional call, component.guid is
        /// only read when bundledCommands is given; two items are then appended: the property path
        /// to that reference's target and a one-element array holding the guid string.
        /// </summary>
        public void SetMainTarget(AnimatableComponent component, List<object> bundledCommands = null) {
            mainTarget.component = component;
            if (action != null) {
                action.animatables[0].target.component = component;
                bundledCommands?.AddRange(new object[] {
                    ExposedPropertyFactory.BuildUniquePropertyTargetPath(action, "animatables", 0, "target"),
                    new string[] { component.guid.ToString() }
                });
            }
        }

        /// <summary>
        /// Finds the entry whose key equals key; the methods below treat a null result as no match.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public AnimatableReference GetAnimatableTarget(string key) =>
            animatables.Find(x => x.key == key);

        /// <summary>
        /// Returns false both when no entry has the key and when the entry's target has no
        /// component of type T.
        /// </summary>
        public bool TryGetAnimatableTargetLiveComponent<T>(string key, out T liveComponent) where T : BaseLiveInputComponent {
            liveComponent = default;
            AnimatableReference animatableReference = GetAnimatableTarget(key);
            return animatableReference != null && animatableReference.TryGetTargetEntityComponentWithInterface(out liveComponent);
        }

        public bool TryGetAnimatableTargetWithInterface<T>(string key, out T component) where T : EntityComponent {
            component = default;
            AnimatableReference animatableReference = GetAnimatableTarget(key);
            return animatableReference != null && animatableReference.TryGetTargetEntityComponentWithInterface(out component);
        }

        /// <summary>
        /// The result of TryGetMainTargetEntity is ignored; a null entity yields a null component
        /// and therefore false.
        /// </summary>
        public bool TryGetMainTargetEntityComponent<T>(out T entityComponent) where T : EntityComponent {
            Entity animatableEntity;
            TryGetMainTargetEntity(out animatableEntity);
            entityComponent = animatableEntity?.GetComponent<T>();
            return entityComponent != null;
        }

        /// <summary>
        /// A null at any step from mainTarget to component to entity gives false.
        /// </summary>
        public bool TryGetMainTargetEntity(out Entity entity) {
            entity = mainTarget?.component?.entity;
            return entity != null;
        }

        public void RaiseChangeRequested() {
            onChangeRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Does nothing when the list is empty; otherwise entry 0 follows the main target's new
        /// component.
        /// </summary>
        private void MainTarget_onValueChange(object sender, AnimatableComponent e) {
            if (animatables.Count > 0) {
                animatables[0].target.component = e;
            }
        }

        /// <summary>
        /// Rebuilds the list from the action's keys. An old entry with the same key keeps its
        /// binding: the live component if it has one, otherwise only the stored component ID. New
        /// keys take the action's own target component. For example, old keys A and B with a new
        /// action whose keys are B and C give B with its old binding and C with the action's
        /// component, and A is dropped.
        /// </summary>
        protected void OnActionSet() {
            // The copy must be taken before Clear, because the lookups below need the old entries.
            List<AnimatableReference> oldreferences = new List<AnimatableReference>(animatables);
            animatables.Clear();

            if (action != null) {
                foreach (BaseAnimatableReference referenceKey in action.animatables) {
                    var oldReference = oldreferences.Find(x => x.GetKey() == referenceKey.GetKey());

                    AnimatableReference newReference = new AnimatableReference(referenceKey.GetKey());
                    if (oldReference != null) {
                        if (oldReference.target.component != null) {
                            newReference.target.component = oldReference.target.component;
                        } else {
                            newReference.target.External_UpdateId(oldReference.target.ComponentID);
                        }
                    } else {
                        newReference.target.component = referenceKey.target.component;
                    }
                    animatables.Add(newReference);
                }
            }
        }

        /// <summary>
        /// Needs a non-null action. A key equal to the action's target reference key is bound to
        /// the main target instead of the reference's own component.
        /// </summary>
        protected void OnAnimatableReferenceKeyAdded(BaseAnimatableReference reference) {
            AnimatableReference newAnimatable = new AnimatableReference(reference.GetKey(), reference.target.component);
            animatables.Add(newAnimatable);

            if (reference.GetKey() == action.targetReferenceKey) {
                newAnimatable.target.component = mainTarget.component;
            }
        }

        protected void OnAnimatableReferenceKeyRemoved(BaseAnimatableReference reference) {
            animatables.Remove(animatables.Find(x => x.key == reference.GetKey()));
        }

        /// <summary>
        /// False covers several cases: an action that is not a live action, one without direct
        /// assignment, and an assignment that reports failure.
        /// </summary>
        internal virtual bool PlayDirectDataAssignmentIfAvailable(TimeLong time, ReadOnlySpan<BaseAnimatableReference> animatables) {
            BaseLiveAction liveAction = action as BaseLiveAction;
            if (liveAction != null && liveAction.HasDirectDataAssignment && liveAction.DirectDataAssignment(animatables, time)) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removing the handler before adding it keeps one subscription on the main target when
        /// this runs more than once after the constructor's subscription.
        /// </summary>
        public virtual void Deserialize(IWorldOfEntities world) {
            this.animatables.ForEach((a) => a.Deserialize(world));
            this.mainTarget.Deserialize(world);

            mainTarget.onValueChange -= MainTarget_onValueChange;
            mainTarget.onValueChange += MainTarget_onValueChange;

            //Maintain backward compatibility
            if (curveShortcuts == null) {
                curveShortcuts = new EventList<CurveReference>();
            }
        }

        /// <summary>
        /// On a miss the key falls back to the entity's name while the result is false, so callers
        /// must check the return value, not the key.
        /// </summary>
        public bool TryGetKeyForAnimatable(AnimatableComponent animatable, out string key) {
            if (animatables.Count > 0) {
                AnimatableReference searchState = animatables.Find((l) => l.target.component == animatable);
                if (searchState != null) {
                    key = searchState.key;
                    return true;
                }
            }
            key = animatable.entity.name;
            return false;
        }

        /// <summary>
        /// Returns null when the layer has no action.
        /// </summary>
        public T[] GetConstraints<T>() where T : BaseConstraint {
            return action?.baseConstraints.GetConstraintsByType<T>() ?? null;
        }

        /// <summary>
        /// Returns null when there is no action or no entity. Otherwise it keeps constraints of
        /// type T whose root equals the entity's animatable key and whose path begins with the
        /// entity's path under that animatable.
        /// </summary>
        public T[] GetConstraints<T>(Entity entity) where T : BaseConstraint {
            // Check that the layer has an action
            if (action == null) {
                _logger.Error($"GetConstraints<T>: Layer have no action.");
                return null;
            }

            if (entity == null) {
                _logger.Error("GetConstraints<T> : Entity is null");
                return null;
            }

            List<T> constraintsForEntityInAnimtable = new List<T>();
            String entityPathInAnimatable = "";
            String referencedAnimatableComponent = "";
            AnimatableComponent animatableComponent = entity?.GetComponentInParent<AnimatableComponent>();
            if (animatableComponent != null) {
                if (TryGetKeyForAnimatable(animatableComponent, out referencedAnimatableComponent)) {
                    entityPathInAnimatable = animatableComponent.GetPathForEntity(entity);
                }
            }

            // This stays empty only when no parent AnimatableComponent is found, since a failed
            // key lookup still fills in the entity's name.
            if (referencedAnimatableComponent == "") {
                _logger.Error(entity.name + " path unresolved.");
                return constraintsForEntityInAnimtable.ToArray();
            }

            foreach (T constraint in action.baseConstraints.GetConstraintsByType<T>()) {
                constraint.GetComponentReference(out String path, out String animRootString);

                // The Contains check first guarantees that path is at least as long as the prefix,
                // so Substring cannot run past its end.
                if (animRootString == referencedAnimatableComponent && path.Contains(entityPathInAnimatable) && path.Substring(0, entityPathInAnimatable.Length) == entityPathInAnimatable) {
                    constraintsForEntityInAnimtable.Add(constraint);
                }
            }

            return constraintsForEntityInAnimtable.ToArray();
        }

        /// <summary>
        /// Returns the first matching existing constraint; otherwise it creates one and adds it to
        /// the action.
        /// </summary>
        public T AddConstraintIfNotExist<T>(Entity entity, List<object> bundledCommands = null) where T : BaseConstraint, new() {
            T[] constraint = GetConstraints<T>(entity);
            return constraint.Length != 0 ? constraint[0] : AddConstraint<T>(entity, bundledCommands);
        }

        /// <summary>
        /// Throws when the entity's animatable is not listed in this layer. The constraint stores
        /// the path from the animatable to the entity's component of the constraint's type,
        /// together with the animatable's key as the root.
        /// </summary>
        private T AddConstraint<T>(Entity entity, List<object> bundledCommands) where T : BaseConstraint, new() {
            // Check to see if the animatable component is supported by this layer
            AnimatableComponent animatableComponent = entity.GetComponentInParent<AnimatableComponent>();
            if (!TryGetKeyForAnimatable(animatableComponent, out String key)) {
                throw new NotImplementedException(animatableComponent?.Name + " is not referenced in " + FriendlyName);
            }

            // Prepare the constraint
            T constraint = new T();
            EntityComponent component = entity.GetComponent(constraint.GetConstraintComponentType());
            string animRootString = key;
            string pathToEntity = animatableComponent.GetPathForComponent(component);
            constraint.SetComponentReference(pathToEntity, animRootString);

            // Log new constraint
            _logger.Information("New " + typeof(T).ToString() + " for " + animRootString + "|" + pathToEntity);

            // Add constraint to action and return it 
            action.AddConstraint(constraint);
            return constraint;
        }

        /// <summary>
        /// Only the key and the bound component are copied into new references, so the two layers
        /// never share reference objects.
        /// </summary>
        public void CloneAnimatables(BaseLayer sourceLayer) {
            animatables.Clear();
            foreach (var sAnim in sourceLayer.animatables) {
                animatables.Add(new AnimatableReference(sAnim.GetKey(), sAnim.target.component));
            }
        }

        /// <summary>
        /// Removes the main target handler that the constructor and Deserialize add.
        /// </summary>
        public virtual void Dispose() {
            mainTarget.onValueChange -= MainTarget_onValueChange;
        }

        public void SetGuid(Guid guid) {
            this.guid = guid;
        }

        /// <summary>
        /// Stops at the first reference that has a T and returns false when none does.
        /// </summary>
        public bool TryGetFirstLayerLiveInputComponent<T>(out T liveInputComponent) where T : BaseLiveInputComponent {
            liveInputComponent = null;
            foreach (var animatableReference in animatables) {
                if (animatableReference.TryGetTargetEntityComponentWithInterface(out liveInputComponent)) {
                    break;
                }
            }
            return liveInputComponent != null;
        }

        /// <summary>
        /// The HashSet collapses duplicates when several references reach the same component, so
        /// the result has no guaranteed order.
        /// </summary>
        public IEnumerable<T> GetAllLayerLiveInputComponents<T>() where T : BaseLiveInputComponent {
            HashSet<T> inputs = new HashSet<T>();
            foreach (var animatableReference in animatables) {
                if (animatableReference.TryGetTargetEntityComponentWithInterface(out T component)) {
                    inputs.Add(component);
                }
            }
            return inputs;
        }
    }
}
