/*
 * Unpairs a Newton component from its paired face-capture input, and pairs it back on undo. Do
 * checks the Newton's current face-capture pairing before asking the World to unpair. It keeps the
 * paired device for Undo, which passes it to the World's pairing call. Both directions store the
 * World's returned list as values under the multi-property path.
 */
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Persistence;
using EntitiesUserFunctions.Interfaces;
using System;
using System.Linq;

namespace EntitiesUserFunctions.Commands.LiveInputPairing
{
    public class UnpairNewtonFromFaceCaptureCommand : ICommand
    {
        private readonly NewtonComponent _newtonComponent;
        private readonly World _world;

        /// <summary>
        /// Filled by a successful Do; Undo returns false while it is still null.
        /// </summary>
        private FaceCaptureComponent _previouslyPairedFaceCaptureComponent;

        public string doPath => "MultiplePropertiesPrefix";
        public string undoPath => "MultiplePropertiesPrefix";
        public object[] doValues { get; set; }
        public object[] undoValues { get; set; }

        public UnpairNewtonFromFaceCaptureCommand(World world, NewtonComponent newtonComponent)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _newtonComponent = newtonComponent ?? throw new ArgumentNullException(nameof(newtonComponent));
        }

        public bool Do()
        {
            // When TryGetPairedFaceCapture fails, the short-circuit skips the World call, so
            // nothing changes and Do returns false.
            if (_newtonComponent.TryGetPairedFaceCapture(out var pairedLiveInput) && _world.UnpairNewtonFromFaceCapture(_newtonComponent, out var unpairingCmds))
            {
                // Recorded only after the World confirms the unpair, so a failed attempt does not
                // overwrite an earlier device.
                _previouslyPairedFaceCaptureComponent = pairedLiveInput.device;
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
            // Undo re-pairs the device captured in Do, so Redo followed by Undo reuses the device
            // found by that latest Do.
            if (_previouslyPairedFaceCaptureComponent != null && _world.PairNewtonWithFaceCapture(_newtonComponent, _previouslyPairedFaceCaptureComponent, out var pairingCmds))
            {
                undoValues = pairingCmds.ToArray();
                return true;
            }
            return false;
        }
    }
}
