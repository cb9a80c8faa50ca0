/*
 * Binds an animation clip to one actor. The clip keeps a serialized root position, rotation and
 * scale, moves the actor's root there when the clip is entered, and puts the earlier pose back
 * when the clip is left. GetLayerRole classifies layers from their constraints and live-input
 * targets, and the role accessors all go through GetLayerByRole's flag subset match. Device
 * entities, locomotion state and snap-spacing settings are then read from the matched layers and
 * their TimeAction curves. Deserialize patches the SmartsuitPro layer after loading, and
 * root-layer keying is handed to ActorClipExtensions.
 */
using EntityTypes;
using Entities.Animation.Actions;
using Entities.Animation.Constraints;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Layers;
using Entities.Animation.Layers.PostProcess;
using Entities.Components.Animation.IK;
using Entities.Components.LiveInput;
using Entities.Helper;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using MessagePack;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Entities.Synchronization;
using System.Linq;
using Entities.Components;
using Entities.Extensions;
using EntityTypes.Color;


namespace Entities.Animation
{
    [MessagePackObject]
    public class ActorClip : AnimationClip, IActorClip
    {
        /// <summary>
        /// The three root setters further down pass these strings to the Syncable attribute as
        /// their names.
        /// </summary>
        public const string SET_ROOT_TRANSFORM_POSITION = "set_root_transform_position";
        public const string SET_ROOT_TRANSFORM_ROTATION = "set_root_transform_rotation";
        public const string SET_ROOT_TRANSFORM_SCALE = "set_root_transform_scale";

        /// <summary>
        /// MessagePack stores these under the given key strings, not the property names. Renaming a
        /// property keeps stored data readable, but changing a key string does not.
        /// </summary>
        [Key("simulationState")] public SensorBodyModelRuntimeData sensorBodyModelRuntimeData { get; set; }
        [Key("simulationTrimState")] public SensorBodyModelRuntimeData sensorBodyModelRuntimeDataTrimmed { get; set; }

        /// <summary>
        /// Stored root pose used by ApplyStoredRootTransform, with position and rotation in world
        /// space and scale in local space. The defaults are the same neutral values that
        /// ApplyStoredRootTransform falls back to.
        /// </summary>
        [Key("rootPosition")] public System.Numerics.Vector3 rootPosition { get; set; } = System.Numerics.Vector3.Zero;
        [Key("rootRotation")] public System.Numerics.Quaternion rootRotation { get; set; } = System.Numerics.Quaternion.Identity;
        [Key("rootScale")] public System.Numerics.Vector3 rootScale { get; set; } = System.Numerics.Vector3.One;

        //( Keeper for root so we can restore the transform when the clip is exited)
#pragma warning disable CS0618 // Type or member is obsolete
        [Obsolete("See https://issues.example/ENG-1375/remove-roottransformkeeper")]
        [IgnoreMember] private readonly Transform _rootTransformKeeper = new Transform();
#pragma warning restore CS0618 // Type or member is obsolete

        /// <summary>
        /// MessagePack uses this parameterless constructor, and it leaves the root pose at the
        /// property defaults.
        /// </summary>
        [SerializationConstructor]
        // ReSharper disable once UnusedMember.Global
        public ActorClip()
        {
        }

        public ActorClip(NewtonComponent mainTarget)
        {
            // The null-conditional passes null to SetMainTarget when no component is given.
            SetMainTarget(mainTarget?.animatableComponent);
        }

        /// <summary>
        /// Runs the base entry first. It then sets the kinematic model's input control weight to
        /// zero, adding the model if the actor has none, and swaps in the stored root pose.
        /// </summary>
        internal override void OnClipEnter()
        {
            base.OnClipEnter();
            NewtonComponent newtonComponent = GetMainTargetNewton();
            KinematicModelComponent kinematicModelComponent = newtonComponent?.GetOrAddIfNotExistKinematicModel();

            if (kinematicModelComponent != null)
                kinematicModelComponent.SetInputControlWeight(0f);

            TransformComponent transformComponent = newtonComponent?.entity?.root?.transform;

            // Without a root transform nothing is captured, so the keeper keeps whatever it held
            // before.
            if (transformComponent == null)
                return;

            // The current pose must be captured before ApplyStoredRootTransform overwrites it. In
            // the reverse order, OnClipLeave would restore the clip's own pose instead of the
            // actor's earlier one.
            _rootTransformKeeper.Set(transformComponent.localPosition, transformComponent.localRotation, transformComponent.position,
                transformComponent.rotation, transformComponent.localScale);

            ApplyStoredRootTransform();
        }

