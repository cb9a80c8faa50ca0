/*
 * Wraps one face capture pairing between a character and a face capture device as an undoable
 * command. Do and Redo pair through the World and Undo unpairs through it, each storing the
 * World's returned change list as doValues or undoValues under the "MultiplePropertiesPrefix"
 * path. Unlike the glove command beside it, both arrays are replaced from the out list whatever
 * the call returns.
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
    /// Pairs a character with a face capture device.
    /// </summary>
    public class PairNewtonWithFaceCaptureCommand : IPairInputDeviceCommand
    {
        private readonly NewtonComponent _newtonComponent;
        /// <summary>
        /// Kept with its concrete type for the face capture pairing call, while LiveInputComponent
        /// exposes the same object through the base type.
        /// </summary>
        private readonly FaceCaptureComponent _faceCaptureLiveComponent;
        public BaseLiveInputComponent LiveInputComponent => _faceCaptureLiveComponent;

        private readonly World _world;

        public string doPath => "MultiplePropertiesPrefix";
        public string undoPath => "MultiplePropertiesPrefix";
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        public PairNewtonWithFaceCaptureCommand(World world, NewtonComponent newtonComponent, FaceCaptureComponent faceCaptureLiveComponent)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _newtonComponent = newtonComponent ?? throw new ArgumentNullException(nameof(newtonComponent));
            _faceCaptureLiveComponent = faceCaptureLiveComponent ?? throw new ArgumentNullException(nameof(faceCaptureLiveComponent));
        }

        public bool Do()
        {
            // doValues is set from doList whether or not pairing succeeds, so a null list throws
            // here.
            bool result = _world.PairNewtonWithFaceCapture(_newtonComponent, _faceCaptureLiveComponent, out var doList);
            doValues = doList.ToArray();
            return result;
        }

        /// <summary>
        /// Redo runs the pairing again, so doValues always hold the change list from the latest
        /// run.
        /// </summary>
        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            // As in Do, undoValues is always replaced, even when unpairing fails.
            bool result = _world.UnpairNewtonFromFaceCapture(_newtonComponent, out var undoList);
            undoValues = undoList.ToArray();
            return result;
        }
    }
}
