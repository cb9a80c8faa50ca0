// Stand-in for the cloud client library's project and scene records (the library is not in this
// repository).
using System.Collections.Generic;
using JalvorixTeams.models.ValueObjects;
using Newtonsoft.Json;

namespace JalvorixTeams.models
{
    public class RmpProject : RmpAssetBase
    {
        public override string ID => project_id?.Value;

        public TeamId team_id { get; set; }
        public ProjectId project_id { get; set; }
        public long thumbnail_last_modified { get; set; }

        /// <summary>The name of the project that copied sample scenes are put in.</summary>
        public const string SampleProjectName = "My sample scenes";

        /// <summary>The team's sample project holds the copied sample scenes; it is known by its name.</summary>
        public bool IsSampleProject() => name == SampleProjectName;

        /// <summary>Users may rename or delete a project of their own, not the sample project.</summary>
        public bool IsUserModifiable() => !IsSampleProject();

        /// <summary>Copies every field of the other project into this one and returns this one.</summary>
        public RmpProject UpdateFrom(RmpProject other)
        {
            CopyBaseFrom(other);
            team_id = other.team_id;
            project_id = other.project_id;
            thumbnail_last_modified = other.thumbnail_last_modified;
            return this;
        }

        public static RmpProject FromDTO(RmpProjectWithScenesDTO dto)
        {
            var project = new RmpProject();
            project.UpdateFrom(dto);
            return project;
        }
    }

    /// <summary>A project as listed together with its scenes.</summary>
    public class RmpProjectWithScenesDTO : RmpProject
    {
        [JsonIgnore]
        public TeamId TeamId => team_id;

        [JsonIgnore]
        public ProjectId ProjectId => project_id;
        public List<RmpScene> Scenes { get; set; } = new List<RmpScene>();
    }

    public class RmpScene : RmpAssetBase
    {
        public override string ID => scene_id?.Value;

        public TeamId team_id { get; set; }
        public ProjectId project_id { get; set; }
        public SceneId scene_id { get; set; }

        /// <summary>Where a copied scene came from; null for a scene made from scratch.</summary>
        public TeamId source_team_id { get; set; }
        public ProjectId source_project_id { get; set; }
        public SceneId source_scene_id { get; set; }

        public long thumbnail_last_modified { get; set; }

        /// <summary>Copies every field of the other scene into this one and returns this one.</summary>
        public RmpScene UpdateFrom(RmpScene other)
        {
            CopyBaseFrom(other);
            team_id = other.team_id;
            project_id = other.project_id;
            scene_id = other.scene_id;
            source_team_id = other.source_team_id;
            source_project_id = other.source_project_id;
            source_scene_id = other.source_scene_id;
            thumbnail_last_modified = other.thumbnail_last_modified;
            return this;
        }
    }

    public class RmpProjectSceneThumbnail
    {
        public RmpProjectSceneThumbnail()
        {
        }

        public RmpProjectSceneThumbnail(ProjectId projectId, SceneId sceneId, string url)
        {
            project_id = projectId;
            scene_id = sceneId;
            this.url = url;
        }

        public ProjectId project_id { get; set; }
        public SceneId scene_id { get; set; }
        public string url { get; set; }
    }
}
