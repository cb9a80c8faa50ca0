/*
 * Pairs a Newton component with a body-capture live input through the World, and records the
 * World's returned change lists so the command can be replayed. Do asks the World to pair and
 * copies the returned list into doValues. Undo asks the World to unpair and copies its list into
 * undoValues. Both paths are fixed to the multi-property prefix, so the values carry whatever
 * entries the World returned.
 */
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Persistence;
using EntitiesUserFunctions.Interfaces;
using System;
using System.Linq;

namespace EntitiesUserFunctions.Commands.LiveInputPairing
{
    public class PairNewtonWithBodyCaptureCommand : IPairInputDeviceCommand
    {
        private readonly NewtonComponent _newtonComponent;
        private readonly World _world;
        public BaseLiveInputComponent LiveInputComponent { get; }
        public string doPath => "MultiplePropertiesPrefix";
        public string undoPath => "MultiplePropertiesPrefix";
        public object[] doValues { get; private set; }
        public object[] undoValues { get; private set; }

        public PairNewtonWithBodyCaptureCommand(World world, NewtonComponent newton, BaseLiveInputComponent bodyLive)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _newtonComponent = newton ?? throw new ArgumentNullException(nameof(newton));
            LiveInputComponent = bodyLive ?? throw new ArgumentNullException(nameof(bodyLive));
        }

        public bool Do()
        {
            // doValues is replaced only when the World reports success; on failure it keeps its
            // earlier content, which is null before any successful Do.
            if (_world.PairNewtonWithBodyCapture(_newtonComponent, LiveInputComponent, out var doList))
            {
                doValues = doList.ToArray();
                return true;
            }
            return false;
        }

        public bool Redo()
        {
            // Redo runs the pairing against the World again instead of replaying stored values, so
            // doValues is rebuilt each time.
            return Do();
        }

        public bool Undo()
        {
            // Only the Newton component is passed, so the World decides what to unpair.
            if (_world.UnpairNewtonFromBodyCapture(_newtonComponent, out var undoList))
            {
                undoValues = undoList.ToArray();
                return true;
            }
            return false;
        }
    }
}
