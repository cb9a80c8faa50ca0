/*
 * Builds a World of entities from a glTF model, read either from a file path or from a binary GLB
 * stream. ImportNode walks the default scene's node tree depth first, giving each node an entity
 * with a transform and a mesh, and records two things in instance state: each node's logical index
 * in a map, and each skinned node in a queue. Import then sets the local transforms again,
 * resolves the queued skins once every joint entity exists, and turns each glTF animation into a
 * clip of transform curves. Import clears both collections when it starts and again when it ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SharpGLTF.Schema2;
using SharpGLTF.Memory;
using System.Threading.Tasks;
using System.Threading;
using Entities;
using EntityTypes.BlendShapes;
using System.Numerics;
using SharpGLTF.Transforms;

using Entities.Components;
using Entities.Components.Animation;

using EntityTypes.Bones;
using Matrix4x4 = System.Numerics.Matrix4x4;
using Quaternion = System.Numerics.Quaternion;
using Entities.Animation;

using System.IO;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints.Collection;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Layers;
using EntityTypes;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Constraints;
using Entities.Animation.Curves;
using Entities.Helper;
using Entities.Persistence;

namespace EntitiesExporters.Importers
{
    public class GLTFImporter :  IImporter<ImportOptions>
    {
        public bool IsBinary { get; private set; } = true;


        /// <summary>
        /// Maps a glTF logical node index to the entity built for it. ImportNode fills it, and the
        /// transform pass, the joint lookup in ConvertSkin and the animation channel search all
        /// read it.
        /// </summary>
        private Dictionary<int, Entity> mapLogicalIndexToEntity = new Dictionary<int, Entity>();
        /// <summary>
        /// Skinned mesh nodes are held back until the whole tree is built, because a skin's joints
        /// can be nodes that are visited after the mesh node.
        /// </summary>
        private List<(Entity entity, Node node)> queueSkinMeshes = new List<(Entity entity, Node node)>();



        public GLTFImporter(bool isBinary = true)
        {
            IsBinary = isBinary;
        }

        /// <summary>
        /// The token goes only to the import, which checks it between stages; it is not passed to
        /// Task.Run, so the task itself is never cancelled.
        /// </summary>
        public async Task<World> ReadWorldAsync(string filename, ImportOptions options, CancellationToken token = default)
        {
            return await Task.Run(() =>
            {
                return ReadWorldSync(filename, options, token);
            });
        }

        public async Task<World> ReadWorldAsync(MemoryStream stream, ImportOptions options, CancellationToken token = default)
        {
            return await Task.Run(() =>
            {
                return ReadWorldSync(stream, options, token);
            });
        }

        /// <summary>
        /// On cancellation the partly filled world is still returned, holding whatever stages had
        /// finished.
        /// </summary>
        public World ReadWorldSync(string filename, ImportOptions options, CancellationToken token = default)
        {
            World world = new World();
            ModelRoot inputModel = ModelRoot.Load(filename);
            Import(world, inputModel, options, token);
            return world;
        }

        public World ReadWorldSync(MemoryStream stream, ImportOptions options, CancellationToken token = default)
        {
            World world = new World();
            ModelRoot inputModel = ModelRoot.ReadGLB(stream);
            Import(world, inputModel, options, token);
            return world;
        }

        private void Clear()
        {
            mapLogicalIndexToEntity.Clear();
            queueSkinMeshes.Clear();
        }

        private void Import(World world, ModelRoot inputModel, ImportOptions options, CancellationToken token = default)
        {
            // A cancelled import returns before its closing Clear, so clearing here drops any
            // state left over from it.
            Clear();

            // Every root entity gets an AnimatableComponent, but this variable keeps only the last
            // root's one, and every clip and curve path below targets that one. It stays null if
            // the default scene has no children.
            AnimatableComponent animatableComponent = null;
            foreach (Node node in inputModel.DefaultScene.VisualChildren)
            {
                Entity entity = ImportNode(null, node);
                animatableComponent = entity.AddComponent<AnimatableComponent>();
                world.AddEntityAsRoot(entity);
            }

            if (token.IsCancellationRequested)
            {
                return;
            }

            // Order does not matter here, since each entity takes values only from its own node.
            foreach (var (logicalIndex, entity) in mapLogicalIndexToEntity)
            {
                Node node = inputModel.LogicalNodes[logicalIndex];

                TransformComponent transformComponent = entity.GetComponent<TransformComponent>();

                AffineTransform localTransform = node.LocalTransform;
                transformComponent.SetLocalPosition(localTransform.Translation);
                transformComponent.SetLocalRotation(localTransform.Rotation);
                transformComponent.SetLocalScale(localTransform.Scale);
            }

            if (token.IsCancellationRequested)
            {
                return;
            }

            // ConvertSkin looks up joints with the dictionary indexer, so a joint node outside the
            // default scene's tree throws a KeyNotFoundException.
            foreach (var item in queueSkinMeshes)
            {
                ConvertSkin(item.entity.GetComponent<MeshComponent>(), item.node);
            }

            if (token.IsCancellationRequested)
            {
                return;
            }

            // Each glTF animation becomes one CharacterClip with a single time-action layer. Every
            // imported node is checked for translation, rotation and scale channels, and each
            // channel found becomes a curve addressed by the path of the matching transform
            // property.
            foreach (var animation in inputModel.LogicalAnimations)
            {
                CharacterClip newClip = new CharacterClip
                {
                    name = animation.Name
                };
                var timeAction = newClip.AddTimeActionLayerWithTarget(animation.Name, animatableComponent).typedAction;

                foreach (var (logicalIndex, entity) in mapLogicalIndexToEntity)
                {
                    Node node = inputModel.LogicalNodes[logicalIndex];

                    TransformComponent transformComponent = entity.GetComponent<TransformComponent>();

                    AnimationChannel translationChannel = animation.FindTranslationChannel(node);

                    if (translationChannel != null)
                    {
                        Vector3Curve translationCurve = new Vector3Curve(0, CurveKeyType.SMALL);

                        // Sampler times are in seconds, as glTF defines them, and are wrapped in
                        // TimeLong for the curve keys.
                        System.Collections.Generic.IEnumerable<(float Time, Vector3 Translation)> translationKeyframes = translationChannel.GetTranslationSampler().GetLinearKeys();

                        foreach (var tuple in translationKeyframes)
                        {
                            float timeInSeconds = tuple.Time;
                            Vector3 translation = tuple.Translation;
                            translationCurve.AddKey(new TimeLong(timeInSeconds), translation);
                        }

                        var pathForAnimationAttributeInComponentByPropertyName = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(transformComponent, nameof(transformComponent.localPosition));

                        timeAction.AddFCurve("*MainTarget*", pathForAnimationAttributeInComponentByPropertyName.ToString(), translationCurve);
                    }

                    AnimationChannel rotationChannel = animation.FindRotationChannel(node);

                    if (rotationChannel != null)
                    {
                        QuaternionCurve rotationCurve = new QuaternionCurve(0, CurveKeyType.SMALL);

                        System.Collections.Generic.IEnumerable<(float Time, Quaternion Rotation)> rotationKeyframes = rotationChannel.GetRotationSampler().GetLinearKeys();

                        // An identity value counts as "no previous key", so the first key is never
                        // flipped. A key that is itself identity also skips the check for the key
                        // after it.
                        Quaternion lastQuaternion = Quaternion.Identity;

                        foreach (var tuple in rotationKeyframes)
                        {
                            float timeInSeconds = tuple.Time;
                            Quaternion rotation = tuple.Rotation;

                            // q and -q are the same rotation. The W of last * conjugate(current)
                            // equals their dot product, so a negative value means the new key lies
                            // in the opposite hemisphere, and flipping it keeps interpolation on
                            // the short path. Example: last (0,0,0.6,0.8) and current
                            // (0,0,-0.8,-0.6) give a dot of -0.96, so current becomes
                            // (0,0,0.8,0.6).
                            if (options.UseQuaternionJumpCheck)
                            {
                                //check for rotation jumps
                                if (!lastQuaternion.IsIdentity && (Quaternion.Multiply(lastQuaternion, Quaternion.Conjugate(rotation))).W < 0)
                                {
                                    rotation = -rotation;
                                }
                            }

                            rotationCurve.AddKey(new TimeLong(timeInSeconds), rotation);
                            // The stored key is the one after any flip, so each key is compared
                            // with the previous key as it was actually stored.
                            lastQuaternion = rotation;
                        }

                        var pathForAnimationAttributeInComponentByPropertyName = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(transformComponent, nameof(transformComponent.localRotation));

                        timeAction.AddFCurve("*MainTarget*", pathForAnimationAttributeInComponentByPropertyName.ToString(), rotationCurve);

                    }


                    AnimationChannel scaleChannel = animation.FindScaleChannel(node);

                    if (scaleChannel != null)
                    {
                        Vector3Curve scaleCurve = new Vector3Curve(0, CurveKeyType.SMALL);

                        System.Collections.Generic.IEnumerable<(float Time, Vector3 Scale)> scaleKeyframes = scaleChannel.GetScaleSampler().GetLinearKeys();

                        foreach (var tuple in scaleKeyframes)
                        {
                            float timeInSeconds = tuple.Time;
                            Vector3 scale = tuple.Scale;
                            scaleCurve.AddKey(new TimeLong(timeInSeconds), scale);
                        }

                        var pathForAnimationAttributeInComponentByPropertyName = animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(transformComponent, nameof(transformComponent.localScale));

                        timeAction.AddFCurve("*MainTarget*", pathForAnimationAttributeInComponentByPropertyName.ToString(), scaleCurve);
                    }
                }

                timeAction.fCurves.ShrinkToKeyCount();

                newClip.SetPlayRangeToLayersRange();
                world.AddClipPlayer(newClip);
            }

            Clear();
        }

        /// <summary>
        /// Returns the entity so that Import can add it as a root; the recursive calls ignore the
        /// return value because the child is already attached through AddChild.
        /// </summary>
        private Entity ImportNode(Entity parentEntity, Node node)
        {
            Entity entity = new Entity(node.Name);

            TransformComponent transformComponent = entity.AddComponent<TransformComponent>();

            AffineTransform localTransform = node.LocalTransform;
            transformComponent.SetLocalPosition(localTransform.Translation);
            transformComponent.SetLocalRotation(localTransform.Rotation);
            transformComponent.SetLocalScale(localTransform.Scale);

            // Dictionary.Add throws if the same logical index is reached twice.
            mapLogicalIndexToEntity.Add(node.LogicalIndex, entity);

            if (node.Mesh != null)
            {
                var meshComponent = entity.AddComponent<MeshComponent>();

                ConvertMesh(meshComponent, node.Mesh);

                // A skin is only looked at on nodes that also carry a mesh.
                if (node.Skin != null)
                {
                    queueSkinMeshes.Add((entity, node));
                }
            }

            parentEntity?.AddChild(entity, false);

            foreach (Node innerNode in node.VisualChildren)
            {
                ImportNode(entity, innerNode);
            }

            return entity;
        }
        /// <summary>
        /// Fills bindPoses and bones in the skin's joint order, so a JOINTS_0 value of j selects
        /// both bones[j] and bindPoses[j]. Each inverse bind matrix is stored transposed from the
        /// System.Numerics matrix that SharpGLTF returns.
        /// </summary>
        private void ConvertSkin(MeshComponent meshComponent, Node node)
        {
            var skin = node.Skin;
            int jointCount = skin.JointsCount;
            Matrix4x4[] meshMatrices = new Matrix4x4[jointCount];
            TransformComponent[] meshBones = new TransformComponent[jointCount];
            for (int i = 0; i < jointCount; ++i)
            {
                var joint = skin.GetJoint(i);
                Node jointNode = joint.Joint;
                Matrix4x4 inverseBindMatrix = joint.InverseBindMatrix;

                inverseBindMatrix = Matrix4x4.Transpose(inverseBindMatrix);
                meshMatrices[i] = inverseBindMatrix;
                meshBones[i] = mapLogicalIndexToEntity[jointNode.LogicalIndex].transform;
            }

            meshComponent.bindPoses = meshMatrices;
            meshComponent.bones = meshBones;

            var mesh = node.Mesh;
            // Weights and joints are read from every primitive in turn, as ConvertMesh appends
            // their vertices, so they line up with those vertices.
            var weightsArray = mesh.Primitives.SelectMany(primitive => primitive.GetVertices("WEIGHTS_0").AsVector4Array()).ToArray();
            var jointsArray = mesh.Primitives.SelectMany(primitive => primitive.GetVertices("JOINTS_0").AsVector4Array()).ToArray();

            // One entry is made per merged vertex. Indexing jointsArray and weightsArray by vertex
            // requires every primitive to carry both JOINTS_0 and WEIGHTS_0, so that their lengths
            // match the vertex count.
            int verticesCount = meshComponent.vertices.Length;
            meshComponent.boneWeights1 = new BoneWeight1[meshComponent.vertices.Length];
            for (int vertexIndex = 0; vertexIndex < verticesCount; vertexIndex++)
            {
                // Joint values arrive as floats and are truncated to int indices into the skin's
                // joints, four influences per vertex.
                meshComponent.boneWeights1[vertexIndex].indices = new int[] {
                    (int)jointsArray[vertexIndex].X,
                    (int)jointsArray[vertexIndex].Y,
                    (int)jointsArray[vertexIndex].Z,
                    (int)jointsArray[vertexIndex].W
                    };
                meshComponent.boneWeights1[vertexIndex].weights = new float[] {
                    weightsArray[vertexIndex].X,
                    weightsArray[vertexIndex].Y,
                    weightsArray[vertexIndex].Z,
                    weightsArray[vertexIndex].W
                };
            }
        }
        /// <summary>
        /// Each primitive's vertices, uvs, normals and triangles are appended to those of the
        /// primitives before it, its indices moved past their vertices; its morph targets join the
        /// channels of the same name.
        /// </summary>
        private void ConvertMesh(MeshComponent meshComponent, Mesh mesh)
        {
            foreach (var primitive in mesh.Primitives)
            {
                Vector3Array positionsArray = primitive.GetVertices("POSITION").AsVector3Array();

                // The count of vertices from earlier primitives; the merged index of this
                // primitive's vertex i is vertexOffset + i.
                int vertexOffset = meshComponent.vertices?.Length ?? 0;
                meshComponent.vertices = (meshComponent.vertices ?? Array.Empty<Vector3>()).Concat(positionsArray).ToArray();

                // UVs and normals are appended only when present, so they stay aligned with
                // vertices only if every primitive has them.
                if (primitive.GetVertexAccessor("TEXCOORD_0") != null)
                {
                    Vector2Array uvsArray = primitive.GetVertices("TEXCOORD_0").AsVector2Array();

                    meshComponent.uv = (meshComponent.uv ?? Array.Empty<Vector2>()).Concat(uvsArray).ToArray();
                }

                if (primitive.GetVertexAccessor("NORMAL") != null)
                {
                    Vector3Array normalsArray = primitive.GetVertices("NORMAL").AsVector3Array();

                    meshComponent.normals = (meshComponent.normals ?? Array.Empty<Vector3>()).Concat(normalsArray).ToArray();
                }


                var indices = primitive.GetIndices();

                // Example: if the first primitive added 4 vertices, the second primitive's index
                // triangle (0,1,2) becomes (4,5,6).
                meshComponent.triangles = (meshComponent.triangles ?? Array.Empty<int>()).Concat(indices.Select(index => vertexOffset + (int)index)).ToArray();

                if (primitive.MorphTargetsCount > 0)
                {
                    // At most 64 targets are read per primitive. The first primitive that has
                    // targets creates the single Blendshape, and its capacity comes from that
                    // primitive's count; later primitives reuse blendshapes[0].
                    int usedTargetCount = Math.Min(primitive.MorphTargetsCount, 64);
                    Blendshape blendshape = meshComponent.blendshapes?[0] ?? new Blendshape("MorphTargets", usedTargetCount);

                    for (int k = 0; k < usedTargetCount; k++)
                    {
                        var positionAccessor = primitive.GetMorphTargetAccessors(k).TryGetValue("POSITION", out var tmpAccessor) ? tmpAccessor : null;

                        IList<Vector3> morphPositionArray = positionAccessor.AsVector3Array();

                        // A target whose vertex count differs from the primitive is skipped, and its
                        // channel slot is never placed.
                        if (morphPositionArray.Count == positionsArray.Count)
                        {
                            List<Vector3> verticesDiffAsList = new List<Vector3>(morphPositionArray.Count);
                            List<int> deltaVerticesIndices = new List<int>(morphPositionArray.Count);

                            for (int i = 0; i < morphPositionArray.Count; i++)
                            {
                                // Deltas with a squared length below 0.0001 (length under 0.01)
                                // are dropped, so a shape keeps only the vertices it really moves,
                                // stored by their merged index.
                                bool include = morphPositionArray[i].LengthSquared() >= 0.0001f;

                                if (include)
                                {
                                    verticesDiffAsList.Add(morphPositionArray[i]);
                                    deltaVerticesIndices.Add(vertexOffset + i);
                                }
                            }

                            // Target k of every primitive merges into one channel named Morph{k}:
                            // a later primitive appends its indices and deltas to the first shape
                            // of the existing channel.
                            if (blendshape.TryFindChannelByName($"Morph{k}", out BlendshapeChannel placedChannel))
                            {
                                BlendshapeShape placedShape = placedChannel.Shapes[0];
                                placedShape.vertexIndices = placedShape.vertexIndices.Concat(deltaVerticesIndices).ToArray();
                                placedShape.vertices = placedShape.vertices.Concat(verticesDiffAsList).ToArray();
                                continue;
                            }

                            BlendshapeChannel blendshapeChannel = new BlendshapeChannel($"Morph{k}", 1, default);

                            BlendshapeShape blendshapeShape = new BlendshapeShape($"Morph{k}Shape", 100, deltaVerticesIndices.ToArray(), default, verticesDiffAsList.ToArray(), default, default);

                            blendshapeChannel.AddShape(blendshapeShape, false);

                            blendshape.PlaceChannel(blendshapeChannel);
                        }
                    }

                    // Reassigned after each primitive that has targets; when the Blendshape was
                    // reused, this wraps the same object again.
                    meshComponent.blendshapes = new Blendshape[] { blendshape };
                }
            }
        }
    }


}
