/*
 * Answers plan questions for teams: the selected team's entitlements, a team's plan type, its
 * asset count and whether a trial was used. Events are raised when assets or the selected team's
 * entitlements change.
 */
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;
using StudioRuntimes.FileAPI.Team;
using System;
using System.Threading.Tasks;

namespace StudioRuntimes.Managers
{
    public interface ICommercialManager : IDisposable
    {
        event EventHandler<EventArgs> onAssetChanged;
        event EventHandler<IPlanEntitlements> onSelectedTeamEntitlementsChanged;

        bool IsPublicTestEnvironment { get; }

        IPlanEntitlements GetSelectedTeamEntitlementsOrDefault();
        RmpPlanType GetTeamStudioPlanType(TeamId teamId);

        Task<RmpTeamAssetCount> GetTeamAssetCount(TeamId teamId);

        Task<bool> HasUsedTrial(TrialTypes trialType, bool ignorePersonalTrials = false);
    }

    /// <summary>
    /// Holds a single trial type, PLUS_PLAN, with value 0.
    /// </summary>
    public enum TrialTypes
    {
        [System.ComponentModel.Description("telridex_plus")]
        PLUS_PLAN = 0,
    }
}
