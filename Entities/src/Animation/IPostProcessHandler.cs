using EntityTypes;

namespace Entities.Animation
{
    /// <summary>
    /// Allows the user to get current frame while post processing
    /// </summary>
    public interface IPostProcessHandler
    {
        /// <summary>
        /// Called once before frames are processed, with the frame count and start time.
        /// </summary>
        void OnBegin(int TotalFrames, TimeLong startTime);

        /// <summary>
        /// Called for each processed frame.
        /// </summary>
        void OnFrame(int frame, TimeLong time);

        void OnComplete(TimeLong endTime);
    }
}
