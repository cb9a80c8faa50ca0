/*
 * Declares the queries a body model offers: a playback flag, center of mass, per-sensor and hip
 * positions, a hip position setter, and transforms and colliders looked up by human body bone.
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
    public interface INewtonoid
    {
        bool IsPlayBack { get; }
        Vector3 GetCenterOfMass();
        Vector3 GetSensorPosition(SmartsuitMCUSensorType sensorType);
        void SetHipPosition(Vector3 hipPosition);
        Vector3 GetHipPosition();

        ITransform GetHipsTransform();
        ITransform GetTransform(HumanBodyBone humanBodyBone);
        ITransform GetRootTransform();
        ICollider GetCollider(HumanBodyBone humanBodyBone);
    }
}
