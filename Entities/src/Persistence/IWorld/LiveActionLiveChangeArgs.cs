/*
 * Value-type pairing of a live action with a boolean new state; the constructor sets both public
 * fields together.
 */
using Entities.Persistence.IWorld;
using Entities.Animation.Actions.LiveActions;

namespace Entities.Persistence.IWorld
{
    public struct LiveActionLiveChangeArgs
    {
        public BaseLiveAction LiveAction;
        public bool NewState;

        public LiveActionLiveChangeArgs(BaseLiveAction liveAction, bool newState)
        {
            LiveAction = liveAction;
            NewState = newState;
        }
    }
}
