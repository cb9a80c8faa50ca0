// Stand-in for the frame options of Jalvorix.LiveStreamService (outside library, not served): what
// a caller hands the frame formats to stream (actors, Newton actors, characters), and the
// interfaces through which each format asks for them on every frame.
using System;
using System.Collections.Generic;
using Entities;
using Entities.Components;

namespace Jalvorix.LiveStreamService
{
    public interface IJSONLiveStreamOptions
    {
        IEnumerable<ActorOptions> GetActorsToStream();
        IEnumerable<NewtonOptions> GetNewtonsToStream();
        IEnumerable<CharacterOptions> GetCharactersToStream();
        float GetExpectedStreamFPS();
    }

    public interface IVMCFrameOptions
    {
        /// <summary>The one actor streamed; null when there is none.</summary>
        VMCActorOptions GetActor();
    }

    public interface IVRChatFrameOptions
    {
        /// <summary>The one actor streamed; null when there is none.</summary>
        VRChatActorOptions GetActor();
    }

    /// <summary>Which parts of an actor carry data (body sensors, gloves, face, live face).</summary>
    public class ActorFrameMetaData
    {
        public ActorFrameMetaData(bool hasBody, bool hasGloves, bool hasFace, bool hasLiveFace)
        {
            HasBody = hasBody;
            HasGloves = hasGloves;
            HasFace = hasFace;
            HasLiveFace = hasLiveFace;
        }

        public bool HasBody { get; }
        public bool HasGloves { get; }
        public bool HasFace { get; }
        public bool HasLiveFace { get; }
    }

    public class ActorFrameDimensions
    {
        public ActorFrameDimensions(float totalHeight, float legLength)
        {
            TotalHeight = totalHeight;
            LegLength = legLength;
        }

        public float TotalHeight { get; }
        public float LegLength { get; }
    }

    /// <summary>An actor streamed with its humanoid skeleton (JSON v3).</summary>
    public class ActorOptions
    {
        public ActorOptions(string name, HumanoidComponent humanoid, Dictionary<string, float> blendshapes)
        {
            Name = name;
            Humanoid = humanoid;
            Blendshapes = blendshapes ?? new Dictionary<string, float>();
        }

        public string Name { get; }
        public HumanoidComponent Humanoid { get; }
        public Dictionary<string, float> Blendshapes { get; }
        public ActorFrameMetaData ActorFrameMeta { get; set; }
        public EntityTypes.Color.Color Color { get; set; }
        public ActorFrameDimensions ActorFrameDimensions { get; set; }
    }

    /// <summary>An actor streamed with its Newton skeleton (JSON v4).</summary>
    public class NewtonOptions
    {
        public NewtonOptions(string name, NewtonComponent newton, Dictionary<string, float> blendshapes)
        {
            Name = name;
            Newton = newton;
            Blendshapes = blendshapes ?? new Dictionary<string, float>();
        }

        public string Name { get; }
        public NewtonComponent Newton { get; }
        public Dictionary<string, float> Blendshapes { get; }
        public ActorFrameMetaData ActorFrameMeta { get; set; }
        public EntityTypes.Color.Color Color { get; set; }
        public ActorFrameDimensions ActorFrameDimensions { get; set; }
    }

    /// <summary>A character streamed as its ordered joints.</summary>
    public class CharacterOptions
    {
        public CharacterOptions(string name, Entity[] joints, Dictionary<string, float> blendshapes)
        {
            Name = name;
            Joints = joints ?? Array.Empty<Entity>();
            Blendshapes = blendshapes ?? new Dictionary<string, float>();
        }

        public string Name { get; }
        public Entity[] Joints { get; }
        public Dictionary<string, float> Blendshapes { get; }
    }

    public class VMCActorOptions
    {
        public VMCActorOptions(Entity root, HumanoidComponent humanoid, Dictionary<string, float> blendshapes)
        {
            Root = root;
            Humanoid = humanoid;
            Blendshapes = blendshapes ?? new Dictionary<string, float>();
        }

        public Entity Root { get; }
        public HumanoidComponent Humanoid { get; }
        public Dictionary<string, float> Blendshapes { get; }
    }

    public class VRChatActorOptions
    {
        public VRChatActorOptions(HumanoidComponent humanoid)
        {
            Humanoid = humanoid;
        }

        public HumanoidComponent Humanoid { get; }
    }
}
