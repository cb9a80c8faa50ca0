/*
 * Pairs pending and processed float timestamps for live input.
 */
namespace Entities.Persistence.IWorld
{
    internal struct InputLiveTimeStamps
    {
        public float pending;
        public float processed;
    }
}
