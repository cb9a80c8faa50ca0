using System;
using Entities.Extensions;
using JalvorixTeams.models;

namespace StudioRuntimes.Utilities
{
    public static class InfoManagerHelper
    {
        /// <summary>
        /// Determine which kind of link the tile uses by checking which prefix matches.
        /// The default case (matching nothing) throws an exception.
        /// </summary>
        /// <param name="tile">any tile that has a link value</param>
        /// <returns>the type of the link</returns>
        /// <exception cref="NotSupportedException"></exception>
        public static RmpPromoTileLinkTypes GetLinkType(this RmpPromoTile tile)
        {
            // Values are checked in enum declaration order and the first matching prefix wins. If
            // one description is a prefix of another, the earlier value takes the link.
            foreach (RmpPromoTileLinkTypes type in Enum.GetValues(typeof(RmpPromoTileLinkTypes)))
            {
                // Throws if Link is null.
                if (tile.Link.StartsWith(type.GetDescription()))
                {
                    return type;
                }
            }

            throw new NotSupportedException($"Link starts with a non-supported protocol: {tile.Link}");
        }
    }
}
