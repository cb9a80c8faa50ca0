/*
 * Event data that carries the RmpTeam a team change refers to, set once in the constructor.
 */
using JalvorixTeams.models;
using System;

namespace StudioRuntimes.FileAPI.Team
{
    public class TeamChangedEventArgs :EventArgs
    {
        public RmpTeam Team { get; }
        public TeamChangedEventArgs(RmpTeam team)
        {
            Team = team;
        }
    }
}
