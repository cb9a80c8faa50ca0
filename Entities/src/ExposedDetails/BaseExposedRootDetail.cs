/*
 * Roots a tree of exposed details. It supplies the instance that parentless details read from, the
 * prefix for their paths, and a flat list of details. Every lookup scans that list in order and
 * returns the first match, or null.
 */
using Entities.Persistence;
using System.Collections.Generic;

namespace Entities.ExposedDetails
{
    public abstract class BaseExposedRootDetail
    {
        public abstract object instance { get; }

        internal abstract string GetUniquePropertyTargetPathPrefix();

        public World world { get; protected set; }

        /// <summary>
        ///  Very expensive, use sparingly.  Use FindDetailByFriendlyName<ConcreteProperty>(string) instead.
        /// </summary>
        /// <param name="memberName"></param>
        /// <returns></returns>
        public BaseExposedDetail FindDetail( string memberName )
                => exposedDetails.Find( x => x.memberName == memberName );

        /// <summary>
        /// Returns null when nothing matches. It throws InvalidCastException when the first match
        /// is of a different detail type.
        /// </summary>
        public DetailType FindDetail<DetailType>( string memberName ) where DetailType : BaseExposedDetail
            => ( DetailType ) exposedDetails.Find( x => x.memberName == memberName );

        public DetailType FindDetailByFriendlyName<DetailType>( string friendlyName ) where DetailType : BaseExposedDetail
            => ( DetailType ) exposedDetails.Find( x => x.GetFriendlyName() == friendlyName );

        public List<BaseExposedDetail> exposedDetails { get; set; } = new List<BaseExposedDetail>();
    }
}
