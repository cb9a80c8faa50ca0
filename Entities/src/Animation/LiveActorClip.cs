/*
 * Drives a Newton-backed actor from live capture devices. The clip holds serialized references to
 * the paired input components (body, left and right gloves, face and coil) and to the live actions
 * they feed. Each device layer except the coil one is found by matching a layer's action instance
 * against those references. Each device setter stores the component and the action, and when given
 * a command list it also appends property-path and guid pairs that describe the change.
 * Layer-order helpers count which device actions are present to pick an insert index above the
 * root layer at index 0. Deserialize moves the obsolete Smartsuit Pro references into the
 * body-capture ones, and ResolveDependencies re-resolves every reference against the world.
 */
using Entities.Abstractions.Helper;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Components.Locomotion;
using Entities.Components.Reference;
using Entities.ExposedDetails;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Vector3 = System.Numerics.Vector3;

namespace Entities.Animation
{
    [MessagePackObject]
    public class LiveActorClip : BaseClip, IActorClip
    {
        [IgnoreMember]
        private readonly ILogger _logger;
        public const string COILPRO_LAYER = "Coil Pro";

        // Deprecated:
        [System.Obsolete("This method is kept for backwardscompatibility and is used for applying legacy messages to pairedSmartsuitPro")]
        public void SetPariedSmartsuitPro(SmartsuitProComponent component, System.Guid guid)
        {
            if (guid == System.Guid.Empty) { pairedBodyCapture.component = null; return; } //explictly ignore null denotions of the id, as we should only set in this pathway.
            // When a guid arrives without a resolved component, only the id is stored through
            // External_UpdateId, and a later Deserialize resolves it. All three branches of this
            // legacy setter write pairedBodyCapture, not pairedSmartsuitPro.
            if (component == null) { pairedBodyCapture.External_UpdateId(guid); return; }
            pairedBodyCapture.component = component;
        }

        /// <summary>
        /// Not serialized. It is changed only through SetInBackgroundState, which also forwards the
        /// new state to the paired actions.
        /// </summary>
        [IgnoreMember]
        public bool IsInBackgroundMode { get; private set; }

        /// <summary>
        /// The actor's physics component. Its animatableComponent becomes mainTarget in the
        /// constructor and also becomes the main target of the Coil Pro layer.
        /// </summary>
        [Key("newton")]
        [ExposedProperty("Newton")]
        public ComponentReference<NewtonComponent> newton { get; set; } = new ComponentReference<NewtonComponent>();

        /// <summary>
        /// Legacy pairing that is still read from stored data. When both this and
        /// liveSmartsuitproAction resolve, Deserialize moves them into the body-capture references
        /// and clears them.
        /// </summary>
        [System.Obsolete]
        [Key("smartsuitpro")]
        [ExposedProperty("Paired Smartsuit Pro", "SetPariedSmartsuitPro")]
        public ComponentReference<SmartsuitProComponent> pairedSmartsuitPro { get; set; } = new ComponentReference<SmartsuitProComponent>();

        /// <summary>
        /// The ExposedProperty setter name points at SetLiveSmartsuitProAction, which writes into
        /// liveBodyCaptureAction rather than this field.
        /// </summary>
        [System.Obsolete]
        [Key("smartsuitproLiveaction")]
        [ExposedProperty("Live Smartsuit Pro action", "SetLiveSmartsuitProAction")]
        public LiveActionReference<SmartsuitProLiveAction> liveSmartsuitproAction { get; set; } = new LiveActionReference<SmartsuitProLiveAction>();

        [Key("smartgloveleft")]
        [ExposedProperty("Paired Left Smartglove")]
        public ComponentReference<SmartglovesComponent> pairedSmartgloveLeft { get; set; } = new ComponentReference<SmartglovesComponent>();

        [Key("smartgloveleftLiveaction")]
        [ExposedProperty("Live Left Smartglove Action")]
        public LiveActionReference<SmartgloveLiveAction> liveSmartgloveLeftAction { get; set; } = new LiveActionReference<SmartgloveLiveAction>();

        [Key("smartgloveright")]
        [ExposedProperty("Paired Right Smartglove")]
        public ComponentReference<SmartglovesComponent> pairedSmartgloveRight { get; set; } = new ComponentReference<SmartglovesComponent>();

