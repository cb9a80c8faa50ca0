/*
 * Builds command bundles that pair live input devices (body capture, left and right gloves, face
 * capture) to a Newton component or unpair them, and reports which live inputs are still free to
 * pair. Each public method gathers ICommand lists from the private helpers. It then passes the
 * whole list to scene.NewtonPairingBundledCommands in one call, and makes no call when the list is
 * empty. Before adding a pair command, pairing checks the face capture entitlement, drops whatever
 * the Newton already holds for that device type, and detaches the device from any other actor.
 * Optional auto-pairing and auto-unpairing walk the device manager's parent/child tree, or find
 * the other glove with the same hub serial number, so related devices move together.
 */
using System.Collections.Generic;
using System.Linq;
using DeviceLibrary;
using DeviceLibrary.Helpers;
using Entities;
using Entities.Abstractions.Helper;
using Entities.Animation;
using Entities.Animation.Actions.LiveActions;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Helper;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using EntityTypes;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands;
using EntitiesUserFunctions.Commands.LiveInputPairing;
using EntitiesUserFunctions.Interfaces;
using Serilog;
using StudioRuntimes;
using StudioRuntimes.Exceptions;
using StudioRuntimes.Managers;
using StudioRuntimes.JalvorixDevices;
using StudioRuntimes.Utilities;

namespace StudioRuntimes.Managers
{
    public class InputPairingManager : IInputPairingManager
    {
        readonly ICommercialManager _commercialManager;
        readonly IJalvorixDeviceManager _jalvorixDeviceManager;

        readonly ILogger _logger;

        public InputPairingManager(ICommercialManager commercialManager, IJalvorixDeviceManager jalvorixDeviceManager)
        {
            _logger = Logger.GetLogger<InputPairingManager>();
            _commercialManager = commercialManager;
            _jalvorixDeviceManager = jalvorixDeviceManager;
        }

        /// <summary>
        /// Returns null when the device is already paired to this Newton, because that produces no
        /// commands. Otherwise it returns the live input of every pair command in the bundle,
        /// including ones added by auto-pairing. Unpair commands are left out, since only
        /// IPairInputDeviceCommand instances are selected. Entitlement and unsupported-type
        /// exceptions are thrown before anything is submitted.
        /// </summary>
        public List<BaseLiveInputComponent> PairLiveInputWithActor(IStudioScene scene, NewtonComponent newtonComponent, BaseLiveInputComponent liveInput, bool autoPairConnectedDevices)
        {
            var commands = new List<ICommand>();
            var world = scene.world;
            commands.AddRange(GetPairDeviceCommands(world, newtonComponent, liveInput));
            if (commands.Count == 0)
            {
                return null;
            }
            // Connected devices are only added after the main device produced commands, so a
            // device that is already paired never drags its siblings along.
            if (autoPairConnectedDevices) { commands.AddRange(PairConnectedDevices(world, newtonComponent, liveInput)); }

            // The unpairs from other actors and the new pairs travel in one bundle, not as
            // separate submissions.
            scene.NewtonPairingBundledCommands(commands, newtonComponent);
            return commands.Where(x => x is IPairInputDeviceCommand).Cast<IPairInputDeviceCommand>().Select(x => x.LiveInputComponent).ToList();
        }

        /// <summary>
        /// Nothing is submitted when the Newton has no device paired for this type.
        /// </summary>
        public void UnpairDeviceTypeFromActor(InputDeviceTypes deviceType, IStudioScene scene, NewtonComponent newtonComponent, bool autoUnpairConnectedDevices)
        {
            var commands = GetUnpairDeviceCommands(deviceType, scene, newtonComponent, autoUnpairConnectedDevices);
            if (commands.Count == 0)
            {
                return;
            }
            scene.NewtonPairingBundledCommands(commands, newtonComponent);
        }

        public void UnpairAllInputDevicesFromActor(IStudioScene scene, NewtonComponent newtonComponent)
        {
            var commands = new List<ICommand>();
            // Auto-unpair is off here because every pairable type is visited anyway. Types that
            // GetUnpairDeviceCommands does not handle simply add no commands.
            foreach (var inputDeviceType in System.Enum.GetValues(typeof(InputDeviceTypes)).Cast<InputDeviceTypes>().Where(x => x.CanPairToActor()))
            {
                commands.AddRange(GetUnpairDeviceCommands(inputDeviceType, scene, newtonComponent, false));
            }
            if (commands.Count == 0)
            {
                return;
            }
            scene.NewtonPairingBundledCommands(commands, newtonComponent);
        }

