using EntityTypes.Animation;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.ClipPlayer;
using Entities.Animation.CustomProperties;
using Entities.Animation.Layers.PostProcess;
using Entities.Components.Animation;
using Entities.Components.Animation.IK;
using Entities.Components.Locomotion.LocomotionEngine2Five;
using Entities.Components.Reference;
using EntityMathematics;
using MessagePack;
using Newtonsoft.Json;
using System.Numerics;
using EntityTypes;
using EntityTypes.Bones;
using EntityTypes.Color;
using Entities.Reflection;

namespace Entities.Components.Locomotion
{
    /// <summary>
    /// This is the interface for locomotion engine components. It declares the main building block of a locomotion engine
    /// and the required entry points such as <see cref="OnStartPostProcess"/> and <see cref="OnFrame"/>.
    /// </summary>
    public interface ILocomotionEngine<RuntimeData> where RuntimeData : BaseRuntimeData
    {
        /// <summary>
        /// This declaration isolated the runtime data setup for the post process execution.
        /// </summary>
        /// <param name="actionTime"></param>
        /// <returns></returns>
        public RuntimeData StoreSimulationState(TimeLong actionTime);

        /// <summary>
        /// This is the initialization point for the engine before a post-process runs. The derived instances need
        /// to implement the <see cref="OnFrame"/> for running the frame based update.
        /// </summary>
        /// <param name="startFrame"></param>
        /// <param name="totalFrames"></param>
        /// <param name="runtimeData"></param>
        /// <param name="srcAction"></param>
        /// <param name="postProcessable"></param>
        public void OnStartPostProcess(int startFrame, int totalFrames, RuntimeData runtimeData,  TimeAction srcAction, IPostProcessable postProcessable);

        /// <summary>
        /// This function is responsible for evaluating a single frame during a post-process execution.
        /// </summary>
        /// <param name="time"></param>
        /// <param name="currentFrame"></param>
        public void OnFrame(TimeLong time, int currentFrame);

        /// <summary>
        /// This is called when <see cref="IPostProcessable"/> is completed or interrupted.
        /// </summary>
        /// <param name="isCompleted"></param>
        public void OnEndPostProcess(bool isCompleted);

        /// <summary>
        /// Called when a post-process stops before completion, as a counterpart to
        /// OnEndPostProcess(false).
        /// </summary>
        public void OnPostProcessInterrupted();

        /// <summary>
        /// Steps the engine forward by deltaTime during playback without running a full
        /// post-process.
        /// </summary>
        public void PlaybackTimeless(TimeLong deltaTime);

        /// <summary>
        /// This is a routine that gives a level of freedom for constructing the final interface
        /// between logic and rendering. <see cref="HumanBodyBone"/> represents the body part that the tacker is attached to.
        /// The position and rotation are absolute world space pose values. The confidence parameter is in the range [0, 1],
        /// and this value can be used to modulate the default evaluation in various ways. The timeout value is an independent
        /// timeout in seconds. The toggle bool can be used to cause a sudden re-acquisition event by toggling between two values.
        /// </summary>
        /// <param name="trackerAttachedToBone"></param>
        /// <param name="position"></param>
        /// <param name="rotation"></param>
        /// <param name="timeout"></param>
        /// <param name="confidence"></param>
        /// <param name="toggle"></param>
        public void SetTracker(HumanBodyBone trackerAttachedToBone, Vector3 position, Quaternion rotation, float timeout, float confidence, float levelConfidence, bool toggle);

        /// <summary>
        /// Reset the algorithm.
        /// </summary>
        public void Reset();
    }
}