        [Key("smartgloverightLiveaction")]
        [ExposedProperty("Live Right Smartglove Action")]
        public LiveActionReference<SmartgloveLiveAction> liveSmartgloveRightAction { get; set; } = new LiveActionReference<SmartgloveLiveAction>();

        [Key("faceinput")]
        [ExposedProperty("Paired Face Input")]
        public ComponentReference<FaceCaptureComponent> pairedFaceCapture { get; set; } = new ComponentReference<FaceCaptureComponent>();

        [Key("faceinputAction")]
        [ExposedProperty("Live Face Input Action")]
        public LiveActionReference<FaceCaptureLiveAction> liveFaceCaptureAction { get; set; } = new LiveActionReference<FaceCaptureLiveAction>();

        /// <summary>
        /// Typed as the base live-input component so that any body device can be paired.
        /// IsSnapspacingAllowed tests whether it is a Smartsuit Pro.
        /// </summary>
        [Key("bodyinput")]
        [ExposedProperty("Paired Body Input")]
        public ComponentReference<BaseLiveInputComponent> pairedBodyCapture { get; set; } = new ComponentReference<BaseLiveInputComponent>();

        [Key("bodyinputAction")]
        [ExposedProperty("Body Input Action")]
        public LiveActionReference<BaseLiveAction> liveBodyCaptureAction { get; set; } = new LiveActionReference<BaseLiveAction>();

        /// <summary>
        /// Unlike the other references, this one has a private setter. Change its target through
        /// SetCoilProReferences.
        /// </summary>
        [Key("coilProInput")]
        [ExposedProperty("Paired CoilPro Input")]
        public ComponentReference<CoilProComponent> PairedCoilPro { get; private set; } = new ComponentReference<CoilProComponent>();

        [Key("coilProInputAction")]
        [ExposedProperty("CoilPro Input Action")]
        public LiveActionReference<CoilProLiveAction> LiveCoilProAction { get; private set; } = new LiveActionReference<CoilProLiveAction>();

        /// <summary>
        /// Used by MessagePack. It only creates the logger, so every reference stays an empty
        /// default instance until Deserialize or ResolveDependencies fills it.
        /// </summary>
        [SerializationConstructor]
        public LiveActorClip()
        {
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<LiveActorClip>();
        }

        /// <summary>
        /// A null component leaves both newton and mainTarget empty, but a root layer is still
        /// added.
        /// </summary>
        public LiveActorClip(NewtonComponent newtonComponent) : this()
        {
            newton.component = newtonComponent;
            mainTarget.component = newtonComponent?.animatableComponent;
            AddRootLayer();
        }

        public NewtonComponent GetMainTargetNewton()
        {
            // The success flag is discarded, so the method returns whatever value the out
            // parameter holds.
            TryGetMainTargetEntityComponent(out NewtonComponent newtonComponent);
            return newtonComponent;
        }

        public void SetLiveSmartsuitProAction(SmartsuitProLiveAction action, System.Guid guid)
        {
            if (guid == System.Guid.Empty) { liveBodyCaptureAction.SetAction(null); return; } //explictly ignore null denotions of the id, as we should only set in this pathway.
            // When a guid arrives without an action instance, only the id is recorded. Every
            // branch targets liveBodyCaptureAction, which is the same redirection the legacy
            // component setter applies.
            if (action == null) { liveBodyCaptureAction.SetActionID(guid); return; }
            liveBodyCaptureAction.SetAction(action);
        }

        public void SetInBackgroundState(bool enabled)
        {
            // Returns early when the state is unchanged, so the log line and the forwarding happen
            // only on a real change.
            if (IsInBackgroundMode == enabled)
                return;

            Logger.Information($"[{name}] Setting background state to: {enabled}");
            IsInBackgroundMode = enabled;

            // The new state is forwarded to the body action and to both glove actions when they
            // are set. The face and coil actions are not called.
            if (liveBodyCaptureAction.action != null)
                liveBodyCaptureAction.action.SetInBackgroundState(enabled);

            if (liveSmartgloveLeftAction.action != null)
                liveSmartgloveLeftAction.action.SetInBackgroundState(enabled);

            if (liveSmartgloveRightAction.action != null)
                liveSmartgloveRightAction.action.SetInBackgroundState(enabled);
        }

