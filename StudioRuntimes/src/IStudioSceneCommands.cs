/*
 * Lists the editing operations a scene offers. All are void except four that return an
 * IFloatChangeHandle. They cover renames, transforms, curve keys, components, exposed properties
 * and methods, constraints, layers, clip ranges and time transforms, actor device pairing,
 * locomotion options, retargeting, CoilPro placement and visibility, face capture configuration
 * and export options. Operations name their target directly, such as an entity, component, clip,
 * layer or curve. One event, onActorRetargetUpdated, is declared here.
 */
using System.Collections.Generic;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Animation.TimeTransform;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.ExposedDetails.DetailContainers;
using Entities.ExposedDetails.Methods;
using Entities.Helper;
using Entities.Helper.Enums;
using EntitiesExporters.Export;
using EntitiesUserFunctions;
using EntityTypes;
using StudioRuntimes.TransformHandles;
using StudioRuntimes.Utilities;

namespace StudioRuntimes {
    public interface IStudioSceneCommands {
        event ActorSkinUpdated onActorRetargetUpdated;

        void RenameEntity(Entity entity, string name);
        void RenameClip(AnimationClip clip, string name);
        void RenameClipGroup(ClipGroup clipGroup, string name);
        /// <summary>
        /// Positions, rotations and scales use System.Numerics types. Moves and rotations come in
        /// world-space and local-space forms, while scaling is local only and ResetTransformScale
        /// is separate.
        /// </summary>
        void MoveTransformInWorldSpace(Entity entity, System.Numerics.Vector3 newPosition);
        void MoveTransformInLocalSpace(Entity entity, System.Numerics.Vector3 newPosition);
        void RotateTransformInWorldSpace(Entity entity, System.Numerics.Quaternion newRotation);
        void RotateTransformInLocalSpace(Entity entity, System.Numerics.Quaternion newRotation);
        void ScaleTransformInLocalSpace(Entity entity, System.Numerics.Vector3 newScale);
        void ResetTransformScale(Entity entity);

        /// <summary>
        /// ActiveMoveKey and RemoveKey address a key by its index in the curve, while AddKey takes
        /// only a time and a value.
        /// </summary>
        void ActiveMoveKey(BaseAction parentAction, FloatCurve curve, int index, TimeLong time, float value);

        void AddKey(BaseAction parentAction, FloatCurve curve, TimeLong time, float value);
        void RemoveKey(BaseAction parentAction, FloatCurve curve, int index);
        void EditBoolCurve(BaseAction action, FloatCurve timeCurve, List<EditCurveOperation> operations);
        /// <summary>
        /// Here and in AddConstraint, CreateConstraint, CreateLayer, SetActiveConstraint and
        /// SetConstraintProperty, the type is a System.Type. SetExposedProperty and
        /// SetConstraintProperty take their value as object. Mismatched types are therefore not
        /// caught at compile time.
        /// </summary>
        void AddComponent(Entity entity, System.Type type);
        void RemoveComponent(EntityComponent component);
        void SetExposedProperty(ExposedLeaf container, object value);
        void AddToExposedEventListContainer(ExposedEventListContainer container, object value);
        void MoveInExposedEventListContainer(ExposedEventListContainer container, int fromValue, int toValue);
        void RemoveFromExposedEventListContainer(ExposedEventListContainer container, int value);
        void ExecuteExposedMethod(BaseExposedMethodContainer method);
        void AddConstraint(BaseLayer layer, System.Type type, EntityComponent component);
        void CreateConstraint(BaseAction action, System.Type type);
        void CreateLayer(AnimationClip take, System.Type type, string name, AnimatableComponent mainTarget);
        void CreateRelationShipForCurrentValue(EntityComponent component, string localPath);
        void MoveLayer(AnimationClip take, BaseLayer layer, int toIndex);
        void RemoveConstraint(BaseConstraint baseConstraint, BaseAction baseAction);
        void RemoveLayer(AnimationClip take, BaseLayer layer);
        /// <summary>
        /// The two SetConstraintComponentReference overloads differ only in the last argument, an
        /// EntityComponent or an Entity, and C# chooses between them from that argument's
        /// compile-time type.
        /// </summary>
        void SetConstraintComponentReference(BaseLayer layer, BaseConstraint constraint, IConstraintComponentReference componentReference, EntityComponent entityComponent);

