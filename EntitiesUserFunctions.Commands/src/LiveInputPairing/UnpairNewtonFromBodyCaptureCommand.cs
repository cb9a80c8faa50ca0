/*
 * Unpairs a Newton component from its paired body-capture input, and re-pairs it with the same
 * device on undo. Do first asks the Newton for its current pairing and then has the World unpair
 * it. It remembers the device so Undo can hand it back to the World's pairing call. Each call
 * stores the World's change list as doValues or undoValues under the multi-property path.
 */
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Persistence;
using EntitiesUserFunctions.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EntitiesUserFunctions.Commands.LiveInputPairing
{
    public class UnpairNewtonFromBodyCaptureCommand : ICommand
    {
        private readonly NewtonComponent _newtonComponent;
        private readonly World _world;

        /// <summary>
        /// Set only by a successful Do; while it is null, Undo returns false without calling the
        /// World.
        /// </summary>
        private BaseLiveInputComponent _previouslyPairedSmartsuitProComponent;

        public string doPath => "MultiplePropertiesPrefix";
        public string undoPath => "MultiplePropertiesPrefix";
        public object[] doValues { get; set; }
        public object[] undoValues { get; set; }

        public UnpairNewtonFromBodyCaptureCommand(World world, NewtonComponent newton)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _newtonComponent = newton ?? throw new ArgumentNullException(nameof(newton));
        }

        public bool Do()
        {
            // The && short-circuits: if the Newton reports no pairing, the World is never asked to
            // unpair and nothing is recorded.
            if (_newtonComponent.TryGetPairedBodyCapture(out var pairedLiveInput) && _world.UnpairNewtonFromBodyCapture(_newtonComponent, out List<object> unpairingCmds))
            {
                // Saved only after both steps succeed, so a failed Do leaves any device saved by
                // an earlier Do in place.
                _previouslyPairedSmartsuitProComponent = pairedLiveInput.device;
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
            // Re-pairs with the remembered device, not with whatever is paired at undo time.
            if (_previouslyPairedSmartsuitProComponent != null && _world.PairNewtonWithBodyCapture(_newtonComponent, _previouslyPairedSmartsuitProComponent, out var pairingCmds))
            {
                undoValues = pairingCmds.ToArray();
                return true;
            }
            return false;
        }
    }
}