        public bool IsLiveActionPaired(BaseLiveAction liveAction)
        {
            // Compares by reference against the body, glove and face actions. A coil live action
            // therefore returns false here.
            if (liveAction == null)
                return false;

            return liveBodyCaptureAction.action == liveAction ||
                   liveSmartgloveLeftAction.action == liveAction ||
                   liveSmartgloveRightAction.action == liveAction ||
                   liveFaceCaptureAction.action == liveAction;
        }

        public bool HasAnyPairedLiveAction()
        {
            return liveBodyCaptureAction.action != null ||
                   liveSmartgloveLeftAction.action != null ||
                   liveSmartgloveRightAction.action != null ||
                   liveFaceCaptureAction.action != null;
        }

        public bool AreAllPairedLiveActionsLive()
        {
            // Returns false when nothing is paired, even though the checks below would then all
            // pass.
            if (!HasAnyPairedLiveAction())
                return false;

            // With ?. an unpaired slot gives null, and null == false is false, so a missing action
            // counts as passing. Example: body live and both gloves unpaired returns true, while
            // body live and left glove not live returns false.
            if (liveBodyCaptureAction.action?.IsDataReceiverLive() == false)
                return false;

            if (liveSmartgloveLeftAction.action?.IsDataReceiverLive() == false)
                return false;

            if (liveSmartgloveRightAction.action?.IsDataReceiverLive() == false)
                return false;

            if (liveFaceCaptureAction.action?.IsDataReceiverLive() == false)
                return false;

            return true;
        }

        public bool HasDiagnosticDeviceLayers()
        {
            // Counts only the body and hand layers. Face and coil layers do not make this true.
            return HasBodyLayer() || HasLeftHandLayer() || HasRightHandLayer();
        }

        public bool HasAnyLiveDeviceLayers()
        {
            // Layer 0 is the root, so any second layer is taken as a device layer. Exactly one
            // layer returns false.
            return layers.Count > 1;
        }

        public BaseLayer AddRootLayerIfNotExist(List<object> bundledCommands = null, List<object> undoBundledCommands = null)
        {
            // A root layer is added when the list is empty, or when the layer holding the
            // body-capture action sits at index 0. The match is by reference, so if the body
            // action and layer 0's action are both null the index is 0 and a layer is added too.
            if (layers.Count == 0 || layers.FindIndex((e) => e.action == liveBodyCaptureAction.action) == 0)
            {
                return AddRootLayer(bundledCommands, undoBundledCommands);
            }

            return GetRootLayer();
        }

        private BaseLayer AddRootLayer(List<object> bundledCommands = null, List<object> undoBundledCommands = null)
        {
            return ActorClipExtensions.AddRootLayer<LiveActorClip>(this, bundledCommands, undoBundledCommands);
        }

        public BaseLayer GetRootLayer()
        {
            // Layer 0 is treated as the root. Returns null when there are no layers.
            if (layers.Count > 0)
            {
                return layers[0];
            }
            return null;
        }

        public TimeAction GetRootAction()
        {
            if (layers.Count > 0)
            {
                // Direct cast: a null action gives null, and an action of another type throws
                // InvalidCastException.
                return (TimeAction)layers[0].action;
            }
            return null;
        }

        public BaseLayer GetBodyLayer()
        {
            // Returns the first layer whose action is the same instance as the paired body action.
            // The other device lookups below work the same way.
            return layers.Find(e => e.action == liveBodyCaptureAction.action);
        }

        public BaseLayer GetLeftHandLayer()
        {
            return layers.Find(e => e.action == liveSmartgloveLeftAction.action);
        }

        public BaseLayer GetRightHandLayer()
        {
            return layers.Find(e => e.action == liveSmartgloveRightAction.action);
        }

        public BaseLayer GetFaceLayer()
        {
            return layers.Find(e => e.action == liveFaceCaptureAction.action);
        }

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

        public TimeAction GetActionForPoseCorrection()
        {
            // Pose correction works on the body-capture live action. Returns null when no body
            // device action is set.
            return liveBodyCaptureAction.action;
        }

