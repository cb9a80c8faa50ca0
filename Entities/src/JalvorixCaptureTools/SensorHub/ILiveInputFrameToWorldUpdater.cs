/*
 * Declares creating a root entity from a frame, then updating a live input component under that
 * root from a frame and its definition frame.
 */
using Entities.Components.LiveInput;
using EntityTypes.LiveInputFrames;

namespace Entities.JalvorixCaptureTools.SensorHub
{
    public interface ILiveInputFrameToWorldUpdater<T,G> 
        where T : BaseLiveInputComponent 
        where G : BaseLiveInputFrame
    {
        Entity CreateLiveInputRoot(G frame);
        T UpdateFrameToWorld(Entity rootEntity, G frame, G definitionFrame);
    }
}
