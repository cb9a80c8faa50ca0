/*
 * Sets or clears the main target's snap-spacing switch on a clip by writing key 0 of a float curve
 * in the body layer's TimeAction and mirroring the value onto the live locomotion component. Do
 * either edits the existing curve's first key or creates a one-key curve, and records which case
 * happened so that Undo can restore the key or remove the curve. Both branches fill the value
 * array with alternating path and argument entries under the multiple-properties path, one for the
 * curve change and one for the live flag. Redo replays Do, so previous state is captured again on
 * each replay.
 */
using System;
using System.Collections.Generic;
using EntityTypes;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Constraints;
using Entities.Animation.Constraints.Collection;
using Entities.Connection;
using Entities.ExposedDetails;
using Entities.Components;
using Serilog;
namespace EntitiesUserFunctions.Commands
{
    public class SetActiveSnapSpacingCommand : ICommand
    {
        /// <summary>
        /// The constructor throws if the clip is null or has no body-layer TimeAction or
        /// main-target NewtonComponent, so Do and Undo can use these fields without checks.
        /// </summary>
        private readonly IActorClip _clip;
        private readonly TimeAction _action; 
        private NewtonComponent _newtonComponent;

        /// <summary>
        /// Reference and property path that identify the snap-spacing curve inside the action; the
        /// same pair is used to look up, add and remove it.
        /// </summary>
        private readonly string _reference = "*MainTarget*";
        private readonly string _path = "!.LocomotionComponent.UseSnapSpacing";

        private readonly bool _setValue;
        private readonly float _setValueFloat;
        private bool _previousValue;
        private float _previousValueFloat;
        /// <summary>
        /// Set by Do and read by Undo to choose between removing the curve and restoring its old
        /// first key.
        /// </summary>
        private bool _wasCurveCreated;

        public string doPath
        {
            get { return "MultiplePropertiesPrefix"; }
        }

        public string undoPath
        {
            get { return "MultiplePropertiesPrefix"; }
        }

        public object[] doValues { get; private set; }

        public object[] undoValues { get; private set; }


        public SetActiveSnapSpacingCommand(IActorClip clip, bool setValue)
        {   
            _clip = clip ?? throw new ArgumentNullException(nameof(clip));
            _action = clip.GetBodyLayer().action as TimeAction 
                      ?? throw new NullReferenceException($"No body layer with a {typeof(TimeAction)} available on clip {clip.Name}");
            _newtonComponent = clip.GetMainTargetNewton() 
                               ?? throw new NullReferenceException($"No main target {typeof(NewtonComponent)} available on clip {clip.Name}");
            _setValue = setValue;
            // The curve stores the flag as a float, so true becomes 1f and false becomes 0f.
            _setValueFloat = setValue? 1f: 0f;
        }