        /// <summary>
        /// Puts a transform key on the rootmost layer of the clip
        /// </summary>
        public void KeyRootTransform(List<object> creationBundledCommands, List<object> editBundledCommands, List<object> undoCreationBundledCommands, List<object> undoEditBundledCommands, bool autoCreate = true)
        {
            // Nothing is keyed when the clip has no resolved main target entity.
            if (!TryGetMainTargetEntity(out Entity entity))
                return;

            // We have to use the Transforms world corrected position. This is after we do
            // skeleton root motion to get the world space output. I.e. otherwise the original animation root motion
            // would conflict with the new root motions we are introducing.
            // Alternatively, we should move SetStaticsToAnimationPose to the first layer of the CaptureLayer
            TransformComponent t = entity.transform;
            KeyRootTransform(t.position, creationBundledCommands, editBundledCommands, undoCreationBundledCommands, undoEditBundledCommands, autoCreate);
        }

        /// <summary>
        /// Puts a transform key on the rootmost layer of the clip
        /// </summary>
        /// <param name="worldPosition"></param>
        public void KeyRootTransform(Vector3 worldPosition, List<object> creationBundledCommands, List<object> editBundledCommands, List<object> undoCreationBundledCommands, List<object> undoEditBundledCommands, bool autoCreate = true)
        {
            // Passes true as the final argument whatever autoCreate holds.
            ActorClipExtensions.KeyRootTransform(this, worldPosition, creationBundledCommands, editBundledCommands, undoCreationBundledCommands, undoEditBundledCommands, true);
        }

        public void UnKeyRootTransform(List<object> bundledCommands, List<object> undoBundledCommands)
        {
            ActorClipExtensions.UnKeyRootTransform(this, bundledCommands, undoBundledCommands);
        }

        #region Serialization
        public override void Deserialize(IWorldOfEntities world)
        {
            // Order matters. The base state and newton are restored first, then the legacy pair,
            // so that the migration can decide whether the body references are read at all.
            base.Deserialize(world);
            newton.Deserialize(world);

            pairedSmartsuitPro.Deserialize(world);
            // The `as` cast gives null when the world is not a WorldBase. What Deserialize then
            // does depends on the reference type.
            liveSmartsuitproAction.Deserialize(world as WorldBase);

            // Migration applies only when both legacy references resolved. The body-capture
            // references then take the legacy values and are not deserialized from their own
            // stored data, and the legacy fields are cleared.
            if (pairedSmartsuitPro.component != null && liveSmartsuitproAction.action != null)
            {
                pairedBodyCapture.component = pairedSmartsuitPro.component;
                pairedSmartsuitPro.component = null;
                this.liveBodyCaptureAction.SetAction(liveSmartsuitproAction.action);
                this.liveSmartsuitproAction.SetAction(null);
            }
            else
            {
                // Without a complete legacy pair, the body references resolve from their own
                // stored ids.
                pairedBodyCapture.Deserialize(world);
                liveBodyCaptureAction.Deserialize(world as WorldBase);
            }

            pairedSmartgloveLeft.Deserialize(world);
            liveSmartgloveLeftAction.Deserialize(world as WorldBase);

            pairedSmartgloveRight.Deserialize(world);
            liveSmartgloveRightAction.Deserialize(world as WorldBase);

            pairedFaceCapture?.Deserialize(world);
            liveFaceCaptureAction?.Deserialize(world as WorldBase);

            // Make sure snapspacing is aware of EngineVersions
            if (this.GetBodyLayer()?.GetConstraints<LocomotionConstraint>() is LocomotionConstraint[] locConstraints && locConstraints.Length > 0 && locConstraints[0].EngineVersion == 0)
            {
                // Only the first locomotion constraint of the body layer is checked. An
                // EngineVersion of 0 is set to 2, and any other value is left unchanged.
                locConstraints[0].EngineVersion = 2;
            }

        }

        public bool TryGetIsSnapSpaceActive(out bool isActive)
        {
            // The curve is found by these key and property-path strings on the body-capture
            // action.
            string mainTargetKey = "*MainTarget*";
            string propertyPath = $"!.{nameof(LocomotionComponent)}.{nameof(LocomotionComponent.UseSnapSpacing)}";

            if (liveBodyCaptureAction.action?.TryGetFCurve(mainTargetKey, propertyPath, out IAnimationCurve curve) == true)
            {
                // Only key 0 is read, as a bool. The method returns false with isActive false when
                // there is no body action, no such curve, no keys, or a curve that is not a
                // FloatCurve.
                if (curve.keyCount > 0 && curve is FloatCurve floatCurve)
                {
                    isActive = floatCurve.GetKeyBoolValue(0);
                    return true;
                }
            }

            isActive = false;
            return false;
        }

