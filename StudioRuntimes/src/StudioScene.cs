/*
 * Serves as the studio's editing and persistence layer over one loaded World. Public edit methods
 * wrap each change in an ICommand and pass it to Do, which feeds a shared EntitiesCommandManager;
 * when a command is applied, ApplyCommands maps each SerializedPropertyChange to its scene element
 * and RmpAsset and hands the pairs to SceneAPI. LoadWorld must run before editing: it fills the
 * element, folder and clip-group maps, replays stored changes, migrates older data, then hooks
 * world and SceneAPI events. Remote additions, deletions and updates come back through those
 * handlers, and Dispose unhooks what LoadWorld attached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EntitiesUserFunctions.Commands;
using EntitiesUserFunctions.Commands.Clip;
using EntitiesUserFunctions.Commands.CoilPro;
using EntitiesUserFunctions.Commands.CustomCharacterRetargeting;
using EntitiesUserFunctions.Commands.ExposedDetailCommands;
using EntitiesUserFunctions.Commands.LiveInputPairing;
using StudioRuntimes.Exceptions;
using EntitiesUserFunctions.Commands.Transform;
using StudioRuntimes.FileAPI.Scene;
using StudioRuntimes.FileAPI.Scene.Persistence;
using StudioRuntimes.Managers;
using StudioRuntimes.StudioUserFunctions;
using StudioRuntimes.Syncing;
using StudioRuntimes.TransformHandles;
using StudioRuntimes.TransformHandles.CoilPro;
using StudioRuntimes.TransformHandles.Locomotion;
using StudioRuntimes.TransformHandles.Retargeting;
using StudioRuntimes.Utilities;
using Entities;
using Entities.Abstractions.Generics;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Constraints;
using Entities.Animation.Constraints.Collection;
using Entities.Animation.Layers;
using Entities.Animation.TimeTransform;
using Entities.Animator;
using Entities.Character.Humanoid;
using Entities.ExposedDetails.DetailContainers;
using Entities.Pipeline;
using Entities.ExposedDetails.Methods;
using Entities.Connection;
using Entities.Enumerators;
using Entities.Helper;
using Entities.Helper.Debugging;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using Entities.Persistence.Notifications;
using Entities.Persistence.Statistics;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Components.Material;
using static Entities.Events.LiveInputEvents;
using Entities.ExposedDetails.DetailContainers;
using Entities.Helper;
using Entities.Helper.Enums;
using Entities.Persistence.IWorld;
using Entities.Persistence.Notifications;
using Entities.Persistence.Texture;
using EntityTypes;
using EntityTypes.CommandApiTypes;
using EntityTypes.Enums;
using EntityTypes.Folders;
using EntityTypes.Texture;
using EntitiesExporters.Export;
using EntitiesExporters.Helper;
using EntitiesExporters.Importers;
using EntitiesExporters.Importers.FBX;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands.ActorProfile;
using EntitiesUserFunctions.Interfaces;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;
using Serilog;
using Serilog.Context;
using Studio.LiveStreamFrames;

namespace StudioRuntimes;

/// <summary>
/// Holds the loaded World together with lookup maps that tie scene elements, folders and clip
/// groups to their stored RmpAsset records. Nearly every public edit method builds one command
/// object and hands it to Do, so the change lands on the undo stack and is later turned into stored
/// modifications by ApplyCommands. Folder, import and export methods work on the same maps but call
/// SceneAPI directly instead of going through commands.
/// </summary>
public class StudioScene : IStudioSceneCommands, IStudioScene, IStudioCommandStack, IDisposable
{

    private TransformRotationCommand _temporaryCommandRotateTransform = null;

    /// <summary>
    /// Created at the end of each LoadWorld for the world just loaded, and shut down both on a
    /// later reload and in Dispose. GetStudioLiveStreamer throws while this is still null.
    /// </summary>
    private StudioFrameStreamer _liveStreamer;
    /// <summary>
    /// Assigned only by the constructor that takes a logger, where it is given StudioScene as its
    /// log context so every entry from this class carries that source.
    /// </summary>
    protected readonly ILogger _logger;
    /// <summary>
    /// The internal Invoke methods let other code raise this scene's command-API events. Each one
    /// passes this scene as the sender, except InvokeTracker, which passes the World.
    /// </summary>
    internal void InvokeCalibrateCommand(CommandAPICalibrationInput input)
    {
        onCalibrateCommand?.Invoke(this, input);
    }
    internal void InvokeStartRecording(CommandAPIRecordingInput input)
    {
        onStartRecordingCommand?.Invoke(this, input);
    }

    internal void InvokeStopRecording(CommandAPIRecordingInput input)
    {
        onStopRecordingCommand?.Invoke(this, input);
    }

    /// <summary>
    /// The sender here is the World rather than this scene because
    /// World_SetNewtonTrackerAttachment, hooked in LoadWorld, casts the sender to World and returns
    /// without doing anything for any other sender type.
    /// </summary>
    internal void InvokeTracker(CommandAPITrackerInput input)
    {
        onTrackerCommand?.Invoke(world, input);
    }

    internal void InvokeLiveStreamCommand(CommandAPILiveStreamInput input)
    {
        OnLiveStreamCommand?.Invoke(this, input);
    }

    /// <summary>
    /// Undo/Redo implementation
    /// </summary>
    public EventList<StudioSceneCommand> SceneCommands { get; } = new();
    public event EventHandler<CommandAPICalibrationInput> onCalibrateCommand;
    public event EventHandler<CommandAPIRecordingInput> onStartRecordingCommand;
    public event EventHandler<CommandAPIRecordingInput> onStopRecordingCommand;
    public event EventHandler<CommandAPITrackerInput> onTrackerCommand;
    public event EventHandler<CommandAPILiveStreamInput> OnLiveStreamCommand;
    /// <summary>
    /// Raised only when an entry already listed in SceneCommands changes its undo or redo state;
    /// brand new entries reach listeners through the SceneCommands list itself.
    /// </summary>
    public event EventHandler<StudioSceneCommand> onSceneCommandUpdated;
    /// <summary>
    /// Raised through RaiseRemoteChangesApplied when a change coming from elsewhere has been
    /// applied to this scene's world.
    /// </summary>
    public event EventHandler<SerializedPropertyChange> onRemoteChangesApplied;
    /// <summary>
    /// Raised by SceneAPI_onSyncRequested, and only when the asset id in the request maps to a
    /// scene element this scene knows about.
    /// </summary>
    public event EventHandler<SceneElementUpdatedArgs> onSceneElementUpdated;
    /// <summary>
    /// Not raised in this class; the delegate is handed to the retarget and remove-retarget
    /// commands, which receive it as a constructor argument.
    /// </summary>
    public event ActorSkinUpdated onActorRetargetUpdated;

    #region Updated Methods that use undo-redo (called by Studio)

    /// <summary>
    /// The element's current RmpAsset goes into the command with the new name. GetRmpAsset logs an
    /// error and yields null when the element was never mapped, so the command then receives null
    /// for the asset.
    /// </summary>
    public void RenameEntity(Entity entity, string name)
    {
        Do(new RenameEntityStudioCommand(sceneAPI, entity, name, GetRmpAsset(entity)));
    }

    public void RenameClip(AnimationClip clip, string name)
    {
        Do(new RenameClipStudioCommand(sceneAPI, clip, name, GetRmpAsset(clip)));
    }

    public void RenameClipGroup(ClipGroup clipGroup, string name)
    {
        Do(new RenameClipGroupStudioCommand(sceneAPI, clipGroup, name, GetRmpAsset(clipGroup)));
    }

    /// <summary>
    /// The world-space and local-space move methods build the same TransformPositionCommand; the
    /// only difference is the trailing true that the local-space variant passes.
    /// </summary>
    public void MoveTransformInWorldSpace(Entity entity, System.Numerics.Vector3 newPosition)
    {
        Do(new TransformPositionCommand(entity.transform, newPosition));
    }

    public void MoveTransformInLocalSpace(Entity entity, System.Numerics.Vector3 newPosition)
    {
        Do(new TransformPositionCommand(entity.transform, newPosition, true));
    }

    /// <summary>
    /// Same pairing as the move methods: the local-space rotation passes an extra true to
    /// TransformRotationCommand, the world-space one does not.
    /// </summary>
    public void RotateTransformInWorldSpace(Entity entity, System.Numerics.Quaternion newRotation)
    {
        Do(new TransformRotationCommand(entity.transform, newRotation));
    }

    public void RotateTransformInLocalSpace(Entity entity, System.Numerics.Quaternion newRotation)
    {
        Do(new TransformRotationCommand(entity.transform, newRotation, true));
    }


    /// <summary>
    /// Sets the scale vector of the transform. Note, it cannot use (0,0,0) as scale
    /// </summary>
    public void ScaleTransformInLocalSpace(Entity entity, System.Numerics.Vector3 newScale)
    {
        Do(new TransformScaleCommand(entity.transform, newScale));
    }

    /// <summary>
    /// Resets the target local scale to (1, 1, 1)
    /// </summary>
    public void ResetTransformScale(Entity entity) {
        Do(new TransformScaleResetCommand(entity.transform));
    }

    /// <summary>
    /// The key to move is picked by its index within curve, and the command receives both a new
    /// time and a new value for it. AddKey below takes no index, and RemoveKey takes only the
    /// index.
    /// </summary>
    public void ActiveMoveKey(BaseAction parentAction, FloatCurve curve, int index, EntityTypes.TimeLong time, float value)
    {
        Do(new MoveAnimationKeyCommand(parentAction, curve, index, time, value));
    }

    public void AddKey(BaseAction parentAction, FloatCurve curve, EntityTypes.TimeLong time, float value)
    {
        Do(new AddAnimationKeyCommand(parentAction, curve, time, value));
    }

    public void RemoveKey(BaseAction parentAction, FloatCurve curve, int index)
    {
        Do(new RemoveAnimationKeyCommand(parentAction, curve, index));
    }

    /// <summary>
    /// The whole operations list is handed to a single EditBoolCurveCommand, so the batch goes
    /// through Do as one command rather than one per operation.
    /// </summary>
    public void EditBoolCurve(BaseAction action, FloatCurve timeCurve,
        List<EditCurveOperation> operations)
    {
        Do(new EditBoolCurveCommand(action, timeCurve, operations));
    }

    /// <summary>
    /// AddComponent takes the component Type to create, while RemoveComponent takes the existing
    /// component instance.
    /// </summary>
    public void AddComponent(Entities.Entity entity, Type type) {
        Do(new AddComponentCommand(entity, type));
    }

    public void RemoveComponent(EntityComponent component) {
        Do(new RemoveComponentCommand(component));
    }

    public void SetExposedProperty(ExposedLeaf container, object value) {
        Do(new SetExposedPropertyCommand(container, value));
    }

    public void AddToExposedEventListContainer(ExposedEventListContainer container, object value) {
        Do(new AddToExposedEventListContainerCommand(container, value));
    }

    public void MoveInExposedEventListContainer(ExposedEventListContainer container, int fromValue, int toValue) {
        Do(new MoveInExposedEventListContainerCommand(container, fromValue, toValue));
    }

    public void RemoveFromExposedEventListContainer(ExposedEventListContainer container, int value) {
        Do(new RemoveFromExposedEventListContainerCommand(container, value));
    }
    /// <summary>
    /// ExposedMethodManager can return no command for a method; in that case nothing is sent to Do
    /// and nothing reaches the undo stack.
    /// </summary>
    public void ExecuteExposedMethod(BaseExposedMethodContainer method)
    {
        ICommand command = ExposedMethodManager.CreateMethodCommand(method);
        if(command != null) Do(command);
    }

    public void AddConstraint(BaseLayer layer, Type type, EntityComponent component) {
        Do(new AddConstraintCommand(null, layer, type, component));
    }

    public void CreateConstraint(BaseAction action, Type type) {
        Do(new CreateConstraintCommand(action, type));
    }

    public void CreateLayer(AnimationClip take, Type type, string name, AnimatableComponent mainTarget) {
        Do(new CreateLayerCommand(take, type, name, mainTarget));
    }

    public void CreateRelationShipForCurrentValue(EntityComponent component, string localPath) {
        Do(new CreateRelationshipForCurrentValueCommand(component, localPath));
    }

    public void MoveLayer(AnimationClip take, BaseLayer layer, int toIndex) {
        Do(new MoveLayerCommand(take, layer, toIndex));
    }

    public void RemoveConstraint(BaseConstraint baseConstraint, BaseAction baseAction) {
        Do(new RemoveConstraintCommand(baseConstraint, baseAction));
    }


    public void RemoveLayer(AnimationClip take, BaseLayer layer) {
        Do(new RemoveLayerCommand(take, layer));
    }

    public void SetConstraintComponentReference(BaseLayer layer, BaseConstraint constraint,
        IConstraintComponentReference componentReference, EntityComponent entityComponent) {
        Do(new SetConstraintComponentReferenceCommand(layer, constraint, componentReference, entityComponent));
    }

    public void SetConstraintComponentReference(BaseLayer layer, BaseConstraint constraint, IConstraintComponentReference componentReference, Entity entity) {
        Do(new SetConstraintComponentReferenceCommand(layer, constraint, componentReference, entity));
    }

    public void AddConstraintΤοSelectedEntity(BaseClip clip, Type type,
        AnimatableComponent targetAnimatable, EntityComponent targetComponent,
        AnimatableComponent sourceAnimatable, EntityComponent sourceComponent) {
        Do(new AddConstraintToSelectedEntityCommand(clip, type, targetAnimatable, targetComponent, sourceAnimatable, sourceComponent));
    }

    public void RangeChangeCommand(AnimationClip clip, BaseLayer layer, TimeRangeLong newRange) {
        Do(new RangeChangeCommand(clip, layer, newRange));
    }
    public void ClipGroupRangeChangeCommand(ClipGroup clipGroup, TimeRangeLong newRange) {
        Do(new ClipGroupRangeChangeCommand(clipGroup, newRange));
    }

    /// <summary>
    /// A ClipGroup is split into its inner clips, and each inner clip gets its own
    /// PlayRangeChangeCommand with the same newRange through separate Do calls. Example: a group of
    /// three clips produces three commands. Any other player goes to a single command as an
    /// AnimationClip.
    /// </summary>
    public void PlayRangeChangeCommand(IClipPlayer clip, TimeRangeLong newRange) {
        if (clip is ClipGroup clipGroup)
            foreach (AnimationClip innerClip in clip.GetClips())
                Do(new PlayRangeChangeCommand(world, innerClip, newRange));
        else Do(new PlayRangeChangeCommand(world, clip as AnimationClip , newRange));
    }

    public void TimeTransformChangeCommand(AnimationClip clip, BaseTimeActionLayer layer, BaseTimeTransform newTimeTransform) {
        Do(new TimeTransformChangeCommand(world, clip, layer, newTimeTransform));
    }

    public void TrimLayerCommand(AnimationClip clip, BaseTimeActionLayer layer, TimeRangeLong newTrimmedRange) {
        Do(new TrimLayerCommand(world, clip, layer, newTrimmedRange));
    }

    public void StretchLayerCommand(AnimationClip clip, BaseTimeActionLayer layer, TimeRangeLong newRange) {
        Do(new TimeStretchLayerCommand(world, clip, layer, newRange));
    }

    /// <summary>
    /// The check passes when at least one clip of the player has a valid main target, so a group
    /// with one valid clip is accepted. When none qualifies, the user sees an error notification
    /// and no command is issued; no exception is thrown.
    /// </summary>
    public void SetActiveClip(IClipPlayer clipPlayer) {
        
        if(!clipPlayer.GetClips().Exists(clip => clip.HasValidMainTarget())){
            NotificationSystem.Log($"Clip <b>{clipPlayer.name}</b> is missing a valid target Actor.", NotificationType.Error);
         return;
        }
        
        Do(new SetActiveClipCommand(clipPlayer, world));
    }

    /// <summary>
    /// Unlike SetActiveClip, a missing precondition here is reported by throwing
    /// InvalidOperationException rather than through a notification.
    /// </summary>
    public void DeselectActiveClip()
    {
        if(!world.TryGetActiveClip(out var _))
            throw new InvalidOperationException("No active clip to deselect");

        Do(new DeselectActiveClipCommand(world));
    }

    public void SetClipMainTarget(AnimationClip clip, AnimatableComponent newMainTarget)
    {
        Do(new SetClipMainTargetCommand(clip, newMainTarget));
    }

    public void ChangeEntityVisibilityState(AnimatableComponent animatableComponent, EntityVisibilityState entityVisibilityState)
    {
        Do(new ChangeEntityVisibilityCommand(animatableComponent,entityVisibilityState));
    }

    public void ChangeHumanoidMeshVisibilityState(AnimatableComponent animatableComponent, MeshVisibilityState visibilityState)
    {
        Do(new ChangeHumanoidMeshVisibilityCommand(animatableComponent, visibilityState));
    }

    /// <summary>
    /// An empty list returns at once, so no lone visibility command is ever recorded. Otherwise a
    /// ChangeToCalculatedMeshVisibilityState is appended as the last step and everything is wrapped
    /// in one BundledListCommand. The Add changes the caller's list in place.
    /// </summary>
    public void NewtonPairingBundledCommands(List<ICommand> commands, NewtonComponent newtonComponent)
    {
        if(commands.Count == 0) return;
        commands.Add(new ChangeToCalculatedMeshVisibilityState(newtonComponent));
        Do(new BundledListCommand(commands));
    }

    /// <summary>
    /// A null input throws ArgumentNullException. Only SmartsuitProComponent and
    /// SkeletalLiveInputComponent count as body-capture inputs; any other BaseLiveInputComponent
    /// throws NotSupportedException and no command is issued.
    /// </summary>
    public void PairNewtonWithInputDevice(NewtonComponent newtonComponent, BaseLiveInputComponent liveInputComponent)
    {
        if (liveInputComponent is null)
        {
            throw new ArgumentNullException(nameof(liveInputComponent));
        }

        if (liveInputComponent is SmartsuitProComponent or SkeletalLiveInputComponent)
        {
            Do(new PairNewtonWithBodyCaptureCommand(world, newtonComponent, liveInputComponent));
        }
        else
        {
            throw new NotSupportedException($"Provided input is not supported as a live body input: {liveInputComponent}");
        }
    }

    /// <summary>
    /// The glove and face-capture overloads are chosen by the compile-time type of the second
    /// argument, and each issues its own pairing command with the world.
    /// </summary>
    public void PairNewtonWithInputDevice(NewtonComponent newtonComponent, SmartglovesComponent smartglovesComponent)
    {
        Do(new PairNewtonWithSmartglovesCommand(world, newtonComponent, smartglovesComponent));
    }

    public void PairNewtonWithInputDevice(NewtonComponent newtonComponent, FaceCaptureComponent faceCaptureComponent)
    {
        Do(new PairNewtonWithFaceCaptureCommand(world, newtonComponent, faceCaptureComponent));
    }

    /// <summary>
    /// Each unpair method issues a single command for one input slot; RPC_DeleteSceneElement calls
    /// these one by one for every slot that is paired.
    /// </summary>
    public void UnpairNewtonFromBodyCapture(NewtonComponent newtonComponent)
    {
        Do(new UnpairNewtonFromBodyCaptureCommand(world, newtonComponent));
    }

    public void UnpairNewtonFromLeftSmartglove(NewtonComponent newtonComponent)
    {
        Do(new UnpairNewtonFromSmartglovesLeftCommand(world, newtonComponent));
    }

    public void UnpairNewtonFromRightSmartglove(NewtonComponent newtonComponent)
    {
        Do(new UnpairNewtonFromSmartglovesRightCommand(world, newtonComponent));
    }
    public void UnpairNewtonFromFaceCapture(NewtonComponent newtonComponent)
    {
        Do(new UnpairNewtonFromFaceCaptureCommand(world, newtonComponent));
    }

    /// <summary>
    /// Resets the actor to the origin of the coordinate system of the actors entity.
    /// This will also erase any movement, which has been made by a live action or pose, creating a RootPositionCommand.
    /// </summary>
    public void ResetActorPositionToLocalOrigin(NewtonComponent newton)
    {
        Do(new ResetActorPositionToLocalOriginCommand(newton));
    }

    /// <summary>
    /// Goes through a transform handle instead of building a command here: the position is set to
    /// Vector3.Zero with UpdateContinuous and then Commit is called. When the factory cannot supply
    /// a handle, its error message becomes an InvalidOperationException.
    /// </summary>
    public void ResetPositionToWorldOrigin(Entity entity)
    {
        if (TransformHandleFactory.TryRequestPositionHandle(entity, this, out ITransformHandle handle, out string errorMessage)) 
        {
            handle.UpdateContinuous(System.Numerics.Vector3.Zero);
            handle.Commit();        
        } else 
        {
            throw new InvalidOperationException(errorMessage);
        }
    }

    public void SetActorProfileData(Entity actorEntity, ActorProfileData newData)
    {
        Do(new SetActorProfileDataAndNameCommand(actorEntity, newData));
    }

    /// <summary>
    /// Generic form; the treadmill and toe-bend methods below call the same command with a fixed
    /// constraint type.
    /// </summary>
    public void SetActiveConstraint(IActorClip clip, bool active, Type type)
    {
        Do(new SetActiveConstraintCommand(clip, type, active));
    }

    public void SetActiveTreadmill(IActorClip clip, bool active)
    {
        Do(new SetActiveConstraintCommand(clip, typeof(TreadmillConstraint), active));
    }

    public void SetActiveToeBend(IActorClip clip, bool active)
    {
        Do(new SetActiveConstraintCommand(clip, typeof(ToeBendConstraint), active));
    }

    /// <summary>
    /// Every call returns a new handle built from this scene and the clip; no change is made by
    /// this method itself.
    /// </summary>
    public IFloatChangeHandle RequestHandleForStepHeightChange(IActorClip clip)
    {
        return new SnapSpacingStepHeightChangeHandle(this, clip);
    }

    public void SetActiveSnapSpacing(IActorClip clip, bool active)
    {
        Do(new SetActiveSnapSpacingCommand(clip, active));
    }

    public void SetKneePopFilterState(IActorClip clip, bool state)
    {
        Do(new SetKneePopFilterStateCommand(clip, state));
    }

    public void RevertLocomotionFootLocks(BaseLayer baseLayer)
    {
        Do(new LocomotionFootlocksRevertCommand(baseLayer));
    }

    public void UpgradeLocomotionFootLocks(BaseLayer baseLayer)
    {
        Do(new LocomotionFootlocksUpgradeCommand(baseLayer));
    }


    public void SetConstraintProperty(IActorClip clip, Type constraintType, string property, object value)
    {
        Do(new SetConstraintPropertyCommand(clip, constraintType, property, value));
    }

    /// <summary>
    /// Characterizes an entity with a Humanoid component if a valid character is found.
    ///
    /// Boneless Character is always valid but HumanoidComponent will not be attached.
    /// </summary>
    public void CharacterizeEntity(Entity entity)
    {
        Do(new CharacterizeCommand(entity));
    }

    /// <summary>
    /// Both arguments are required. When the actor already has a RetargetedSkinSourceComponent that
    /// targets this exact character, the method returns without issuing a command, so repeating the
    /// request adds nothing to the undo stack. A source that targets a different character falls
    /// through and a new retarget command is issued.
    /// </summary>
    public void AddCustomCharacterRetargeting(NewtonComponent actor, AnimatableComponent character)
    {
        if (actor is null)
        {
            throw new ArgumentNullException(nameof(actor));
        }

        if (character is null)
        {
            throw new ArgumentNullException(nameof(character));
        }

        RetargetedSkinSourceComponent existingSourceComponent = actor.entity.GetComponent<RetargetedSkinSourceComponent>();
        if (existingSourceComponent is not null)
        {
            if (existingSourceComponent.target.component == character)
            {
                // Nothing to do, already retargeted to character
                return;
            }
        }

        Do(new RetargetCustomCharacterToActorCommand(world, actor, character, onActorRetargetUpdated));
    }

    /// <summary>
    /// Throws ArgumentException when the actor has no RetargetedSkinSourceComponent, so callers
    /// must check for retargeting first; RPC_DeleteSceneElement does this through
    /// RetargetingHelper.
    /// </summary>
    public void RemoveCustomCharacterRetargeting(NewtonComponent actor)
    {
        if (actor is null)
        {
            throw new ArgumentNullException(nameof(actor));
        }

        RetargetedSkinSourceComponent existingSourceComponent = actor.entity.GetComponent<RetargetedSkinSourceComponent>();
        if (existingSourceComponent is null)
        {
            throw new ArgumentException("Actor is not retargeted to any custom character");
        }
        
        Do(new RemoveRetargetCustomCharacterFromActorCommand(actor, onActorRetargetUpdated));
    }

    public void ResetCustomCharacterToOrigin(RetargetedSkinConfigurationsComponent character)
    {
        Do(new ResetCustomCharacterToOriginCommand(character));
    }

    public void ChangeRetargetingPositionOffset(RetargetedSkinConfigurationsComponent character, System.Numerics.Vector3 offset)
    {
        Do(new ChangeRetargetedSkinPositionOffsetCommand(character, offset));
    }

    /// <summary>
    /// A new RetargetingConfigurations is built from the character's current configurations and
    /// exactly one flag is changed. Example: ARM_ADJUSTMENTS with false sets only
    /// ApplyArmAdjustments to false and keeps every other value as read. An enum value not listed
    /// throws NotImplementedException before any command is made.
    /// </summary>
    public void ChangeRetargetingConfigurationToggleState(RetargetedSkinConfigurationsComponent character, StudioRetargetingHelper.RetargetingConfigurationToggles toggle, bool state)
    {
        var configs = new RetargetedSkinConfigurationsComponent.RetargetingConfigurations(character.configurations);
        switch (toggle)
        {
            case StudioRetargetingHelper.RetargetingConfigurationToggles.MIRROR_MESH:
                configs.Mirror = state;
                break;
            case StudioRetargetingHelper.RetargetingConfigurationToggles.ROLL_EXTRACTION:
                configs.UseRollExtraction = state;
                break;
            case StudioRetargetingHelper.RetargetingConfigurationToggles.AIM_FOR_THUMB:
                configs.UseAimForThumb = state;
                break;
            case StudioRetargetingHelper.RetargetingConfigurationToggles.SHOULDER_ADJUSTMENTS:
                configs.ApplyShoulderAdjustments = state;
                break;
            case StudioRetargetingHelper.RetargetingConfigurationToggles.NECK_ADJUSTMENTS:
                configs.ApplyNeckAdjustments = state;
                break;
            case StudioRetargetingHelper.RetargetingConfigurationToggles.ARM_ADJUSTMENTS:
                configs.ApplyArmAdjustments = state;
                break;
            case StudioRetargetingHelper.RetargetingConfigurationToggles.THUMB_ADJUSTMENTS:
                configs.ApplyThumbAdjustments = state;
                break;
            default:
                throw new NotImplementedException(toggle.ToString());
        }
        Do(new ChangeRetargetedSkinConfigurationsCommand(character, configs));
    }

    /// <summary>
    /// Returns a new handle for the given float setting on each call; the setting is chosen by the
    /// type argument.
    /// </summary>
    public IFloatChangeHandle RequestHandleForRetargetingConfigurationFloatValue(
        RetargetedSkinConfigurationsComponent character, StudioRetargetingHelper.RetargetingConfigurationFloats type)
    {
        return new RetargetingFloatConfigurationChangeHandle(this, character, type);
    }

    /// <summary>
    /// Same pattern as the toggle method: new configurations built from the current ones, one field
    /// changed, one command issued.
    /// </summary>
    public void ChangeRetargetingConfigurationThumbRotationOffset(
        RetargetedSkinConfigurationsComponent character,
        System.Numerics.Quaternion rotationOffset)
    {
        RetargetedSkinConfigurationsComponent.RetargetingConfigurations configurations =
            new RetargetedSkinConfigurationsComponent.RetargetingConfigurations(character.configurations);
        configurations.ThumbRotationOffset = rotationOffset;
        Do(new ChangeRetargetedSkinConfigurationsCommand(character, configurations));
    }

    public void ChangeRetargetingConfigurationThumbMirrorMode(
        RetargetedSkinConfigurationsComponent character,
        RetargetedSkinConfigurationsComponent.ThumbMirrorMode mode)
    {
        RetargetedSkinConfigurationsComponent.RetargetingConfigurations configurations =
            new RetargetedSkinConfigurationsComponent.RetargetingConfigurations(character.configurations);
        configurations.ThumbMirrorMode = mode;
        Do(new ChangeRetargetedSkinConfigurationsCommand(character, configurations));
    }

    /// <summary>
    /// Reset is expressed as a change to FaceCorrectionConfiguration.DEFAULT, so it is recorded
    /// like any other configuration change.
    /// </summary>
    public void ResetFaceCaptureConfiguration(IActorClip clip)
    {
        Do(new ChangeFaceCaptureConfigurationCommand(clip , FaceCorrectionConfiguration.DEFAULT));
    }

    public void ChangeFaceCaptureConfiguration(IActorClip clip, FaceCorrectionConfiguration config)
    {
        Do(new ChangeFaceCaptureConfigurationCommand(clip, config));
    }

    public void SetCoilUsesCustomHeight(CoilProComponent coil, bool state)
    {
        Do(new SetCoilUseCustomHeightCommand(coil, state));
    }

    public void ChangeCoilProVisibility(CoilProComponent coil, EntityVisibilityState visibilityState)
    {
        // The command receives the AnimatableComponent found on the coil's entity, not the
        // CoilProComponent itself.
        Do(new ChangeCoilProVisibilityCommand(coil.entity.GetComponent<AnimatableComponent>(), visibilityState));
    }

    public void ChangeCoilCaptureSpaceVisibility(CoilProComponent coil, bool state)
    {
        Do(new ChangeCoilCaptureSpaceVisibilityCommand(coil, state));
    }

    public void PlaceCoilProToHaveActorInOrigin(CoilProComponent coil, NewtonComponent actor)
    {
        Do(new PlaceCoilProToHaveActorInOriginCommand(coil, actor));
    }

    public void ResetCoilProToOrigin(CoilProComponent coil)
    {
        Do(new ResetCoilProToOriginCommand(coil));
    }

    public IFloatChangeHandle RequestHandleForCoilProHeightChange(CoilProComponent coilPro)
    {
        return new CoilProHeightChangeHandle(this, coilPro);
    }

    /// <summary>
    /// A null coil throws ArgumentNullException before any other work is done.
    /// </summary>
    public void FlipCoilPro(CoilProComponent coil, bool flipState)
    {
        Entity coilEntity = coil?.entity ?? throw new ArgumentNullException(nameof(coil));

        // In System.Numerics (x, y, z, w) order, the first value is the identity rotation and the
        // second is a half turn about the Z axis.
        System.Numerics.Quaternion defaultRotation = new (0, 0, 0, 1);
        System.Numerics.Quaternion flippedRotation = new (0, 0, 1, 0);
        
        // With an active clip, the rotation command is built without a live action. Without one,
        // it targets the world's CoilProLiveAction and also receives the "*CoilPro*" string. When
        // neither exists, only a warning is logged and nothing is done.
        if (world.TryGetActiveClip(out _))
        {
            Do(new TransformRotationCommand(
                coilEntity.transform, flipState ? flippedRotation : defaultRotation, 
                true, true));
        }
        else
        {
            CoilProLiveAction coilProLiveAction = world.GetCoilProLiveAction();
            if (coilProLiveAction is not null)
            {
                Do(new TransformRotationCommand(
                    coilEntity.transform, flipState ? flippedRotation : defaultRotation, 
                    true, true, coilProLiveAction, "*CoilPro*"));
            }
            else
            {
                _logger.Warning("[FlipCoilPro] GetCoilProLiveAction is null");
            }
        }
    }

    public IFloatChangeHandle RequestHandleForCoilProResidualVolumeThresholdChange(CoilProComponent coilPro)
    {
        return new CoilProResidualVolumeThresholdHandle(this, coilPro);
    }

    public void ChangeCoilProResidualVolumeVisible(CoilProComponent coil, bool isVisible)
    {
        Do(new ChangeCoilProResidualVolumeVisibleCommand(coil, isVisible));
    }

    /// <summary>
    /// The previous options are supplied by the caller rather than read here, and the command
    /// receives the setter callback together with both option sets.
    /// </summary>
    public void ChangeExportOptions(Action<ExportOptions> setExportOptions, ExportOptions newOptions,
        ExportOptions prevOptions)
    {
        Do(new ChangeExportOptionsCommand(setExportOptions, newOptions, prevOptions));
    }

    #endregion

    /// <summary>
    /// The same list object is registered as the CLIP_FOLDER entry in _folderCategoryToList, so
    /// folders added or removed through either reference appear in both.
    /// </summary>
    public EventList<StudioFolder> ClipFolders { get; }

    #region backendComponents

    /// <summary>
    /// The team, project and scene ids are read from sceneAPI on each access and are not cached
    /// here.
    /// </summary>
    public JalvorixTeams.models.ValueObjects.TeamId teamId
    { get
        {
            return sceneAPI.TeamId;
        }
    }

    public JalvorixTeams.models.ValueObjects.ProjectId projectId
    { get
        {
            return sceneAPI.ProjectId;
        }
    }

    public JalvorixTeams.models.ValueObjects.SceneId sceneId
    { get
        {
            return sceneAPI.SceneId;
        }
    }


    public bool isSyncing { get; internal set; } = false;

    #endregion

    #region studioComponents

    /// <summary>
    /// The world loaded.
    /// </summary>
    public World world { get; private set; }

    /// <summary>
    /// Replaced on each LoadWorld and disposed in Dispose; its live-state changes are handled by
    /// LiveActionStatePoller_OnLiveActionLiveChanged.
    /// </summary>
    public LiveActionStatePoller LiveActionStatePoller { get; private set; }
    
    /// <summary>
    /// SdkAnimator for the entire scene. Contains all the sequenced clips.
    /// </summary>
    public WorldAnimatorController worldAnimatorController { get; private set; }

    /// <summary>
    /// An animator for clip-specific animatables, for post processing data.
    /// </summary>
    public PostProcessAnimatorController postProcessController { get; private set; }

    /// <summary>
    /// Calculate some statstics over the livedata in real-time.
    /// </summary>
    public LiveDataStatisticsManager liveStatistics { get; private set; }

    /// <summary>
    /// API to handle the backend local data management
    /// </summary>
    public SceneAPI sceneAPI { get; }
    #endregion

    #region internalVariables
    internal readonly List<RmpAsset> _cachedIncomingDeleteNotifications = new List<RmpAsset>();
    /// <summary>
    /// The central map from each loaded scene element to its stored RmpAsset. Reverse lookups by
    /// asset id, such as GetSceneElement, GetISceneElement and GetRootEntityFromRmpAsset, walk it
    /// entry by entry and return the first match. Entries are overwritten on update, so the value
    /// is the latest record this scene has seen for that element.
    /// </summary>
    internal readonly Dictionary<ISceneElement, RmpAsset> _sceneElementToRmpAsset = new Dictionary<ISceneElement, RmpAsset>();
    /// <summary>
    /// Keyed by the folder's RmpAsset object, so updating a folder's record means removing the old
    /// key and inserting the new one. Lookups by folder go through the values.
    /// </summary>
    internal readonly Dictionary<RmpAsset, StudioFolder> _rmpAssetToFolder = new Dictionary<RmpAsset, StudioFolder>();
    /// <summary>
    /// Keyed by the clip group's own asset id; for groups created here, that is the id of the last
    /// asset in the returned group.
    /// </summary>
    internal readonly Dictionary<AssetId, RmpAssetGroup> _clipGroupAssetIdToRmpAssetGroup = new Dictionary<AssetId,RmpAssetGroup>();

    /// <summary>
    /// Only CLIP_FOLDER is registered, by the constructor. FOLDER acts as "any category" in the
    /// lookup methods and can never be stored here.
    /// </summary>
    private readonly Dictionary<FolderCategory, EventList<StudioFolder>> _folderCategoryToList = new Dictionary<FolderCategory, EventList<StudioFolder>>();

    #endregion

    #region Undo_Redo

    /// <summary>
    /// Entity Command Manager enabling Undo/Redo
    /// Use this to change data in World
    /// </summary>
    private readonly EntitiesCommandManager _entitiesCommandManager = new(false);

    //Entity commands could fail if the studio RMP is not synced. We try to apply them again on Sync
    private readonly List<CommandEventArgs> _cachedFailedCommands = new List<CommandEventArgs>();
    #endregion

    #region Debug

    /// <summary>
    /// These expose the manager's own stacks, so GoToUndoCommand and GoToRedoCommand work directly
    /// on the live stacks.
    /// </summary>
    public Stack<ICommand> UndoStack => _entitiesCommandManager.undoStack;
    public Stack<ICommand> RedoStack => _entitiesCommandManager.redoStack;
    #endregion

    public StudioScene(EntitiesCommandManager entitiesCommandManager)
    {
        _entitiesCommandManager = entitiesCommandManager;
    }

    /// <summary>
    /// Creates the animator controllers, the statistics manager and the ClipFolders list, then
    /// registers ClipFolders as the clip folder category. The World does not exist until LoadWorld
    /// runs.
    /// </summary>
    public StudioScene(ILogger logger, SceneAPI sceneAPI)
    {
        _logger = logger.ForContext<StudioScene>();
        this.sceneAPI = sceneAPI;
        worldAnimatorController = new WorldAnimatorController();
        liveStatistics = new LiveDataStatisticsManager(logger);
        postProcessController = new PostProcessAnimatorController("Studio Scene Post Process");
        ClipFolders = new EventList<StudioFolder>();
        InitializeSupportedFolderCategories();
    }

    /// <summary>
    /// Cleanup the scene, must be called before allocating a new scene or releasing the old.
    /// </summary>
    public void Dispose()
    {
        //destroy the serializer related controllers
        worldAnimatorController.Dispose();
        // Takes down what LoadWorld set up: the poller, the live streamer, the world and its
        // handlers, then the SceneAPI and command-manager handlers, with SceneCommands cleared
        // last. The null checks let Dispose run on a scene whose world was never loaded.
        postProcessController.Dispose();
        if(LiveActionStatePoller is not null)
        {
            LiveActionStatePoller.OnLiveActionLiveChanged -= LiveActionStatePoller_OnLiveActionLiveChanged;
            LiveActionStatePoller.Dispose();
            LiveActionStatePoller = null;
        }
        if (_liveStreamer is not null)
        {
            _liveStreamer.ShutdownLiveStreamingService();
            _liveStreamer = null;
        }
        if (world is not null)
        {
            world.onLiveInput -= World_onLiveInput;
            world.onSetActiveClip -= World_onSetActiveClip;
            world.onClearActiveClip -= World_onClearActiveClip;
            world.Dispose();
            world = null;
        }

        //Remove internal listeners
        this.onTrackerCommand -= World_SetNewtonTrackerAttachment;
        sceneAPI.onSceneAssetAdded -= SceneAPI_onSceneAssetAdded;
        sceneAPI.onSceneAssetDeleted -= SceneAPI_onSceneAssetDeleted;
        sceneAPI.onSceneAssetGroupDeleted -= SceneAPI_onSceneAssetGroupDeleted;
        sceneAPI.onSyncRequested -= SceneAPI_onSyncRequested;

        _entitiesCommandManager.onCommandApplied -= EntitiesCommandManager_onCommandApplied;
        _entitiesCommandManager.onUndoRedoStackUpdated -= _entitiesCommandManager_onUndoRedoStackUpdated;
        SceneCommands.Clear();
    }

    /// <summary>
    /// Called when a live action changes live state, and it acts only when the sender is a World.
    /// Manually paired actions are left alone. Otherwise, if the device has a ghost
    /// NewtonComponent, the new state is mapped to a visibility through the world, and
    /// ChangeGhostVisibility is called only when that differs from the ghost's current visibility,
    /// so an unchanged state costs no call.
    /// </summary>
    private void LiveActionStatePoller_OnLiveActionLiveChanged(object sender, LiveActionLiveChangeArgs e)
    {
        World world = sender as World;
        if(world is not null)
        {
            //0. Check if smartgloves are paired, if so, just skip it
            if (world.IsLiveActionManuallyPaired(e.LiveAction))
            {
                return;
            }
            
            //1. Check Ghost Visibility, as whenever we are not paired in some way, we should be half-invisible 
            if (world.TryGetGhostNewtonComponent(e.LiveAction.DeviceID, out NewtonComponent ghostNewtonComponent))
            {
                EntityVisibilityState newEntityVisibilityState = world.GetGhostVisibilityState(e.NewState);
                if(ghostNewtonComponent.animatableComponent.entityVisibilityState != newEntityVisibilityState)
                {
                    world.ChangeGhostVisibility(ghostNewtonComponent.animatableComponent ,newEntityVisibilityState );
                }
            }
        }
    }

    /// <summary>
    /// Loads a local world into the studio scene.
    /// </summary>
    /// <param name="progress">A progress notification interface of how far the load is, until ready to use.</param>
    public async Task LoadWorld(IProgress<float> progress)
    {
        //Clean up first the LiveActionStatePoller if its used
        if (LiveActionStatePoller is not null)
        {
            LiveActionStatePoller.OnLiveActionLiveChanged -= LiveActionStatePoller_OnLiveActionLiveChanged;
            LiveActionStatePoller.Dispose();
            LiveActionStatePoller = null;
        }

        // SceneAPI supplies the World along with the asset-to-element pairs.
        var sceneData = await sceneAPI.LoadWorld(progress);
        world = sceneData.world;

        foreach (KeyValuePair<RmpAsset, ISceneElement> keyValuePair in sceneData.assetToSceneElement)
        {
            // Folder assets arrive with a null element; AddAssetToAssetMap logs and skips them,
            // and the non-deleted SCENE_FOLDER ones become StudioFolder objects instead.
            AddAssetToAssetMap(keyValuePair.Key, keyValuePair.Value);

            if (keyValuePair.Value is null && !keyValuePair.Key.is_deleted && keyValuePair.Key.AssetType == RmpAssetType.SCENE_FOLDER)
            {
                InitializeSceneFolder(keyValuePair.Key);
            }
        }
        // Runs after every folder exists, so each mapped element that carries a folder id can be
        // placed in its StudioFolder; an element whose folder is missing is only logged.
        ResolveFolderStructure();

        foreach (KeyValuePair<RmpAsset, RmpAssetGroup> keyValuePair in sceneData.clipGroupAssetIdToRmpAssetGroup)
        {
            AddAssetGroupToDictionary(keyValuePair.Key.asset_id, keyValuePair.Value);
        }
        
        EntityStopwatch applyingModificationsTimer = new EntityStopwatch("Applying modifications", true);

        // -1 is passed as the argument, and the stored changes come back as one list. Each change
        // is applied in order; one that fails or throws is logged and skipped, so a single bad
        // record does not stop loading.
        SceneAssetModifications applicableModifications = await sceneAPI.LoadAllApplicablePropertyChanges(-1);

        //Migrate scene to workaround some property changes that can not be recovered from right now.
        if (applicableModifications is not null && applicableModifications.assetChanges.Count != 0)
        {
            for (int i = 0; i < applicableModifications.assetChanges.Count; i++)
            {
                try
                {
                    SerializedPropertyChange changes = applicableModifications.assetChanges[i].propertyChange;
                    if (!world.ApplyChange(changes))
                    {
                        _logger.Error("Failed to apply changes for {AssetId}", applicableModifications.assetChanges[i].id);
                        continue;
                    }
                }
                catch (Exception exception)
                {
                    _logger.Error(exception, "Failed to apply changes for {AssetId}", applicableModifications.assetChanges[i].id);
                }
            }
        }

        //Resolve the intertwined serialized pointers by finding the actual object it points to after synchronization.
        world.ResolveWorldDependencies();
        applyingModificationsTimer.Stop();

        // Starts the list of fixes that are raised as serialized property changes later, once the
        // manager's handlers are attached. Each tuple holds a path, its values and a command,
        // which is null for every fix added here.
        List<(string, object[], ICommand)> serializationFixes = GetMigrateCommands();

        // We need to migrate the animations after the live actions are resolved, so we 
        // don't migrate the default pose. This is fine, since we added the wrong live form
        // to .getaway and allowed Studio to create these default-pose animations until fairly recently
        foreach (var clip in world.animation.sceneAnimationClips)
        {
            // Every layer of a recorded clip must be a TimeActionInstanceLayer; any other layer
            // type aborts LoadWorld with NotSupportedException. For a version 0 action, the
            // migration runs in memory, version becomes 1, and two fixes are queued:
            // migrate_from_0_to_1 with no values, then change_ver_number with the value 1.
            foreach (var layer in clip.GetClips().SelectMany(c => c.GetLayers()))
            {
                if (layer is TimeActionInstanceLayer timeActionInstanceLayer)
                {
                    if (timeActionInstanceLayer.action.version == 0)
                    {
                        timeActionInstanceLayer.action.MigrateFromVersion0ToVersion1();
                        timeActionInstanceLayer.action.version = 1;
                        serializationFixes.Add((
                            SerializedPropertyChange.BuildPath(timeActionInstanceLayer.action.TotalPath, "migrate_from_0_to_1"), Array.Empty<object>(), null));
                        serializationFixes.Add((
                            SerializedPropertyChange.BuildPath(timeActionInstanceLayer.action.TotalPath, "change_ver_number"), new dynamic[] { 1 }, null));
                    }
                }
                else
                {
                    throw new NotSupportedException("AnimX migration only supports TimeActionInstanceLayers in recorded clips");
                }
            }
        }

        // Live actions follow the same version 0 to 1 migration, but any live action that is not a
        // TimeAction aborts loading with NotSupportedException.
        foreach (var singleLiveAction in world.animation.sceneLiveActions)
        {
            if (singleLiveAction is TimeAction timeAction)
            {
                if (timeAction.version == 0)
                {
                    timeAction.MigrateFromVersion0ToVersion1();
                    timeAction.version = 1;
                    serializationFixes.Add((
                        SerializedPropertyChange.BuildPath(timeAction.TotalPath, "migrate_from_0_to_1"), Array.Empty<object>(), null));
                    serializationFixes.Add((
                        SerializedPropertyChange.BuildPath(timeAction.TotalPath, "change_ver_number"), new dynamic[] { 1 }, null));
                }
            }
            else
            {
                throw new NotSupportedException("AnimX migration only supports live actions as TimeActions");
            }
        }

        //Check if any entity has smartgloves components. If so, check if every smartglove component has a GraphInWorldSensor
        foreach (Entity entity in world.Entities)
        {
            // A SmartglovesComponent without an arm sensor in world gets one created now, and the
            // creation is queued as a fix so it is recorded as a property change.
            if (entity.TryGetComponent<SmartglovesComponent>(out SmartglovesComponent smartglovesComponent))
            {
                if (!smartglovesComponent.TryGetArmSensorInWorld(out MCUSensorComponent _))
                {
                    smartglovesComponent.BackwardsCompatibility_CreateArmInWorldSensor();
                    serializationFixes.Add((
                        SerializedPropertyChange.BuildPath(smartglovesComponent.TotalPath, "BackwardsCompatibility_CreateArmInWorldSensor"), Array.Empty<object>(), null));
                }

            }
        }
        
        worldAnimatorController.SetWorld(world, true);

        // The poller is created only after migration and after the animator controller has the
        // world, and it is given the current list of live actions.
        LiveActionStatePoller = new LiveActionStatePoller(_logger, world, world.animation.sceneLiveActions);
        LiveActionStatePoller.OnLiveActionLiveChanged += LiveActionStatePoller_OnLiveActionLiveChanged;

        // A failure to start the live input check is logged and does not stop loading.
        try
        {
            world.StartLiveInputCheck();
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error while trying to start liveinput check after loading world");
        }

        // Removing before adding keeps exactly one subscription of each handler when LoadWorld
        // runs more than once on the same scene.
        _entitiesCommandManager.onCommandApplied -= EntitiesCommandManager_onCommandApplied;
        _entitiesCommandManager.onUndoRedoStackUpdated -= _entitiesCommandManager_onUndoRedoStackUpdated;
        _entitiesCommandManager.onCommandApplied += EntitiesCommandManager_onCommandApplied;
        _entitiesCommandManager.onUndoRedoStackUpdated += _entitiesCommandManager_onUndoRedoStackUpdated;
        // Issued directly on the manager with the scene id, before any world event is hooked; the
        // note that follows depends on this order.
        _entitiesCommandManager.Do(new OpenSceneCommand(sceneAPI.SceneId.Value));

        // While no clip is active, the scene id selects the residual volume; World_onSetActiveClip
        // switches to the clip's guid and World_onClearActiveClip switches back.
        SetCoilProResidualVolume(sceneAPI.SceneId.Value);

        // Both of these events might call EntitiesCommandManager.Do()
        // thus they cannot be raised until after the OpenSceneCommand had been marked as The Entry
        world.onLiveInput += World_onLiveInput;
        world.onSetActiveClip += World_onSetActiveClip;
        world.onClearActiveClip += World_onClearActiveClip;

        //Set internal listeners
        this.onTrackerCommand += World_SetNewtonTrackerAttachment;
        // SceneAPI events are hooked only once the world and the maps are ready, since their
        // handlers read both.
        sceneAPI.onSceneAssetAdded += SceneAPI_onSceneAssetAdded;
        sceneAPI.onSceneAssetDeleted += SceneAPI_onSceneAssetDeleted;
        sceneAPI.onSceneAssetGroupDeleted += SceneAPI_onSceneAssetGroupDeleted;
        sceneAPI.onSyncRequested += SceneAPI_onSyncRequested;

        // The fixes are raised only after the manager handlers are attached. A
        // MultiplePropertiesPrefix path must be expanded by the manager, because GetSceneElement
        // throws for that prefix.
        foreach (var fix in serializationFixes)
        {
            _entitiesCommandManager.RaiseSerializedPropertyChange(fix.Item1, fix.Item2, fix.Item3);
        }

        // Runs after every handler is attached, since each new clip goes through
        // CreateSceneElement and SceneAPI.
        await CreateMissingLiveActorClips();

        // Any streamer left from an earlier load is shut down before a new one is built for this
        // world.
        _liveStreamer?.ShutdownLiveStreamingService();
        _liveStreamer = new(world, _logger);

        progress?.Report(1f);
    }

    /// <summary>
    /// Gives each entity with a NewtonComponent that is not an unpaired live-input ghost and has no
    /// live actor clip yet a LiveActorClip of its own. Clips are created and stored one at a time.
    /// Example: an actor entity named "Actor1" gets a clip named "Live Clip (Actor1)".
    /// </summary>
    private async Task CreateMissingLiveActorClips()
    {
        foreach (Entity entity in world.Entities)
        {
            if (!entity.TryGetComponent<NewtonComponent>(out NewtonComponent newton) || newton.IsUnpairedLiveInputGhost() || world.TryGetLiveActorClip(newton, out _))
            {
                continue;
            }

            LiveActorClip clip = new LiveActorClip(newton) { name = $"Live Clip ({newton.entity.name})" };
            await CreateSceneElement(clip, RmpAssetType.CLIP_ANIMXC);
        }
    }

    /// <summary>
    /// Finds smartglove and face-capture live actions that have zero constraints. When the target
    /// entity carries the matching component, InitializeConstraints fills a list with the changes,
    /// and the whole list is queued as one MultiplePropertiesPrefix fix. Actions whose entity lacks
    /// the component are left unchanged.
    /// </summary>
    private List<(string, object[], ICommand)> GetMigrateCommands()
    {
        List<(string, object[], ICommand)> serializationFixes = new List<(string, object[], ICommand)>();

        foreach (BaseLiveAction singleLiveAction in world.animation.sceneLiveActions)
        {
            if (singleLiveAction is SmartgloveLiveAction smartgloveLiveAction
                && smartgloveLiveAction.constraints.count == 0)
            {
                // If a smartglove clip is recorded without any smartglove parameters, (i.e. record LiveMode, with no smartgloves paired)
                // it is not a correct recording, we add constraints for smartgloves
                
                SmartglovesComponent liveComponent = smartgloveLiveAction.liveTargetReference.component.entity.GetComponent<SmartglovesComponent>();
                if (liveComponent is not null)
                {
                    List<object> commands = new List<object>();
                    smartgloveLiveAction.InitializeConstraints(smartgloveLiveAction.liveTargetReferenceKey, liveComponent, commands);
                    serializationFixes.Add(("MultiplePropertiesPrefix", commands.ToArray(), null));
                }
            }

            if (singleLiveAction is FaceCaptureLiveAction facecaptureLiveAction
                && facecaptureLiveAction.constraints.count == 0)
            {
                // If a faceCapture clip is recorded without any faceCapture parameters, (i.e. record LiveMode, with no faceCapture paired)
                // it is not a correct recording, we add constraints for faceCapture

                FaceCaptureComponent liveComponent = facecaptureLiveAction.liveTargetReference.component.entity.GetComponent<FaceCaptureComponent>();
                if (liveComponent is not null)
                {
                    List<object> commands = new List<object>();
                    facecaptureLiveAction.InitializeConstraints(facecaptureLiveAction.liveTargetReferenceKey, liveComponent, commands);
                    serializationFixes.Add(("MultiplePropertiesPrefix", commands.ToArray(), null));
                }
            }
        }

        return serializationFixes;
    }

    private void InitializeSupportedFolderCategories()
    {
        // Only this category is registered, so InitializeSceneFolder's dictionary indexer throws
        // KeyNotFoundException for any other real category.
        _folderCategoryToList.Add(FolderCategory.CLIP_FOLDER, ClipFolders);
    }

    #region StudioScene events
    private void World_onSetActiveClip(object sender, ActiveClipEventArgs args)
    {
        // The post-process controller enters the clip first, then the residual volume is keyed by
        // the clip's guid string.
        postProcessController.EnterClip(args.Clip);
        SetCoilProResidualVolume(args.Clip.guid.ToString());
    }

    private void World_onClearActiveClip(object sender, ActiveClipEventArgs args)
    {        
        // Playback is stopped before the post-process controller leaves the clip, and the residual
        // volume is then keyed by the scene id again.
        worldAnimatorController.StopPlayback();
        postProcessController.LeaveClip(args.Clip);
        SetCoilProResidualVolume(sceneAPI.SceneId.Value);
    }

    /// <summary>
    /// Only a World sender is handled, which is what InvokeTracker supplies; the input's actor
    /// guid, bone index, position, rotation and timeout are passed on unchanged.
    /// </summary>
    private void World_SetNewtonTrackerAttachment(object sender, CommandAPITrackerInput args)
    {
        World world = sender as World;

        if (world is null)
        {
            return;
        }

        world.DoNewtonTrackerAttachment(args.actorGuid, args.boneAttachedIndex, args.position, args.rotation,
            args.timeout, 1f, 1f);
    }
    #endregion

    #region UndoRedoCommands

    /// <summary>
    /// Mirrors manager stack changes into SceneCommands. A cleared undo stack drops every entry
    /// still marked undoable, and a cleared redo stack every redoable one. The updated command is
    /// then added, or updated in place and announced when an equal entry exists. Example:
    /// RedoStackCleared true with a new undoable command removes all redoable entries and adds one
    /// whose action jumps back to that command.
    /// </summary>
    private void _entitiesCommandManager_onUndoRedoStackUpdated(object sender, StackUpdatedEventArgs args)
    {
        //First clear entire stacks if necessary
        if (args.UndoStackCleared)
        {
            SceneCommands.RemoveAll(x => x.IsUndoable);
        }
        if (args.RedoStackCleared)
        {
            SceneCommands.RemoveAll(x => x.IsRedoable);
        }

        //Handle one command
        Action setToCommandAction = GetSceneCommandAction(args);
        StudioSceneCommand existingStudioSceneCommand = SceneCommands.Find(x => x.Equals(args.CommandUpdated));
        if (existingStudioSceneCommand is null)
        {
            SceneCommands.Add(new StudioSceneCommand(args.CommandUpdated, args.IsUndoable, args.IsRedoable, setToCommandAction));
        }
        else
        {
            //Update what we know about Status and going to that command if necessary
            existingStudioSceneCommand.UpdateValues(args.IsUndoable, args.IsRedoable, setToCommandAction);
            onSceneCommandUpdated?.Invoke(this, existingStudioSceneCommand);
        }
        
        SceneCommands.OrderBy(x => x.Timestamp);
    }

    /// <summary>
    /// Undoable is checked before redoable, so a command flagged as both gets the undo jump; a
    /// command flagged as neither gets null.
    /// </summary>
    private Action GetSceneCommandAction(StackUpdatedEventArgs args)
    {
        if (args.IsUndoable)
        {
            return () => GoToUndoCommand(args.CommandUpdated);
        }
        if (args.IsRedoable)
        {
            return () => GoToRedoCommand(args.CommandUpdated);
        }
        return null;
    }

    /// <summary>
    /// Perform an undo-able command (you can undo and redo this action)
    /// </summary>
    /// <param name="command">The undo-able action</param>
    /// <param name="canUndo">Whether the action can be undone</param>
    public void Do(ICommand command, bool canUndo = true)
    {
        // Every edit method in this class ends here; storing the result is done by
        // EntitiesCommandManager_onCommandApplied rather than in this method.
        _entitiesCommandManager.Do(command, canUndo);
    }

    public void Undo()
    {
        _entitiesCommandManager.Undo();

    }

    public void Redo()
    {
        _entitiesCommandManager.Redo();
    }

    public bool CanUndo
    {
        get
        {
            return _entitiesCommandManager.CanUndo;
        }
    }
    
    public bool CanRedo
    {
        get
        {
            return _entitiesCommandManager.CanRedo;
        }
    }

    /// <summary>
    /// Repeatedly calls Undo until targetCommand is reached on the undo stack. The manager's
    /// AllowUndoInitialCommand flag is passed through, while the redo jump always passes true.
    /// </summary>
    public void GoToUndoCommand(ICommand targetCommand)
    {
        StackHelper.PopStackUntilTarget(UndoStack, targetCommand, Undo, _entitiesCommandManager.AllowUndoInitialCommand);
    }

    public void GoToRedoCommand(ICommand targetCommand)
    {
        StackHelper.PopStackUntilTarget(RedoStack, targetCommand, Redo, true);
    }

    #endregion

    /// <summary>
    /// Entity types get OnDeserialize on every entity in the hierarchy before mapping. Folder
    /// assets only become StudioFolder objects and return early. Every other type, such as clips,
    /// is mapped and added to the world as delivered.
    /// </summary>
    private void SceneAPI_onSceneAssetAdded(object sender, SceneAssetEventArgs sceneAssetArgs)
    {
        //2. Add the new SceneElement(and sub entities) to the lookup table.
        var sceneElement = sceneAssetArgs.sceneElement;
        
        //deserialize to set up the Guid for our entities
        RmpAssetType type = sceneAssetArgs.asset.AssetType;

        switch (type)
        {
            case RmpAssetType.ENTITY_ACTOR:
            case RmpAssetType.ENTITY:
            case RmpAssetType.ENTITY_LIGHT:
            case RmpAssetType.ENTITY_CAMERA:
            case RmpAssetType.ENTITY_RETARGETABLE_CHARACTER:
            case RmpAssetType.ENTITY_RETARGETED_ACTOR:
            case RmpAssetType.ENTITY_ATTACHMENT:
                foreach (Entity foundEntity in new AllEntitiesInHierarchyEnumerable(sceneElement as Entity))
                {
                    foundEntity.OnDeserialize();
                }
                break;
            case RmpAssetType.SCENE_FOLDER:
            InitializeSceneFolder(sceneAssetArgs.asset);
                return;
        }

        RPC_AddSceneElement(sceneElement, sceneAssetArgs.asset);
    }

    /// <summary>
    /// A folder asset's id doubles as its folder id. A known folder is unmapped, emptied and
    /// removed from ClipFolders; an unknown one is ignored. Any other asset goes to
    /// RPC_DeleteSceneElement after its element is looked up.
    /// </summary>
    private void SceneAPI_onSceneAssetDeleted(object sender, RmpAsset e)
    {
        //3. Delete the sceneElement, removing and resolving if any dependencies exist
        // Special case for sceneAssetFolder
        if (e.AssetType == RmpAssetType.SCENE_FOLDER)
        {
            StudioFolder folder = FindFolderById(JalvorixTeams.models.ValueObjects.FolderId.FromString(e.asset_id.Value), FolderCategory.FOLDER);
            if (folder is not null)
            {
                RemoveFolderFromFolderMap(e);
                folder.EmptyContents();
                ClipFolders.Remove(folder);
            }
            return;
        }
        var sceneElement = GetSceneElement(e.asset_id);
        RPC_DeleteSceneElement(sceneElement);
    }

    private void SceneAPI_onSceneAssetGroupDeleted(object sender, AssetId assetId)
    {
        DeleteAssetGroup(assetId);
    }

    /// <summary>
    /// Skips the lookup entirely when nobody listens, and raises nothing for an asset id that maps
    /// to no element.
    /// </summary>
    private void SceneAPI_onSyncRequested(object sender, RaiseSyncEventArgs e)
    {
        if (onSceneElementUpdated is not null)
        {
            ISceneElement sceneElement = GetISceneElement(e.asset_id);
            if (sceneElement is not null)
            {
                onSceneElementUpdated(this, new SceneElementUpdatedArgs(sceneElement));
            }
        }
    }
    
    //Deal with RPCs

    private void RPC_AddSceneElement(ISceneElement sceneElement, RmpAsset rmpAsset)
    {
        // The element is mapped even when the world already holds an element with the same guid;
        // only the world Add is skipped in that case, so a repeated notification does not add a
        // duplicate.
        AddAssetToAssetMap(rmpAsset, sceneElement);
        if(world.GetSceneElementByID(sceneElement.guid) == null)
        {
            world.Add(sceneElement);
        }
    }

    /// <summary>
    /// The element is marked as syncing; an actor is unpaired from every paired input and loses its
    /// retargeting, and a character removes the retargeting of the actor it drives. The element
    /// then leaves the world and the map. Unpair and retarget calls go through Do, becoming
    /// separate commands. Any exception notifies the user and is rethrown, and SetSyncingComplete
    /// always runs.
    /// </summary>
    private void RPC_DeleteSceneElement(ISceneElement sceneElement)
    {
        try
        {
            //Clear out the selected syncing event arg action so it doesn't apply to the incoming scene command
            ((IHaveSyncing)sceneElement).SetIsSyncing(true);

            //Check whether entity is retargeted.
            //If so, delete retargetings
            if (sceneElement is Entity entity)
            {
                switch (entity.GetEntityType())
                {
                    case EntityType.Actor:
                        NewtonComponent actor = entity.GetComponent<NewtonComponent>();

                        //Check if this actor has inputs associated to it. If so, unpair them from it to prevent further errors
                        if (actor.IsPairedToBodyCapture())
                        {
                            UnpairNewtonFromBodyCapture(actor);
                        }

                        if (actor.IsPairedToSmartgloveLeft())
                        {
                            UnpairNewtonFromLeftSmartglove(actor);
                        }

                        if (actor.IsPairedToSmartgloveRight())
                        {
                            UnpairNewtonFromRightSmartglove(actor);
                        }

                        if (actor.IsPairedToFaceCapture())
                        {
                            UnpairNewtonFromFaceCapture(actor);
                        }

                        // Checked after the unpair steps, so the retargeting is removed from an
                        // actor that no longer has paired inputs.
                        if (RetargetingHelper.IsRetargetedToCharacter(entity, out _))
                        {
                            RemoveCustomCharacterRetargeting(actor);
                        }
                        break;

                    case EntityType.Character:
                        if (RetargetingHelper.IsRetargetedToActor(entity, out Entity targetActor))
                        {
                            RemoveCustomCharacterRetargeting(targetActor.GetComponent<NewtonComponent>());
                        }
                        break;
                }
            }

            // Dependencies are resolved by the world before the map entry goes, so lookups by
            // asset still work while the world removes the element.
            world.RemoveAndResolveDependencies(sceneElement);
            RemoveAssetFromAssetMap(sceneElement);

            //If for some reason we are not deleting a Live clip through the delete Live Clip command,
            //we want to inform the user we do not want Live Clips to be deleted (except for the clip group case)
            if (sceneElement is not LiveActorClip)
            {
                // A success notice is shown for any element except a LiveActorClip or an
                // AnimationClip that belongs to a clip group.
                if (sceneElement is not AnimationClip animationClip || animationClip.clipGroupReference == null) 
                {
                    NotificationSystem.Log($"Deleted <b>{sceneElement.name}</b> successfully.", NotificationType.Event);
                }
            }
        }
        catch
        {
            NotificationSystem.Log($"One or more issues when trying to delete <b>{sceneElement.name}</b>.", NotificationType.Error);
            throw;
        }
        finally
        {
            //Reset the event handler to ignore these new inner command from application of the RPC
            ((IHaveSyncing)sceneElement).SetSyncingComplete();
        }
    }

    private void DeleteAssetGroup(AssetId assetId)
    {
        RemoveAssetGroupFromDictionary(assetId);
    }

    /// <summary>
    /// A nameless element throws; a guid already present in the world returns false without storing
    /// anything. Group assets take the clip-group path, and awaitFullUpload is passed only there.
    /// An ENTITY_ACTOR with a NewtonComponent in its children is stored first and then gets its
    /// LiveActorClip, and the result returned is that of the clip creation.
    /// </summary>
    public async Task<bool> CreateSceneElement<T>(
                T sceneElement,
                RmpAssetType assetType,
                StudioFolder folder = null,
                IProgress<float> progress = null,
                bool awaitFullUpload = false) where T : ISceneElement
    {
        if (string.IsNullOrEmpty(sceneElement.name))
        {
            throw new Exception("ISceneElement must have a name before persisting it");
        }
        
        if (world.GetSceneElementByID(sceneElement.guid) != null)
        {
            _logger.Error($"An item with the same guid already exists, {sceneElement.name}, {assetType}");
            return false;
        }

        
        //We need to wait for the full upload of the base clip and the scene group asset to finish, when the clip is manually paired
        if (sceneElement.IsGroupAsset())
        {
           return await CreateSceneGroupElementImpl(sceneElement, assetType, folder, progress, awaitFullUpload);
        }

        if (assetType == RmpAssetType.ENTITY_ACTOR && (sceneElement as Entity).TryGetComponentInChildren(out NewtonComponent newton))
        {
            await CreateSceneElementImpl(sceneElement, assetType, folder, progress);

            LiveActorClip liveActorClip = new LiveActorClip(newton) { name = $"Live Clip ({newton.entity.name})" };
            return await CreateSceneElement(liveActorClip, RmpAssetType.CLIP_ANIMXC);
        }

        return await CreateSceneElementImpl(sceneElement, assetType, folder, progress);
    }

    /// <summary>
    /// Progress is reported at 0.2 before the upload, 0.9 once the asset is mapped, and 1 at the
    /// end. Without a folder, the asset is stored with the empty folder id and no folder event
    /// fires. With a folder, the element is added locally and a MOVE event from no folder to that
    /// folder is raised.
    /// </summary>
    private async Task<bool> CreateSceneElementImpl<T>(
        T sceneElement,
        RmpAssetType assetType,
        StudioFolder folder = null,
        IProgress<float> progress = null) where T : ISceneElement
    {
        progress?.Report(0.2f);

        bool success = true;

        JalvorixTeams.models.ValueObjects.FolderId folderId = folder?.folderId ?? JalvorixTeams.models.ValueObjects.FolderId.EmptyFolderId;

        RmpAsset rmpAsset = await sceneAPI.CreateSceneAsset(sceneElement,
            folderId,
            assetType);

        FinalizeSceneElementAsset(sceneElement, rmpAsset);

        progress?.Report(0.9f);

        if (folder is not null)
        {
            folder.AddElementToFolder(sceneElement);
            onSceneElementFolderChangeArgs?.Invoke(this, new SceneElementFolderChangeArgs(sceneElement, null, folder, StudioSceneFolderOperation.MOVE)); 
        }
        progress?.Report(1f);

        return success;
    }

    /// <summary>
    /// ClipGroup is the only group type handled; any other group asset throws
    /// NotSupportedException.
    /// </summary>
    private async Task<bool> CreateSceneGroupElementImpl<T>(T sceneElement, RmpAssetType assetType,
                                                  StudioFolder folder = null, IProgress<float> progress = null,
                                                  bool awaitFullUpload = false) where T : ISceneElement
    {
        if (sceneElement is ClipGroup clipGroup)
        {
            return await CreateClipGroupImpl(clipGroup, assetType, folder, progress, awaitFullUpload);
        }

        throw new NotSupportedException($"SceneElement explicitly type not recognized. Type:{sceneElement.GetType()}");
    }

    /// <summary>
    /// Returns false with no changes when CanBeDeleted refuses. The RmpAsset is read with the
    /// indexer, so an unmapped element throws KeyNotFoundException. Group children, and for an
    /// entity with a NewtonComponent its live actor clip, are deleted first. Only then is the asset
    /// itself deleted, followed by group-record, texture and folder cleanup.
    /// </summary>
    public async Task<bool> DeleteSceneElement(ISceneElement sceneElement)
    {
        if (!sceneElement.CanBeDeleted(this)) return false;

        bool success = true;

        RmpAsset rmpAsset = _sceneElementToRmpAsset[sceneElement];

        //Case of clip group, delete all children scene assets prior to deleting groups and asset groups.
        //order is important in order. Children assets must be deleted prior to deleting the groups
        if (sceneElement.IsGroupAsset())
        {
            ((IHaveSyncing)sceneElement).SetIsSyncing(true);

            // When any child fails, the group's syncing flag is reset and nothing further is
            // deleted; children already deleted stay deleted.
            success = await DeleteSceneElementDependencies(sceneElement);
            if (!success)
            {
                _logger.Warning("Deleting failed for {SceneElement}: aborting", sceneElement.name);
                ((IHaveSyncing)sceneElement).SetIsSyncing(false);
                return false;
            }
        }

        //Case of live actor clip component, delete all children assets prior to deleting the clip.
        //order is important in order. Children assets must be deleted prior to deleting the groups
        if (sceneElement is Entity entity && entity.TryGetComponentInChildren(out NewtonComponent newton))
        {
            // The live actor clip goes through this same method, so its own asset and folder entry
            // are removed before the actor's.
            var liveActorClip = world.GetLiveActorClip(newton);

            success = await DeleteSceneElement(liveActorClip);
            if (!success)
            {
                _logger.Warning("Deleting failed for {SceneElement}: aborting. Could not delete live actor clip",
                    sceneElement.name);
                return false;
            }
        }

        // A failed asset deletion returns false before any group, texture or folder cleanup,
        // leaving the maps unchanged.
        success = await sceneAPI.DeleteSceneAsset(rmpAsset);

        if (!success) return false;

        if (sceneElement.IsGroupAsset())
        {
            // Read by indexer, so a group whose asset group was never recorded throws
            // KeyNotFoundException here.
            RmpAssetGroup rmpAssetGroup = _clipGroupAssetIdToRmpAssetGroup[rmpAsset.asset_id];
            await sceneAPI.DeleteSceneAssetGroup(rmpAssetGroup, rmpAssetGroup.asset_id);
            _clipGroupAssetIdToRmpAssetGroup.Remove(rmpAsset.asset_id);
        }

        if (sceneElement is Entity entityToDelete)
        {
            await DeleteTexturesInEntityHierarchy(entityToDelete, rmpAsset);
        }
        RemoveSceneElementFromFolder(sceneElement, rmpAsset);

        return success;
    }

    /// <summary>
    /// If needed recursively deletes elements nested in ISceneElement based on scenario
    /// </summary>
    /// <returns>Recursively returns this.DeleteSceneElement()</returns>
    private async Task<bool> DeleteSceneElementDependencies(ISceneElement sceneElement)
    {
        // A non-group element leaves the list empty, and WhenAll on an empty list completes at
        // once, so the method returns true.
        List<Task<bool>> taskList = new List<Task<bool>>();
        if (sceneElement is ClipGroup clipGroup)
        {
            foreach (AnimationClip element in clipGroup.GetClips())
            {
                taskList.Add(DeleteSceneElement(element));
            }
        }
        // All clip deletions run at the same time. The result is true only when every one of them
        // succeeds, so a group deletion stops when any clip failed.
        await Task.WhenAll(taskList);
        foreach (Task<bool> task in taskList)
        {
            if (!task.Result)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// For every material component of every entity the enumerable yields, each TextureType present
    /// sends one delete request, awaited one after another, using the root asset id, the current
    /// Unix time and the texture's md5. Example: two materials with three textures each means six
    /// requests in sequence.
    /// </summary>
    private async Task DeleteTexturesInEntityHierarchy(Entity targetEntity , RmpAsset rmpAsset)
    {
        foreach (Entity childEntity in new AllEntitiesInHierarchyEnumerable(targetEntity))
        {
            List<MaterialComponent> matComponentList = childEntity.GetComponents<MaterialComponent>();
            if (matComponentList == null) continue;
            foreach(MaterialComponent materialComponent in matComponentList)
            {
                if (materialComponent.textures == null || materialComponent.textures.Count == 0) continue;
                foreach(TextureType textureType in new TextureTypeEnumerator())
                {
                    if (!materialComponent.textures.ContainsKey(textureType)) continue;
                    Texture textureToRemove = materialComponent.textures[textureType];
                    await sceneAPI.DeleteTextureAsset(rmpAsset.asset_id , textureToRemove.textureId, TimestampHelper.GetUnixNow(), textureToRemove.md5);
                }

            }
        }
    }

    #region remote applied commands

    /// <summary>
    /// Handles remote updates to our own world
    /// </summary>
    private void EntitiesSynchronizationManager_onSyncChangeApplied(object sender, SerializedPropertyChange e)
    {
        onRemoteChangesApplied?.Invoke(this, e);
    }

    /// <summary>
    /// Lets other code in the assembly raise onRemoteChangesApplied with this scene as sender.
    /// </summary>
    internal void RaiseRemoteChangesApplied(SerializedPropertyChange e)
    {
        onRemoteChangesApplied?.Invoke(this, e);
    }

    #endregion
    #region Create method

    /// <summary>
    /// The new clip is returned even when storing fails. Only a successful store with
    /// markActiveTake set makes it active, and that goes to world.SetActiveClip directly rather
    /// than through this class's SetActiveClip, so the main-target check there is not applied.
    /// </summary>
    public async Task<ClipType> CreateAnimationClip<ClipType>(string takeName, StudioFolder folder = null, bool markActiveTake = false, IProgress<float> progress = null) where ClipType : AnimationClip, new()
    {
        ClipType clip = new ClipType
        {
            name = takeName
        };
        if (await CreateSceneElement(clip, RmpAssetType.CLIP_ANIMXC, folder) && markActiveTake) world.SetActiveClip(clip);
        return clip;
    }

    /// <summary>
    /// Same folder handling and progress steps as CreateSceneElementImpl, but the upload goes
    /// through CreateClipGroupNewSyncFrameworkImpl, and the method returns true whenever it
    /// completes.
    /// </summary>
    internal async Task<bool> CreateClipGroupImpl(ClipGroup sceneElement, RmpAssetType assetType, StudioFolder folder = null, IProgress<float> progress = null, bool awaitFullUpload = false)
    {
        bool success = true;

        JalvorixTeams.models.ValueObjects.FolderId folderId = folder?.folderId ?? JalvorixTeams.models.ValueObjects.FolderId.EmptyFolderId;

        await this.CreateClipGroupNewSyncFrameworkImpl(sceneElement, assetType, progress, folderId);

        progress?.Report(0.9f);

        if (folder is not null)
        {
            folder.AddElementToFolder(sceneElement);
            onSceneElementFolderChangeArgs?.Invoke(this, new SceneElementFolderChangeArgs(sceneElement, null, folder, StudioSceneFolderOperation.MOVE));
        }
        progress?.Report(1f);

        return success;
    }

    [Obsolete]
    private async Task CreateClipGroupOldImpl(
        ClipGroup sceneElement,
        RmpAssetType assetType,
        StudioFolder folder,
        IProgress<float> progress,
        bool awaitFullUpload,
        JalvorixTeams.models.ValueObjects.FolderId folderId)
    {
        // Uploads every inner clip in parallel, waits a fixed second, and throws if any clip
        // reports isSyncingFailed. It then creates the group asset and an asset group holding all
        // clip asset ids followed by the group's own id.
        List<Task<bool>> tasks = new List<Task<bool>>();
        var animationClips = sceneElement.GetClips();
        progress?.Report(0.2f);
        sceneElement.SetIsSyncing(true);

        // Create clips
        foreach (AnimationClip innerClip in animationClips)
        {
            tasks.Add(CreateSceneElementImpl(innerClip, RmpAssetType.CLIP_ANIMXC, folder, progress));
        }

        await Task.WhenAll(tasks);

        await Task.Delay(1000);

        progress?.Report(0.8f);

        var assetIds = new List<AssetId>();
        // Create Asset Group
        foreach (AnimationClip innerClip in animationClips)
        {
            if (innerClip.isSyncingFailed) throw new Exception($"[CreateClipGroupImpl]: Failed to upload contained clip with id: {innerClip.guid}");
            assetIds.Add(_sceneElementToRmpAsset[innerClip].asset_id);
        }

        progress?.Report(0.85f);

        RmpAsset clipGroupAsset = await sceneAPI.CreateSceneAsset(sceneElement,
            folderId,
            assetType, raiseSync: true);
        assetIds.Add(clipGroupAsset.asset_id);

        progress?.Report(0.9f);

        RmpAssetGroup rmpAssetGroup = await sceneAPI.CreateSceneAssetGroup(GuidFactory.GenerateUniqueGuidAsString(),
            sceneElement.name, assetIds.ToArray(), SyncingHelper.GetUnixNow(), raiseSync: true)
            ?? throw new Exception($"[CreateClipGroup]: failed to upload scene AssetGroup");


        _clipGroupAssetIdToRmpAssetGroup[clipGroupAsset.asset_id] = rmpAssetGroup;

        FinalizeSceneElementAsset(sceneElement, clipGroupAsset);
    }

    /// <summary>
    /// SceneAPI returns one asset group whose assets list holds the clip assets in GetClips order,
    /// with the group's own asset last. Example: a group of three clips yields four assets; indices
    /// 0 to 2 map to the clips, and index 3 maps to the group and keys the group dictionary.
    /// </summary>
    private async Task CreateClipGroupNewSyncFrameworkImpl(
        ClipGroup sceneElement,
        RmpAssetType assetType,
        IProgress<float> progress,
        JalvorixTeams.models.ValueObjects.FolderId folderId)
    {
        progress?.Report(0.2f);

        // Create clips
        RmpAssetGroup rmpAssetGroup = await sceneAPI.CreateSceneClipGroupAssets(
                        sceneElement,
                        GuidFactory.GenerateUniqueGuidAsString(),
                        folderId,
                        assetType);

        _clipGroupAssetIdToRmpAssetGroup[rmpAssetGroup.assets[rmpAssetGroup.assets.Count - 1].asset_id] = rmpAssetGroup;

        for (int i = 0; i < rmpAssetGroup.assets.Count - 1; i++)
        {
            FinalizeSceneElementAsset(sceneElement.GetClips()[i], rmpAssetGroup.assets[i]);
        }

        FinalizeSceneElementAsset(sceneElement, rmpAssetGroup.assets[rmpAssetGroup.assets.Count - 1]);
    }

    /// <summary>
    /// Only RootEntities[0] is uploaded as an entity, together with every animation clip of the
    /// imported world. The entity and clip uploads run at the same time and are all awaited before
    /// returning.
    /// </summary>
    private async Task<bool> SyncFbxWorld(RmpAssetType assetType, World newFile)
    {
        Entity mainEntity = newFile.RootEntities[0];
        List<IClipPlayer> clips = newFile.animation.sceneAnimationClips.ToList();

        //0. Upload main Entity
        Task<bool> entitiesTask = CreateSceneElement(mainEntity , assetType);

        //1. Upload animationClips to the world
        List<Task<bool>> clipTaskList = new List<Task<bool>>();
        for(int i = 0; i < clips.Count; i++)
        {
            clipTaskList.Add(CreateSceneElement(clips[i] as SceneElement, RmpAssetType.CLIP_ANIMXC));
        }

        await entitiesTask;
        await Task.WhenAll(clipTaskList);

        return true;
    }

    /// <summary>
    /// The FBX file is read into its own World, which is then pushed into this scene through
    /// SyncFbxWorld; a user notification follows a false result.
    /// </summary>
    public async Task<bool> ImportFBXFile(string fbxFilePath,
                                          FbxImporterOptions fbxImporterOptions,
                        RmpAssetType assetType)
    {
        FbxImporter importer = new FbxImporter();
        World fbxWorld = await importer.ReadWorldAsync(fbxFilePath, fbxImporterOptions);

        //Sync this world with the scene
        bool successfulUpload = await SyncFbxWorld(assetType, fbxWorld);

        if(!successfulUpload)
        {
            NotificationSystem.Log($"Fail to import FBX file {Path.GetFileName(fbxFilePath)}.", NotificationType.Error);
        }
        return successfulUpload;
    }

    /// <summary>
    /// Validates the file, then reads meshes and materials without animations, using the first
    /// frame as reference pose and the file name as root name. It then requires exactly one root, a
    /// character view matching one of the scene's bone maps, and a skinned mesh. Each failure
    /// returns a result built from the validator result and marked failed; cancellation is checked
    /// between stages and throws OperationCanceledException.
    /// </summary>
    public async Task<ImportCustomCharacterResult> ImportCustomCharacter(string filePath, CancellationToken cancellationToken)
    {
        // Validation
        FbxValidatorResult validatorResult = FbxValidator.Validate(filePath, cancellationToken);
        if (!validatorResult.IsValid)
        {
            return ImportCustomCharacterResult.FromValidatorResult(validatorResult);
        }
        cancellationToken.ThrowIfCancellationRequested();

        // Reading world
        FbxImporterOptions importerSettings = new()
        {
            ImportMesh = true,
            ImportMaterials = true,
            ImportAnimations = false,
            OverrideRootName = true,
            CustomRootName = Path.GetFileNameWithoutExtension(filePath),
            UseFirstFrameAsReferencePose = true // Store in hierarchy as reference pose 
        };

        FbxImporter importer = new();
        World world = await importer.ReadWorldAsync(filePath, importerSettings, cancellationToken);
        // Zero roots and more than one root are both rejected with their own messages before any
        // characterization is tried.
        if (world.RootEntities.Count == 0)
        {
            return ImportCustomCharacterResult.FromValidatorResult(validatorResult).Failed("Model is empty");
        }
        if (world.RootEntities.Count > 1)
        {
            return ImportCustomCharacterResult.FromValidatorResult(validatorResult).Failed("Model contains too many root entities");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // World should only have 1 Root, if it has more then the asset creation upload will crash 
        Entity root = world.RootEntities[0];

        // Character
        _logger.Debug("[ImportCustomCharacter] analysing root entity {root}", root);
        // Bone maps come from the loaded scene world through this.world, while the local world
        // variable holds only the imported file.
        IEnumerable<ICharacterRepresentation> boneMaps =  this.world.GetAvailableBoneMaps();
        ICharacterView characterization = CharacterRepresentationUtils.FindBestCharacterView(root, boneMaps);

        if (characterization == null)
        {
            return ImportCustomCharacterResult.FromValidatorResult(validatorResult).Failed("No valid character was found");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Entities outside the characterization's hierarchy are removed from the root before the
        // mesh check.
        CharacterRepresentationUtils.RemoveUnrelatedEntities(root, characterization.GetHierarchy());

        // Mesh
        cancellationToken.ThrowIfCancellationRequested();
        // A mesh must be present in the children and must be skinned; a static mesh fails the
        // import.
        if (!root.TryGetComponentInChildren(out MeshComponent meshComponent) || !meshComponent.IsSkinnedMesh)
        {
            return ImportCustomCharacterResult.FromValidatorResult(validatorResult).Failed("No skinned mesh associated with character!");
        }

        // HumanoidComponent is to mark this entity as being characterized for the retargeting pipeline 
        if (!CharacterRepresentationUtils.Characterize(root.AddComponent<HumanoidComponent>(), 
                characterization, out string errorMessage))
        {
            return ImportCustomCharacterResult.FromValidatorResult(validatorResult).Failed(errorMessage);
        }

        // Adds import metadata with the file path and local time, an entirely hidden
        // AnimatableComponent, a position offset taken from a free Newton position in the scene
        // world, and reset retargeting configurations.
        ImportedCharacterComponent importedCharacterComponent = root.AddComponent<ImportedCharacterComponent>();
        importedCharacterComponent.SetSourceFilePath(filePath);
        importedCharacterComponent.SetImportDate(DateTime.Now);
        root.AddComponent<AnimatableComponent>().SetEntityVisibilityState(EntityVisibilityState.EntirelyHidden);
        root.AddComponent<UnpairedRetargetedSkinOffsetComponent>().SetPositionOffset(this.world.GetFreeNewtonPosition());
        root.AddComponent<RetargetedSkinConfigurationsComponent>().ResetConfigurations();
        
        // Remove world but keep root - Adding to world could be handled elsewhere.
        // In any case we only want the root entity and characterization
        root.world.Remove(root);
        // The root is detached from the imported world before the last cancellation check, and the
        // result carries both the root and the characterization.
        cancellationToken.ThrowIfCancellationRequested();
        return ImportCustomCharacterResult.FromValidatorResult(validatorResult).Completed(root, characterization);
    }
    
    /// <summary>
    /// Collects three sets of asset ids: clip assets, including every clip of a selected group;
    /// clip-group assets; and the root entity assets of every valid animatable target. Entity guids
    /// must not be supplied by the caller; they are computed by FilterExposedEntities and written
    /// into the task. Returns null when filtering leaves nothing to export.
    /// </summary>
    public TaskManagement.ITask ScheduleExportTask(IScenePersistence scenePersistence, LocalTextureLibrary localTextureLibrary, ExportTask task)
    {
        if (task == null)
        {
            throw new ArgumentNullException(nameof(task));
        }

        if (task.ClipGuidsToExport == null || task.ClipGuidsToExport.Length == 0)
        {
            throw new NullReferenceException("clipsToExport cannot be null or empty");
        }

        // HashSets drop repeats, so an actor used in two selected clips contributes its root asset
        // id only once.
        HashSet<AssetId> assetsToExport = new HashSet<AssetId>(task.ClipGuidsToExport.Length);
        HashSet<AssetId> clipGroupsToExport = new HashSet<AssetId>(task.ClipGuidsToExport.Length);
        HashSet<AssetId> entityAssetsToExport = new HashSet<AssetId>();

        for (int i = 0; i < task.ClipGuidsToExport.Length; i++)
        {
            //1. Export the right clips Assets
            IClipPlayer selectedEntry = world.GetClipPlayerByID(task.ClipGuidsToExport[i]);

            if (selectedEntry is AnimationClip clip)
            {
                assetsToExport.Add(_sceneElementToRmpAsset[clip].asset_id);
            }
            else if (selectedEntry is ClipGroup clipGroup)
            {
                clipGroupsToExport.Add(_sceneElementToRmpAsset[clipGroup].asset_id);
                //Add clips included in the clipgroup
                foreach (var clipReference in clipGroup.clipReferenceList)
                {
                    assetsToExport.Add(_sceneElementToRmpAsset[clipReference.clip].asset_id);
                }
            }
            else
            {
                throw new NotSupportedException($"Clip Guid cannot be resolved for {task.ClipGuidsToExport[i]}:{selectedEntry}.");
            }

            // 2. Export involved Characters/Webs/Props of those clips
            var targetsInClip =
                    selectedEntry.GetClips()
                    .SelectMany(clip => clip.GetLayers())
                    .SelectMany(layer => layer.animatables);

            foreach (AnimatableReference target in targetsInClip)
            {
                //At this point we know the animatables are valid, since we are
                //prevented from removing targets which are used by animatables. For this
                //reason we don't check for null if it's auto-destroyed for example
                if (target.target.IsValid)
                {
                    // The root entity's asset is exported rather than the targeted child entity,
                    // since only roots are mapped as stored entity assets.
                    entityAssetsToExport.Add(_sceneElementToRmpAsset[target.target.component.entity.root].asset_id);
                }
            }
        }

        if (task.EntityGuidsToExport != null && task.EntityGuidsToExport.Length > 0)
        {
            throw new NotSupportedException("entitiesToExport is not empty!");
        }

        //need to filter out entities that are referenced through exposed details before we perform the export
        IEnumerable<Entity> entitiesToExport = FilterExportTargets.FilterExposedEntities(world, task);
        _logger.Information($"Filtered entities to export; {entitiesToExport.Count()} entities included");

        if(entitiesToExport.Count() == 0)
        {
            _logger.Warning("Tried to export with no filtered entities included - cancelling export");
            return null;
        }

        // The task's entity guid array is replaced with exactly the filtered entities, in
        // enumeration order, and each one's asset id joins the entity set.
        task.EntityGuidsToExport = new Guid[entitiesToExport.Count()]; 
        int exportIndex = 0;
        foreach (Entity entity in entitiesToExport)
        {
            _logger.Information($"Entity to export {exportIndex + 1}: {entity.name}");

            task.EntityGuidsToExport[exportIndex] = entity.guid;
            entityAssetsToExport.Add(_sceneElementToRmpAsset[entity].asset_id);
            exportIndex += 1;
        }

        // The export task is built from the three id sets with an empty array in the fourth id
        // position, stamped with the current Unix time.
        return new ExportTaskUsingLocalSyncFiles(
           scenePersistence,
           localTextureLibrary,
           teamId,
           projectId ,
           sceneId ,
           task,
           SyncingHelper.GetUnixNow(),
           assetsToExport.ToArray() ,
           clipGroupsToExport.ToArray() ,
           Array.Empty<AssetId>(),
           entityAssetsToExport.ToArray());
    }

    /// <summary>
    /// ENTITY_ACTOR gets an entity with an actor profile, ENTITY and ENTITY_ATTACHMENT the root of
    /// a cube world, and all other types, ENTITY_LIGHT included, a transform-only entity. The
    /// entity is renamed to the type name and gets an AnimatableComponent if missing. Example:
    /// ENTITY_CAMERA gives an entity named "ENTITY_CAMERA" with a CameraComponent. Returns the root
    /// on success, null otherwise.
    /// </summary>
    public async Task<Entity> CreateDefaultAsset(RmpAssetType assetType,
        StudioFolder folder = null,
        IProgress<float> progress = null,
        bool awaitFullUpload = false)
    {
        Entity entity = null;

        switch (assetType)
        {
            case RmpAssetType.ENTITY_ACTOR:
                entity = EntityFactory.CreateEntityWithActorProfile();
                break;
            case RmpAssetType.ENTITY:
            case RmpAssetType.ENTITY_ATTACHMENT:
                entity = EntityFactory.CreateCubeWorld().RootEntities[0];
                break;
            case RmpAssetType.ENTITY_LIGHT:
            default:
                entity = EntityFactory.CreateEntityWithTransform(assetType.ToString());
                break;
        }
        
        entity.Rename($"{assetType}");
        entity.AddComponentIfNotExist<AnimatableComponent>();

        switch (assetType)
        {
            case RmpAssetType.ENTITY_CAMERA:
                entity.AddComponent<CameraComponent>();
                break;
            case RmpAssetType.ENTITY_LIGHT:
                entity.AddComponent<LightComponent>();
                break;
            default:
                break;
        }

        return await CreateSceneElement(entity, assetType, folder, progress, awaitFullUpload)
            ? entity.root
            : null;
    }

    /// <summary>
    /// Maps retrieving RmpAsset metadata of a proper RmpAsset when associated, returns null when asset metadata should not be displayed 
    /// </summary>
    /// <param name="sceneElement"></param>
    /// <returns>Either the RmpAsset metadata parameters name, created_at,last_modified values or null</returns>
    public SceneElementMetadata GetSceneElementMetadata(ISceneElement sceneElement)
    {
        // Live inputs, coil and folder elements get the default value; every other type wraps its
        // mapped RmpAsset.
        return sceneElement.GetSceneElementType() switch
        {
            SceneElementType.LIVE_INPUT => default,
            SceneElementType.COIL_PRO => default,
            SceneElementType.FOLDER => default,
            _ => new(GetRmpAsset(sceneElement))
        };
    }

    /// <summary>
    /// Removes a scene element from the folder its asset is associated with, if that folder is known locally
    /// </summary>
    /// <param name="sceneElement"></param>
    /// <returns></returns>
    private bool RemoveSceneElementFromFolder(ISceneElement sceneElement, RmpAsset rmpAsset)
    {
        //Handle clip initially being in a folder but RMP incorrectly handling this, we do it here temporarily
        StudioFolder testFolder = FindFolderById(rmpAsset.folder_id, FolderCategory.CLIP_FOLDER);
        if (testFolder is null) return true;

        bool success = testFolder.RemoveElementFromFolder(sceneElement);

        if (!success)
        {
            _logger.Error("Removing sceneElement: " + sceneElement.name + " was no present in folder " + testFolder.name);
        }

        onSceneElementFolderChangeArgs?.Invoke(this, new SceneElementFolderChangeArgs(sceneElement, testFolder, null, StudioSceneFolderOperation.DELETE));
        return success;
    }

    #endregion
    #region HelperMethods

    /// <summary>
    /// The asset id is read as the folder id, and a StudioFolder is created only when none with
    /// that id exists, so repeated notifications do not create a second folder.
    /// </summary>
    private void LoadFolderAsset(RmpAsset sceneAsset)
    {
        StudioFolder studioFolder = FindFolderById(JalvorixTeams.models.ValueObjects.FolderId.FromString(sceneAsset.asset_id.Value), FolderCategory.FOLDER);
        if (studioFolder is null) InitializeSceneFolder(sceneAsset);

        _logger.Information($"[Entities] IStudioScene: Folder downloaded and ready. assetid:{sceneAsset.asset_id}");
    }

    /// <summary>
    /// Walks the element map and casts the first element whose asset id matches to Entity; returns
    /// null when no element matches.
    /// </summary>
    private Entity GetRootEntityFromRmpAsset(RmpAsset asset)
    {
        Entity rootEntity = null;
        foreach (var kvp in _sceneElementToRmpAsset)
        {
            if (kvp.Value.asset_id == asset.asset_id)
            {
                rootEntity = (Entity)kvp.Key;
                break;
            }
        }
        return rootEntity;
    }
    private ISceneElement GetISceneElement(RmpAsset asset)
    {
        return GetISceneElement(asset.asset_id);
    }

    /// <summary>
    /// A null id returns null at once. Unlike GetSceneElement(AssetId), a miss here is not logged.
    /// </summary>
    private ISceneElement GetISceneElement(AssetId assetId)
    {
        if (assetId == null)
        {
            return null;
        }
        ISceneElement sceneElement = null;
        foreach (var kvp in _sceneElementToRmpAsset)
        {
            if (kvp.Value.asset_id == assetId)
            {
                sceneElement = kvp.Key;
                break;
            }
        }
        return sceneElement;
    }

    /// <summary>
    /// A miss is logged with the element's name and type, and null is returned instead of throwing.
    /// </summary>
    private RmpAsset GetRmpAsset(ISceneElement sceneElement)
    {
        var found = _sceneElementToRmpAsset.TryGetValue(sceneElement, out var result);
        if (!found) _logger.Error("[GetRmpAssetFromSelection] _sceneElementToRmpAsset does not contain {SceneElementName} ({SceneElementType})", sceneElement.name, sceneElement.GetSceneElementType());
        return result;
    }

    /// <summary>
    /// Keeps the input order and yields null for every unmapped element, which UpdateAssetsToFolder
    /// checks for.
    /// </summary>
    private List<RmpAsset> GetRmpAssets(List<ISceneElement> sceneElements)
    {
        return sceneElements.Select(x => GetRmpAsset(x)).ToList();
    }

    #endregion
    #region sdkNotificationHandlers
    internal Task HandleSceneAssetCreateNotifications(RmpAsset asset)
    {
        // Only folder assets are acted on; any other type completes with no effect.
        switch (asset.AssetType)
        {
            //Hard coded for now. Can add camera later if need be
            case RmpAssetType.SCENE_FOLDER:
                LoadFolderAsset(asset);
                break;
            default:
                break;
        }
        return Task.CompletedTask;
    }

    [Obsolete("TODO")]
    internal Task HandleAssetUpdateNotifications(RmpAsset asset)
    {
        // Deleted assets are ignored. A folder asset is first loaded, creating it if new, and is
        // then also updated in the switch below.
        if (asset.is_deleted)
        {
            return Task.CompletedTask;
        }

        if (asset.AssetType == RmpAssetType.SCENE_FOLDER)
        {
            LoadFolderAsset(asset);
        }

        switch (asset.AssetType)
        {
            case RmpAssetType.ENTITY_ACTOR:
            case RmpAssetType.ENTITY:
            case RmpAssetType.ENTITY_LIGHT:
            case RmpAssetType.ENTITY_CAMERA:
            case RmpAssetType.ENTITY_RETARGETABLE_CHARACTER:
            case RmpAssetType.ENTITY_RETARGETED_ACTOR:
            case RmpAssetType.ENTITY_WEAPON:
            case RmpAssetType.ENTITY_ATTACHMENT:
                // Entity types rename the mapped root entity to the asset's new name.
                GetRootEntityFromRmpAsset(asset).Rename(asset.name);
                break;

            case RmpAssetType.CLIP_ANIMXC:
                ISceneElement clip = GetISceneElement(asset);
                //Folder updates are handled internally
                RmpAsset rmpAssetToUpdate = _sceneElementToRmpAsset[clip];
                // The old record must still be in the map here, because the folder logic compares
                // its folder id with the new one and IsInFolder reads the map; only then is the
                // entry replaced.
                HandleFolderIdInRmpAsset(asset, clip, FolderCategory.CLIP_FOLDER, rmpAssetToUpdate);

                _sceneElementToRmpAsset[clip] = asset;
                break;

            case RmpAssetType.SCENE_FOLDER:
                StudioFolder folder = FindFolderById(JalvorixTeams.models.ValueObjects.FolderId.FromString(asset.asset_id.Value), FolderCategory.FOLDER);
                if (folder is not null)
                {
                    // First throws InvalidOperationException when no entry holds this folder. The
                    // key is the old RmpAsset object, so it is removed and the new record is
                    // inserted as the key.
                    RmpAsset assetToUpdate = _rmpAssetToFolder.First(pair => pair.Value.folderId == folder.folderId).Key;
                    folder.UpdateFolder(asset);

                    _rmpAssetToFolder.Remove(assetToUpdate);
                    _rmpAssetToFolder[asset] = folder;
                }
                break;
        }
        return Task.CompletedTask;
    }
    [Obsolete("TODO")]
    internal bool HandleAssetDeleteNotifications(RmpAsset asset)
    {
        // Returns true for every listed entity, sensor, joint, live action and clip type, even
        // when nothing matched, and false for folders and any unlisted type. Matched elements are
        // removed from the world with dependency resolution and then from the map.
        switch (asset.AssetType)
        {
            case RmpAssetType.ENTITY_ACTOR:
            case RmpAssetType.ENTITY:
            case RmpAssetType.ENTITY_LIGHT:
            case RmpAssetType.ENTITY_CAMERA:
            case RmpAssetType.ENTITY_RETARGETABLE_CHARACTER:
            case RmpAssetType.ENTITY_RETARGETED_ACTOR:
            case RmpAssetType.ENTITY_WEAPON:
            case RmpAssetType.ENTITY_ATTACHMENT:
                Entity entity = GetRootEntityFromRmpAsset(asset);
                if (entity == null)
                {
                    _logger.Warning($"No entity asset with assetId, {asset.asset_id}, exists in this scene.");
                    return true;
                }
                world.RemoveAndResolveDependencies(entity);
                RemoveAssetFromAssetMap(entity);
                return true;

            case RmpAssetType.CLIP_ANIMSENSOR:
                return true;


            case RmpAssetType.CLIP_ANIMJOINT:
                return true;

            case RmpAssetType.ACTION_LIVE:
                BaseLiveAction liveAction = world.animation.sceneLiveActions.Find(x => GetAssetId(x) == asset.asset_id);
                if (liveAction == null)
                {
                    _logger.Warning($"No action asset with assetId, {asset.asset_id}, exists in this scene.");
                    return true;
                }
                world.RemoveAndResolveDependencies(liveAction);
                RemoveAssetFromAssetMap(liveAction);
                return true;

            case RmpAssetType.CLIP_ANIMXC:
                // Animation clips are searched first; only when none matches are live actor clips
                // searched.
                AnimationClip animationClip = new List<IClipPlayer>(world.animation.sceneAnimationClips).Find(x => GetAssetId(x as SceneElement) == asset.asset_id) as AnimationClip;
                if (animationClip != null)
                {
                    world.RemoveAndResolveDependencies(animationClip);
                    RemoveAssetFromAssetMap(animationClip);
                    return true;
                }
                var liveActorClip = new List<LiveActorClip>(world.animation.sceneLiveActorClips).Find(x => GetAssetId(x) == asset.asset_id);
                if (liveActorClip != null)
                {
                    world.RemoveAndResolveDependencies(liveActorClip);
                    RemoveAssetFromAssetMap(liveActorClip);
                    return true;
                }
                //this means it was not found, but it is the correct outcome
                _logger.Warning($"No clip asset with assetId, {asset.asset_id}, exists in this scene.");
                return true;

            case RmpAssetType.SCENE_FOLDER:
                StudioFolder folder = FindFolderById(JalvorixTeams.models.ValueObjects.FolderId.FromString(asset.asset_id.Value), FolderCategory.FOLDER);
                if (folder is not null)
                {
                    RemoveFolderFromFolderMap(asset);
                    folder.EmptyContents();
                    ClipFolders.Remove(folder);
                }
                break;
        }
        return false;
    }
    #endregion

    #region sceneElementFolders

    /// <summary>
    /// Case one: new folder id empty and element still in a folder, so it leaves the old asset's
    /// folder. Case two: new id set and element in no folder, so it joins the new one. Case three:
    /// new id differs and element is in a folder, so it moves. Example: old A, new B, element in A;
    /// only case three applies, moving it from A to B.
    /// </summary>
    private void HandleFolderIdInRmpAsset(RmpAsset asset, ISceneElement clip, FolderCategory category, RmpAsset oldAsset)
    {
        //Handle changes in folderId after updating of RmpAsset
        if (StudioFolder.IsEmptyFolderId(asset.folder_id) && IsInFolder(clip, out JalvorixTeams.models.ValueObjects.FolderId _))
        {
            // The lookup uses the previous folder id, taken from the old asset.
            StudioFolder previousFolder = FindFolderById(oldAsset.folder_id, category);
            if (!previousFolder.Contains(clip))
            {
                _logger.Error("[UpdateNotificationTake]: clip " + clip.name + " should be in " + previousFolder.name + " and is not");
            }
            previousFolder.RemoveElementFromFolder(clip);
        }
        if (!StudioFolder.IsEmptyFolderId(asset.folder_id) && !IsInFolder(clip, out _))
        {
            StudioFolder newFolder = FindFolderById(asset.folder_id, category);
            if (!newFolder.Contains(clip))
            {
                newFolder.AddElementToFolder(clip);
            }
            else
            {
                _logger.Error("[UpdateNotificationTake]: clip " + clip.name + " should NOT be in " + newFolder.name + " and is");
            }
        }
        //Handle the case of asset being in another folder and no longer being there
        if (!StudioFolder.IsEmptyFolderId(asset.folder_id) &&
             asset.folder_id != oldAsset.folder_id && IsInFolder(clip, out _))
        {
            StudioFolder oldFolder = FindFolderById(oldAsset.folder_id, category);
            StudioFolder newFolder = FindFolderById(asset.folder_id, category);
            oldFolder.RemoveElementFromFolder(clip);
            newFolder.AddElementToFolder(clip);
        }
    }
    #endregion

    #region PersistenceHelpers

    /// <summary>
    /// Mapping the element to its asset is all that finalizing does; the world is not changed here.
    /// </summary>
    private void FinalizeSceneElementAsset(ISceneElement sceneElement, RmpAsset rmpAsset)
    {
        AddAssetToAssetMap(rmpAsset, sceneElement);
    }

    /// <summary>
    /// The handler is async void because event handlers return void, so the rethrown exception goes
    /// to the synchronization context instead of back to the command manager.
    /// </summary>
    private async void EntitiesCommandManager_onCommandApplied(object sender, CommandEventArgs e)
    {
        try
        {
            await ApplyCommands(e);
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Failed to apply command");
            throw;
        }
    }

    /// <summary>
    /// Each change must resolve to a scene element and that element to an RmpAsset, or the whole
    /// batch throws before anything is sent. The pairs then go to SceneAPI in one call with the
    /// current Unix time.
    /// </summary>
    private async Task ApplyCommands(CommandEventArgs e)
    {
        var assetsAndChanges = new List<Tuple<RmpAsset, SerializedPropertyChange>>();
        foreach (SerializedPropertyChange change in e.Changes)
        {
            var sceneElement = GetSceneElement(change);
            if (sceneElement is null)
            {
                throw new InvalidOperationException(GetType().Name +
                    $".EntitiesCommandManager_onCommandApplied - SceneElement not found to apply change");
            }

            if (!_sceneElementToRmpAsset.TryGetValue(sceneElement, out var asset))
            {
                throw new InvalidOperationException(GetType().Name + $".EntitiesCommandManager_onCommandApplied - Asset Id {sceneElement.name} not found to apply change: {e}");
            }
            assetsAndChanges.Add(new Tuple<RmpAsset, SerializedPropertyChange>(asset, change));
        }

        await sceneAPI.AddSceneAssetModifications(assetsAndChanges, SyncingHelper.GetUnixNow());
    }

    private SceneElement GetSceneElement(SerializedPropertyChange propertyChange)
    {
        Guid? id = null;
        // The first path segment selects how the owning element is found; Entity, TakeProperty,
        // BaseClip, ActionProperty and Action use the guid from the path as the element id.
        Guid guid = SerializedPropertyChange.GetGuidFromMessagePath(propertyChange.path);
        var tokenized = propertyChange.path.Split('/');
        var prefix = tokenized[0];

        if (prefix == "Entity" || prefix == "TakeProperty" || prefix == "BaseClip" ||
                  prefix == "ActionProperty" || prefix == "Action")
        {
            id = guid;
        }
        else if (prefix == "ClipAction")
        {
            //We need to find whether the clip is the one to which the action is asigned to
            foreach (IClipPlayer clip in world.animation.sceneAnimationClips)
            {
                if (clip is AnimationClip animationClip)
                {
                    foreach (BaseLayer layer in animationClip.GetLayers())
                    {
                        if (layer.action.guid == guid)
                        {
                            id = animationClip.guid;
                            break;
                        }
                    }
                }
                else if (clip is ClipGroup clipGroup)
                {
                    //Add clips included in the clipgroup
                    foreach (AnimationClip subclip in clipGroup.GetClips())
                    {
                        foreach (BaseLayer layer in subclip.GetLayers())
                        {
                            if (layer.action.guid == guid)
                            {
                                id = subclip.guid;
                                break;
                            }
                        }
                        if (id.HasValue) break;
                    }
                }

                if (id.HasValue) break;
            }

            //We also need to find whether its an action performed on live action clips
            foreach (LiveActorClip clip in world.animation.sceneLiveActorClips)
            {
                foreach (BaseLayer layer in clip.GetLayers())
                {
                    if (layer.action.guid == guid)
                    {
                        id = clip.guid;
                        break;
                    }
                }
                if (id.HasValue) break;
            }
        }
        else if (prefix == "EntityComponentMethod" || prefix == "EntityComponentProperty")
        {
            // For component paths, the second segment is the component's guid, and the returned
            // element is the component's entity. A missing component throws with the path and
            // values.
            var component = world.GetComponentByID(new Guid(tokenized.ElementAt(1)));
            if (component == null)
            {
                throw new InvalidOperationException(GetType().Name + $".EntitiesCommandManager_onCommandApplied - Couldn't find component with guid:{tokenized.ElementAt(1)} for " +
                    $"SerializedPropertyChanges type {propertyChange.path} and value {propertyChange.ReadValues()}");
            }
            id = component.entity.guid;
        }
        else if (prefix == "ClipGroupProperty")
        {
            // Guid.Parse throws FormatException if the second segment is not a valid guid; an
            // unknown group throws InvalidOperationException.
            Guid groupId = System.Guid.Parse(tokenized.ElementAt(1));
            ClipGroup clipGroup = world.GetClipGroupByID(groupId);
            if (clipGroup == null)
            {
                throw new InvalidOperationException($"ClipGroup with Id:{groupId} not found");
            }
            id = clipGroup.guid;

        }
        else if (prefix == "MultiplePropertiesPrefix")
        {
            throw new InvalidOperationException(GetType().Name +
                ".EntitiesCommandManager_onCommandApplied - MULTIPLE_PROPERTIES_PREFIX should already have been dealt with in EntitiesCommandManager.");
        }
        else
        {
            throw new InvalidOperationException(GetType().Name +
                $".EntitiesCommandManager_onCommandApplied - Serialized property change not recognized. Path:{propertyChange.path}, value:{propertyChange.ReadValues()}");
        }

        return world.GetSceneElementByID(id ?? Guid.Empty);
    }

    internal void AddAssetToAssetMap(RmpAsset asset, ISceneElement sceneObject)
    {
        // A null element is logged and skipped; otherwise the indexer overwrites any existing
        // entry, so mapping an element again updates its record.
        if (sceneObject == null)
        {
            _logger.Warning($"Trying to map a null SceneObject to asset id:{asset.asset_id}");
            return;
        }
        _sceneElementToRmpAsset[sceneObject] = asset;
    }
    internal void AddFolderToFolderMap(RmpAsset asset, StudioFolder folder)
    {
        if (folder == null)
        {
            _logger.Warning($"Trying to map a null Folder to asset id:{asset.asset_id}");
            return;
        }
        _rmpAssetToFolder[asset] = folder;
    }
    internal void AddAssetGroupToDictionary(AssetId assetId, RmpAssetGroup assetGroup)
    {
        if (assetGroup == null)
        {
            _logger.Warning($"Trying to map a null SceneObject to asset id:{assetId}");
            return;
        }
        _clipGroupAssetIdToRmpAssetGroup[assetId] = assetGroup;
    }

    /// <summary>
    /// Dictionary.Remove returns false for a missing key without throwing, so removing an unmapped
    /// element is harmless.
    /// </summary>
    internal void RemoveAssetFromAssetMap(ISceneElement sceneObject)
    {
        _sceneElementToRmpAsset.Remove(sceneObject);
    }
    internal void RemoveFolderFromFolderMap(RmpAsset folder)
    {
        _rmpAssetToFolder.Remove(folder);
    }
    internal void RemoveAssetGroupFromDictionary(AssetId assetId)
    {
        // A missing key is logged as an error and the method returns without throwing.
        if (!_clipGroupAssetIdToRmpAssetGroup.ContainsKey(assetId))
        {
            _logger.Error($"[RemoveAssetGroupFromDictionary]: clipGroupAssetIdToRmpAssetGroup does not contain key {assetId}");
            return;
        }
        _clipGroupAssetIdToRmpAssetGroup.Remove(assetId);
    }

   

    /// <summary>
    /// Returns null, with a warning, for an element that was never mapped.
    /// </summary>
    internal AssetId GetAssetId(ISceneElement sceneObject)
    {
        if (_sceneElementToRmpAsset.TryGetValue(sceneObject, out var value))
        {
            return value.asset_id;
        }

        _logger.Warning($"Scene object with guid: {sceneObject.guid} and name: {sceneObject.name}, has not been mapped to an asset ID ");

        return null;
    }

    /// <summary>
    /// Returns the first element whose mapped asset id matches, or null with an error log.
    /// </summary>
    internal ISceneElement GetSceneElement(AssetId assetId)
    {
        foreach (var kvp in _sceneElementToRmpAsset)
        {
            if (kvp.Value.asset_id == assetId)
            {
                return kvp.Key;
            }
        }
        _logger.Error($"Trying to get a SceneElement with asset id:{assetId}, but couldn't be found in dictionary");
        return null;
    }

    internal void SetSceneElementSyncingComplete(RmpAsset asset)
    {
        ((IHaveSyncing)GetSceneElement(asset.asset_id)).SetSyncingComplete();
    }
    /// <summary>
    /// Adds cached failed commands to the roots, clips, live actions and live actor clips not yet
    /// fully synced. Example: 2 cached commands, 1 root entity and 3 live actor clips still syncing
    /// give 6.
    /// </summary>
    public int GetUnsyncedDataCount()
    {
        return _cachedFailedCommands.Count +
            world.RootEntities.Count(x => !x.IsSyncingComplete()) +
            world.animation.sceneAnimationClips.Count(x => !x.IsSyncingComplete()) +
            world.animation.sceneLiveActions.Count(x => !x.IsSyncingComplete()) +
            world.animation.sceneLiveActorClips.Count(x => !x.IsSyncingComplete());
    }
    #endregion

    public IStudioLiveStreamer GetStudioLiveStreamer()
    {
        // Throws before LoadWorld has run, because the streamer is created there.
        return _liveStreamer ?? throw new InvalidOperationException("Live streamer is not initialized until LoadWorld has been called");
    }

    private void SetCoilProResidualVolume(string sceneOrClipId)
    {
        // A world without a CoilProComponent is left as it is.
        CoilProComponent coilPro = world.GetCoilPro();
        if (coilPro is null)
        {
            return;
        }
        coilPro.SetActiveResidualVolume(sceneOrClipId);
    }

    private void World_onLiveInput(object sender, LiveInputAssetsEventArg e)
    {
        // When a live input entity carries a CoilProComponent, its residual volume is set to the
        // scene id, whether or not a clip is active.
        if (e.liveInputEntity.TryGetComponent<CoilProComponent>(out CoilProComponent coilPro))
        {
            coilPro.SetActiveResidualVolume(sceneId.Value);
        }
    }

    #region IStudioSceneFolders

    public async Task<JalvorixTeams.models.ValueObjects.FolderId> CreateFolder(string folderName, string folderPath, FolderCategory folderCategory = FolderCategory.CLIP_FOLDER)
    {
        // Exactly one leading '/' is stripped, so "/Takes/Day1" becomes "Takes/Day1".
        if (folderPath.Length > 0 && folderPath[0] == '/')
        {
            folderPath = folderPath.Substring(1);
        }

        long now = SyncingHelper.GetUnixNow();
        // The new folder asset gets a fresh asset id, equal created and modified times, and no
        // parent folder. The returned folder id is read from the created asset's id string, the
        // same rule LoadFolderAsset uses.
        AssetId assetId = AssetId.New();

        RmpAsset folderAsset = new RmpAsset
        {
            team_id = teamId,
            project_id = projectId,
            scene_id = sceneId,
            asset_id = assetId,
            folder_id = JalvorixTeams.models.ValueObjects.FolderId.EmptyFolderId,
            last_modified = now,
            created_at = now
        };

        RmpAsset createdAsset = await sceneAPI.CreateFolderAsset(folderName, folderPath, folderCategory, folderAsset, true);
        return JalvorixTeams.models.ValueObjects.FolderId.FromString(createdAsset.asset_id.Value);
    }

    /// <summary>
    /// folderId is set from the element's mapped asset even when the result is false. The result is
    /// true only when that folder exists locally and contains the element.
    /// </summary>
    public bool IsInFolder(ISceneElement sceneElement, out JalvorixTeams.models.ValueObjects.FolderId folderId)
    {
        folderId = GetFolderIdFromSceneElement(sceneElement);
        if (StudioFolder.IsEmptyFolderId(folderId)) return false;
        return FindFolderById(folderId)?.Contains(sceneElement) ?? false;
    }

    /// <summary>
    /// Returns the FolderId of the folder that is associated to the asset
    /// </summary>
    public JalvorixTeams.models.ValueObjects.FolderId GetFolderIdForAsset(ISceneElement sceneElement)
    {
        // Reads the map by indexer, so an unmapped element throws KeyNotFoundException.
        if (!StudioFolder.IsEmptyFolderId(_sceneElementToRmpAsset[sceneElement].folder_id))
        {
            return _sceneElementToRmpAsset[sceneElement].folder_id;
        }
        return JalvorixTeams.models.ValueObjects.FolderId.EmptyFolderId;
    }

    /// <summary>
    /// Updates RMP Asset metadata changing the folderId they are associated with. Updates it on the server always and propagates this state towards client
    /// </summary>
    /// <param name="sceneElements">Targeted list of scene elements to move to the folder parameter</param>
    /// <param name="folder">Destination folder. Null to move elements to root.</param>
    public async Task UpdateAssetsToFolder(List<ISceneElement> sceneElements, StudioFolder folder )
    {
        //1. Set up success variables, retrieve RmpAssets from write folder location and sceneelements
        List<RmpAsset> assets = GetRmpAssets(sceneElements);
        // Any unmapped element in the selection aborts the whole move before anything is sent to
        // SceneAPI.
        if (assets == null || assets.Contains(null))
        {
            _logger.Error("[UpdateAssetsToFolders] All or part of scene element selection provided was not found in sceneElementToRmpAsset");
            return;
        }
        Dictionary<ISceneElement, StudioFolder> arrayOfFoldersCurrentAssetsBelongIn = new Dictionary<ISceneElement, StudioFolder>();
        AssetId[] assetIds = new AssetId[sceneElements.Count];
        List<Task<RmpAsset>> taskList = new List<Task<RmpAsset>>();
        JalvorixTeams.models.ValueObjects.FolderId folderId = folder?.folderId ?? JalvorixTeams.models.ValueObjects.FolderId.EmptyFolderId;

        //2. For each asset to move update it with folder metadata
        for (int i = 0; i < sceneElements.Count; i++)
        {
            var rmpAsset = GetRmpAsset(sceneElements[i]);
            assetIds[i] = rmpAsset.asset_id;
            //Keep track of which folder we are removing the elements from
            StudioFolder folderCurrentAssetIsIn = FindFolderById(rmpAsset.folder_id, folder?.GetFolderCategory() ?? FolderCategory.FOLDER);
            // Dictionary.Add throws ArgumentException if the same element is listed twice in
            // sceneElements.
            arrayOfFoldersCurrentAssetsBelongIn.Add(sceneElements[i], folderCurrentAssetIsIn);
            //Update the last modified value aswell. This is what is saved into memory    
            taskList.Add(UpdateRmpAssetFolder(rmpAsset , folderId));
        }
        await Task.WhenAll(taskList);

        //3. Confirm that all elements have updated and it is passed by demux
        var updatedRmpAssets = new List<RmpAsset>();
        foreach (Task<RmpAsset> task in taskList)
        {
            if (!task.IsCompleted)
            {
                _logger.Warning($"FolderID update operation for asset id: {assetIds[taskList.IndexOf(task)]} did not complete!");
                continue;
            }
            updatedRmpAssets.Add(task.Result);
        }

        // Results are compared with the original assets by position; the first mismatch logs and
        // returns before any local folder list is changed.
        for (int i = 0; i < updatedRmpAssets.Count; i++)
        {
            if (assets[i].asset_id != updatedRmpAssets[i].asset_id || assets[i].asset_id != GetRmpAsset(sceneElements[i]).asset_id)
            {
                _logger.Error("[UpdateAssetsToFolders] Mapping error after folders have been updated");
                return;
            }
            else //Everything matches up? update sceneElementToRmpAsset
            {
                _sceneElementToRmpAsset[sceneElements[i]] = updatedRmpAssets[i];
            }
        }

        // Local folder membership is updated last: each element leaves the folder it was in, and
        // joins the destination unless it is the root.
        foreach(var sceneFolderPair in arrayOfFoldersCurrentAssetsBelongIn)
        {
            sceneFolderPair.Value?.RemoveElementFromFolder(sceneFolderPair.Key);
            folder?.AddElementToFolder(sceneFolderPair.Key);
        }
    }

    /// <summary>
    /// An empty folder id is sent as the EmptyFolderId value, and the same RmpAsset instance that
    /// came in is returned once the update finishes.
    /// </summary>
    private async Task<RmpAsset> UpdateRmpAssetFolder(RmpAsset rmpAsset , JalvorixTeams.models.ValueObjects.FolderId folderId)
    {
        await sceneAPI.UpdateRmpAssetFolderId(rmpAsset ,StudioFolder.IsEmptyFolderId(folderId) ? JalvorixTeams.models.ValueObjects.FolderId.EmptyFolderId : folderId);
        
        return rmpAsset;
    }


    /// <summary>
    /// Updates an Rmp asset ensuring its associated with that folder we are currently in before updating it with the given folder parameter.
    /// If the asset already belongs to the given folder, a warning is logged and nothing is changed.
    /// </summary>
    public async Task UpdateAssetToFolder(ISceneElement sceneElement, StudioFolder folder)
    {
        if (sceneElement is null)
        {
            throw new ArgumentNullException(nameof(sceneElement));
        }

        //1. Validate that we know and can find the asset we want to update to have folder metadata
        RmpAsset elementAsset = GetRmpAsset(sceneElement) ?? throw new InvalidOperationException("Could not find " + sceneElement.name + " in sceneElementToRmpAsset");

        StudioFolder currentFolderAssetIsIn = null;
        JalvorixTeams.models.ValueObjects.FolderId folderId = elementAsset.folder_id;
        // An element already in the destination folder logs a warning and returns without sending
        // anything.
        if (!StudioFolder.IsEmptyFolderId(folderId))
        {
            if (folderId == folder?.folderId)
            {
                _logger.Warning("You are trying to add " + sceneElement.name + " to the folder it already belongs");
                return;
            }
            currentFolderAssetIsIn = FindFolderById(folderId, folder?.GetFolderCategory() ?? FolderCategory.FOLDER);
        }

        //2. Update the RmpAsset metadata
        await sceneAPI.UpdateRmpAssetFolderId(elementAsset ,folder?.folderId ?? JalvorixTeams.models.ValueObjects.FolderId.EmptyFolderId);
        elementAsset.folder_id = folder?.folderId ?? JalvorixTeams.models.ValueObjects.FolderId.EmptyFolderId;

        //3. Remove the sceneElement instance from the folder we are currently in and move it to the desired destinated folderId
        currentFolderAssetIsIn?.RemoveElementFromFolder(sceneElement);
        folder?.AddElementToFolder(sceneElement);

        onSceneElementFolderChangeArgs?.Invoke(this, new SceneElementFolderChangeArgs(sceneElement, currentFolderAssetIsIn, folder, StudioSceneFolderOperation.MOVE));
    }

    /// <summary>
    /// Deletes a RmpFolder given it's metadata value parameter
    /// </summary>
    public async Task DeleteFolder(StudioFolder folder, bool deleteContents)
    {
        //removes the folder and all its contents
        if (!_rmpAssetToFolder.ContainsValue(folder))
        {
            _logger.Error($"Cant find rmp asset for folder {folder.name} with folderId: {folder.folderId}");
            return;
        }
        RmpAsset assetToDelete = _rmpAssetToFolder.FirstOrDefault(x => x.Value == folder).Key;

        // Without deleteContents, the elements move to the root; with it, they are deleted. Either
        // step finishes before the folder asset itself is deleted.
        if (!deleteContents)
        {
            await EmptyFolderContents(folder);
        }
        else
        {
            await DeleteFolderContents(folder);
        }

        await sceneAPI.DeleteSceneAsset(assetToDelete);


        ClipFolders.Remove(folder);
    }

    public async Task EmptyFolderContents(StudioFolder folder)
    {
        //moves all the contents of a folder to the root folder
        if (!folder.IsPopulated())
        {
            return;
        }

        // A copy of the folder's live list, which UpdateAssetsToFolder changes while it runs.
        List<ISceneElement> sceneElements = folder.folderContents.ToList();
        AssetId[] assetIds = new AssetId[sceneElements.Count];
        var category = folder.GetFolderCategory();

        for (int i = 0; i < sceneElements.Count; i++)
        {
            ISceneElement sceneElement = sceneElements[i];

            assetIds[i] = _sceneElementToRmpAsset[sceneElement].asset_id;
        }

        // A StudioFolder built with the empty folder id serves as the destination, so every asset
        // gets the empty folder id; that folder is never added to any folder list.
        RmpAsset elementAsset = new RmpAsset { asset_id = AssetId.FromGuid(Guid.Empty),
                                               folder_path = folder.folderPath,
                                               folder_id = JalvorixTeams.models.ValueObjects.FolderId.EmptyFolderId
                                             };
        var emptyFolder = new StudioFolder(elementAsset);
        await UpdateAssetsToFolder(folder.folderContents , emptyFolder);

        // One MOVE event to the root is raised per element after the update, and then the folder's
        // own content list is emptied.
        foreach(var sceneElement in sceneElements)
        {
            onSceneElementFolderChangeArgs?.Invoke(this, new SceneElementFolderChangeArgs(sceneElement,folder,null,StudioSceneFolderOperation.MOVE));
        }
        folder.EmptyContents();

    }

    /// <summary>
    /// Renames the associated RmpAsset for a folder given a destination name and folderId. Rollsback changes if sending asset update fails
    /// </summary>
    public async Task RenameFolder(string newName, StudioFolder folder, IProgress<float> progress = null)
    {
        // Single throws unless exactly one folder record has this id. On a failed update the name
        // and last_modified are restored on both the record and the folder, and the exception is
        // wrapped. The message reads folder.name after SetName, so it shows the old name.
        var asset = _rmpAssetToFolder.Single(x => x.Value.folderId == folder.folderId).Key;
        var oldName = folder.name;
        long lastModified = asset.last_modified;
        try
        {
            asset.name = newName;
            asset.last_modified = SyncingHelper.GetUnixNow();
            await sceneAPI.UpdateRmpAsset(asset);

            folder.UpdateFolder(asset);
        }
        catch (Exception e)
        {
            asset.name = oldName;
            asset.last_modified = lastModified;
            folder.SetName(oldName);
            throw new StudioSceneException("Failed to rename folder with name: " + folder.name + " to " + newName, e);
        }
    }

    #endregion
    #region StudioSceneFolderHelpers

    #region core

    public StudioFolder FindFolderById(JalvorixTeams.models.ValueObjects.FolderId folderId, FolderCategory category = FolderCategory.FOLDER)
    {
        // An empty id returns null. FOLDER searches every registered category list in enumerator
        // order, skipping unregistered ones; any specific category is read with the indexer.
        if (StudioFolder.IsEmptyFolderId(folderId)) return null;

        if (category == FolderCategory.FOLDER)
        {
            foreach (FolderCategory currentCategory in new FolderCategoryValueEnumerator())
            {
                if (!_folderCategoryToList.TryGetValue(currentCategory, out EventList<StudioFolder> target)) continue;
                StudioFolder foundFolder = FindFolderInListWithId(target, folderId);
                if (foundFolder != null) return foundFolder;
            }

            return null;
        }
        return FindFolderInListWithId(_folderCategoryToList[category], folderId);
    }

    public StudioFolder FindFolderByName(string folderName, FolderCategory category = FolderCategory.FOLDER)
    {
        // Names are not unique, so the first folder with a matching name wins.
        if (category == FolderCategory.FOLDER)
        {
            // FOLDER is not a real list; when no category match returns first, null is returned.
            var allOtherEnumeratorValues = new FolderCategoryValueEnumerator().Where(x => x != FolderCategory.FOLDER);
            foreach (FolderCategory currentCategory in allOtherEnumeratorValues)
            {
                StudioFolder foundFolder = FindFolderInListWithName(_folderCategoryToList[currentCategory], folderName);
                if (foundFolder != null) return foundFolder;
            }
            return null;
        }
        return FindFolderInListWithName(_folderCategoryToList[category], folderName);
    }


    #endregion
    #region core


    private JalvorixTeams.models.ValueObjects.FolderId GetFolderIdFromSceneElement(ISceneElement sceneElement)
    {
        // An unmapped element yields the empty folder id, which IsInFolder treats as the root.
        if (!_sceneElementToRmpAsset.TryGetValue(sceneElement, out var rmpAsset)) return JalvorixTeams.models.ValueObjects.FolderId.EmptyFolderId;
        return rmpAsset.folder_id;
    }

    private StudioFolder FindFolderInListWithId(EventList<StudioFolder> target, JalvorixTeams.models.ValueObjects.FolderId folderId)
    {
        return target.FirstOrDefault(x => x.folderId == folderId);
    }

    private StudioFolder FindFolderInListWithName(EventList<StudioFolder> target, string searchString)
    {
        return target.FirstOrDefault(x => x.name == searchString);
    }

    #endregion

    /// <summary>
    /// Runs once during LoadWorld, after every folder has been created, and skips elements at the
    /// root.
    /// </summary>
    private void ResolveFolderStructure()
    {
        foreach (var kvp in _sceneElementToRmpAsset)
        {
            RmpAsset rmpAsset = kvp.Value;
            if (StudioFolder.IsEmptyFolderId(rmpAsset.folder_id)) continue;

            StudioFolder folder = FindFolderById(rmpAsset.folder_id);

            if (folder == null)
            {
                _logger.Warning($"[ResolveFolderStructure]: Failed to find folder with Id" +
                    $"{rmpAsset.folder_id} expected by asset with id: {rmpAsset.asset_id} and name: {rmpAsset.name}, failed to find folder with Id ");
                continue;
            }
            folder.AddElementToFolder(kvp.Key);
        }
    }
    /// <summary>
    /// Only clip folders are supported. The contents are copied first because each deletion removes
    /// its element from the live list; deletions run at the same time. The loop stops reading
    /// results after the first false, and the contents are cleared only when every deletion
    /// reported true.
    /// </summary>
    private async Task DeleteFolderContents(StudioFolder folder)
    {
        //We need to handle this case by case as we might want to perform an essential operation on them 
        var contentsCategory = folder.GetFolderCategory();

        var tasks = new List<Task<bool>>();
        switch (contentsCategory)
        {
            case FolderCategory.CLIP_FOLDER:
                foreach (ISceneElement element in folder.folderContents.ToList())
                {
                    tasks.Add(DeleteSceneElement(element));
                }
                break;
            case FolderCategory.FOLDER:
            default:
                throw new ArgumentOutOfRangeException("[DeleteFolderContents]: Folder category is invalid");
        }

        await Task.WhenAll(tasks);

        bool success = true;

        foreach(var task in tasks)
        {
            if (success) success = await task;
        }
        if(success) folder.folderContents.Clear();
    }

    internal void InitializeSceneFolder(RmpAsset rmpAsset)
    {
        // The folder is mapped before its category is checked, and the FOLDER category is rejected
        // because it has no list of its own.
        var folder = new StudioFolder(rmpAsset);
        AddFolderToFolderMap(rmpAsset, folder);

        if (folder.GetFolderCategory() == FolderCategory.FOLDER)
            throw new ArgumentOutOfRangeException("FolderCategory", folder.GetFolderCategory(),
                "Invalid folder type provided when initializing folders");

        _folderCategoryToList[folder.GetFolderCategory()].Add(folder);
    }


    public event EventHandler<SceneElementFolderChangeArgs> onSceneElementFolderChangeArgs;


    #endregion

    #region Import
    /// <summary>
    /// FromValidatorResult creates the instance, and Failed and Completed change that same instance
    /// and return it, so calls can be chained.
    /// </summary>
    public class ImportCustomCharacterResult
    {
        public bool Success { get; private set; }

        public string Message { get; private set; }

        public Entity Entity { get; private set; }

        public FbxFileProperties FileProperties { get; private set; }

        public string BoneMapName { get; private set; }

        public ImportCustomCharacterResult Failed(string errorMessage)
        {
            Success = false;
            Message = errorMessage;
            return this;
        }

        public ImportCustomCharacterResult Completed(Entity entity, ICharacterView boneMapName)
        {
            Success = true;
            Entity = entity;
            // The bone map name is the view's type name with "RepresentationView" removed; for
            // example, a view type named "ExampleRepresentationView" gives "Example".
            BoneMapName = boneMapName.GetType().Name.Replace("RepresentationView", "");
            return this;
        }
        public static ImportCustomCharacterResult FromValidatorResult(FbxValidatorResult result)
        {
            // Success starts from the validator's result and is overwritten by Failed or
            // Completed.
            return new ImportCustomCharacterResult{
                Success = result.IsValid , 
                Message = result.ErrorMessage, 
                FileProperties = result.FileProperties
            };
        }
    }
    #endregion
}
