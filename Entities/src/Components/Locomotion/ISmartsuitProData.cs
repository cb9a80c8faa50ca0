/*
 * Declares per-sensor world acceleration and availability queries, a float timestamp, and a step
 * that updates the sensors' forward direction by a correction value.
 */
using Entities.Physics;
using EntityMathematics;
using EntityTypes;
using EntityTypes.Animation;
using MessagePack;
using System.Numerics;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;

namespace Entities.Components.Locomotion
{
    public interface ISmartsuitProData
    {
        Vector3 GetWorldAcceleration(SmartsuitMCUSensorType type);
        bool SensorAvailable(SmartsuitMCUSensorType type);
        float Timestamp();
        void UpdateSensorsForwardDirection(float correction);
    }
}
