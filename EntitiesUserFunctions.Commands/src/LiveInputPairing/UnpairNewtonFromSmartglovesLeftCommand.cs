/*
 * Unpairs a Newton component from its left smartglove input and pairs it back on undo. Do reads
 * the current left-glove pairing from the Newton, then asks the World to unpair. It remembers the
 * glove device so Undo can pass it to the World's smartglove pairing call. Each direction keeps
 * the World's change list as values under the multi-property path.
 */
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Persistence;
using System;
using System.Linq;

namespace EntitiesUserFunctions.Commands.LiveInputPairing
{
    public class UnpairNewtonFromSmartglovesLeftCommand : ICommand
    {
        private readonly NewtonComponent _newtonComponent;
        private readonly World _world;

        /// <summary>
        /// Holds the glove device from the last successful Do; while it is null, Undo does nothing
        /// and returns false.
        /// </summary>
        private SmartglovesComponent _previouslyPairedSmartglovesComponent;

        public string doPath => "MultiplePropertiesPrefix";
        public string undoPath => "MultiplePropertiesPrefix";
        public object[] doValues { get; set; }
        public object[] undoValues { get; set; }

        public UnpairNewtonFromSmartglovesLeftCommand(World world, NewtonComponent newton)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _newtonComponent = newton ?? throw new ArgumentNullException(nameof(newton));
        }

        public bool Do()
        {
            // The World is asked to unpair only when the Newton reports a left-glove pairing;
            // otherwise Do returns false with no change.
            if (_newtonComponent.TryGetPairedSmartgloveLeft(out var pairedUnityLiveInputSmartglovesLeft) && _world.UnpairNewtonFromLeftSmartglove(_newtonComponent, out var unpairingCmds))
            {
                // Assigned after the unpair succeeds, so a failed Do keeps any earlier saved
                // device.
                _previouslyPairedSmartglovesComponent = pairedUnityLiveInputSmartglovesLeft.device;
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
            // The pairing call takes only the saved device, with no side argument.
            if (_previouslyPairedSmartglovesComponent != null && _world.PairNewtonWithSmartglove(_newtonComponent, _previouslyPairedSmartglovesComponent, out var pairingCmds))
            {
                undoValues = pairingCmds.ToArray();
                return true;
            }
            return false;
        }
    }
}