        /// <summary>
        /// Keys are display names, kept in name order by the SortedDictionary. Add throws
        /// ArgumentException if two live actions yield the same display name.
        /// </summary>
        public SortedDictionary<string, BaseLiveInputComponent> GetPairableDevicesOfType(InputDeviceTypes deviceType, World world)
        {
            var liveInputComponents = new SortedDictionary<string, BaseLiveInputComponent>();
            foreach (var liveAction in GetAllPairableLiveActions(world).Where(x => x.GetInputDeviceType() == deviceType))
            {
                liveInputComponents.Add(liveAction.GetDisplayName(_jalvorixDeviceManager, true), liveAction.GetLiveInputComponent<BaseLiveInputComponent>());
            }
            return liveInputComponents;
        }

        /// <summary>
        /// Builds the full dictionary only to count it, so it has the same duplicate-name behaviour
        /// as GetPairableDevicesOfType.
        /// </summary>
        public bool HasAnyPairableInputDevice(InputDeviceTypes deviceType, World world)
        {
            return GetPairableDevicesOfType(deviceType, world).Count > 0;
        }
        public bool HasAnyPairableInputDevice(World world)
        {
            // Counts live, unpaired live actions of every device type, not just one.
            return GetAllPairableLiveActions(world).Count() > 0;
        }

        /// <summary>
        /// Yields between zero and three commands. The list is empty when the device is already
        /// paired here. Otherwise it may hold an unpair of the Newton's current device in that
        /// slot, then an unpair from another actor, and always ends with the pair command.
        /// </summary>
        private List<ICommand> GetPairDeviceCommands(World world, NewtonComponent newtonComponent, BaseLiveInputComponent liveInputComponent)
        {
            var commands = new List<ICommand>();
            var deviceType = liveInputComponent.GetInputDeviceType();

            // check entitlements
            if (deviceType == InputDeviceTypes.FaceCapture && !_commercialManager.GetSelectedTeamEntitlementsOrDefault().AccessFaceCapture)
            {
                throw new EntitlementAccessViolationException("Face Capture is not available on active team's subscription plan.");
            }

            // if device is already paired, no need to pair..
            if (IsDevicePairedToNewton(liveInputComponent, newtonComponent, out var pairedDevice, out var isPairedToDeviceType)) { return commands; }
            // When the Newton holds a different device in the same slot (for example another left
            // glove), that device is unpaired first. The unpair command is chosen from the held
            // device's own type.
            if (isPairedToDeviceType) { commands.Add(GetUnpairDeviceCommand(world, newtonComponent, pairedDevice)); }

            // Unpair the device if it is already paired to another actor
            if (IsLiveInputAlreadyPaired(world, liveInputComponent, out var pairedNewton) && pairedNewton != newtonComponent)
            {
                // The inequality check skips a manual pairing record that already points at this
                // same Newton, so no unpair of the target itself is queued.
                commands.Add(GetUnpairDeviceCommand(world, pairedNewton, liveInputComponent));
            }

            // pair new device
            commands.Add(deviceType switch
            {
                InputDeviceTypes.BodyCaptureClassic or InputDeviceTypes.BodyCaptureProfessional => new PairNewtonWithBodyCaptureCommand(world, newtonComponent, liveInputComponent),
                InputDeviceTypes.SmartglovesLeft => new PairNewtonWithSmartglovesCommand(world, newtonComponent, liveInputComponent as SmartglovesComponent),
                InputDeviceTypes.SmartglovesRight => new PairNewtonWithSmartglovesCommand(world, newtonComponent, liveInputComponent as SmartglovesComponent),
                InputDeviceTypes.FaceCapture => new PairNewtonWithFaceCaptureCommand(world, newtonComponent, liveInputComponent as FaceCaptureComponent),
                _ => throw new System.NotImplementedException(deviceType.ToString()),
            });

            return commands;
        }