        internal override void OnClipLeave()
        {
            // Restores the pose from the keeper that OnClipEnter filled; with no root transform it
            // returns without changes.
            base.OnClipLeave();
            TransformComponent transformComponent = GetMainTargetNewton()?.entity?.root?.transform;

            if (transformComponent == null)
                return;

            // World setters are used, so the restored position and rotation do not depend on the
            // parent's current transform.
            transformComponent.SetWorldPosition(_rootTransformKeeper.position);
            transformComponent.SetWorldRotation(_rootTransformKeeper.rotation);
            transformComponent.localScale = _rootTransformKeeper.lossyScale;
        }

        public void ApplyStoredRootTransform()
        {
            TransformComponent transformComponent = GetMainTargetNewton()?.entity?.root?.transform;

            if (transformComponent == null)
                return;

            // A zero quaternion, such as the all-zero default of the struct, has LengthSquared 0,
            // which is below float.Epsilon and is not a usable rotation. It is replaced with
            // Identity, and the replacement is written back to the property.
            if (rootRotation.LengthSquared() < float.Epsilon)
                rootRotation = System.Numerics.Quaternion.Identity;

            // In the same way a (0,0,0) scale would collapse the actor, so it becomes (1,1,1).
            if (rootScale.LengthSquared() < float.Epsilon)
                rootScale = System.Numerics.Vector3.One;

            // Position and rotation are applied as world values and scale as a local value, which
            // matches what StoreRootTransform records.
            transformComponent.SetWorldPosition(rootPosition);
            transformComponent.SetWorldRotation(rootRotation);
            transformComponent.localScale = rootScale;
        }

        /// <summary>
        /// Captures world position and rotation but local scale, the same mix
        /// ApplyStoredRootTransform writes back. The argument is used without a check, so it must
        /// not be null.
        /// </summary>
        public void StoreRootTransform(TransformComponent transform)
        {
            rootPosition = transform.position;
            rootRotation = transform.rotation;
            rootScale = transform.localScale;
        }

        /// <summary>
        /// Returns whatever TryGetMainTargetEntityComponent leaves in the out parameter. Callers in
        /// this class treat a null result as no actor and return early.
        /// </summary>
        public NewtonComponent GetMainTargetNewton()
        {
            TryGetMainTargetEntityComponent(out NewtonComponent newtonComponent);
            return newtonComponent;
        }

        public TimeActionInstanceLayer GetBodyLayer()
        {
            return GetLayerByRole(LayerRole.Body);
        }

        /// <summary>
        /// HandLeft is Hand | Left = 2 | 8 = 10, and GetLayerRole never assigns HandLeft itself.
        /// The lookup therefore finds a LeftSmartglove layer (2 | 8 | 32 = 42), whose bits include
        /// 10.
        /// </summary>
        public TimeActionInstanceLayer GetLeftHandLayer()
        {
            return GetLayerByRole(LayerRole.HandLeft);
        }

        /// <summary>
        /// HandRight = 2 | 16 = 18, which a RightSmartglove layer (2 | 16 | 32 = 50) matches.
        /// </summary>
        public TimeActionInstanceLayer GetRightHandLayer()
        {
            return GetLayerByRole(LayerRole.HandRight);
        }

        /// <summary>
        /// Face (4) is matched by a JalvorixFace layer (4 | 32 = 36), the only role with the Face
        /// bit that GetLayerRole assigns.
        /// </summary>
        public TimeActionInstanceLayer GetFaceLayer()
        {
            return GetLayerByRole(LayerRole.Face);
        }
        
        /// <summary>
        /// The explicit IActorClip members expose the same lookups typed as BaseLayer, and each
        /// returns the layer from the matching public method.
        /// </summary>
        BaseLayer IActorClip.GetBodyLayer()
        {
            return GetBodyLayer();
        }