        public override void ResolveDependencies(IWorldOfEntities world)
        {
            // Re-resolves every reference against the world, including the Coil Pro pair that
            // Deserialize does not touch.
            base.ResolveDependencies(world);

            newton?.Deserialize(world);
            // A missing or invalid newton is only logged. The method continues rather than
            // throwing.
            if (newton == null || !newton.IsValid)
            {
                _logger.Error("A LiveActorClip has no newton target after ResolveDependencies. This should not be allowed to happen.");
            }

            pairedSmartsuitPro.Deserialize(world);
            // The casts here are direct, so a non-null world that is not a WorldBase throws
            // InvalidCastException. Deserialize uses `as` instead.
            this.liveSmartsuitproAction.Deserialize((WorldBase)world);

            // Unlike Deserialize, this step does not check or migrate the legacy Smartsuit Pro
            // pair. Both sets of references are simply resolved.
            pairedBodyCapture.Deserialize(world);
            this.liveBodyCaptureAction.Deserialize((WorldBase)world);

            pairedSmartgloveLeft.Deserialize(world);
            this.liveSmartgloveLeftAction.Deserialize((WorldBase)world);

            pairedSmartgloveRight.Deserialize(world);
            this.liveSmartgloveRightAction.Deserialize((WorldBase)world);

            pairedFaceCapture.Deserialize(world);
            this.liveFaceCaptureAction.Deserialize((WorldBase)world);

            this.PairedCoilPro.Deserialize(world);
            this.LiveCoilProAction.Deserialize((WorldBase)world);
        }
        #endregion

        public bool TryGetSnapSpaceValue(out float snapSpaceValue)
        {
            string mainTargetKey = "*MainTarget*";
            string propertyPath = $"!.{nameof(LocomotionComponent)}.{nameof(LocomotionComponent.SnapSpacing)}";

            // Same lookup as TryGetIsSnapSpaceActive, but on SnapSpacing. It returns key 0 as a
            // raw float, or 0 and false when that key is unavailable.
            if (liveBodyCaptureAction.action?.TryGetFCurve(mainTargetKey, propertyPath, out IAnimationCurve curve) == true)
            {
                if (curve.keyCount > 0 && curve is FloatCurve floatCurve)
                {
                    snapSpaceValue = floatCurve.GetKeyValue(0);
                    return true;
                }
            }

            snapSpaceValue = 0f;
            return false;
        }

        public bool IsSnapspacingAllowed()
        {
            // True only when the body component is a SmartsuitProComponent whose IsSmartsuitPro2
            // is set. Any other device, or no device at all, gives false.
            if (this.pairedBodyCapture is { } liveInputComponent && 
                liveInputComponent.component is SmartsuitProComponent smartsuitPro)
            {
                return smartsuitPro.IsSmartsuitPro2;
            }

            return false;
        }

        public void PlaybackAnimationPass(TimeLong time)
        {
            NewtonComponent itemphysics = newton.component;
            // Without a Newton component, playback goes ahead. While calibration runs or the actor
            // profile is in edit mode, the whole pass is skipped, including base playback.
            if (itemphysics != null)
                if (itemphysics.isCalibrationInProgress || itemphysics.actorProfileComponent?.IsEditProfileMode == true)
                    return; //do nothing while calibrating
            base.PlaybackAnimationPass(time);
        }