        /// <summary>
        /// Reads the device currently held in the Newton's slot for this type; both body capture
        /// types share one slot. A type outside the switch, or an empty slot, returns an empty
        /// list.
        /// </summary>
        private List<ICommand> GetUnpairDeviceCommands(InputDeviceTypes deviceType, IStudioScene scene, NewtonComponent newtonComponent, bool autoUnpairConnectedDevices)
        {
            BaseLiveInputComponent liveInputComponent = null;
            var commands = new List<ICommand>();
            var world = scene.world;
            switch (deviceType)
            {
                case InputDeviceTypes.BodyCaptureClassic:
                case InputDeviceTypes.BodyCaptureProfessional:
                    liveInputComponent = newtonComponent.GetPairedBodyCapture(false, false)?.device;
                    break;
                case InputDeviceTypes.SmartglovesLeft:
                    liveInputComponent = newtonComponent.GetPairedSmartgloveLeft(false)?.device;
                    break;
                case InputDeviceTypes.SmartglovesRight:
                    liveInputComponent = newtonComponent.GetPairedSmartgloveRight(false)?.device;
                    break;
                case InputDeviceTypes.FaceCapture:
                    liveInputComponent = newtonComponent.GetPairedFaceCapture(false)?.device;
                    break;
            }
            if (liveInputComponent == null) { return commands; }
            commands.Add(GetUnpairDeviceCommand(world, newtonComponent, liveInputComponent));
            // Siblings are resolved from the component that was actually held, and are unpaired
            // only if they are paired to this Newton too.
            if (autoUnpairConnectedDevices) { commands.AddRange(UnpairConnectedDevices(world, newtonComponent, liveInputComponent)); }
            return commands;
        }

        /// <summary>
        /// The unpair commands take only the world and the Newton, so the device's type serves only
        /// to pick which slot to clear. Unsupported types throw NotImplementedException.
        /// </summary>
        private ICommand GetUnpairDeviceCommand(World world, NewtonComponent newtonComponent, IInputDevice device)
        {
            return device.GetInputDeviceType() switch
            {
                InputDeviceTypes.BodyCaptureClassic or InputDeviceTypes.BodyCaptureProfessional => new UnpairNewtonFromBodyCaptureCommand(world, newtonComponent),
                InputDeviceTypes.SmartglovesLeft => new UnpairNewtonFromSmartglovesLeftCommand(world, newtonComponent),
                InputDeviceTypes.SmartglovesRight => new UnpairNewtonFromSmartglovesRightCommand(world, newtonComponent),
                InputDeviceTypes.FaceCapture => new UnpairNewtonFromFaceCaptureCommand(world, newtonComponent),
                _ => throw new System.NotImplementedException(),
            };
        }

        /// <summary>
        /// Only suits and gloves have connected devices. A SmartsuitProComponent uses its device
        /// manager entry only when that entry has child devices. A glove uses its parent device if
        /// one exists, otherwise the other glove on the same hub. Any other component yields an
        /// empty list.
        /// </summary>
        private List<ICommand> PairConnectedDevices(World world, NewtonComponent newtonComponent, BaseLiveInputComponent pairedLiveInput)
        {
            var commands = new List<ICommand>();
            IJalvorixDevice jalvorixDevice = null;
            IJalvorixDevice jalvorixDeviceOther = null;
            if (pairedLiveInput is SmartsuitProComponent device)
            {
                jalvorixDevice = _jalvorixDeviceManager.TryGetJalvorixDevice(device, out var deviceFound) && deviceFound.ChildDevices.Count > 0 ? deviceFound : null;
            }
            else if (pairedLiveInput is SmartglovesComponent device2)
            {
                if (!TryGetParentDevice(device2, out jalvorixDevice)) { TryGetMatchingSmartglovePair(device2, out jalvorixDeviceOther); }
            }
            if (jalvorixDevice != null)
            {
                // The parent is looked up as a live action by its own DeviceID, so the suit is
                // paired only if it is live in the world. The DeviceID comparison keeps the
                // triggering device from being paired twice. Each sibling goes through
                // GetPairDeviceCommands, so it is also detached from other actors. Example:
                // pairing the left glove of a suit that has both gloves adds pair commands for the
                // suit and the right glove.
                if (TryGetLiveInputComponent<SmartsuitProComponent>(jalvorixDevice, world, out var bodyCapture) && pairedLiveInput.DeviceID != bodyCapture.DeviceID)
                {
                    commands.AddRange(GetPairDeviceCommands(world, newtonComponent, bodyCapture));
                }
                if (jalvorixDevice.TryGetChildInputDevice(InputDevices.SmartglovesLeft, out var smartgloveLeftDevice) && TryGetLiveInputComponent<SmartglovesComponent>(smartgloveLeftDevice, world, out var smartgloveLeft) && pairedLiveInput.DeviceID != smartgloveLeft.DeviceID)
                {
                    commands.AddRange(GetPairDeviceCommands(world, newtonComponent, smartgloveLeft));
                }
                if (jalvorixDevice.TryGetChildInputDevice(InputDevices.SmartglovesRight, out var smartgloveRightDevice) && TryGetLiveInputComponent<SmartglovesComponent>(smartgloveRightDevice, world, out var smartgloveRight) && pairedLiveInput.DeviceID != smartgloveRight.DeviceID)
                {
                    commands.AddRange(GetPairDeviceCommands(world, newtonComponent, smartgloveRight));
                }
            }
            else if (jalvorixDeviceOther != null)
            {
                // The matching glove is paired only if it has a live action in the world. If that
                // live action reports a type other than a glove, InvalidCastException is thrown.
                if (TryGetLiveInputComponent<SmartglovesComponent>(jalvorixDeviceOther, world, out var activeGlove))
                {
                    switch (activeGlove.GetInputDeviceType())
                    {
                        case InputDeviceTypes.SmartglovesLeft or InputDeviceTypes.SmartglovesRight:
                            commands.AddRange(GetPairDeviceCommands(world, newtonComponent, activeGlove));
                            break;
                        default:
                            throw new System.InvalidCastException($"Expected type {InputDeviceTypes.SmartglovesLeft} or {InputDeviceTypes.SmartglovesRight}; is {activeGlove.GetInputDeviceType()}");
                    }
                }
            }
            return commands;
        }