        public bool Do()
        {
            // A missing snap-space value or one of exactly 0 means no usable height exists yet, so
            // a default height is set on the action before the flag is applied.
            if (!_clip.TryGetSnapSpaceValue(out var snapSpaceValue) || snapSpaceValue == 0)
            {
                //info that the Curve doesn't exist or has a value of 0 and would create the default. 
                _newtonComponent.locomotionComponent.SetDefaultEnabledSnapSpacingHeight(_action);
            }

            var undoValuesList = new List<object>();
            
            if (_action.TryGetFCurve(_reference, _path, out var timeCurve))
            {
                //In case of MoveKey UndoChange[0] would expect the Curve to already exist.
                FloatCurve curve = (FloatCurve)timeCurve;
                _wasCurveCreated = false;
                // Only key 0 is read and written; any later keys on the curve are left as they
                // are.
                _previousValue = curve.GetKeyBoolValue(0);
                _previousValueFloat = _previousValue ? 1f : 0f;
                // For example, if key 0 held false and _setValue is true, _previousValue becomes
                // false, _previousValueFloat 0f, and the key now holds true.
                curve.SetKeyBoolValue(0, _setValue);

                curve.SetDirty(); 
                // Entries alternate as path then argument array: the first pair moves key 0 to its
                // new float value at its existing time, and the second pair sets the live
                // UseSnapSpacing flag.
                undoValuesList.AddRange(new object[]
                {
                    SerializedPropertyChange.BuildPath(_action.TotalPath, "MoveKey_FCURVE"),
                    new object[] { timeCurve.path, 0, curve.GetKeyTime(0), _setValueFloat },
                    ExposedPropertyFactory.BuildUniquePropertyTargetPath(_newtonComponent.locomotionComponent,"UseSnapSpacing"),
                    new object[] {_setValue }
                });
            }
            else
            {
                _wasCurveCreated = true;
                 // A new curve is built with a single key at time zero holding 1f or 0f, so later
                 // runs find it through TryGetFCurve and take the edit branch.
                 FloatCurve curve = new FloatCurve(0, CurveKeyType.SMALL_BYTE, TimeLong.zero, 100);
                
                curve.AddKey(TimeLong.zero, _setValue ? 1f : 0f);
                _action.AddFCurve(_reference, _path, curve);
                
                // The add-curve entry carries the curve object itself alongside its reference and
                // path.
                undoValuesList.AddRange(new object[]
                {
                    SerializedPropertyChange.BuildPath(_action.TotalPath, "AddCurve_FCURVE"),
                    new object[] {_reference, _path, curve},
                    ExposedPropertyFactory.BuildUniquePropertyTargetPath(_newtonComponent.locomotionComponent,"UseSnapSpacing"),
                    new object[] {_setValue }
                });
            }
            
            // The live component flag is set after the curve so both agree with _setValue.
            _newtonComponent.locomotionComponent.UseSnapSpacing = _setValue;
            
            // Adding, removing or editing a key can change the span the curves cover, so the time
            // range is refreshed before listeners are told of the change.
            _action.fCurves.RequestTimeRangeUpdate();
            _clip.RaiseChangeRequested();
            doValues = undoValuesList.ToArray();
            return true;
        }

        public bool Redo()
        {
            // Do reads the curve again, so after an Undo that removed a created curve Redo creates
            // a new one.
            return Do();
        }

        public bool Undo()
        {
            var undoValuesList = new List<object>();

            // When Do created the curve, Undo removes it and forces the live flag to false rather
            // than to any earlier value.
            if (_wasCurveCreated)
            {
                _action.RemoveFCurve(_reference, _path);
                _newtonComponent.locomotionComponent.UseSnapSpacing = false;
                undoValuesList.AddRange(new object[]
                {
                    SerializedPropertyChange.BuildPath(_action.TotalPath, "RemoveCurve_FCURVE"),
                    new object[] {_reference, _path},
                    ExposedPropertyFactory.BuildUniquePropertyTargetPath(_newtonComponent.locomotionComponent,"UseSnapSpacing"),
                    new object[] {false }
                });
            }
            else
            {          
               
                // The curve is looked up again because Undo may run long after Do; its first key
                // gets back the value read before Do changed it.
                if (_action.TryGetFCurve(_reference, _path, out var timeCurve))
                {
                    //In case of MoveKey UndoChange[0] would expect the Curve to already exist.
                    FloatCurve curve = (FloatCurve)timeCurve;
                    curve.SetKeyBoolValue(0, _previousValue);
                    curve.SetDirty();
                    _newtonComponent.locomotionComponent.UseSnapSpacing = _previousValue;
                    undoValuesList.AddRange(new object[]
                    {
                        SerializedPropertyChange.BuildPath(_action.TotalPath, "MoveKey_FCURVE"),
                        new object[] { timeCurve.path, 0, curve.GetKeyTime(0), _previousValueFloat },
                        ExposedPropertyFactory.BuildUniquePropertyTargetPath(_newtonComponent.locomotionComponent,"UseSnapSpacing"),
                        new object[] {_previousValue }
                    });
                }
                else
                {
                    _newtonComponent.locomotionComponent.UseSnapSpacing = false; 
                    return false;
                }
            }
         
            
            
            _action.fCurves.RequestTimeRangeUpdate();
            _clip.RaiseChangeRequested();
            undoValues = undoValuesList.ToArray();
            return true;
        }
    }
}
