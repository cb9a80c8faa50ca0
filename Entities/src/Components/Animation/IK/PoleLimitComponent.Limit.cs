using MessagePack;

namespace Entities.Components.Animation.IK
{
    internal partial class PoleLimitComponent
    {
        [IgnoreMember] public override string FriendlyName => "Pole Limit";

        /// <summary>
        /// Nothing to apply: the pole limit leaves rotations unchanged (see ApplyLimitLocal).
        /// </summary>
        public void ApplyLimitToTransfrom()
        {
        }

        /// <summary>
        /// The pole limit keeps no per-solve state.
        /// </summary>
        public void Reset()
        {
        }
    }
}
