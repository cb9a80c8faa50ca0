/*
 * Generic transform handle whose undoable command type T is chosen by the caller. It builds T by
 * reflection when a session starts. Each update is forwarded to that command's continuous Update.
 * Subclasses define which Vector3 property is read.
 */
using System;
using Entities.Components;
using EntitiesUserFunctions;
using System.Numerics;
using EntitiesUserFunctions.Interfaces;

namespace StudioRuntimes.TransformHandles
{
    public abstract class TransformHandle<T> : BaseHandle<Vector3>, ITransformHandle
        where T : ICommandContinuousUpdate
    {
        /// <summary>
        /// Null outside a session; UpdateValue assumes a session is open.
        /// </summary>
        private ICommandContinuousUpdate _continuousUpdateCommand => Command as ICommandContinuousUpdate;
        public TransformComponent TargetTransformComponent { get; }
        private readonly bool _isLocal;
        private readonly bool _addAKey;

        public TransformHandle(IStudioCommandStack commandStack, TransformComponent transformComponent, bool isLocal, bool addAKey) : base(commandStack)
        {
            TargetTransformComponent = transformComponent ?? throw new ArgumentNullException(nameof(transformComponent));
            _isLocal = isLocal;
            _addAKey = addAKey;
        }

        public abstract override Vector3 GetCurrentValue();
        protected override void UpdateValue(Vector3 newValue)
        {
            this._continuousUpdateCommand.Update(newValue, true);
        }

        protected override ICommand CreateCommand(Vector3 originalValue)
        {
            // T must have a public constructor taking (TransformComponent, Vector3, bool, bool) in
            // that order and must implement ICommand. Otherwise this fails at runtime rather than
            // at compile time.
            return (ICommand)Activator.CreateInstance(typeof(T), new object[] { TargetTransformComponent, originalValue, _isLocal, _addAKey });
        }
    }
}
