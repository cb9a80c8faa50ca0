/*
 * Pairs and unpairs live input devices with an actor's NewtonComponent in a scene. It also asks
 * which devices of a given type in a world can be paired. Pairing returns a list of live input
 * components, and both pairing and unpairing by type take a flag about connected devices.
 */
using System.Collections.Generic;
using DeviceLibrary;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Persistence;

namespace StudioRuntimes.Managers
{
    public interface IInputPairingManager
    {
        List<BaseLiveInputComponent> PairLiveInputWithActor(IStudioScene scene, NewtonComponent newtonComponent, BaseLiveInputComponent liveInput, bool autoPairConnectedDevices);
        void UnpairDeviceTypeFromActor(InputDeviceTypes deviceType, IStudioScene scene, NewtonComponent newtonComponent, bool autoUnpairConnectedDevices);
        void UnpairAllInputDevicesFromActor(IStudioScene scene, NewtonComponent newtonComponent);
        /// <summary>
        /// Results are keyed by string in a SortedDictionary, so they come back in key order.
        /// </summary>
        SortedDictionary<string, BaseLiveInputComponent> GetPairableDevicesOfType(InputDeviceTypes deviceType, World world);
        bool HasAnyPairableInputDevice(InputDeviceTypes deviceType, World world);
        bool HasAnyPairableInputDevice(World world);
    }
}
