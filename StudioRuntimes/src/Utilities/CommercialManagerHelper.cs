/*
 * Extension helpers that answer plan and billing questions from a team's entitlements: seat
 * limits, whether the plan can be upgraded, whether it expires, and how many days remain. The
 * ICommercialManager overloads fetch the selected team's entitlements (or a default) and pass them
 * to the IPlanEntitlements overloads, which do the work.
 */
using System;
using JalvorixTeams.models;
using JalvorixTeams.models.auth;
using StudioRuntimes.FileAPI.Team;
using StudioRuntimes.Managers;

namespace StudioRuntimes.Utilities
{
    public static class CommercialManagerHelper
    {
        /// <summary>
        /// A seat limit of -1 is the sentinel for unlimited creator seats; any other value,
        /// including 0, counts as a real limit.
        /// </summary>
        public static bool HasNoCreatorSeatsLimit(this IPlanEntitlements entitlements) => entitlements.CreatorSeatsLimit == -1;

        public static bool IsPublicTestEnvironment(this AuthEnvironment env) => env == AuthEnvironment.STUDIO_AUTH_V2_STG;

        /// <summary>
        /// Only SOLO and CREATOR plans can be upgraded. A plan type added to the enum but not
        /// listed here throws NotImplementedException instead of returning false.
        /// </summary>
        public static bool CanUpgradePlan(this IPlanEntitlements entitlements)
            => entitlements.PlanType switch
            {
                RmpPlanType.FREE => false,
                RmpPlanType.SOLO => true,
                RmpPlanType.CREATOR => true,
                RmpPlanType.INSTITUTIONAL => false,
                RmpPlanType.ENTERPRISE => false,
                RmpPlanType.RESELLER => false,
                RmpPlanType.RESELLER_CHILD => false,
                _ => throw new NotImplementedException(entitlements.PlanType.ToString())
            };
 
        public static bool IsPlanExpiring(this ICommercialManager commercialManager, out DateTimeOffset expiryDate)
        {
            return commercialManager.GetSelectedTeamEntitlementsOrDefault().IsPlanExpiring(out expiryDate);
        }

        public static bool IsPlanExpiring(this IPlanEntitlements entitlements, out DateTimeOffset expiryDate)
        {
            // With no expiry, the out value is DateTimeOffset.MaxValue, so callers comparing dates
            // see "never" rather than a default date.
            expiryDate = entitlements.ExpiresAt ?? DateTimeOffset.MaxValue;
            return entitlements.ExpiresAt != null;
        }

        public static int GetPlanExpiringInDays(this ICommercialManager commercialManager)
        {
            return commercialManager.GetSelectedTeamEntitlementsOrDefault().GetPlanExpiringInDays();
        }

        /// <summary>
        /// Returns int.MaxValue when the plan never expires. Otherwise it returns the whole days
        /// left, truncated toward zero: 2.9 days gives 2, and a date already past gives a negative
        /// value that is clamped to 0.
        /// </summary>
        public static int GetPlanExpiringInDays(this IPlanEntitlements entitlements)
        {
            if (!entitlements.IsPlanExpiring(out var renewalDate))
                return int.MaxValue;

            return Math.Max((int) (renewalDate - DateTimeOffset.Now).TotalDays, 0);
        }
    }
}
