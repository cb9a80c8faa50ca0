/*
 * Removes the right glove pairing from a character as an undoable command and remembers the glove
 * so Undo can pair it again. Do first asks the character for its paired right glove and then
 * unpairs through the World; the glove and the returned changes are stored only when both steps
 * succeed. Undo pairs the remembered glove back through the World and records the returned list in
 * undoValues, under the "MultiplePropertiesPrefix" path.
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
    /// Unpairs the right glove and remembers it so Undo can pair it again.
    /// </summary>
    public class UnpairNewtonFromSmartglovesRightCommand : ICommand
    {
        private readonly NewtonComponent _newtonComponent;
        private readonly World _world;

        /// <summary>
        /// Set only by a successful Do and never cleared, so after a later failed Do, Undo still
        /// pairs the glove from the earlier run.
        /// </summary>
        private SmartglovesComponent _previouslyPairedSmartglovesComponent;

        public string doPath => "MultiplePropertiesPrefix";
        public string undoPath => "MultiplePropertiesPrefix";
        public object[] doValues { get; set; }
        public object[] undoValues { get; set; }

        public UnpairNewtonFromSmartglovesRightCommand(World world, NewtonComponent newton)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _newtonComponent = newton ?? throw new ArgumentNullException(nameof(newton));
        }

        public bool Do()
        {
            // Fails when no right glove is paired; the left glove is not touched.
            if (_newtonComponent.TryGetPairedSmartgloveRight(out var pairedUnityLiveInputSmartglovesRight) && _world.UnpairNewtonFromRightSmartglove(_newtonComponent, out var unpairingCmds))
            {
                _previouslyPairedSmartglovesComponent = pairedUnityLiveInputSmartglovesRight.device;
                doValues = unpairingCmds.ToArray();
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
            // Undo needs a glove remembered by an earlier successful Do.
            if (_previouslyPairedSmartglovesComponent != null && _world.PairNewtonWithSmartglove(_newtonComponent, _previouslyPairedSmartglovesComponent, out var pairingCmds))
            {
                undoValues = pairingCmds.ToArray();
                return true;
            }
            return false;
        }
    }
}
