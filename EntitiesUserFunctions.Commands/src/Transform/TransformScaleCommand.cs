/*
 * Scales a transform as an undoable command. It gives the base command the scale key, the current
 * local scale and the local-scale property to key in auto-key mode. Resize forwards to the base
 * Update, which applies the value through OnUpdate and records it for redo.
 */
using Entities;
using Entities.Animation.Actions;
using Entities.Components;
using System.Numerics;

namespace EntitiesUserFunctions.Commands.Transform
{
    /// <summary>
    /// Class to change transform local scale.
    /// </summary>
    public class TransformScaleCommand : TransformCommandBase
    {
        public TransformScaleCommand(TransformComponent transform, Vector3 newScale, bool isLocal, bool addAKey = false) : base(transform, newScale, isLocal, addAKey)
        {
        }
        /// <summary>
        /// Uses the current local scale as the new value, so the command starts with no change
        /// until Resize is called.
        /// </summary>
        public TransformScaleCommand(TransformComponent transform, bool isLocal, bool addAKey = false) : this(transform, transform.localScale, isLocal, addAKey)
        {
        }
        /// <summary>
        /// Defaults to local space with no keying.
        /// </summary>
        public TransformScaleCommand(TransformComponent transform, Vector3 newScale) : this(transform, newScale, true, false)
        {
        }
        public TransformScaleCommand(TransformComponent transform, Vector3 newScale, bool isLocal, bool addAKey, TimeAction timeAction, string referenceKey) : base(transform, newScale, isLocal, addAKey, timeAction, referenceKey)
        {
        }

        /// <summary>
        /// Change scale.
        /// </summary>
        /// <param name="newScale">The desired scale.</param>
        public void Resize(Vector3 newScale)
        {
            // Update also stores the value as the command's new value, so a later Redo restores
            // it.
            Update(newScale);
        }

        protected override string GetKeyPropertyName() => nameof(TransformComponent.localScale);
        protected override void GetTransformValue(out string key, out object value)
        {
            key = "ts";
            // The old value is read from the local scale whatever isLocal says.
            value = TargetTransform.localScale;
        }

        protected override void OnUpdate(object newValue)
        {
            // Always writes the local scale; the boxed value must be a Vector3, or the cast
            // throws.
            TargetTransform.SetLocalScale((Vector3)newValue);
        }
    }
}
