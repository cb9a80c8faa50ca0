/*
 * Holds promo tiles in an event list, tries to load them for a team, and downloads image bytes for
 * a promo tile or for release info.
 */
using Entities.Abstractions.Generics;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;
using System.Threading.Tasks;

namespace StudioRuntimes.Managers
{
    public interface IInfoManager
    {
        EventList<RmpPromoTile> PromoTiles { get; }

        Task TryLoadPromoTiles(TeamId teamId);
        Task<byte[]> DownloadPromoTileImage(RmpPromoTile tile);
        Task<byte[]> DownloadReleaseInfoImage(IVersionInfo versionInfo);
    }
}
