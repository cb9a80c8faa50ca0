/*
 * Runs a one-shot calibration on a Newton component and records the property changes it reports.
 * If the input skips both suit and gloves, Do returns false without calling Calibrate. Otherwise
 * the list that Calibrate returns becomes doValues, under the "MultiplePropertiesPrefix" path.
 * Redo and Undo do nothing and return false.
 */
using Entities;
using Entities.Components;
using EntityTypes.CommandApiTypes;
using System;

namespace EntitiesUserFunctions.Commands
{
    public class CalibrationCommand : ICommand
    {
        private readonly NewtonComponent _newtonComponent;
        private readonly CommandAPICalibrationInput _input;

        public string doPath { get; private set; }

        public string undoPath { get; private set; }

        public object[] doValues { get; private set; }

        public object[] undoValues { get; private set; }

        public CalibrationCommand(NewtonComponent newtonComponent, CommandAPICalibrationInput calibrationInput)
        {
            // Both arguments are required. Null makes construction fail at once rather than in Do.
            _newtonComponent = newtonComponent ?? throw new ArgumentNullException(nameof(newtonComponent));
            _input = calibrationInput ?? throw new ArgumentNullException(nameof(calibrationInput));
            doPath = "MultiplePropertiesPrefix";
        }

        public bool Do()// Calibration is a one shot and there is no possible undo
        {
            if (_input.skipSuit && _input.skipGloves)
            {
                return false;
            }

            // doValues is filled only from the result of Calibrate; undoValues stays unset.
            var doValuesList = _newtonComponent.Calibrate(_input);

            doValues = doValuesList.ToArray();

            return true;
        }

        public bool Redo()
        {
            return false;
        }

        public bool Undo()
        {
            return false;
        }
    }
}
