/*
 * Sets a transform's rotation as an undoable, optionally keyed command on top of
 * TransformCommandBase. Its constructors take Euler angles as a Vector3 or a Quaternion, or use
 * the current local rotation as the new value. The base class captures the old value, runs Do,
 * Redo, Undo and Update, and calls back here: GetTransformValue gives the old rotation and the
 * "tr" key for the plain path, GetKeyPropertyName names the keyed property, and OnUpdate applies
 * each value.
 */
using Entities;
using Entities.Animation.Actions;
using Entities.Components;
using EntityMathematics.Extensions;
using System;
using System.Numerics;

namespace EntitiesUserFunctions.Commands.Transform
{
    public class TransformRotationCommand : TransformCommandBase
    {
        public TransformRotationCommand(TransformComponent transform, Vector3 euler, bool isLocal, bool AddAKey = false) : base(transform, euler, isLocal, AddAKey)
        {
        }
        public TransformRotationCommand(TransformComponent transform, Quaternion newRotation, bool isLocal = false, bool AddAKey = false) : base(transform, newRotation, isLocal, AddAKey)
        {
        }
        /// <summary>
        /// The new value is the current localRotation, whichever space isLocal selects.
        /// </summary>
        public TransformRotationCommand(TransformComponent transform, bool isLocal, bool AddAKey = false) : base(transform, transform.localRotation, isLocal, AddAKey)
        {
        }
        public TransformRotationCommand(TransformComponent transform, Quaternion newRotation, bool isLocal, bool AddAKey, TimeAction timeAction, string referenceKey) : base(transform, newRotation, isLocal, AddAKey, timeAction, referenceKey)
        {
        }

        /// <summary>
        /// Change rotation relative or not to parent.
        /// </summary>
        /// <param name="newRotation">The rotation representation to change to.</param>
        public void Rotate(Quaternion newRotation)
        {
            Update(newRotation);
        }

        /// <summary>
        /// Keys always target localRotation regardless of space.
        /// </summary>
        protected override string GetKeyPropertyName() => nameof(TransformComponent.localRotation);
        protected override void GetTransformValue(out string key, out object value)
        {
            key = "tr";
            // The base constructor sets IsLocalSpace before calling this, so the old value is read
            // in the space the command writes to, before any change is applied.
            value = IsLocalSpace ? TargetTransform.localRotation : TargetTransform.rotation;
        }

        /// <summary>
        /// Accepts a Quaternion or Euler angles as a Vector3; any other type throws. A null value
        /// throws NullReferenceException from GetType.
        /// </summary>
        protected override void OnUpdate(object newValue)
        {
            if (IsLocalSpace)
            {
                if (newValue is Quaternion valueQ)
                    TargetTransform.SetLocalRotation(valueQ);
                else if (newValue is Vector3 valueV)
                    TargetTransform.SetLocalRotationEuler(valueV);
                else
                    throw new InvalidCastException(string.Format("{0} cannot be used to set rotation",newValue.GetType())); 
            }
            else
            {
                // In world space a Vector3 goes through the Euler extension before
                // SetWorldRotation, whereas local space has its own SetLocalRotationEuler call.
                if (newValue is Quaternion valueQ)
                    TargetTransform.SetWorldRotation(valueQ);
                else if (newValue is Vector3 valueV)
                    TargetTransform.SetWorldRotation(valueV.Euler());
                else
                    throw new InvalidCastException(string.Format("{0} cannot be used to set rotation",newValue.GetType()));
            }
        }
    }
}