        BaseLayer IActorClip.GetLeftHandLayer()
        {
            return GetLeftHandLayer();
        }

        BaseLayer IActorClip.GetRightHandLayer()
        {
            return GetRightHandLayer();
        }

        BaseLayer IActorClip.GetFaceLayer()
        {
            return GetFaceLayer();
        }
        /// <summary>
        /// Only layers classified as SmartsuitPro match 33 (1 | 32); a plain Body layer (1) lacks
        /// bit 32.
        /// </summary>
        public TimeActionInstanceLayer GetSmartsuitProLayer()
        {
            return GetLayerByRole(LayerRole.SmartsuitPro);
        }

        public TimeActionInstanceLayer GetLeftSmartgloveLayer()
        {
            return GetLayerByRole(LayerRole.LeftSmartglove);
        }

        public TimeActionInstanceLayer GetRightSmartgloveLayer()
        {
            return GetLayerByRole(LayerRole.RightSmartglove);
        }

        public TimeActionInstanceLayer GetJalvorixFaceCaptureLayer()
        {
            return GetLayerByRole(LayerRole.JalvorixFace);
        }

        /// <summary>
        /// CoilPro = 32 | 128 = 160. No other role that GetLayerRole assigns carries bit 128, so
        /// only a CoilPro layer matches.
        /// </summary>
        public TimeActionInstanceLayer GetCoilProLayer()
        {
            return GetLayerByRole(LayerRole.CoilPro);
        }

        /// <summary>
        /// Each Has method is a null test on the matching getter and inherits its subset matching.
        /// HasBodyLayer is therefore true for a clip whose only device layer is SmartsuitPro.
        /// </summary>
        public bool HasBodyLayer()
        {
            return GetBodyLayer() != null;
        }

        public bool HasRightHandLayer()
        {
            return GetRightHandLayer() != null;
        }

        public bool HasLeftHandLayer()
        {
            return GetLeftHandLayer() != null;
        }

        public bool HasFaceLayer()
        {
            return GetFaceLayer() != null;
        }
        
        public bool HasCoilProLayer()
        {
            return GetCoilProLayer() != null;
        }

        /// <summary>
        /// The tuple order is body, left hand, right hand, face; CoilPro is not part of it.
        /// </summary>
        public (bool bodyLayer, bool leftHandLayer, bool rightHandLayer, bool faceLayer) HasLayers()
        {
            return (HasBodyLayer(), HasLeftHandLayer(), HasRightHandLayer(), HasFaceLayer());
        }

        /// <summary>
        /// Returns the first time-action layer whose role contains every bit of the asked role.
        /// Because HasFlag is a subset test, asking for Body also matches a SmartsuitPro layer
        /// (Body | Jalvorix), so layer order decides ties.
        /// </summary>
        public TimeActionInstanceLayer GetLayerByRole(LayerRole role)
        {
            // Walks layers in GetLayers order and skips any layer that is not a
            // TimeActionInstanceLayer, so a matching role on another layer type is never returned.
            foreach (BaseLayer baseLayer in GetLayers())
            {
                if (baseLayer is not TimeActionInstanceLayer timeLayer)
                    continue;

                // Asking for None (0) makes HasFlag true for every layer, so the first time-action
                // layer is returned.
                if (GetLayerRole(baseLayer).HasFlag(role))
                    return timeLayer;
            }

            return null;
        }

