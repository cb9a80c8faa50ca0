using Entities.Components;
using Entities.Components.Locomotion;

namespace Entities.Animation.Constraints
{
    public partial class ToeBendConstraint
    {
        /// <summary>
        /// Bends both toes against the floor (world height 0, where the feet rest), faded in by
        /// the constraint's enforcement.
        /// </summary>
        private static void Run(HumanoidComponent humanoid, LocomotionComponent locomotion, float enforcement)
        {
            foreach (var foot in Feet(humanoid))
            {
                ToeBend(foot, humanoid, 0f, enforcement);
            }
        }
    }
}
