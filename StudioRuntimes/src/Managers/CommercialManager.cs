/*
 * Tracks the selected team's plan entitlements and trial usage, and forwards asset-change
 * notifications from the session. Initialize stores the team API and subscribes to the session
 * notifier, and DeInitialize or Dispose unsubscribes. LoadSelectedTeamEntitlements reads through
 * the stored team API, so it must run after Initialize. ExposedMethodManager either turns a named
 * exposed method into a command object or runs the method directly.
 */
using Entities;
using Entities.Components;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands.EntityExposedFunctions;
using JalvorixTeams.models;
using JalvorixTeams.models.assets;
using Entities.Extensions;
using JalvorixTeams.models.ValueObjects;
using Serilog;
using StudioRuntimes.FileAPI.Team;
using System;
using System.Linq;
using System.Threading.Tasks;
using EventHandler = System.EventHandler;

namespace StudioRuntimes.Managers
{
	public class CommercialManager : ICommercialManager
	{
		/// <summary>
		/// Null until LoadSelectedTeamEntitlements runs; while it is null,
		/// GetSelectedTeamEntitlementsOrDefault falls back to default entitlements.
		/// </summary>
		private IPlanEntitlements _selectedTeamEntitlements;
		private ITeamAPI _localTeamAPI;
		private readonly ILogger _logger;
		private readonly BeldaRel.Session _session;
		public bool IsPublicTestEnvironment { get; }
		public event EventHandler<EventArgs> onAssetChanged;
		public event EventHandler<IPlanEntitlements> onSelectedTeamEntitlementsChanged;

		public CommercialManager(ILogger logger, BeldaRel.Session session, bool isPublicTestEnvironment)
		{
			_logger = logger.ForContext<CommercialManager>();
			_session = session;
			IsPublicTestEnvironment = isPublicTestEnvironment;
		}

		public void Initialize(ITeamAPI localTeamAPI)
		{
			_localTeamAPI = localTeamAPI;
			_session.notifier.onAssetChanged += Notifier_onAssetChanged;
		}

		public void DeInitialize()
		{
			_session.notifier.onAssetChanged -= Notifier_onAssetChanged;
		}

		public void Dispose()
		{
			DeInitialize();
		}

		/// <summary>
		/// Drops the changed asset and raises the manager's own event with empty arguments.
		/// </summary>
		private void Notifier_onAssetChanged(object sender, RmpAsset e)
		{
			onAssetChanged?.Invoke(this, EventArgs.Empty);
		}

		public IPlanEntitlements GetSelectedTeamEntitlementsOrDefault()
		{
			// In the public test environment this branch returns a fresh
			// PublicTestEnvironmentEntitlements. Of any loaded entitlements, only the plan type
			// and creator seat limit carry over.
			if (IsPublicTestEnvironment)
			{
				if (_selectedTeamEntitlements == null)
				{
					return new PublicTestEnvironmentEntitlements();
				}
				
				return new PublicTestEnvironmentEntitlements(_selectedTeamEntitlements.PlanType, _selectedTeamEntitlements.CreatorSeatsLimit);
			}
			
			return _selectedTeamEntitlements ?? DefaultEntitlements.Entitlements;
		}

		public async Task<RmpTeamAssetCount> GetTeamAssetCount(TeamId teamId) =>
			await _session.GetTeamAssetCount(teamId);

		public RmpPlanType GetTeamStudioPlanType(TeamId teamId) =>
			_localTeamAPI.GetTeamExtraInfo(teamId).PlanType;

		internal void LoadSelectedTeamEntitlements()
		{
			_selectedTeamEntitlements = _localTeamAPI.GetTeamExtraInfo(_localTeamAPI.selectedTeamId);
			// Listeners receive the value after the fallback and test-environment wrapping, not
			// the raw team info.
			onSelectedTeamEntitlementsChanged?.Invoke(this, GetSelectedTeamEntitlementsOrDefault());
		}

		public async Task<bool> HasUsedTrial(TrialTypes trialType, bool ignorePersonalTrials = false)
		{
			var usedTrials = await _session.GetUsedTrials();
			// Team trials are fetched only when a team is selected.
			var usedTeamTrials = _localTeamAPI.selectedTeamId != null
				? await _session.GetUsedTeamTrials(_localTeamAPI.selectedTeamId)
				: null;
			// Trials match by substring: a used-trial entry counts when it contains the trial
			// type's description text.
			var wasPersonalTrialUsed = usedTrials != null && usedTrials.Any(trial =>
				trial.Contains(trialType.GetDescription()));
			var wasTeamTrialUsed = usedTeamTrials != null && usedTeamTrials.Any(trial =>
				trial.Contains(trialType.GetDescription()));
			// With a team selected, a used personal trial and an unused team trial give true, or
			// false when ignorePersonalTrials is set. Without a team the flag has no effect.
			if (_localTeamAPI.selectedTeamId != null)
			{
				return ignorePersonalTrials ? wasTeamTrialUsed : wasPersonalTrialUsed || wasTeamTrialUsed;
			}

			return wasPersonalTrialUsed;
		}
	}

	public static class ExposedMethodManager
	{
		public static ICommand CreateMethodCommand(Entities.ExposedDetails.Methods.BaseExposedMethodContainer method)
		{
			switch (method.name)
			{
				// The four named methods cast the instance to HumanoidComponent, which throws
				// InvalidCastException for any other instance type.
				case "SetAsReferencePose":
					return new SetAsReferencePoseCommand((HumanoidComponent)method.GetInstance());
				case "AutoMapFromJalvorixConvention":
					return new AutoMapFromConventionCommand((HumanoidComponent)method.GetInstance(),
						AutoMapFromConventionCommand.Convention.FromJalvorixConvention);
				case "AutoMapFromMotionLibraryConvention":
					return new AutoMapFromConventionCommand((HumanoidComponent)method.GetInstance(),
						AutoMapFromConventionCommand.Convention.FromMotionLibraryConvention);
				case "AutoMapFromHumanIKConvention":
					return new AutoMapFromConventionCommand((HumanoidComponent)method.GetInstance(),
					AutoMapFromConventionCommand.Convention.FromHumanIkConvention);

				// Any other name runs immediately and yields no command, so callers get null for
				// methods that bypass the command path.
				default:
					method.Execute();
					return null;
			}
		}
	}
}