        /// <summary>
        /// Classifies a layer in two passes. The first pass gives Root to a layer with exactly one
        /// animatable and no base constraints. It gives Body when a locomotion or foot-kinematic
        /// constraint sits alongside a toe-bend constraint; otherwise the role stays Other. The
        /// second pass overrides that result when an animatable under a device key targets the
        /// matching live component. The checks run in the order CoilPro, SmartsuitPro, Smartglove,
        /// face capture, and the first hit wins.
        /// </summary>
        public static LayerRole GetLayerRole(BaseLayer layer)
        {
            LayerRole roleToReturn = LayerRole.Other;

            if (layer.animatables.Count == 1 && layer.action.baseConstraints.count == 0)
                roleToReturn = LayerRole.Root;
            else if (layer.GetConstraints<LocomotionLegacyConstraint>() != null ||
                     layer.GetConstraints<FootKinematicConstraint>() != null)
            {
                if (layer.GetConstraints<ToeBendConstraint>() != null)
                    roleToReturn = LayerRole.Body;
            }

            // These key strings match what GetAnimatableKeyByRole returns for the same roles, so
            // the two must change together.
            if (layer.TryGetAnimatableTargetLiveComponent("*CoilPro*", out CoilProComponent _))
                roleToReturn = LayerRole.CoilPro;
            else if (layer.TryGetAnimatableTargetLiveComponent("SmartSuitPro", out SmartsuitProComponent _))
                roleToReturn = LayerRole.SmartsuitPro;
            else if (layer.TryGetAnimatableTargetLiveComponent("Smartglove",
                         out SmartglovesComponent smartGloveComponent))
                roleToReturn = smartGloveComponent.IsRight ? LayerRole.RightSmartglove : LayerRole.LeftSmartglove;
            else if (layer.TryGetAnimatableTargetLiveComponent("FaceCaptureKey",
                         out FaceCaptureComponent _))
                roleToReturn = LayerRole.JalvorixFace;

            return roleToReturn;
        }

        public Entity GetBodyLayerEntity()
        {
            return GetDeviceLayerEntity(LayerRole.Body);
        }

        public Entity GetLeftHandLayerEntity()
        {
            return GetDeviceLayerEntity(LayerRole.HandLeft);
        }

        public Entity GetRightHandLayerEntity()
        {
            return GetDeviceLayerEntity(LayerRole.HandRight);
        }

        public Entity GetFaceLayerEntity()
        {
            return GetDeviceLayerEntity(LayerRole.Face);
        }
        
        public Entity GetCoilProLayerEntity()
        {
            return GetDeviceLayerEntity(LayerRole.CoilPro);
        }

        /// <summary>
        /// Resolves the device entity in two steps. It first looks for a live-input component on
        /// the animatable registered under the role's key. If that fails, it takes the first
        /// animatable in the layer whose target entity carries any BaseLiveInputComponent. It
        /// returns null when the role has no layer or neither step finds an entity.
        /// </summary>
        public Entity GetDeviceLayerEntity(LayerRole layerRole)
        {
            TimeActionInstanceLayer layerInstance = GetLayerByRole(layerRole);

            if (layerInstance == null)
                return null;

            // For example, HandLeft has no case in GetAnimatableKeyByRole, so its key is
            // "*MainTarget*". This holds even though the matched layer was classified as a glove
            // layer through "Smartglove".
            string animatableKey = GetAnimatableKeyByRole(layerRole);
            Entity deviceEntity = null;

            if (layerInstance.TryGetAnimatableTargetWithInterface(animatableKey,
                    out BaseLiveInputComponent baseLiveInputComponent))
            {
                deviceEntity = baseLiveInputComponent.entity;
            }
            else
            {
                // Find returns null when nothing matches, and the null-conditional then skips
                // TryGetTargetEntity, leaving deviceEntity null.
                AnimatableReference animatableReference = layerInstance.animatables.Find((e) =>
                    e.TryGetTargetEntityComponentWithInterface(out BaseLiveInputComponent _));
                animatableReference?.TryGetTargetEntity(out deviceEntity);
            }

            return deviceEntity;
        }

        /// <summary>
        /// Both glove sides share one key and Body maps to "Skeletal". Every other role, including
        /// HandLeft, HandRight, Face and Root, falls back to "*MainTarget*".
        /// </summary>
        public string GetAnimatableKeyByRole(LayerRole role)
        {
            return role switch
            {
                LayerRole.CoilPro     => "*CoilPro*",
                LayerRole.JalvorixFace  => "FaceCaptureKey",
                LayerRole.SmartsuitPro       => "SmartSuitPro",
                LayerRole.LeftSmartglove     => "Smartglove",
                LayerRole.RightSmartglove    => "Smartglove",
                LayerRole.Body        => "Skeletal",
                _ => "*MainTarget*",
            };
        }

