/*
 * Holds the dashboard's projects, each project's scenes keyed by project id, and sample scenes;
 * the keyed scenes and sample scenes are skipped by JSON, so PrepareToSerialize copies the keyed
 * scenes into a flat list that is serialized instead and must run before serializing.
 */
using Entities.Abstractions.Generics;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using JalvorixTeams.models;
using JalvorixTeams.models.ValueObjects;
using System.Collections.Generic;

namespace StudioRuntimes.FileAPI.Dashboard
{
    public class DashboardData
    {
        public readonly EventList<RmpProject> projects = new EventList<RmpProject>();
        [JsonIgnore] public readonly EventDictionary<ProjectId, EventList<RmpScene>> projectScenes = new EventDictionary<ProjectId, EventList<RmpScene>>();
        [JsonIgnore] public readonly EventList<RmpScene> sampleScenes = new EventList<RmpScene>();
        public readonly List<RmpScene> projectScenesSerialized = new List<RmpScene>();

        internal void PrepareToSerialize()
        {
            // Clearing first makes repeated calls rebuild the list instead of appending
            // duplicates; entries follow the dictionary's value order, then each project's list
            // order.
            projectScenesSerialized.Clear();
            foreach (EventList<RmpScene> project in projectScenes.Values)
                for (int j = 0; j < project.Count; j++)
                    projectScenesSerialized.Add(project[j]);
        }

        public void Clear()
        {
            projects.Clear();
            projectScenes.Clear();
            projectScenesSerialized.Clear();
        }
					}
}