        /// <summary>
        /// Works like PairConnectedDevices but is keyed by the unpaired component's type, and body
        /// capture uses the device manager entry even when it has no children. A sibling is
        /// unpaired only when IsDevicePairedToNewton confirms this Newton holds that exact
        /// DeviceID. Face capture yields nothing.
        /// </summary>
        private List<ICommand> UnpairConnectedDevices(World world, NewtonComponent newtonComponent, BaseLiveInputComponent unpairedLiveInput)
        {
            var commands = new List<ICommand>();
            IJalvorixDevice jalvorixDevice = null;
            IJalvorixDevice jalvorixDeviceOther = null;
            var inputDeviceType = unpairedLiveInput.GetInputDeviceType();
            switch (inputDeviceType)
            {
                case InputDeviceTypes.BodyCaptureClassic:
                case InputDeviceTypes.BodyCaptureProfessional:
                    _jalvorixDeviceManager.TryGetJalvorixDevice(unpairedLiveInput, out jalvorixDevice);
                    break;
                case InputDeviceTypes.SmartglovesLeft:
                case InputDeviceTypes.SmartglovesRight:
                    if (!TryGetParentDevice(unpairedLiveInput, out jalvorixDevice)) { TryGetMatchingSmartglovePair(unpairedLiveInput, out jalvorixDeviceOther); }
                    break;
            }
            if (jalvorixDevice != null)
            {
                // For a glove with a parent, this checks the parent suit against the Newton's body
                // capture slot by DeviceID.
                if (IsDevicePairedToNewton(jalvorixDevice, newtonComponent, out var deviceFoundQueue, out var isPairedToDeviceTypeQueue))
                {
                    commands.Add(GetUnpairDeviceCommand(world, newtonComponent, deviceFoundQueue));
                }
                if (jalvorixDevice.TryGetChildInputDevice(InputDevices.SmartglovesLeft, out var smartglovesQueue) && IsDevicePairedToNewton(smartglovesQueue, newtonComponent, out var deviceFoundGlovesQueue, out var isPairedToDeviceTypeGlovesQueue))
                {
                    commands.Add(GetUnpairDeviceCommand(world, newtonComponent, deviceFoundGlovesQueue));
                }
                if (jalvorixDevice.TryGetChildInputDevice(InputDevices.SmartglovesRight, out var smartgloveRightDevice) && IsDevicePairedToNewton(smartgloveRightDevice, newtonComponent, out var deviceFoundGloveRight, out var isPairedToDeviceTypeGloveRigh))
                {
                    commands.Add(GetUnpairDeviceCommand(world, newtonComponent, deviceFoundGloveRight));
                }
            }
            else if (jalvorixDeviceOther != null && IsDevicePairedToNewton(jalvorixDeviceOther, newtonComponent, out var unpairedLiveInputComponentQueue, out var isPairedToDeviceTypeQueue2))
            {
                // A glove without a parent unpairs only its hub partner, and only if this Newton
                // holds it.
                commands.Add(GetUnpairDeviceCommand(world, newtonComponent, unpairedLiveInputComponentQueue));
            }
            return commands;
        }

