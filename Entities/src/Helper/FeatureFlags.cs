/*
 * Holds process-wide switches as static properties. Each group's SetEnabled(ISettings) fills them
 * from settings. FeatureFlagForUI entries expose them to a settings UI by pairing a name with
 * getter and setter delegates. Groups with a master switch compute each sub-flag as the master AND
 * its own setting, so loading settings with the master off leaves every sub-flag false. Values
 * stay as set until the next SetEnabled call, and this code does not write them back to settings.
 */
using JetBrains.Annotations;
using Jalvorix.Configuration;
using System;

// ReSharper disable InconsistentNaming

namespace Entities.Helper
{
    [PublicAPI]
    public class FeatureFlagForUI
    {
        public string Name { get; }
        public Func<bool> IsEnabled { get; }
        public Action<bool> SetEnabled { get; }

        public FeatureFlagForUI(string name, Func<bool> isEnabled, Action<bool> setEnabled)
        {
            Name = name;
            IsEnabled = isEnabled;
            SetEnabled = setEnabled;
        }
    }

    [PublicAPI]
    public static class FeatureFlags
    {
        /// <summary>
        /// Only the TeamSharedScenes entry reads and writes real state; the other three report
        /// fixed values and ignore writes.
        /// </summary>
        public static readonly FeatureFlagForUI[] UIFlags =
        [
            new FeatureFlagForUI(nameof(NewSyncingFramework), () => true, (value) => {}),
            new FeatureFlagForUI("UseVirtualServerMode", () => false, (value) => {}),
            new FeatureFlagForUI($"{nameof(NewSyncingFramework)}.UseSQLite", () => false, (value) => {}),
            new FeatureFlagForUI(nameof(TeamSharedScenes), () => TeamSharedScenes.IsEnabled, TeamSharedScenes.SetEnabled)
        ];

        [PublicAPI]
        public static class NewSyncingFramework
        {
            private const string KEEP_SCENE_AFTER_SYNC = "FeatureFlags.KeepSceneAfterSync";

            public static bool KeepSceneAfterSync { get; set; }

            public static bool UseOfflineDaysAsMinutes { get; set; }

            /// <summary>
            /// Both flags are false when the settings hold no value for them.
            /// </summary>
            public static void SetEnabled(ISettings settings)
            {
                KeepSceneAfterSync = settings.GetValue(KEEP_SCENE_AFTER_SYNC, false);
                UseOfflineDaysAsMinutes = settings.GetValue("FeatureFlags.UseOfflineDaysAsMinutes", false);
            }
        }

        [PublicAPI]
        public static class TeamSharedScenes
        {
            private const string USE_TEAM_SHARED_SCENES = "FeatureFlags.UseTeamSharedScenes";
            private const string USE_ADMIN_EDIT_DELETE = "FeatureFlags.UseAdminEditDelete";
            private const string USE_OPEN_SCENE_AS_VIEWER = "FeatureFlags.UseOpenSceneAsViewer";

            private static bool _isEnabled = false;

            /// <summary>
            /// Changes only the master switch; UseAdminEditDelete and UseOpenSceneAsViewer keep
            /// their previous values.
            /// </summary>
            public static void SetEnabled(bool value)
            {
                _isEnabled = value;
            }

            public static void SetEnabled(ISettings settings)
            {
                // The master switch is true when its key is missing. Both sub-flags default to
                // false and are forced false while the master is off.
                _isEnabled = settings.GetValue(USE_TEAM_SHARED_SCENES, true);
                UseAdminEditDelete = _isEnabled && settings.GetValue(USE_ADMIN_EDIT_DELETE, false);
                UseOpenSceneAsViewer = _isEnabled && settings.GetValue(USE_OPEN_SCENE_AS_VIEWER, false);
            }

            public static bool IsEnabled => _isEnabled;
            public static bool UseAdminEditDelete { get; set; }
            public static bool UseOpenSceneAsViewer { get; set; }
        }

        [PublicAPI]
        public static class EntitiesResilience
        {
            private const string USE_ENTITIES_RESILIENCE = "FeatureFlags.UseEntitiesResilience";
            private const string USE_APPSYNC_LEVEL_POLICIES = "FeatureFlags.UseAppsyncLevelPolicies";
            private const string ALWAYS_THROW_APPSYNC = "FeatureFlags.AlwaysThrowFromAppsync";
            private const string LOG_CACHE_STATS = "FeatureFlags.LogCacheStats";
            private const string LOG_REQUEST_TIMES = "FeatureFlags.LogRequestTimes";

            private static bool _isEnabled = false;

            /// <summary>
            /// Turning the switch on leaves the sub-flags as they are, so enabling again after a
            /// disable does not restore them.
            /// </summary>
            public static void SetEnabled(bool value)
            {
                _isEnabled = value;

                // Always reset all flags if disabled
                if (!value)
                {
                    UseAppsyncLevelPolicies = false;
                    AlwaysThrowFromAppsync = false;
                    LogCacheStats = false;
                    LogRequestTimes = false;
                }
            }

            public static void SetEnabled(ISettings settings)
            {
                _isEnabled = settings.GetValue(USE_ENTITIES_RESILIENCE, false);
                // For example, settings with only UseEntitiesResilience set to true give
                // UseAppsyncLevelPolicies true and the other three false, since it is the one
                // sub-flag that defaults to true.
                UseAppsyncLevelPolicies = _isEnabled && settings.GetValue(USE_APPSYNC_LEVEL_POLICIES, true);
                AlwaysThrowFromAppsync = _isEnabled && settings.GetValue(ALWAYS_THROW_APPSYNC, false);
                LogCacheStats = _isEnabled && settings.GetValue(LOG_CACHE_STATS, false);
                LogRequestTimes = _isEnabled && settings.GetValue(LOG_REQUEST_TIMES, false);
            }

            public static bool IsEnabled => _isEnabled;

            public static bool UseAppsyncLevelPolicies { get; set; }
            public static bool AlwaysThrowFromAppsync { get; set; }
            public static bool LogCacheStats { get; set; }
            public static bool LogRequestTimes { get; set; }
        }

        [PublicAPI]
        public static class NewFootLocks
        {
            private const string USE_NEW_FOOT_LOCKS = "FeatureFlags.UseNewFootLocks";

            public static void SetEnabled(ISettings settings)
            {
                IsEnabled = settings.GetValue(USE_NEW_FOOT_LOCKS, true);
            }

            /// <summary>
            /// Starts true before any settings are read, and a missing key keeps it true.
            /// </summary>
            public static bool IsEnabled { get; private set; } = true;
        }
    }
}
