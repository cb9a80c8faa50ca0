using System;
using Entities.Animation.ClipPlayer;

namespace Entities.Persistence.IWorld
{
    /// <summary>
    /// The clip that has just become the world's active clip (onSetActiveClip), or that has just
    /// stopped being it (onClearActiveClip).
    /// </summary>
    public class ActiveClipEventArgs : EventArgs
    {
        public IClipPlayer Clip { get; }

        public ActiveClipEventArgs(IClipPlayer clip)
        {
            Clip = clip;
        }
    }
}