        /// <summary>
        /// Checks constraints in a fixed priority: first the LocomotionConstraint on the
        /// SmartsuitPro layer, then the legacy locomotion constraint, then the foot-kinematic
        /// constraint on the body layer. The first constraint found decides the result even when it
        /// is inactive and a later one is active. If none is found the result is false.
        /// </summary>
        public bool IsLocomotionActive()
        {
            if (TryGetLocomotionConstraint(out LocomotionConstraint locomotionConstraint))
            {
                return locomotionConstraint.isConstraintActive;
            }
            else if (TryGetLocomotionLegacyConstraint(out LocomotionLegacyConstraint locomotionLegacyConstraint))
            {
                return locomotionLegacyConstraint.isConstraintActive;
            }
            else if (TryGetFootKinematicConstraint(out FootKinematicConstraint footKinematicConstraint))
            {
                return footKinematicConstraint.isConstraintActive;
            }

            return false;
        }

        public bool TryGetLocomotionConstraint(out LocomotionConstraint locomotionConstraint)
        {
            // The result is null when there is no SmartsuitPro layer, its action is not a
            // TimeAction, or it holds no LocomotionConstraint.
            locomotionConstraint =
                (GetSmartsuitProLayer()?.action as TimeAction)?.GetFirstConstraintByType<LocomotionConstraint>();
            return locomotionConstraint != null;
        }

        public bool TryGetLocomotionLegacyConstraint(out LocomotionLegacyConstraint locomotionLegacyConstraint)
        {
            // GetBodyLayer may return the SmartsuitPro layer, because Body is a subset of its
            // flags.
            locomotionLegacyConstraint = (GetBodyLayer()?.action as TimeAction)?.GetFirstConstraintByType<LocomotionLegacyConstraint>();
            return locomotionLegacyConstraint != null;
        }

        public bool TryGetFootKinematicConstraint(out FootKinematicConstraint footKinematicConstraint)
        {
            footKinematicConstraint = (GetBodyLayer()?.action as TimeAction)?.GetFirstConstraintByType<FootKinematicConstraint>();
            return footKinematicConstraint != null;
        }

        public bool IsToeBendActive()
        {
            return IsNewtonConstraintActive<ToeBendConstraint>();
        }

        public bool IsTreadmillActive()
        {
            return IsNewtonConstraintActive<TreadmillConstraint>();
        }

        /// <summary>
        /// Shared test for constraints on the body layer. The property pattern gives false both
        /// when no constraint of type T exists and when the one found is inactive.
        /// </summary>
        private bool IsNewtonConstraintActive<T>() where T : ComponentConstraint<NewtonComponent>
        {
            T toeConstraintComponent = (GetBodyLayer()?.action as TimeAction)?.GetFirstConstraintByType<T>();
            return toeConstraintComponent is {isConstraintActive: true};
        }

        /// <summary>
        /// Reads only the first key (index 0) of the snap-spacing toggle curve, so later keys never
        /// change the result. It returns false, with isActive false, when the layer, the
        /// TimeAction, the curve or a FloatCurve is missing.
        /// </summary>
        public bool TryGetIsSnapSpaceActive(out bool isActive)
        {
            string componentPath = "*MainTarget*";
            string propertyName = "!.LocomotionComponent.UseSnapSpacing";

            // Comparing with true turns the null from a missing layer or action into false.
            if ((GetSmartsuitProLayer()?.action as TimeAction)?.TryGetFCurve(componentPath,
                    propertyName, out IAnimationCurve sensitivityAnimationCurve) == true)
            {
                if (sensitivityAnimationCurve is FloatCurve floatCurve)
                {
                    isActive = floatCurve.GetKeyBoolValue(0);
                    return true;
                }
            }

            isActive = false;
            return false;
        }

        /// <summary>
        /// Same lookup as TryGetIsSnapSpaceActive, but for the spacing amount, read as the float
        /// value of key 0. A miss yields 0 and false.
        /// </summary>
        public bool TryGetSnapSpaceValue(out float snapSpaceValue)
        {
            string componentPath = "*MainTarget*";
            string propertyName = "!.LocomotionComponent.SnapSpacing";
            
            if ((GetSmartsuitProLayer()?.action as TimeAction)?.TryGetFCurve(componentPath,
                    propertyName, out IAnimationCurve sensitivityAnimationCurve) == true)
            {
                if (sensitivityAnimationCurve is FloatCurve floatCurve)
                {
                    snapSpaceValue = floatCurve.GetKeyValue(0);
                    return true;
                }
            }

            snapSpaceValue = 0.0f;
            return false;
        }

