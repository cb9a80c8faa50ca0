/*
 * Holds a left and a right foot analyzer and drives them as a pair from a suit component's leg
 * sensors. PlaybackTimeless fetches the foot and lower-leg sensor for each side and compares the
 * lowest world heights of the two feet. A foot may test for a lock only when it is not more than
 * 0.1 above the other foot. It then updates both analyzers and gives each one the other's phase.
 * Store and Retreive save and restore both analyzers' runtime state together, and the path helpers
 * find the animatable path of each analyzer's isLocked value.
 */
using Entities.Animation.AnimatablePaths;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Components.Reference;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityMathematics;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Components.Locomotion
{
    [MessagePackObject(false)]
    public class BipedGaitContainerComponent : DependableEntityComponent
    {
        [IgnoreMember] public override string FriendlyName => "Biped Gait Container";

        [IgnoreMember]
        [ExposedProperty("Left Foot Analyzer", false, false)]
        public BipedGaitFootAnalyzerComponent LeftFootAnalyzer => leftFootAnalyzerReference.component;

        [IgnoreMember]
        [ExposedProperty("Right Foot Analyzer", false, false)]
        public BipedGaitFootAnalyzerComponent RightFootAnalyzer => rightFootAnalyzerReference.component;

        /// <summary>
        /// Only these two references are serialized; the analyzer properties above are ignored by
        /// MessagePack and read through them, and every method here dereferences them with no null
        /// check.
        /// </summary>
        [Key("leftFootAnalyzerReference")]
        public readonly ComponentReference<BipedGaitFootAnalyzerComponent> leftFootAnalyzerReference =
          new ComponentReference<BipedGaitFootAnalyzerComponent>();

        [Key("rightFootAnalyzerReference")]
        public readonly ComponentReference<BipedGaitFootAnalyzerComponent> rightFootAnalyzerReference =
          new ComponentReference<BipedGaitFootAnalyzerComponent>();

        public bool IsLeftFootLocked()
        {
            return LeftFootAnalyzer.isLocked;
        }

        public bool IsRightFootLocked()
        {
            return RightFootAnalyzer.isLocked;
        }

        public void PlaybackTimeless(SmartsuitProComponent smartsuitProComponent)
        {
            MCUSensorComponent mcuComponentForLeftFoot = smartsuitProComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.LeftFoot);
            MCUSensorComponent mcuComponentForLeftLowerLeg = smartsuitProComponent.GetMCUComponentForSensorType(
              SmartsuitMCUSensorType.LeftLowerLeg);

            MCUSensorComponent mcuComponentForRightFoot =
              smartsuitProComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.RightFoot);

            MCUSensorComponent mcuComponentForRightLowerLeg =
              smartsuitProComponent.GetMCUComponentForSensorType(SmartsuitMCUSensorType.RightLowerLeg);

            // A missing sensor skips the whole frame, so neither analyzer updates and both keep
            // their previous lock and phase state.
            if (mcuComponentForLeftFoot == null
                || mcuComponentForLeftLowerLeg == null
                || mcuComponentForRightFoot == null
                || mcuComponentForRightLowerLeg == null
            )
            {
                return;
            }

            float leftLowestPoint = LeftFootAnalyzer.LowestWorldPoint().Y;
            float rightLowestPoint = RightFootAnalyzer.LowestWorldPoint().Y;

            const float leewayCm = 0.1f;

            // Example: left lowest at 0.00 and right at 0.05 gives 0.00 < 0.15 and 0.05 < 0.10, so
            // both feet may lock; with right at 0.20, 0.20 < 0.10 fails, so only the left foot
            // checks.
            bool checkForLeftLock = leftLowestPoint < rightLowestPoint + leewayCm;
            bool checkForRightLock = rightLowestPoint < leftLowestPoint + leewayCm;

            LeftFootAnalyzer.Update(
                mcuComponentForLeftFoot,
                mcuComponentForLeftLowerLeg,
                checkForLeftLock
            );
            RightFootAnalyzer.Update(
                mcuComponentForRightFoot,
                mcuComponentForRightLowerLeg,
                checkForRightLock
            );

            // Phases are exchanged only after both updates, so each analyzer gets this frame's
            // phase of the other foot rather than a half-updated one.
            LeftFootAnalyzer.otherFootPhase = RightFootAnalyzer.footPhase;
            RightFootAnalyzer.otherFootPhase = LeftFootAnalyzer.footPhase;
        }

        public void Reset()
        {
            LeftFootAnalyzer.Reset();
            RightFootAnalyzer.Reset();
        }

        #region RECORDING STATE

        [IgnoreMember] public byte[] leftFootRecordingState { get; set; }

        [IgnoreMember] public byte[] rightFootRecordingState { get; set; }

        public void Store()
        {
            leftFootRecordingState = LeftFootAnalyzer.StoreRuntimeState();
            rightFootRecordingState = RightFootAnalyzer.StoreRuntimeState();
        }

        public void Retreive()
        {
            // Without a prior Store, or on a second call, this does nothing; the buffers are
            // cleared after restoring, so a snapshot is applied at most once.
            if (leftFootRecordingState == null || rightFootRecordingState == null)
            {
                return;
            }

            LeftFootAnalyzer.RestoreRuntimeState(leftFootRecordingState);
            RightFootAnalyzer.RestoreRuntimeState(rightFootRecordingState);

            leftFootRecordingState = null;
            rightFootRecordingState = null;
        }

        #endregion

        #region GET LOCKED PATHS

        /// <summary>
        /// nameof keeps the property name in step with the analyzer's isLocked member if it is
        /// renamed.
        /// </summary>
        public AnimatablePath GetLeftFootLockedPath(AnimatableComponent animatable)
        {
            return animatable.GetPathForPropertyInComponent(LeftFootAnalyzer, nameof(BipedGaitFootAnalyzerComponent.isLocked));
        }

        public AnimatablePath GetRightFootLockedPath(AnimatableComponent animatable)
        {
            return animatable.GetPathForPropertyInComponent(RightFootAnalyzer, nameof(BipedGaitFootAnalyzerComponent.isLocked));
        }

        #endregion
    }
}