        /// <summary>
        /// The query is lazy, so each enumeration reads the world's current live actions. A live
        /// action is pairable when its receiver is live and it is not manually paired to any actor.
        /// </summary>
        private IEnumerable<BaseLiveAction> GetAllPairableLiveActions(World world)
        {
            return world.animation.sceneLiveActions.Where(x => x.IsDataReceiverLive() && !world.IsLiveActionManuallyPaired(x));
        }

        /// <summary>
        /// Returns false on a null world or device, a missing live action, or a live action that
        /// holds no component of type T.
        /// </summary>
        private bool TryGetLiveInputComponent<T>(IInputDevice device, World world, out T liveInputComponent) where T : BaseLiveInputComponent
        {
            liveInputComponent = default;
            if (world == null || device == null) { return false; }
            liveInputComponent = world.GetLiveActionByDeviceID(device.DeviceID)?.GetLiveInputComponent<T>();
            return liveInputComponent != null;
        }

        /// <summary>
        /// Resolves the live action by DeviceID and asks the world whether it is manually paired,
        /// passing back the owning Newton.
        /// </summary>
        private bool IsLiveInputAlreadyPaired(World world, BaseLiveInputComponent liveInputComponent, out NewtonComponent pairedNewton)
        {
            return world.IsLiveActionManuallyPaired(world.GetLiveActionByDeviceID(liveInputComponent.DeviceID), out pairedNewton);
        }

        /// <summary>
        /// Reports two facts. isPairedToDeviceType is true when the Newton holds any device in the
        /// slot for this type. The return value is true only when that device has the same
        /// DeviceID. Example: the Newton holds left glove A and the argument is left glove B, which
        /// returns false with isPairedToDeviceType true and pairedComponent A. A null device or
        /// unhandled type leaves both false.
        /// </summary>
        private bool IsDevicePairedToNewton(IInputDevice device, NewtonComponent newton, out BaseLiveInputComponent pairedComponent, out bool isPairedToDeviceType)
        {
            pairedComponent = null;
            switch (device?.GetInputDeviceType())
            {
                case InputDeviceTypes.BodyCaptureClassic or InputDeviceTypes.BodyCaptureProfessional:
                    if (newton.TryGetPairedBodyCapture(out var bodyCapture, false, false))
                    {
                        pairedComponent = bodyCapture.device;
                    }
                    break;
                case InputDeviceTypes.SmartglovesLeft:
                    if (newton.TryGetPairedSmartgloveLeft(out var smartglovesLeft, false))
                    {
                        pairedComponent = smartglovesLeft.device;
                    }
                    break;
                case InputDeviceTypes.SmartglovesRight:
                    if (newton.TryGetPairedSmartgloveRight(out var smartglovesRight, false))
                    {
                        pairedComponent = smartglovesRight.device;
                    }
                    break;
                case InputDeviceTypes.FaceCapture:
                    if (newton.TryGetPairedFaceCapture(out var faceCapture, false))
                    {
                        pairedComponent = faceCapture.device;
                    }
                    break;
            }
            isPairedToDeviceType = pairedComponent != null;
            // A non-null pairedComponent means the switch matched, so device cannot be null here.
            return isPairedToDeviceType && pairedComponent.DeviceID == device.DeviceID;
        }

        private bool TryGetParentDevice(IInputDevice device, out IJalvorixDevice parentDevice)
        {
            // The parent is the device manager entry whose children include this DeviceID.
            // SingleOrDefault throws InvalidOperationException if more than one entry lists it.
            parentDevice = _jalvorixDeviceManager.Devices.SingleOrDefault(x => x.ChildDevices.Exists(y => y.DeviceID == device.DeviceID));
            return parentDevice != null;
        }

        /// <summary>
        /// The partner must differ in DeviceID, share the hub serial number and be a generic
        /// Smartgloves device. The method returns false if this glove has no device manager entry
        /// or no partner matches, and throws if several match.
        /// </summary>
        private bool TryGetMatchingSmartglovePair(IInputDevice device, out IJalvorixDevice otherDevice)
        {
            otherDevice = null;
            if (!_jalvorixDeviceManager.TryGetJalvorixDevice(device, out var thisDevice))
            {
                return false;
            }
            otherDevice = _jalvorixDeviceManager.Devices.SingleOrDefault(x => x.DeviceID != thisDevice.DeviceID && x.HubSerialNumber == thisDevice.HubSerialNumber && x.InputDeviceGeneric == InputDevices.Smartgloves);
            return otherDevice != null;
        }
    }
}
