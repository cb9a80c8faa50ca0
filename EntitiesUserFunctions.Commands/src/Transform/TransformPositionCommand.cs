using Entities.Animation.Actions;
using Entities.Components;
using System.Numerics;

namespace EntitiesUserFunctions.Commands.Transform
{
    /// <summary>
    /// Class to update transform position local (or global), supporting locking moves to the ground plane.
    /// </summary>
    public class TransformPositionCommand : TransformCommandBase
    {
        /// <summary>
        /// Prevent moving up and down in local space.
        /// </summary>
        public bool MoveInGroundPlane { get; set; }

        public TransformPositionCommand(TransformComponent transform, Vector3 newPosition, bool isLocal = false, bool AddAKey = false) : base(transform, newPosition, isLocal, AddAKey)
        {
        }
        public TransformPositionCommand(TransformComponent transform, bool isLocal, bool AddAKey = false) : base(transform, transform.localPosition, isLocal, AddAKey)
        {
        }
        public TransformPositionCommand(TransformComponent transform, Vector3 newPosition, bool isLocal, bool AddAKey, TimeAction timeAction, string referenceKey) : base(transform, newPosition, isLocal, AddAKey, timeAction, referenceKey)
        {
        }

        /// <summary>
        /// Change position relative or not to parent.
        /// </summary>
        /// <param name="newPosition">The position vector to change to.</param>
        public void Move(Vector3 newPosition)
        {
            Update(newPosition);
        }

        /// <summary>
        /// Keys always target localPosition even when the command moves in world space.
        /// </summary>
        protected override string GetKeyPropertyName() => nameof(TransformComponent.localPosition);
        protected override void GetTransformValue(out string key, out object value)
        {
            // Short property key used to build the serialized path in Do.
            key = "tp";
            value = IsLocalSpace ? TargetTransform.localPosition : TargetTransform.position;
        }

        protected override void OnUpdate(object newValue)
        {
            Vector3 newVec3 = (Vector3)newValue;
            // Keeps the current Y in the same space the command writes to.
            if (MoveInGroundPlane)
                newVec3.Y = IsLocalSpace ? TargetTransform.localPosition.Y : TargetTransform.position.Y;

            if (IsLocalSpace)
                TargetTransform.SetLocalPosition(newVec3);
            else
                TargetTransform.SetWorldPosition(newVec3);
        }
    }
}