        public void SetBodyCaptureReferences(BaseLiveInputComponent liveInputComponent, BaseLiveAction bodyCaptureLiveAction, List<object> bundledCommands)
        {
            // The component and the action are stored even when bundledCommands is null.
            this.pairedBodyCapture.component = liveInputComponent;
            this.liveBodyCaptureAction.SetAction(bodyCaptureLiveAction);

            // The entries alternate between a property path and a one-element guid string array.
            // Both arguments are dereferenced for their guid, so neither may be null when a list
            // is passed.
            bundledCommands?.AddRange(new object[]
            {
                ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(pairedBodyCapture)), new[] { liveInputComponent.guid.ToString() },
                ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(liveBodyCaptureAction)), new[] { bodyCaptureLiveAction.guid.ToString() },
            });
        }

        public void SetSmartglovesReferences(SmartglovesComponent smartglovesComponent, SmartgloveLiveAction smartgloveLiveAction, List<object> bundledCommands)
        {
            // IsRight picks the side, so smartglovesComponent must be non-null. Both branches
            // record the same kind of path and guid pairs when a list is given.
            if (smartglovesComponent.IsRight)
            {
                this.pairedSmartgloveRight.component = smartglovesComponent;
                this.liveSmartgloveRightAction.SetAction(smartgloveLiveAction);

                if (bundledCommands != null)
                {
                    bundledCommands.AddRange(new object[]
                    {
                        ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(pairedSmartgloveRight)), new[] { smartglovesComponent.guid.ToString() },
                        ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(liveSmartgloveRightAction)), new[] { smartgloveLiveAction.guid.ToString() }
                    });
                }
            }
            else
            {
                this.pairedSmartgloveLeft.component = smartglovesComponent;
                this.liveSmartgloveLeftAction.SetAction(smartgloveLiveAction);

                bundledCommands?.AddRange(new object[]
                {
                    ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(pairedSmartgloveLeft)), new[] { smartglovesComponent.guid.ToString() },
                    ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(liveSmartgloveLeftAction)), new[] { smartgloveLiveAction.guid.ToString() }
                });
            }
        }

        public void SetFaceCaptureReferences(FaceCaptureComponent faceCaptureComponent, FaceCaptureLiveAction faceCaptureLiveAction, List<object> bundledCommands)
        {
            this.pairedFaceCapture.component = faceCaptureComponent;
            // As with the body setter, both arguments must be non-null when bundledCommands is
            // passed, because their guids are read.
            this.liveFaceCaptureAction.SetAction(faceCaptureLiveAction);

            bundledCommands?.AddRange(new object[]
            {
                ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(pairedFaceCapture)), new[] { faceCaptureComponent.guid.ToString() },
                ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(liveFaceCaptureAction)), new[] { faceCaptureLiveAction.guid.ToString() }
            });
        }

        public int CalculateBodyLayerOrder()
        {
            // The body layer always goes directly above the root, at index 1.
            return 1;
        }

        public int CalculateSmartgloveLayerOrder(SmartglovesComponent smartglovesComponent)
        {
            // Starts above the root, steps past a body layer when one is paired, and a right glove
            // also steps past a left glove. Example: body and left glove paired, adding the right
            // glove gives 1 + 1 + 1 = 3.
            int layerOrder = 1;
            layerOrder += this.liveBodyCaptureAction.action != null ? 1 : 0;
            layerOrder += smartglovesComponent.IsRight && this.liveSmartgloveLeftAction.action != null ? 1 : 0;
            return layerOrder;
        }

        public int CalculateCoilProLayerOrder()
        {
            // The Coil Pro layer goes after the body and both gloves. With all three paired the
            // order is 4; with only the gloves it is 3.
            int layerOrder = 1;
            layerOrder += this.liveBodyCaptureAction.action != null ? 1 : 0;
            layerOrder += this.liveSmartgloveLeftAction.action != null ? 1 : 0;
            layerOrder += this.liveSmartgloveRightAction.action != null ? 1 : 0;
            return layerOrder;
        }

        public int CalculateFaceCaptureLayerOrder()
        {
            // The face layer goes after every other device. Example: only a body action paired
            // gives 1 + 1 = 2.
            int layerOrder = 1;
            layerOrder += this.liveBodyCaptureAction.action != null ? 1 : 0;
            layerOrder += this.liveSmartgloveLeftAction.action != null ? 1 : 0;
            layerOrder += this.liveSmartgloveRightAction.action != null ? 1 : 0;
            layerOrder += this.LiveCoilProAction.action != null ? 1 : 0;
            return layerOrder;
        }

        public BaseLayer GetCoilProLayer()
        {
            // Unlike the other lookups, this finds the Coil Pro layer by a
            // SmartglovesCoilProConstraint on its action, not by matching LiveCoilProAction.
            foreach (var layer in this.layers)
            {
                if (layer.action?.GetFirstConstraintByType<SmartglovesCoilProConstraint>() != null)
                {
                    return layer;
                }
            }
            return null;
        }

        public void SetCoilProReferences(CoilProComponent emfComponent, CoilProLiveAction coilProLiveAction, List<object> bundledCommands)
        {
            this.PairedCoilPro.component = emfComponent;
            this.LiveCoilProAction.SetAction(coilProLiveAction);

            // Unlike the other setters, null arguments are allowed here. The guid arrays then hold
            // a null string.
            bundledCommands?.AddRange(new object[]
            {
                ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(PairedCoilPro)), new[] { emfComponent?.guid.ToString() },
                ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, nameof(LiveCoilProAction)), new[] { coilProLiveAction?.guid.ToString() }
            });
        }

        /// <summary>
        /// Adds a Coil Pro layer with liveaction if we have both a CoilProComponent on the left and right hand gloves, passes condition, otherwise it does nothing. Logs an error if the Coil Pro references are missing.
        /// </summary>
        public void CreateCoilProLayer(List<object> bundledCommands)
        {
            // Needs both gloves paired, both reporting Coil Pro availability, and no existing Coil
            // Pro layer. If any check fails, the method returns without logging.
            if (this.pairedSmartgloveLeft.component is not {} pairedglove || 
                this.pairedSmartgloveRight.component is not {} pairedGloveRight || 
                !pairedglove.IsCoilProAvailable() || 
                !pairedGloveRight.IsCoilProAvailable() || 
                HasCoilProLayer())
            {
                return; // Any condition do not pass, return
            }

            _logger?.Information("Adding layer: Coil Pro !");

            // The Coil Pro component and action must already be set, for example through
            // SetCoilProReferences. Otherwise an error is logged and nothing is added.
            if (this.PairedCoilPro.component is not {} emfReference || 
                this.LiveCoilProAction.action is not {} smartgloveEvent)
            {
                _logger.Error("CoilProliveAction event missing! are you in sandbox?");
                return;
            }

            //Resolved these guids, we should allow null values
            var biometricmirrorCmp = emfReference.entity.GetComponent<AnimatableComponent>();
            // The glove targets are found through GetComponentInParent on each glove's entity. The
            // coil target is read from the coil entity itself.
            var spatialComponentLeft = pairedglove.entity.GetComponentInParent<AnimatableComponent>();
            var spatialComponentRight = pairedGloveRight.entity.GetComponentInParent<AnimatableComponent>();

            var smartuitProLayer = new LiveTimeActionReferenceLayer();
            smartuitProLayer.reference.SetAction(smartgloveEvent);
            // newton.component must be set here, or this line throws before anything is added.
            smartuitProLayer.mainTarget.component = this.newton.component.animatableComponent;
            
            var animatableleft = smartuitProLayer.GetAnimatableTarget("*LeftGlove*");
            var animatableRight = smartuitProLayer.GetAnimatableTarget("*RightGlove*");
            var animatableTarget = smartuitProLayer.GetAnimatableTarget(emfReference.animatableKey);

            // The layer must expose slots for both glove keys and for the coil component's
            // animatableKey. This throws before insertion, so a failure leaves the clip's layers
            // unchanged.
            if (animatableleft == null || animatableRight == null || animatableTarget == null)
                throw new System.NullReferenceException("Coil pro animatable references are not setted up properly");

            animatableleft.SetTarget(spatialComponentLeft);
            animatableRight.SetTarget(spatialComponentRight);
            animatableTarget.SetTarget(biometricmirrorCmp);

            lock (((World)emfReference.entity.world).playbacklock) //prevent crash from these commands playing back mid add/remove
            {
                int layerOrder = this.CalculateCoilProLayerOrder();
                // The order is clamped to the layer count. Example: an order of 4 with only 3
                // layers inserts at index 3, the end of the list.
                layerOrder = System.Math.Min(layerOrder, this.layers.Count);
                this.InsertLayer(layerOrder, smartuitProLayer, bundledCommands, null);
            }
        }

        /// <summary>
        /// Removes the coil layer from the target clip.
        /// </summary>
        public void RemoveCoilProLayer(List<object> bundledCommands)
        {
            // Only the first layer carrying the Coil Pro constraint is removed, and the loop
            // returns right after Remove. PairedCoilPro and LiveCoilProAction are left as they
            // are.
            foreach (BaseLayer layer in this.layers)
            {
                if (layer.action?.GetFirstConstraintByType<SmartglovesCoilProConstraint>() != null)
                {
                    _logger?.Information("Contains Coil Pro Layer, Removing..");
                    this.Remove(layer, bundledCommands, null);
                    return;
                }
            }
        }
    }
}
