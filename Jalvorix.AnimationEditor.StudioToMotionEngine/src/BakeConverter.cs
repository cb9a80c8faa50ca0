/*
 * Converts a studio world of entities, clips, meshes and humanoid components into a motion-engine
 * world view. Convert turns each clip's main actor into a node tree, once per actor guid. It then
 * bakes the clip by playing it back at fixed time steps and sampling local transforms into curves.
 * After that it converts meshes on mapped entities and builds humanoid definitions from body-bone
 * mappings. The entity-to-node maps built first are shared by every later step, because mesh
 * bones, clip animation paths and humanoid bone names are all resolved through them.
 * ConvertFromSticktonWorld follows the same path for a single root entity and produces no clips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using EntityTypes.Animation;
using Jalvorix.MotionEngine.AnimationPath;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.HumanoidBones;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Lacs.AnimatableCollection;
using Jalvorix.MotionEngine.Mathf;
using Jalvorix.MotionEngine.Mesh;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Nodes;
using Jalvorix.MotionEngine.Nodes.AnimationPath;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.SimpleAnimXCurves.Filters;
using Jalvorix.MotionEngine.StudioModel;
using Jalvorix.MotionEngine.Time;
using Jalvorix.MotionEngine.WorldView;

namespace Jalvorix.AnimationEditor.StudioToMotionEngine
{
    public static class BakeConverter
    {
        /// <summary>
        /// Links each studio entity to the node created for it, looked up by entity reference or by
        /// guid, with a reverse lookup from node to entity. Add overwrites earlier entries for the
        /// same key instead of throwing.
        /// </summary>
        private class LegacyEntityMap
        {
            public required AnimationModel RootNode { get; init; }

            public readonly Dictionary<IEntity, Node> Map = new();
            private readonly Dictionary<Node, IEntity> _reverseMap = new();

            /// <summary>
            /// Mesh conversion resolves root bones and skin bones, which are stored as guids,
            /// through this lookup.
            /// </summary>
            public readonly Dictionary<Guid, Node> MapGuid = new();

            public void Add(IEntity entity, Node node)
            {
                Map[entity] = node;
                MapGuid[entity.Guid] = node;
                _reverseMap[node] = entity;
            }

            /// <summary>
            /// Throws KeyNotFoundException unless the root node was registered through Add;
            /// Convert(IEntity) registers it before anything else.
            /// </summary>
            public IEntity GetRootEntity()
            {
                return _reverseMap[RootNode.Root];
            }
        }

        /// <summary>
        /// bakeTimeStep is the spacing between sampled frames in every baked clip.
        /// </summary>
        public static IWorldView Convert(IWorld world, TimeStruct bakeTimeStep)
        {
            var animationModelSource = new ItemSource<AnimationModel>();
            var clipSource = new ItemSource<AnimationClip>();
            var meshAssetSource = new ItemSource<MeshAsset>();
            var clipTargetSource = new ItemSource<ClipTarget>();
            var entityIdSource = new ItemSource<EntityId>();
            var clipIdSource = new ItemSource<ClipId>();
            var humanoidDefinitionSource = new ItemSource<HumanoidDefinition>();

            // Keyed by actor guid so that several clips on the same actor share one animation
            // model and one entity id. This also means each actor's meshes are converted only
            // once.
            var entityMaps = new Dictionary<Guid, LegacyEntityMap>();

            foreach (var clip in world.Clips)
            {
                // Clips with no main actor are skipped and add nothing to any source.
                if (!clip.TryGetMainActor(out var actorId))
                {
                    continue;
                }

                if (!entityMaps.TryGetValue(actorId, out var entityToNodeMap))
                {
                    var actor = world.GetEntity(actorId);
                    entityToNodeMap = Convert(actor);

                    entityMaps[actorId] = entityToNodeMap;
                    animationModelSource.Append(entityToNodeMap.RootNode);
                    entityIdSource.Append(new EntityId(entityToNodeMap.RootNode, actor.Guid));
                }

                // Runs on the source clip before it is sampled, so the baked keys reflect the
                // clip's state after this call.
                clip.RunLocomotionPostProcessing();

                // The same key is used for the baked clip's curve collection and as the final key
                // of the target path, and the layer name "BakedLayer" appears in both places as
                // well. Changing one without the other breaks the link between the target and its
                // curves.
                var referenceKey = new AnimatableReferenceKey("mainTarget");
                var bakedClip = Convert(clip, entityToNodeMap, bakeTimeStep, "BakedLayer", referenceKey);
                bakedClip.ClipSource = AnimationClipSource.Bake;
                var clipTarget = new ClipTarget(
                    bakedClip,
                    entityToNodeMap.RootNode,
                    AnimatablePathFactory.PathFor().Layer("BakedLayer").Key(referenceKey.Key));
                clipSource.Append(bakedClip);
                clipTargetSource.Append(clipTarget);
                clipIdSource.Append(new ClipId(bakedClip, clip.Guid));
            }

            // Meshes are converted only after every clip, when each actor's map is complete;
            // entityMaps[map.Key] is the same map as map.Value.
            foreach (var map in entityMaps)
            {
                foreach (var entityToNode in map.Value.Map)
                {
                    var mesh = entityToNode.Key.Mesh;
                    if (mesh is null)
                    {
                        continue;
                    }

                    var convertedMesh = Convert(mesh, entityToNode.Value, entityMaps[map.Key]);
                    meshAssetSource.Append(convertedMesh);
                }
            }

            // Humanoid components whose root is not the main actor of some clip have no map and
            // are skipped.
            foreach (var component in world.HumanoidComponents)
            {
                if (!entityMaps.ContainsKey(component.Root.Guid))
                {
                    continue;
                }

                var humanoidMap = new HumanoidMap(
                    null);
                foreach (var bodyBone in component.BodyBones)
                {
                    // Keeps body-bone keys below HumanBodyBone.Animated other than
                    // HumanViewportTransform and casts them to HumanBone. The bone entity must be
                    // in the actor's hierarchy, or the Map lookup throws. A repeated HumanBone key
                    // makes Add throw.
                    if (bodyBone.Key is not (>= HumanBodyBone.Animated or HumanBodyBone.HumanViewportTransform))
                    {
                        humanoidMap.Map.Add((HumanBone)bodyBone.Key, entityMaps[component.Root.Guid].Map[bodyBone.Value].Name);
                    }
                }

                // A component with no usable bones yields no humanoid definition.
                if (humanoidMap.Map.Count <= 0)
                {
                    continue;
                }

                // The studio reference pose becomes an engine pose by casting its bone keys to
                // HumanBone; the bone values are kept as they are.
                var studioPose = component.GetReferencePose();
                var pose = new MotionEngine.Pose(studioPose.HipPosition,
                    studioPose.BoneMap.ToDictionary(x => (HumanBone)x.Key, x => x.Value));

                var definition = HumanoidDefinition.BuildFromMap(
                    entityMaps[component.Root.Guid].RootNode,
                    humanoidMap,
                    pose);
                humanoidDefinitionSource.Append(definition);
            }


            return new MotionEngine.WorldView.WorldView([
                animationModelSource,
                clipSource,
                meshAssetSource,
                clipTargetSource,
                entityIdSource,
                clipIdSource,
                humanoidDefinitionSource
            ]);
        }

        /// <summary>
        /// Builds a world view holding only the model, its meshes and one humanoid definition, with
        /// no clips, targets or ids. The first humanoid component is used and the root is always
        /// world.Entities[0], chosen separately from the component. Throws ArgumentNullException
        /// for a null world and InvalidOperationException when there is no humanoid component.
        /// </summary>
        public static IWorldView ConvertFromSticktonWorld(IWorld world)
        {
            ArgumentNullException.ThrowIfNull(world, nameof(world));
            var humanoidComponent = world.HumanoidComponents.FirstOrDefault();
            if (humanoidComponent is null)
            {
                throw new System.InvalidOperationException("No humanoid component found.");
            }

            var rootEntity = world.Entities[0];

            var entityMap = Convert(rootEntity);

            var animationModelSource = new ItemSource<AnimationModel>([entityMap.RootNode]);
            // Each entity that has a mesh gets a converted asset, and the matching mesh attribute
            // is attached to that entity's node.
            var meshAssetSource = new ItemSource<MeshAsset>(
                entityMap.Map.Where(x => x.Key.Mesh is not null)
                    .Select(
                        x => Convert(x.Key.Mesh!, x.Value, entityMap))
            );

            // This path has no bone-count check, unlike Convert, so a definition is built even
            // when no body bones qualify.
            var humanoidMap = new HumanoidMap();
            foreach (var bodyBone in humanoidComponent.BodyBones)
            {
                if (bodyBone.Key is not (>= HumanBodyBone.Animated or HumanBodyBone.HumanViewportTransform))
                {
                    humanoidMap.Map.Add((HumanBone)bodyBone.Key, entityMap.Map[bodyBone.Value].Name);
                }
            }
            
            var studioPose = humanoidComponent.GetReferencePose();

            var pose = new MotionEngine.Pose(studioPose.HipPosition,
                studioPose.BoneMap.ToDictionary(x => (HumanBone)x.Key, x => x.Value));
            var humanoidDefinitionSource = new ItemSource<HumanoidDefinition>([
                HumanoidDefinition.BuildFromMap(
                    entityMap.RootNode,
                    humanoidMap,
                    pose)
            ]);


            return new MotionEngine.WorldView.WorldView([
                animationModelSource,
                meshAssetSource,
                humanoidDefinitionSource
            ]);
        }


        /// <summary>
        /// Creates a MeshAsset from the studio mesh and attaches it to the node as a skinned or
        /// static attribute, then returns the asset. For skinned meshes, the root bone and skin
        /// bones are guids resolved through map.MapGuid. A guid outside the actor's hierarchy
        /// throws KeyNotFoundException.
        /// </summary>
        private static MeshAsset Convert(
            IMesh mesh,
            Node node,
            LegacyEntityMap map)
        {
            MeshAsset meshAsset = new()
            {
                Name = mesh.Name,
                Normals = mesh.Normals,
                Uv = mesh.Uv,
                Uv2 = mesh.Uv2,
                Uv3 = mesh.Uv3,
                Uv4 = mesh.Uv4,
                Triangles = mesh.Triangles,
                Vertices = mesh.Vertices
            };

            if (mesh.IsSkinned)
            {
                var skinnedAttr = new SkinnedMeshAttribute
                {
                    Mesh = meshAsset
                };

                // With no root bone reported, RootBone is left unset.
                if (mesh.TryGetRootBone(out var rootBoneGuid))
                {
                    skinnedAttr.RootBone = map.MapGuid[rootBoneGuid];
                }

                var meshBones = mesh.GetBones();

                // Bones keeps the order of GetBones: entry i is the node for meshBones[i].
                skinnedAttr.Bones = new Node[meshBones.Length];
                for (var index = 0; index < meshBones.Length; index++)
                {
                    var entityGuid = meshBones[index];
                    skinnedAttr.Bones[index] = map.MapGuid[entityGuid];
                }

                skinnedAttr.BindPoses = mesh.BindPoses;

                var meshBoneWeights = mesh.BoneWeights;
                // When the mesh has no bone weights, BoneWeights is left unset instead of being
                // set to an empty array.
                if (meshBoneWeights is not null)
                {
                    skinnedAttr.BoneWeights = new BoneWeight[meshBoneWeights.Length];
                    for (var index = 0; index < meshBoneWeights.Length; index++)
                    {
                        var weights = meshBoneWeights[index];
                        skinnedAttr.BoneWeights[index] = new BoneWeight
                        {
                            Indices = weights.Indices,
                            Weights = weights.Weights
                        };
                    }
                }


                node.Attributes.Add(skinnedAttr);
            }
            else
            {
                node.Attributes.Add(new StaticMeshAttribute()
                {
                    Mesh = meshAsset
                });
            }

            return meshAsset;
        }

        /// <summary>
        /// Creates the root node and its AnimationModel, registers the root entity, copies its
        /// local transform, and then converts the children depth-first. The root is added first so
        /// that GetRootEntity can find it.
        /// </summary>
        private static LegacyEntityMap Convert(IEntity actor)
        {
            var rootNode = new Node(actor.Name);
            var animationNode = new AnimationModel
            {
                Root = rootNode
            };

            var result = new LegacyEntityMap
            {
                RootNode = animationNode
            };

            result.Add(actor, rootNode);


            rootNode.SetLocalPosition(actor.TransformComponent.LocalPosition);
            rootNode.SetLocalRotation(actor.TransformComponent.LocalRotation);
            rootNode.SetLocalScale(actor.TransformComponent.LocalScale);
            foreach (var child in actor.Children)
            {
                Convert(child, rootNode, result);
            }

            return result;
        }

        private static void Convert(IEntity entity, Node parent, LegacyEntityMap map)
        {
            var newNode = new Node(entity.Name);
            // The node is parented and registered before its local transform is set and before its
            // children are converted beneath it.
            newNode.SetParent(parent, false);
            map.Add(entity, newNode);

            newNode.SetLocalPosition(entity.TransformComponent.LocalPosition);
            newNode.SetLocalRotation(entity.TransformComponent.LocalRotation);
            newNode.SetLocalScale(entity.TransformComponent.LocalScale);
            foreach (var child in entity.Children)
            {
                Convert(child, newNode, map);
            }
        }


        /// <summary>
        /// Builds a clip with one layer, one action and one curve collection under referenceKey.
        /// Curve objects are created and given paths first, then filled by playing the clip at each
        /// frame time and sampling the entities' local transforms.
        /// </summary>
        private static AnimationClip Convert(
            IActorClip clip,
            LegacyEntityMap map,
            TimeStruct timeStep,
            string layerName,
            AnimatableReferenceKey referenceKey)
        {
            var animationClip = new AnimationClip(clip.Name);
            var layer = new AnimationLayer(layerName);

            animationClip.Layers.Add(layer);
            var animationAction = new AnimationAction();
            layer.Action = animationAction;
            var dictionary = new Dictionary<IAnimationPath, ICurve>();
            animationAction.CurveCollection = new Dictionary<AnimatableReferenceKey, CurveCollection>
            {
                [referenceKey] = new CurveCollection
                {
                    Curves = dictionary
                }
            };


            // Position curves exist only for hip entities, while rotation curves exist for every
            // entity, the root included.
            var positionCurves = new Dictionary<IEntity, SimpleVector3Curve>();
            var rotationCurves = new Dictionary<IEntity, SimpleVector3Curve>();

            var rootEntity = map.GetRootEntity();
            AddPositionCurves(rootEntity, positionCurves);
            AddRotationCurves(rootEntity, rotationCurves);


            // Paths are added before any keys exist; the path dictionary holds the same curve
            // objects that the baking loop fills afterwards.
            BuildAnimationPaths(dictionary, map, positionCurves);
            BuildRotationAnimationPaths(dictionary, map, rotationCurves);

            var timeFrom = clip.GetLayersMinimumTime();
            var timeTo = clip.GetLayersMaximumTime();

            var frameTimeEnumerable = FrameTimeEnumerable.AllFrameTimes(
                timeFrom,
                timeTo,
                timeStep);

            // At each frame, Playback poses the studio entities first, and only then are their
            // local position and rotation sampled. Swapping these steps would record the pose from
            // the previous frame.
            foreach (var frameTime in frameTimeEnumerable)
            {
                // TimeWrapper passes the frame's ticks to Playback in the ITime form it expects.
                clip.Playback(new TimeWrapper(frameTime.Ticks));
                BakePosition(rootEntity, positionCurves, frameTime);
                BakeRotation(rootEntity, rotationCurves, frameTime);
            }

            // Runs after every frame is keyed, so each axis curve is filtered over its whole
            // length. The quaternion-to-Euler conversion in BakeRotation may give angle values
            // that jump between frames.
            UnrollEulerCurves(rotationCurves);

            return animationClip;
        }

        private readonly struct TimeWrapper : ITime
        {
            public TimeWrapper(long ticks)
            {
                Ticks = ticks;
            }

            public long Ticks { get; }
        }

        private static void UnrollEulerCurves(Dictionary<IEntity, SimpleVector3Curve> rotationCurves)
        {
            foreach (var entry in rotationCurves.Values)
            {
                if (entry.XCurve is not null)
                {
                    EulerContinuity.Filter(entry.XCurve);
                }

                if (entry.YCurve is not null)
                {
                    EulerContinuity.Filter(entry.YCurve);
                }

                if (entry.ZCurve is not null)
                {
                    EulerContinuity.Filter(entry.ZCurve);
                }
            }
        }


        /// <summary>
        /// Builds a name path from just below the root down to each entity with a position curve by
        /// walking up the parents and inserting each name at the front. For example, with root,
        /// then Hips, then Spine, the Spine path is [Hips, Spine], and the root itself gets an
        /// empty path.
        /// </summary>
        private static void BuildAnimationPaths(
            Dictionary<IAnimationPath, ICurve> curves,
            LegacyEntityMap map,
            Dictionary<IEntity, SimpleVector3Curve> positionCurves)
        {
            foreach (var entry in positionCurves)
            {
                var currentNode = map.Map[entry.Key];
                var nodeAnimationPath = new NodeAnimationPath();
                // Stops at the model's root node. Every entity here comes from the map, so the
                // walk reaches the root before Parent runs out.
                while (currentNode != map.RootNode.Root)
                {
                    nodeAnimationPath.Segments.Insert(0, new NodeSegment
                    {
                        Name = currentNode.Name
                    });
                    currentNode = currentNode.Parent;
                }

                // Each path ends in a local-position property, so the curve drives the node's
                // local position.
                nodeAnimationPath.PropertySegment = new LocalPositionSegment();

                curves.Add(nodeAnimationPath, entry.Value);
            }
        }

        /// <summary>
        /// Works like BuildAnimationPaths, but every path ends in a local-rotation property.
        /// </summary>
        private static void BuildRotationAnimationPaths(
            Dictionary<IAnimationPath, ICurve> curves,
            LegacyEntityMap map,
            Dictionary<IEntity, SimpleVector3Curve> rotationCurves)
        {
            foreach (var entry in rotationCurves)
            {
                var currentNode = map.Map[entry.Key];
                var nodeAnimationPath = new NodeAnimationPath();
                while (currentNode != map.RootNode.Root)
                {
                    nodeAnimationPath.Segments.Insert(0, new NodeSegment
                    {
                        Name = currentNode.Name
                    });
                    currentNode = currentNode.Parent;
                }

                nodeAnimationPath.PropertySegment = new LocalRotationSegment(true);

                curves.Add(nodeAnimationPath, entry.Value);
            }
        }

        /// <summary>
        /// Walks the whole tree but creates curves only for entities where IsHip is true, so
        /// non-hip entities get no position keys.
        /// </summary>
        private static void AddPositionCurves(IEntity entity, Dictionary<IEntity, SimpleVector3Curve> positionCurves)
        {
            if (entity.IsHip())
            {
                positionCurves.Add(entity, new SimpleVector3Curve());
            }

            foreach (var child in entity.Children)
            {
                AddPositionCurves(child, positionCurves);
            }
        }

        /// <summary>
        /// Every entity is visited once in a tree walk, so Add never sees a duplicate key.
        /// </summary>
        private static void AddRotationCurves(IEntity entity, Dictionary<IEntity, SimpleVector3Curve> rotationCurves)
        {
            rotationCurves.Add(entity, new SimpleVector3Curve());
            foreach (var child in entity.Children)
            {
                AddRotationCurves(child, rotationCurves);
            }
        }

        /// <summary>
        /// Records the entity's local rotation as Euler angles at atTime, then recurses. Entities
        /// without a curve are skipped but their children are still visited.
        /// </summary>
        private static void BakeRotation(IEntity entity, Dictionary<IEntity, SimpleVector3Curve> rotationCurves,
            TimeStruct atTime)
        {
            if (rotationCurves.TryGetValue(entity, out var vector3Curve))
            {
                vector3Curve.AddKey(
                    atTime,
                    entity.TransformComponent.LocalRotation.ToEuler());
            }

            foreach (var child in entity.Children)
            {
                BakeRotation(child, rotationCurves, atTime);
            }
        }

        /// <summary>
        /// Records local position only for entities that have a curve, which means hips, but it
        /// still descends through every child to reach hips deeper in the tree.
        /// </summary>
        private static void BakePosition(IEntity entity, Dictionary<IEntity, SimpleVector3Curve> positionCurves,
            TimeStruct atTime)
        {
            if (positionCurves.TryGetValue(entity, out var vector3Curve))
            {
                vector3Curve.AddKey(
                    atTime,
                    entity.TransformComponent.LocalPosition);
            }

            foreach (var child in entity.Children)
            {
                BakePosition(child, positionCurves, atTime);
            }
        }
    }
}
