using System;
using System.Collections.Generic;
using Entities.Components.LiveInput;
using Entities.Helper;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityTypes.LiveInputFrames;
using Serilog.Core;
using EntityMathematics;

namespace Entities.Components.LiveInput
{
    /// <summary>
    /// A sensor hub component for external processors to submit live input data to.
    /// Typically you will use this component as part of the range readers,
    /// i.e. JalvorixLive for live Jalvorix hardware input, but it can also be used with
    /// solutions such as Pozyx, NaturalPoint OptiTrack, and other optical solutions.
    /// </summary>
    public abstract class SensorHubComponent : BaseLiveInputComponent, IDeserializerHandler, IInputSyncable
    {
        [Key("WiFiApiVersion")]
        public uint WiFiApiVersion { get; private set; } = 0;

        [Key("HubStatus")]
        public uint HubStatus { get; private set; } = 0;

        /// <summary>
        /// The flags below are single bits of HubStatus, bits 0 through 3.
        /// </summary>
        [IgnoreMember]
        public bool LEFT_RIGHT_HAND_SYSTEM => ((HubStatus & 0x1) != 0);

        [IgnoreMember]
        public bool SPECIFIC_BROADCAST_IP_ADDR => ((HubStatus & 0x2) != 0);

        [IgnoreMember]
        public bool IMU_ENGINE_STATUS => ((HubStatus & 0x4) != 0);

        [IgnoreMember]
        public bool EMF_ENGINE_STATUS => ((HubStatus & 0x8) != 0);

        [SerializationConstructor]
        public SensorHubComponent()
        {
        }

        public SensorHubComponent(int pluginID, string deviceID) : base(pluginID, deviceID)
        {
        }

        internal virtual void Initialize(string userDeviceID, uint wifiAPIVersion, uint hubStatus)
        {
            UserProductID = userDeviceID;
            WiFiApiVersion = wifiAPIVersion;
            HubStatus = hubStatus;
        }

        internal virtual void LateInitialize(uint hubStatus)
        {
            HubStatus = hubStatus;
        }

        [IgnoreMember]
        private MCUSensorComponent[] _cachedSensorComponents;

        /// <summary>
        /// Rebuilds the cache from child components; a count of zero leaves it null so later calls
        /// retry instead of caching an empty array.
        /// </summary>
        private bool UpdateSensorComponentsCache()
        {
            int componentsCount = entity?.GetComponentsInChildrenCount<MCUSensorComponent>() ?? 0;

            if (componentsCount == 0)
            {
                _cachedSensorComponents = null;
                return false;
            }

            _cachedSensorComponents = new MCUSensorComponent[componentsCount];
            entity.GetComponentsInChildren<MCUSensorComponent>(_cachedSensorComponents);
            // Ascending byteAddr order is required by the binary searches; the clamp keeps the
            // comparer to -1, 0 or 1.
            Array.Sort(_cachedSensorComponents, (a, b) => Mathf.Clamp(a.byteAddr - b.byteAddr, -1, 1));
            return true;
        }

        private System.Numerics.Vector3 CalculateMagnetometerMean()
        {
            int noSensors = 0;
            var total = System.Numerics.Vector3.Zero;
            foreach (var component in GetAllMCUComponents())
            {
                if (component.isOffline) continue;
                total += component.entityWorldMagnetometer;
                noSensors++;
            }
            // With every sensor offline, noSensors stays zero and the division yields NaN
            // components rather than throwing.
            return total / noSensors;
        }

        [IgnoreMember]
        public System.Numerics.Vector3 WorldMagnetometerMean => CalculateMagnetometerMean();

        /// <summary>
        /// Try to get the sensor components for the device.
        ///
        /// Will return false if no sensors could be found.
        /// </summary>
        /// <param name="sensorComponents">The output array of sensor components.</param>
        /// <returns>True if the device has sensor components.</returns>
        public bool TryGetSensorComponents(out MCUSensorComponent[] sensorComponents)
        {
            // This path does not take threadLock, unlike the other cache readers.
            if (_cachedSensorComponents != null)
            {
                sensorComponents = _cachedSensorComponents;
                return true;
            }
            bool found = UpdateSensorComponentsCache();
            sensorComponents = _cachedSensorComponents;
            return found;
        }

        /// <summary>
        /// Get the MCUSensorComponent for the given sensor type.
        /// </summary>
        /// <param name="sensorType">The address for the required sensortype.</param>
        /// <returns>The MCUSensorComponent for the required sensor type</returns>
        public MCUSensorComponent GetMCUComponentForSensorType(byte sensorType)
        {
            lock (threadLock)
            {
                // A null cache is rebuilt lazily; RefreshSensorComponents nulls it so the next
                // call picks up added or removed children.
                if (_cachedSensorComponents == null && !UpdateSensorComponentsCache())
                {
                    return null;
                }

                var index = SearchUtils.FindIndexBinarySearch(_cachedSensorComponents, sensorType);
                return index < 0 ? null : _cachedSensorComponents[index];
            }
        }

        /// <summary>
        /// Try to get the MCUSensorComponent for the given sensor type.
        /// </summary>
        /// <param name="sensorType">The address for the required sensortype.</param>
        /// <param name="component">The component that we found.</param>
        /// <returns>Whether or not we found a component on the entity matching the sensortype.</returns>
        public bool TryGetMCUComponentForSensorType(byte sensorType, out MCUSensorComponent component)
        {
            component = GetMCUComponentForSensorType(sensorType);
            return component != null;
        }

        public void RefreshSensorComponents()
        {
            lock (threadLock)
            {
                _cachedSensorComponents = null;
            }
        }

        public IEnumerable<MCUSensorComponent> GetAllMCUComponents()
        {
            lock (threadLock)
            {
                if (_cachedSensorComponents == null && !UpdateSensorComponentsCache())
                {
                    return Array.Empty<MCUSensorComponent>();
                }

                // Returns the cached array itself, so callers see later edits to it and must not
                // reorder it.
                return _cachedSensorComponents;
            }
        }

        public int GetSensorCount()
        {
            lock (threadLock)
            {
                if (_cachedSensorComponents == null && !UpdateSensorComponentsCache())
                {
                    return 0;
                }

                return _cachedSensorComponents.Length;
            }
        }

        public bool HasSensorType(byte sensorType)
        {
            lock (threadLock)
            {
                if (_cachedSensorComponents == null && !UpdateSensorComponentsCache())
                {
                    return false;
                }

               return SearchUtils.FindIndexBinarySearch(_cachedSensorComponents, sensorType) >= 0;
            }
        }

        public IEnumerable<byte> GetAvailableSensorTypes()
        {
            lock (threadLock)
            {
                if (_cachedSensorComponents == null && !UpdateSensorComponentsCache())
                {
                    // Null rather than empty when there are no sensors, unlike
                    // GetAllMCUComponents.
                    return null;
                }

                var sensorTypes = new byte[_cachedSensorComponents.Length];
                for (int i = 0, len = sensorTypes.Length; i < len; i++)
                {
                    sensorTypes[i] = _cachedSensorComponents[i].byteAddr;
                }
                return sensorTypes;
            }
        }


        public override void OnDeserialize()
        {
            base.OnDeserialize();
            foreach (var sensorComponent in GetAllMCUComponents())
            {
                // Loaded sensors start offline until live data marks them otherwise.
                sensorComponent.isOffline = true;
            }
        }

        public override void Copy(EntityComponent otherComponent)
        {
            base.Copy(otherComponent);
            // The copied state may change children, so the cache is dropped and rebuilt on next
            // access.
            RefreshSensorComponents();
        }
    }
}
