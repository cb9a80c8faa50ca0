// Stand-in for the cloud client library's enums (the library is not in this repository).
// Where callers name one value in two ways, the second name follows the first and is the same value;
// members stay in ascending order of value, which keeps ToString() on the first name.
using System;

namespace JalvorixTeams.models
{
    public enum RmpPlanType
    {
        FREE,
        FREE_PLAN = FREE,
        SOLO,
        CREATOR,
        Creator = CREATOR,
        INSTITUTIONAL,
        ENTERPRISE,
        RESELLER,
        RESELLER_CHILD,
    }

    public enum RmpPresetType
    {
        ACTOR_PROFILE,
        EXPORT_OPTIONS,
        FACE_FILTER,
    }

    public enum RmpUserRole
    {
        ADMIN,
        MEMBER,
    }

    public enum RmpUserPlatform
    {
        Win,
        Mac,
    }

    /// <summary>What a change notification reports was done to an asset.</summary>
    public enum RmpOperation
    {
        CREATE,
        Delete,
    }

    public static class RmpOperationExtensions
    {
        /// <summary>The operation an asset notification names in its 'operation' text (any case).</summary>
        public static RmpOperation ToOperation(this string operation)
        {
            return Enum.TryParse(operation, true, out RmpOperation result)
                ? result
                : throw new ArgumentException($"Unknown operation '{operation}'", nameof(operation));
        }
    }

    /// <summary>The kinds of link a promo tile can hold; each value's Description is the link's prefix.</summary>
    public enum RmpPromoTileLinkTypes
    {
    }

    /// <summary>The export file formats a plan may allow besides the default ones.</summary>
    public enum AccessExportFileFormat
    {
        None,
        Bvh,
        Csv,
        C3d,
    }

    /// <summary>
    /// Price tier of a motion library asset, after the library's price categories; only Free assets
    /// can be downloaded without a purchase, and an unset tier is a paid one.
    /// </summary>
    public enum PriceTier
    {
        Standard,
        Plus,
        Pro,
        Free,
    }
}