        void SetConstraintComponentReference(BaseLayer layer, BaseConstraint constraint, IConstraintComponentReference componentReference, Entity entity);
        void AddConstraintΤοSelectedEntity(BaseClip clip, System.Type type, AnimatableComponent targetAnimatable, EntityComponent targetComponent, AnimatableComponent sourceAnimatable, EntityComponent sourceComponent);

        /// <summary>
        /// Range, trim and stretch changes all take a TimeRangeLong. RangeChangeCommand takes a
        /// clip and a layer, ClipGroupRangeChangeCommand a ClipGroup, and PlayRangeChangeCommand an
        /// IClipPlayer.
        /// </summary>
        void RangeChangeCommand(AnimationClip clip, BaseLayer layer, TimeRangeLong newRange);
        void ClipGroupRangeChangeCommand(ClipGroup clipGroup, TimeRangeLong newRange);
        void PlayRangeChangeCommand(IClipPlayer clip, TimeRangeLong newRange);
        void TimeTransformChangeCommand(AnimationClip clip, BaseTimeActionLayer layer, BaseTimeTransform newTimeTransform);
        void TrimLayerCommand(AnimationClip clip, BaseTimeActionLayer layer, TimeRangeLong newTrimmedRange);
        void StretchLayerCommand(AnimationClip clip, BaseTimeActionLayer layer, TimeRangeLong newRange);
        void SetActiveClip(IClipPlayer clipPlayer);
        void DeselectActiveClip();
        void SetClipMainTarget(AnimationClip clip, AnimatableComponent newMainTarget);
        void ChangeEntityVisibilityState(AnimatableComponent animatableComponent, EntityVisibilityState entityVisibilityState);
        void ChangeHumanoidMeshVisibilityState(AnimatableComponent animatableComponent, MeshVisibilityState visibilityState);

        /// <summary>
        /// Takes a list of ICommand, the same command type that IStudioCommandStack.Do accepts.
        /// </summary>
        void NewtonPairingBundledCommands(List<ICommand> commands, NewtonComponent newtonComponent);
        /// <summary>
        /// Three overloads pair a NewtonComponent with a live input. C# picks one from the
        /// argument's compile-time type, so a reference held as BaseLiveInputComponent binds here
        /// whatever object it refers to.
        /// </summary>
        void PairNewtonWithInputDevice(NewtonComponent newtonComponent, BaseLiveInputComponent liveInputComponent);
        void PairNewtonWithInputDevice(NewtonComponent newtonComponent, SmartglovesComponent smartglovesComponent);
        void PairNewtonWithInputDevice(NewtonComponent newtonComponent, FaceCaptureComponent faceCaptureComponent);
        /// <summary>
        /// Unpairing has one method per input, namely body capture, left smartglove, right
        /// smartglove and face capture, rather than an overload set.
        /// </summary>
        void UnpairNewtonFromBodyCapture(NewtonComponent newtonComponent);
        void UnpairNewtonFromLeftSmartglove(NewtonComponent newtonComponent);
        void UnpairNewtonFromRightSmartglove(NewtonComponent newtonComponent);
        void UnpairNewtonFromFaceCapture(NewtonComponent newtonComponent);
        /// <summary>
        /// ResetActorPositionToLocalOrigin takes the NewtonComponent, while
        /// ResetPositionToWorldOrigin takes any Entity.
        /// </summary>
        void ResetActorPositionToLocalOrigin(NewtonComponent newton);
        void ResetPositionToWorldOrigin(Entity entity);

