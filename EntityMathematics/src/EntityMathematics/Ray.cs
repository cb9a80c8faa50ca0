using System.Numerics;

namespace EntityMathematics
{
    /// <summary>
    /// A half line from position along direction. The direction is kept as given (not normalized),
    /// so GetPoint(t) is position + direction * t.
    /// </summary>
    public struct Ray
    {
        public Vector3 position;
        public Vector3 direction;

        public Ray(Vector3 position, Vector3 direction)
        {
            this.position = position;
            this.direction = direction;
        }

        public Vector3 GetPoint(float distance) => position + direction * distance;
    }
}