        public bool IsSnapspacingAllowed()
        {
            // The result is false when there is no body layer entity, no SmartsuitProComponent
            // below it, or its IsSmartsuitPro2 flag is false.
            return GetBodyLayerEntity()?.GetComponentInChildren<SmartsuitProComponent>()?.IsSmartsuitPro2 ?? false;
        }

        public TimeAction GetActionForPoseCorrection()
        {
            // Returns null when there is no SmartsuitPro layer.
            return GetSmartsuitProLayer()?.timeAction;
        }

        /// <summary>
        /// After the base load, patches the SmartsuitPro layer in place. It rebuilds the curve
        /// shortcuts when needed and sets how each shortcut curve evaluates before its first key.
        /// It also moves a first locomotion constraint still on engine Version1 to Version2. Clips
        /// without that layer are left as loaded.
        /// </summary>
        public override void Deserialize(IWorldOfEntities world)
        {
            base.Deserialize(world);

            TimeActionInstanceLayer smartsuitProLayer = GetSmartsuitProLayer();
            if (smartsuitProLayer != null)
            {
                // Rebuilds when the list is empty or any entry uses the "SmartSuitPro" animatable
                // key. Clear then drops every entry, not only the matching ones, and two foot-lock
                // shortcuts on "*MainTarget*" take their place.
                if (smartsuitProLayer.curveShortcuts.Count == 0 || smartsuitProLayer.curveShortcuts.Any(
                        x => x.AnimatableKey == "SmartSuitPro"))
                {
                    smartsuitProLayer.curveShortcuts.Clear();
                    string leftFoot = "@.Root.@.Hips.@.LeftThigh.@.LeftShin.@.LeftFoot.!.BipedGaitFootAnalyzerComponent.isLocked";
                    string rightFoot = "@.Root.@.Hips.@.RightThigh.@.RightShin.@.RightFoot.!.BipedGaitFootAnalyzerComponent.isLocked";
                    smartsuitProLayer.curveShortcuts.Add(new CurveReference("Left Foot", "*MainTarget*",
                        leftFoot, new Color(3154051072u)));
                    smartsuitProLayer.curveShortcuts.Add(new CurveReference("Right Foot", "*MainTarget*",
                        rightFoot, new Color(3137404672u)));
                }

                foreach (CurveReference curveRef in smartsuitProLayer.curveShortcuts)
                {
                    // Each shortcut path that resolves to a FloatCurve gets DefaultValueType
                    // before its first key. Paths with no curve, or with another curve type, are
                    // skipped.
                    if (smartsuitProLayer.timeAction.GetFCurve(curveRef.FullPath) is FloatCurve floatCurve)
                        floatCurve._preInfinityType = InfinityType.DefaultValueType;
                }

                LocomotionConstraint[] locomotionConstraints = smartsuitProLayer.GetConstraints<LocomotionConstraint>();

                // Only the first constraint in the array is checked and upgraded.
                if (locomotionConstraints is not null)
                    if (locomotionConstraints.Length > 0 && locomotionConstraints[0].EngineVersion == LocomotionConstraint.LocomotionEngineVersion.Version1)
                        locomotionConstraints[0].EngineVersion = LocomotionConstraint.LocomotionEngineVersion.Version2;
            }
        }

        public bool HasDiagnosticDeviceLayers()
        {
            // Face layers are not counted here.
            return HasBodyLayer() || HasLeftHandLayer() || HasRightHandLayer();
        }

        public bool HasAnyLiveDeviceLayers()
        {
            // Counts layers of any kind, so any second layer makes this true whatever its role.
            return layers.Count > 1;
        }

        /// <summary>
        /// Returns the existing root layer when one is found, otherwise creates one. The optional
        /// lists receive creation and undo commands only when a layer is created.
        /// </summary>
        public BaseLayer AddRootLayerIfNotExist(List<object> bundledCommands = null,
            List<object> undoBundledCommands = null)
        {
            if (GetLayerByRole(LayerRole.Root) != null)
                return GetRootLayer();

            return AddRootLayer(bundledCommands, undoBundledCommands);
        }

