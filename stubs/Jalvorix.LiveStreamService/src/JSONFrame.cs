// Stand-in for Jalvorix.LiveStreamService.JSONFrame (outside library, not served): one JSON
// document per frame with every streamed actor, Newton actor and character (world positions and
// rotations of their bones, blendshapes), UTF-8, optionally LZ4-compressed (K4os LZ4Pickler).
using System;
using System.Linq;
using System.Numerics;
using System.Text;
using Entities;
using Entities.Components;
using Jalvorix.MotionEngine.Time;
using K4os.Compression.LZ4;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Jalvorix.LiveStreamService
{
    public class JSONFrame : ILiveStreamFrame
    {
        private readonly IJSONLiveStreamOptions _options;
        private readonly bool _compressLz4;

        public JSONFrame(IJSONLiveStreamOptions options, bool compressLz4)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _compressLz4 = compressLz4;
        }

        public byte[] BuildFrame(TimeStruct time)
        {
            var json = BuildJson(time).ToString(Formatting.None);
            var bytes = Encoding.UTF8.GetBytes(json);
            return _compressLz4 ? LZ4Pickler.Pickle(bytes) : bytes;
        }

        public JObject BuildJson(TimeStruct time)
        {
            var newtons = _options.GetNewtonsToStream().ToList();
            return new JObject
            {
                ["version"] = newtons.Count > 0 ? 4 : 3,
                ["fps"] = _options.GetExpectedStreamFPS(),
                ["timestamp"] = time.GetSeconds<double>(),
                ["scene"] = new JObject
                {
                    ["actors"] = new JArray(_options.GetActorsToStream().Select(a =>
                        Actor(a.Name, a.Humanoid, a.ActorFrameMeta, a.Color, a.ActorFrameDimensions, a.Blendshapes))),
                    ["newtons"] = new JArray(newtons.Select(n =>
                        Actor(n.Name, n.Newton?.humanoidComponent, n.ActorFrameMeta, n.Color, n.ActorFrameDimensions, n.Blendshapes))),
                    ["characters"] = new JArray(_options.GetCharactersToStream().Select(Character)),
                },
            };
        }

        private static JObject Actor(string name, HumanoidComponent humanoid, ActorFrameMetaData meta, object color,
            ActorFrameDimensions dimensions, System.Collections.Generic.Dictionary<string, float> blendshapes)
        {
            var body = new JObject();
            foreach (var (bone, entity) in HumanoidBones.Mapped(humanoid))
                body[HumanoidBones.CamelName(bone)] = Pose(entity);

            return new JObject
            {
                ["name"] = name,
                ["color"] = color == null ? null : JToken.FromObject(color),
                ["meta"] = meta == null ? null : new JObject
                {
                    ["hasBody"] = meta.HasBody,
                    ["hasGloves"] = meta.HasGloves,
                    ["hasFace"] = meta.HasFace,
                    ["hasLiveFace"] = meta.HasLiveFace,
                },
                ["dimensions"] = dimensions == null ? null : new JObject
                {
                    ["totalHeight"] = dimensions.TotalHeight,
                    ["legLength"] = dimensions.LegLength,
                },
                ["body"] = body,
                ["face"] = JObject.FromObject(blendshapes),
            };
        }

        private static JObject Character(CharacterOptions character)
        {
            var joints = new JArray();
            foreach (var joint in character.Joints)
            {
                var pose = Pose(joint);
                pose.AddFirst(new JProperty("name", joint.name));
                pose["parentIndex"] = Array.IndexOf(character.Joints, joint.parent);
                joints.Add(pose);
            }

            return new JObject
            {
                ["name"] = character.Name,
                ["joints"] = joints,
                ["blendshapes"] = JObject.FromObject(character.Blendshapes),
            };
        }

        private static JObject Pose(Entity entity)
        {
            Vector3 p = entity.transform.position;
            Quaternion r = entity.transform.rotation;
            return new JObject
            {
                ["position"] = new JObject { ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z },
                ["rotation"] = new JObject { ["x"] = r.X, ["y"] = r.Y, ["z"] = r.Z, ["w"] = r.W },
            };
        }
    }
}
