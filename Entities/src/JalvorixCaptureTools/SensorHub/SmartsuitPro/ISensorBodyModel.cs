using System.Numerics;
using EntityTypes;

namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
    /// <summary>
    /// A body model that estimates the body position from the suit sensors and can store and
    /// restore its simulation state (TRuntimeData) at an action time.
    /// </summary>
    public interface ISensorBodyModel<TRuntimeData>
    {
        void Teleport(Vector3 amount, bool resetTracker = true);
        void Reset(Vector3 offset);
        TRuntimeData StoreRuntimeState(TimeLong actionLocalTime);
        void RestoreRuntimeState(TRuntimeData runtimeData);
    }
}