        void SetActorProfileData(Entity actorEntity, ActorProfileData newData);

        /// <summary>
        /// SetActiveConstraint, SetActiveTreadmill, SetActiveToeBend, SetActiveSnapSpacing and
        /// SetKneePopFilterState each take an IActorClip and a bool.
        /// </summary>
        void SetActiveConstraint(IActorClip clip, bool active, System.Type type);

        void SetActiveTreadmill(IActorClip clip, bool active);

        void SetActiveToeBend(IActorClip clip, bool active);
        /// <summary>
        /// One of four methods that return an IFloatChangeHandle instead of taking a value; the
        /// others cover retargeting floats, CoilPro height and the CoilPro residual volume
        /// threshold.
        /// </summary>
        IFloatChangeHandle RequestHandleForStepHeightChange(IActorClip clip);

        void SetActiveSnapSpacing(IActorClip clip, bool active);

        void SetKneePopFilterState(IActorClip clip, bool state);

        void RevertLocomotionFootLocks(BaseLayer baseLayer);
        void UpgradeLocomotionFootLocks(BaseLayer baseLayer);
        void SetConstraintProperty(IActorClip clip, System.Type constraintType, string property, object value);

        void CharacterizeEntity(Entity entity);

        /// <summary>
        /// AddCustomCharacterRetargeting takes the actor and the character, but
        /// RemoveCustomCharacterRetargeting takes only the actor.
        /// </summary>
        void AddCustomCharacterRetargeting(NewtonComponent actor, AnimatableComponent character);
        void RemoveCustomCharacterRetargeting(NewtonComponent actor);

        void ResetCustomCharacterToOrigin(RetargetedSkinConfigurationsComponent character);
        void ChangeRetargetingPositionOffset(RetargetedSkinConfigurationsComponent character, System.Numerics.Vector3 offset);
        /// <summary>
        /// Toggles and float settings are picked by enums nested in StudioRetargetingHelper.
        /// </summary>
        void ChangeRetargetingConfigurationToggleState(RetargetedSkinConfigurationsComponent character, StudioRetargetingHelper.RetargetingConfigurationToggles toggle, bool state);
        IFloatChangeHandle RequestHandleForRetargetingConfigurationFloatValue(RetargetedSkinConfigurationsComponent character, StudioRetargetingHelper.RetargetingConfigurationFloats type);

        void SetCoilUsesCustomHeight(CoilProComponent coil, bool state);
        void PlaceCoilProToHaveActorInOrigin(CoilProComponent emf, NewtonComponent actor);
        void ResetCoilProToOrigin(CoilProComponent emf);
        IFloatChangeHandle RequestHandleForCoilProHeightChange(CoilProComponent coilPro);

        /// <summary>
        /// CoilPro visibility uses EntityVisibilityState, while capture-space and residual-volume
        /// visibility take a bool.
        /// </summary>
        void ChangeCoilProVisibility(CoilProComponent coil, EntityVisibilityState visibilityState);
        void ChangeCoilCaptureSpaceVisibility(CoilProComponent coil, bool state);
        void FlipCoilPro(CoilProComponent coil, bool flipState);
        void ResetFaceCaptureConfiguration(IActorClip clip);
        void ChangeFaceCaptureConfiguration(IActorClip clip, FaceCorrectionConfiguration config);
        IFloatChangeHandle RequestHandleForCoilProResidualVolumeThresholdChange(CoilProComponent coilPro);

        void ChangeCoilProResidualVolumeVisible(CoilProComponent coil, bool isVisible);

        /// <summary>
        /// Takes the setter together with both the new and the previous ExportOptions, so the
        /// caller supplies the prior state itself.
        /// </summary>
        void ChangeExportOptions(System.Action<ExportOptions> setExportOptions, ExportOptions newOptions, ExportOptions prevOptions);
    }
}
