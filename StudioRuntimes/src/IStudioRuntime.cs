/*
 * Groups the login, scene, team and dashboard services and three manager interfaces behind one
 * disposable object, each reached through a get-only property.
 */
using System;
using StudioRuntimes.FileAPI.Dashboard;
using StudioRuntimes.FileAPI.Team;
using StudioRuntimes.Login;
using StudioRuntimes.Managers;

namespace StudioRuntimes {
    public interface IStudioRuntime: IDisposable {
        ILoginAPI loginAPI { get; }
        SceneManager sceneManager { get; }
        ITeamAPI teamAPI { get; }
        IDashboardAPI dashboardAPI { get; }
        ICommercialManager CommercialManager { get; }
        IInfoManager InfoManager { get; }
        IPresetsManager PresetsManager { get; }
    }
}
