// Stand-in for Jalvorix.LiveStreamService.VRChatFrame (outside library, not served): one actor as
// VRChat OSC trackers, an OSC bundle per frame: the head and eight body trackers (hips, chest,
// feet, knees, elbows), each with its world position and its rotation as Euler degrees.
using System;
using Jalvorix.MotionEngine.Mathf;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.LiveStreamService
{
    public class VRChatFrame : ILiveStreamFrame
    {
        /// <summary>Tracker slots 1 to 8, by humanoid bone.</summary>
        private static readonly string[] s_trackerBones =
        {
            "Hips", "Chest", "LeftFoot", "RightFoot", "LeftLowerLeg", "RightLowerLeg", "LeftLowerArm", "RightLowerArm",
        };

        private readonly IVRChatFrameOptions _options;

        public VRChatFrame(IVRChatFrameOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public byte[] BuildFrame(TimeStruct time)
        {
            var actor = _options.GetActor();
            if (actor?.Humanoid == null)
                return null;

            var bundle = new OscBundle();
            AddTracker(bundle, "head", HumanoidBones.Find(actor.Humanoid, "Head"));
            for (var i = 0; i < s_trackerBones.Length; i++)
                AddTracker(bundle, (i + 1).ToString(), HumanoidBones.Find(actor.Humanoid, s_trackerBones[i]));

            return bundle.Count == 0 ? null : bundle.ToArray();
        }

        private static void AddTracker(OscBundle bundle, string slot, Entities.Entity entity)
        {
            if (entity == null)
                return;

            var p = entity.transform.position;
            var euler = entity.transform.rotation.ToEuler();
            bundle.Add($"/tracking/trackers/{slot}/position", p.X, p.Y, p.Z);
            bundle.Add($"/tracking/trackers/{slot}/rotation", euler.X, euler.Y, euler.Z);
        }
    }
}
