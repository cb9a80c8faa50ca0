using System;
using System.Threading;
using Entities.Animation;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.ClipPlayer;
using Entities.Components.LiveInput;

namespace Entities.Events
{
    /// <summary>
    /// Container for the event argument types used by live input, recording, pairing and the coil
    /// device.
    /// </summary>
    public class LiveInputEvents
    {
        #region Live Input Assets Creation
        /// <summary>
        /// EventArgs class for wrapping the required objects to continue with the live input asset creation process.
        /// This class is heavily based on the ManualResetEventSlim mechanism.
        /// </summary>
        public class LiveInputAssetsEventArg : EventArgs
        {
            /// <summary>
            /// May be null, in which case Set does nothing and no thread is released.
            /// </summary>
            private readonly ManualResetEventSlim _resetEvent;
            public Entity liveInputEntity { get; }
            public BaseLiveAction liveInputAction { get; }

            /// <summary>
            /// The raising thread waits on resetEvent, and a handler must call Set once the assets
            /// are ready, or that thread keeps blocking.
            /// </summary>
            public LiveInputAssetsEventArg(Entity liveInputEntity, BaseLiveAction liveInputAction, ManualResetEventSlim resetEvent)
            {
                this.liveInputEntity = liveInputEntity;
                this.liveInputAction = liveInputAction;
                _resetEvent = resetEvent;
            }

            /// <summary>
            /// Tells the thread who is waiting to an answer to continue the process
            /// </summary>
            public void Set()
            {
                _resetEvent?.Set();
            }
        }
        #endregion

        #region Recording Process Events
        /// <summary>
        /// EventArgs for communicating any object that wants to listen for a RecordingComplete event.
        /// </summary>
        public class RecordingAssetsEventArg : EventArgs
        {
            /// <summary>
            /// Same hand-off as LiveInputAssetsEventArg: a null event makes Set do nothing.
            /// </summary>
            private readonly ManualResetEventSlim _resetEvent;
            public IClipPlayer NewClip { get; }
            public object RecordingContext { get; }

            /// <summary>
            /// The waiting thread stays blocked until a listener calls Set.
            /// </summary>
            public RecordingAssetsEventArg(IClipPlayer clip, ManualResetEventSlim resetEvent, object recordingContext)
            {
                NewClip = clip;
                RecordingContext = recordingContext;
                _resetEvent = resetEvent;
            }

            /// <summary>
            /// Tells the thread who is waiting to an answer to continue the process
            /// </summary>
            public void Set()
            {
                _resetEvent?.Set();
            }
        }
        #endregion

        /// <summary>
        /// Reports the result of pairing; WasPaired tells whether the clip and action were paired.
        /// </summary>
        public class PairStatusEventArgs : EventArgs
        {
            public bool WasPaired { get; }
            public LiveActorClip LiveClip { get; }
            public BaseLiveAction LiveAction { get; }

            public PairStatusEventArgs(bool pairStatus, LiveActorClip liveClip, BaseLiveAction liveAction)
            {
                WasPaired = pairStatus;
                LiveClip = liveClip;
                LiveAction = liveAction;
            }
        }

        #region LiveActorCoilEventsArgs
        /// <summary>
        /// EventArgs class for wrapping the required objects to continue with the AssignCoilPro process.
        /// </summary>
        public class LiveActorClipAddCoilEventArg {
            /// <summary>
            /// Unlike the other argument types this does not derive from EventArgs, so it cannot be
            /// used with EventHandler&lt;TEventArgs&gt; on older frameworks.
            /// </summary>
            public LiveActorClip LiveClip { get; private set; }
            public Entity CoilRootEntity { get; private set; }
            public CoilProLiveAction CoilLiveAction { get; private set; }

            public LiveActorClipAddCoilEventArg(LiveActorClip liveClip, Entity coilRootEntity, CoilProLiveAction liveAction)
            {
                LiveClip = liveClip;
                CoilRootEntity = coilRootEntity;
                CoilLiveAction = liveAction;
            }
        }


        /// <summary>
        /// Only the clip is needed to remove the coil from it.
        /// </summary>
        public class LiveActorClipRemoveCoilEventArg
        {
            public LiveActorClip LiveClip { get; private set; }

            public LiveActorClipRemoveCoilEventArg(LiveActorClip liveClip)
            {
                LiveClip = liveClip;
            }
        }

        #endregion

       

        #region SmartgloveEventArgs

        /// <summary>
        /// EventArgs for communicating any object that wants to listen for the event tied to the existence of a CoilPro device in the Entity.
        /// </summary>
        public class SmartglovesCoilProAvailableEventArg
        {
            /// <summary>
            /// Whether the CoilProComponent is available in the Smartgloves or not
            /// </summary>
            public bool IsCoilProAvailable { get; private set; }
            public SmartglovesComponent Smartglove { get; private set; }
            public CoilProComponent CoilPro { get; private set; }
            public CoilProLiveAction LiveAction { get; private set; }

            public SmartglovesCoilProAvailableEventArg(bool state, SmartglovesComponent smartglove, CoilProComponent coilPro, CoilProLiveAction liveAction)
            {
                IsCoilProAvailable = state;
                Smartglove = smartglove;
                CoilPro = coilPro;
                LiveAction = liveAction;
            }
        }
        #endregion

    }
}
