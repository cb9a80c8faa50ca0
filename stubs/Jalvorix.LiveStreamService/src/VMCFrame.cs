// Stand-in for Jalvorix.LiveStreamService.VMCFrame (outside library, not served): one actor in the
// Virtual Motion Capture protocol, an OSC bundle per frame: root pose, each mapped bone's local
// pose under its Unity humanoid name, blendshape values, then Apply, the time and OK.
using System;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.LiveStreamService
{
    public class VMCFrame : ILiveStreamFrame
    {
        private readonly IVMCFrameOptions _options;

        public VMCFrame(IVMCFrameOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public byte[] BuildFrame(TimeStruct time)
        {
            var actor = _options.GetActor();
            var bundle = new OscBundle();
            bundle.Add("/VMC/Ext/OK", actor == null ? 0 : 1);
            bundle.Add("/VMC/Ext/T", time.GetSeconds<float>());
            if (actor == null)
                return bundle.ToArray();

            if (actor.Root != null)
            {
                var p = actor.Root.transform.localPosition;
                var r = actor.Root.transform.localRotation;
                bundle.Add("/VMC/Ext/Root/Pos", "root", p.X, p.Y, p.Z, r.X, r.Y, r.Z, r.W);
            }

            foreach (var (bone, entity) in HumanoidBones.Mapped(actor.Humanoid))
            {
                var p = entity.transform.localPosition;
                var r = entity.transform.localRotation;
                bundle.Add("/VMC/Ext/Bone/Pos", UnityBoneName(bone), p.X, p.Y, p.Z, r.X, r.Y, r.Z, r.W);
            }

            foreach (var blendshape in actor.Blendshapes)
                bundle.Add("/VMC/Ext/Blend/Val", blendshape.Key, blendshape.Value);
            bundle.Add("/VMC/Ext/Blend/Apply");

            return bundle.ToArray();
        }

        /// <summary>Unity's humanoid names call the middle finger joint "Intermediate".</summary>
        private static string UnityBoneName(EntityTypes.Animation.HumanBodyBone bone)
        {
            return HumanoidBones.PascalName(bone).Replace("Medial", "Intermediate");
        }
    }
}
