/*
 * Sets the snap-spacing step height on the clip's main-target locomotion component and on the body
 * layer's TimeAction, and records one path with value arrays holding the height and the action
 * guid. Construction reads the current height as the undo value and builds both arrays at once.
 * Move lets a caller keep changing the height during one edit: it applies the new value at once
 * and updates only the height entry of doValues, leaving the undo value untouched.
 */
using System;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Connection;
using static Entities.Persistence.World;
using Entities.Components;
using Serilog;
using Entities.Animation.Layers;
namespace EntitiesUserFunctions.Commands
{
    public class SetSnapSpacingCommand : ICommand
    {
        private readonly IActorClip _clip;
        private readonly TimeAction _action; 
        private readonly NewtonComponent _newtonComponent;
        private float _snapHeightValue;
        private readonly float _prevSnapHeightValue;

        public string doPath { get; private set; }
        public string undoPath { get; private set; }

        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }


        public SetSnapSpacingCommand(IActorClip clip, float snapspacingValue)
        {
            _clip = clip ?? throw new ArgumentNullException(nameof(clip));
            // The null-conditional means a clip without a body layer leaves _action null instead
            // of throwing; the guid entries below then carry Guid.Empty.
            _action = clip.GetBodyLayer()?.action as TimeAction; 
            _newtonComponent = clip.GetMainTargetNewton();
            _snapHeightValue = snapspacingValue;
            // The height before any change, used by Undo and by undoValues.
            _prevSnapHeightValue = _newtonComponent.locomotionComponent.SnapSpacing;
            
            doPath = SerializedPropertyChange.BuildPath(_newtonComponent.locomotionComponent.TotalPath, "SnapSpacing_ChangeStepHeight");
            // Both value arrays carry the action guid alongside the height so the receiver can
            // apply it to the same action. Without a body action the empty guid resolves to no
            // action there too, so only the live value changes.
            doValues = new object[] { _snapHeightValue, new ActionGuid(_action?.guid ?? Guid.Empty) };
            
            // Do and undo share one path because both set the same step height.
            undoPath = doPath;
            undoValues = new object[] { _prevSnapHeightValue, new ActionGuid(_action?.guid ?? Guid.Empty) };
        }

        public bool Do()
        {
            _newtonComponent.locomotionComponent.ChangeSnapSpacingSetHeight(_snapHeightValue, _action);
            _clip.RaiseChangeRequested();
            return true;
        }

        public void Move(float newValue)
        {
            // For example, dragging from 0.2 to 0.3 and then 0.35 calls Move twice; doValues[0]
            // ends at 0.35 while undoValues still holds the height from before the command.
            _snapHeightValue = newValue;
            Do();
            doValues[0] = _snapHeightValue;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            // The height goes back through the same call Do uses, so the action and the component
            // are reverted together.
            _newtonComponent.locomotionComponent.ChangeSnapSpacingSetHeight(_prevSnapHeightValue, _action);
            _clip.RaiseChangeRequested();
            return true;
        }
    }
}
