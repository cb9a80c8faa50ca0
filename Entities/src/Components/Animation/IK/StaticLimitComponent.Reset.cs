namespace Entities.Components.Animation.IK
{
    public partial class StaticLimitComponent
    {
        /// <summary>
        /// The static limit keeps no per-solve state; its stored rotation stays.
        /// </summary>
        public void Reset()
        {
        }
    }
}
