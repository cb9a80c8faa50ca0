/*
 * Wraps the pairing of one glove with a character as an undoable command. Do and Redo pair through
 * the World and store the returned changes as doValues only on success; a failed Do returns false
 * and keeps the earlier array. Undo uses the glove's IsRight to pick the right or left unpair call
 * and stores its result in undoValues only when that call succeeds. Both paths are
 * "MultiplePropertiesPrefix".
 */
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Persistence;
using EntitiesUserFunctions.Interfaces;
using System;
using System.Linq;

namespace EntitiesUserFunctions.Commands.LiveInputPairing
{
    /// <summary>
    /// Pairs a character with a glove; the glove's IsRight chooses the side to unpair on undo.
    /// </summary>
    public class PairNewtonWithSmartglovesCommand : IPairInputDeviceCommand
    {
        private readonly NewtonComponent _newtonComponent;
        private readonly SmartglovesComponent _smartgloveComponent;
        public BaseLiveInputComponent LiveInputComponent => _smartgloveComponent;

        private readonly World _world;

        public string doPath => "MultiplePropertiesPrefix";
        public string undoPath => "MultiplePropertiesPrefix";
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        public PairNewtonWithSmartglovesCommand(World world, NewtonComponent newton, SmartglovesComponent smartgloves)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _newtonComponent = newton ?? throw new ArgumentNullException(nameof(newton));
            _smartgloveComponent = smartgloves ?? throw new ArgumentNullException(nameof(smartgloves));
        }

        public bool Do()
        {
            if (_world.PairNewtonWithSmartglove(_newtonComponent, _smartgloveComponent, out var doList))
            {
                doValues = doList.ToArray();
                return true;
            }
            return false;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            // Only the glove's own side is unpaired, so the other hand's pairing is kept.
            if (_smartgloveComponent.IsRight && _world.UnpairNewtonFromRightSmartglove(_newtonComponent, out var doListRight))
            {
                undoValues = doListRight.ToArray();
                return true;
            }
            else if (!_smartgloveComponent.IsRight && _world.UnpairNewtonFromLeftSmartglove(_newtonComponent, out var doListLeft))
            {
                undoValues = doListLeft.ToArray();
                return true;
            }
            return false;
        }
    }
}
