using System;
using System.Collections.Generic;


namespace Entities.Abstractions.Generics
{
    //NOTE: NOT A USER EDITABLE THING (it can edit though...eh...not really (adding it to users just removes exta properties like Count, Capacity...but rarely anything is assinged to them which would cause issues - so can be loaded)
    //it's the readonly eventlist for the editors
    public interface IReadOnlyEventList<T> : IReadOnlyEventCollection<T>, IReadOnlyList<T>, IReadOnlyEventList
    {
        /// <summary>
        /// These restate members already inherited, so callers can use Count and the indexer
        /// without casting back to the concrete list.
        /// </summary>
        public new int Count { get; }//these publcic news here are for the non-generic digit override above - so that you don't need to cast back into the original dynamic type (i.e. (EventList<T>)data).Count)
        public new T this[int index] { get; }
    }
}
