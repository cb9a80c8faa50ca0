namespace Entities.Animation.Constraints
{
    /// <summary>
    /// Indices of a constraint's component references for SetComponentReference(int, ...): the
    /// constrained component is reference 0, its source reference 1.
    /// </summary>
    public static class ConstraintComponentType
    {
        public const int Constrained = 0;
        public const int Source = 1;
    }
}