        private BaseLayer AddRootLayer(List<object> bundledCommands, List<object> undoBundledCommands)
        {
            return ActorClipExtensions.AddRootLayer(this, bundledCommands, undoBundledCommands);
        }

        public BaseLayer GetRootLayer()
        {
            return GetLayerByRole(LayerRole.Root);
        }

        public TimeAction GetRootAction()
        {
            return GetLayerByRole(LayerRole.Root)?.timeAction;
        }

        public void KeyRootTransform(System.Numerics.Vector3 worldPosition, List<object> creationBundledCommands,
            List<object> editBundledCommands,
            List<object> undoCreationBundledCommands, List<object> undoEditBundledCommands,
            bool autoCreate = true)
        {
            // The helper also moves the actor's root to worldPosition before keying it.
            ActorClipExtensions.KeyRootTransform(this, worldPosition, creationBundledCommands, editBundledCommands,
                undoCreationBundledCommands, undoEditBundledCommands, autoCreate);
        }

        public void UnKeyRootTransform(List<object> bundledCommands, List<object> undoBundledCommands)
        {
            ActorClipExtensions.UnKeyRootTransform(this, bundledCommands, undoBundledCommands);
        }

        /// <summary>
        /// These setters only change the stored pose. The actor's transform moves only when
        /// ApplyStoredRootTransform runs.
        /// </summary>
        [Syncable(SET_ROOT_TRANSFORM_POSITION)]
        public void SetRootTransformPosition(System.Numerics.Vector3 position)
        {
            this.rootPosition = position;
        }

        [Syncable(SET_ROOT_TRANSFORM_ROTATION)]
        public void SetRootTransformRotation(System.Numerics.Quaternion rotation)
        {
            this.rootRotation = rotation;
        }

        [Syncable(SET_ROOT_TRANSFORM_SCALE)]
        public void SetRootTransformScale(System.Numerics.Vector3 scale)
        {
            this.rootScale = scale;
        }

        /// <summary>
        /// Flags enum in which composite roles are unions of the basic bits, for example
        /// SmartsuitPro = Body | Jalvorix = 1 | 32 = 33. A new role must not be a subset of another
        /// one, or GetLayerRole lookups will match the wrong layer.
        /// </summary>
        [Flags]
        public enum LayerRole
        {
            [Description("None")]
            None = 0,
            [Description("Body")]
            Body = 1 << 0,
            [Description("Hand")]
            Hand = 1 << 1,
            [Description("Face")]
            Face = 1 << 2,
            [Description("Global Positioning")]
            GlobalPos = 1 << 7,
            [Description("Root")]
            Root = 1 << 8,

            /// <summary>
            /// Left, Right and Jalvorix carry no Description and act as modifier bits for the
            /// composite roles. Other is the default that GetLayerRole returns.
            /// </summary>
            Left = 1 << 3,
            Right = 1 << 4,
            Jalvorix = 1 << 5,
            Other = 1 << 6,

            [Description("Left hand")]
            HandLeft = Hand | Left,
            [Description("Right hand")]
            HandRight = Hand | Right,
            
            [Description("Smartsuit Pro")]
            SmartsuitPro = Body | Jalvorix,
            [Description("Smartglove")]
            Smartglove = Hand | Jalvorix,
            
            /// <summary>
            /// LeftSmartglove = 2 | 32 | 8 = 42 and RightSmartglove = 2 | 32 | 16 = 50, and both
            /// share the Smartglove description.
            /// </summary>
            [Description("Smartglove")]
            LeftSmartglove = Smartglove | Left,
            [Description("Smartglove")]
            RightSmartglove = Smartglove | Right,
            
            [Description("Jalvorix Face Capture")]
            JalvorixFace = Face | Jalvorix,
            
            /// <summary>
            /// 1 &lt;&lt; 7 is the GlobalPos bit, so CoilPro = 32 | 128 = 160.
            /// </summary>
            [Description("Jalvorix Coil Pro")]
            CoilPro = Jalvorix | (1 << 7),
        }
    }
}
