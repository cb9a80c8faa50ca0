using Entities.Animation.Layers;
using Entities.Animation.Layers.PostProcess;
using Serilog;

namespace Entities.Animation
{
    /// <summary>
    /// Allows the user to set desired post process naming or desired layer for live action
    /// </summary>
    public interface IPostProcessable
    {
        /// <summary>
        /// Builds the post-process layer for the target layer of the parent clip.
        /// </summary>
        BasePostProcessLayer GetNewPostProcessLayer(AnimationClip parentClip,
            BaseLayer targetlayer, ILogger logger);

        /// <summary>
        /// Set this true if the PP layer is made up of 1 live action AND an internal timeaction. if you turned BALL on,
        /// then this will propagate down to a changing layer index, as the BALL as a timeaction will
        /// be inserted above the live device action.
        /// </summary>
        bool PostProcessInclusive { get; }

        /// <summary>
        /// When false, no processing is run.
        /// </summary>
        bool DoProcessing { get; }

        /// <summary>
        /// When true, processing needs clip playback.
        /// </summary>
        bool RequirePlayback { get; }
    }
}
