/*
 * Builds a SharpGLTF model from the world view's animation models. Each model's node tree is
 * copied into one scene, its static and skinned meshes are attached, and every animation clip is
 * sampled into rotation and translation channels. A private Context holds the map from engine
 * nodes to glTF nodes. ConvertHierarchy fills that map, and mesh, skin and channel creation read
 * it later, so hierarchies must be converted first. Positions, vertices, rotations and bind poses
 * are mirrored along X: X of positions is negated and Y and Z of quaternions are negated. Triangle
 * winding is swapped to match.
 */
using System.Numerics;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Time;
using Jalvorix.MotionEngine.WorldView;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Schema2;
using StaticMeshAttribute = Jalvorix.MotionEngine.Mesh.StaticMeshAttribute;

namespace Jalvorix.MotionEngine.GLTFRepresentation
{
    public static class GLTFNodeConverter
    {
        /// <summary>
        /// With no animation models, returns a model holding only an empty "default" scene.
        /// Otherwise hierarchy and meshes are written for every model before any clip is sampled,
        /// so MapTransforms records node transforms before ConvertAnimation plays clips on those
        /// nodes.
        /// </summary>
        public static GLTFModel ConvertScene(IWorldView worldView, TimeRange? timeRange = null)
        {
            var modelRoot = SharpGLTF.Schema2.ModelRoot.CreateModel();
            var scene = modelRoot.UseScene("default");

            // The HashSets drop duplicate items returned by GetItems, so each model, mesh asset
            // and clip is converted once. A model listed twice would otherwise hit the
            // duplicate-key throw in Context.Map.
            var animationModels = new HashSet<AnimationModel>(worldView.GetItems<AnimationModel>());
            if (animationModels.Count == 0)
            {
                // If there are no animation models, we return an empty GLTF model
                return new GLTFModel(modelRoot);
            }

            var context = new Context(worldView, modelRoot, scene);
            // Only meshes whose asset is itself an item of the world view are exported. The set's
            // Contains method is passed as the filter for ConvertMeshes.
            var filter = new HashSet<Mesh.MeshAsset>(worldView.GetItems<Mesh.MeshAsset>());

            foreach (var animationModel in animationModels)
            {
                ConvertHierarchy(animationModel, context);
                ConvertMeshes(animationModel, context, filter.Contains);
            }

            var clips = new HashSet<AnimationClip>(worldView.GetItems<AnimationClip>());

            foreach (var clip in clips)
            {
                // These are the models targeted by this clip. Each must be one of the converted
                // animation models, because channel creation finds their nodes through
                // Context.Get, which throws for unmapped nodes.
                var models = worldView.GetItems<ClipTarget>()
                    .Where(t => t.Clip == clip)
                    .ToList().ConvertAll(t => t.Target)
                    .ToHashSet();
                ConvertAnimation(clip, models, timeRange, context);
            }

            return new GLTFModel(modelRoot);
        }

        /// <summary>
        /// Samples the clip at 30 frames per second and turns the sampled local transforms into
        /// glTF channels. Rotation curves are kept for every non-root node of each target model.
        /// Translation curves are kept only for non-root nodes whose name contains "hip" in any
        /// case. A node reached from two target models makes Dictionary.Add throw.
        /// </summary>
        private static void ConvertAnimation(AnimationClip clip, IEnumerable<AnimationModel> models, TimeRange? timeRange,
            Context context)
        {
            var animation = context.ModelRoot.CreateAnimation(clip.Name);

            var rotationCurveData =
                new Dictionary<Jalvorix.MotionEngine.Nodes.Node, Dictionary<float, Quaternion>>();
            var translationCurveData =
                new Dictionary<Jalvorix.MotionEngine.Nodes.Node, Dictionary<float, Vector3>>();
            var targets = context.WorldView.GetItems<ClipTarget>()
                .Where(t => t.Clip == clip && models.Contains(t.Target));

            foreach (var model in models)
            {
                foreach (var node in new Jalvorix.MotionEngine.Nodes.NodeTreeIterator(model.Root))
                {
                    if (node == model.Root) continue;

                    rotationCurveData.Add(node, new Dictionary<float, Quaternion>());
                }

                foreach (var node in new Jalvorix.MotionEngine.Nodes.NodeTreeIterator(model.Root))
                {
                    if (node == model.Root) continue;

                    if (node.Name.Contains("hip", StringComparison.InvariantCultureIgnoreCase))
                    {
                        translationCurveData.Add(node, new Dictionary<float, Vector3>());
                    }
                }
            }

            var player = new AnimationPlayer();
            var animatableTargetCollection = new AnimatableTargetCollection();

            // Pairs each target's path with its model for use by PlaybackAtTime.
            foreach (var target in targets)
            {
                animatableTargetCollection.Collection.Add(target.Path, target.Target);
            }

            var playbackStep = TimeStruct.FromSeconds(1 / 30f);

            // An explicit timeRange takes precedence, then the union of the layer ranges, then 0
            // to clip.Duration.
            var startTime = TimeStruct.Zero;
            var endTime = clip.Duration;

            if (TryGetLayerRangeTime(clip, out var range))
            {
                startTime = range.Start;
                endTime = range.End;
            }

            if (timeRange is not null)
            {
                startTime = timeRange.Value.Start;
                endTime = timeRange.Value.End;
            }

            // Steps by 1/30 s and clamps the last sample to endTime, so the end is always sampled.
            // For example, start 0 and end 0.05 s gives samples at 0 and about 0.033; the next
            // step, 0.067, is clamped to 0.05 and the loop stops. If startTime is already at or
            // past endTime, a single sample is taken at endTime.
            var analyzeTime = startTime;
            var execute = true;
            while (execute)
            {
                if (analyzeTime >= endTime)
                {
                    analyzeTime = endTime;
                    execute = false;
                }

                // Node transforms are read right after this call, so playback must come before the
                // curve writes for each sample.
                player.PlaybackAtTime(clip, animatableTargetCollection, analyzeTime);

                // Without a timeRange, keys are absolute clip seconds, so a layer range starting
                // at 2 s gives keys from 2. With one, keys are seconds since timeRange.Start, so a
                // start of 5 s gives keys from 0. The indexer overwrites a repeated key, such as a
                // clamped end equal to the previous step.
                var timeKey = timeRange is null
                    ? analyzeTime.GetSeconds<float>()
                    : MathF.Abs((analyzeTime - timeRange.Value.Start).GetSeconds<float>());

                foreach (var kvp in rotationCurveData)
                {
                    // This is the same X mirror as MapTransforms: a quaternion reflected across
                    // the YZ plane keeps X and W and negates Y and Z.
                    kvp.Value[timeKey] = new Quaternion(
                        kvp.Key.LocalRotation.X,
                        -kvp.Key.LocalRotation.Y,
                        -kvp.Key.LocalRotation.Z,
                        kvp.Key.LocalRotation.W);
                }

                foreach (var kvp in translationCurveData)
                {
                    kvp.Value[timeKey] = kvp.Key.LocalPosition * new Vector3(-1, 1, 1);
                }

                analyzeTime += playbackStep;
            }

            foreach (var kvp in rotationCurveData)
            {
                if (kvp.Value.Count <= 0) continue;

                // The true argument requests linear interpolation between the 30 fps keys.
                animation.CreateRotationChannel(context.Get(kvp.Key), kvp.Value, true);
            }

            foreach (var kvp in translationCurveData)
            {
                if (kvp.Value.Count <= 0) continue;

                animation.CreateTranslationChannel(context.Get(kvp.Key), kvp.Value, true);
            }
        }

        /// <summary>
        /// Merges the ranges of every layer that has one into the earliest start and the latest
        /// end; for example, layers at 1–3 s and 2–5 s give 1–5 s. With no ranged layer it returns
        /// false, and range holds MaxValue to MinValue, which the caller ignores.
        /// </summary>
        private static bool TryGetLayerRangeTime(AnimationClip clip, out TimeRange range)
        {
            var hasRange = false;

            var minStartTime = TimeStruct.MaxValue;
            var maxEndTime = TimeStruct.MinValue;

            foreach (var layer in clip.Layers)
            {
                if (!layer.Range.HasValue) continue;

                hasRange = true;
                if (layer.Range.Value.Start < minStartTime) minStartTime = layer.Range.Value.Start;
                if (layer.Range.Value.End > maxEndTime) maxEndTime = layer.Range.Value.End;
            }

            range = new TimeRange(minStartTime, maxEndTime);
            return hasRange;
        }

        /// <summary>
        /// Creates the root as a scene node and its descendants recursively, prefixing every name
        /// with "NameSpace:" when the namespace is not blank. A null prefix interpolates as
        /// nothing, so NameSpace "A" with root "Hips" gives "A:Hips", and no namespace gives
        /// "Hips".
        /// </summary>
        private static void ConvertHierarchy(AnimationModel model, Context context)
        {
            var ns = !string.IsNullOrWhiteSpace(model.NameSpace)
                ? $"{model.NameSpace}:"
                : null;

            var gltfNode = context.Scene.CreateNode($"{ns}{model.Root.Name}");
            context.Map(gltfNode, model.Root);
            MapTransforms(gltfNode, model.Root);

            foreach (var child in model.Root.Children)
            {
                ConvertNode(child, gltfNode, context, ns);
            }
        }

        /// <summary>
        /// Copies one subtree depth-first. Every node is mapped in Context before its children, so
        /// later lookups by engine node find it.
        /// </summary>
        private static void ConvertNode(Jalvorix.MotionEngine.Nodes.Node modelNode,
            SharpGLTF.Schema2.Node gltfParentNode, Context context, string? namespacePrefix = null)
        {
            var gltfNode = gltfParentNode.CreateNode($"{namespacePrefix}{modelNode.Name}");
            context.Map(gltfNode, modelNode);
            MapTransforms(gltfNode, modelNode);

            foreach (var child in modelNode.Children)
            {
                ConvertNode(child, gltfNode, context, namespacePrefix);
            }
        }

        /// <summary>
        /// Writes the engine node's local scale, rotation and position as the glTF rest transform,
        /// mirrored along X. Position X is negated, rotation Y and Z are negated, and scale is left
        /// unchanged.
        /// </summary>
        private static void MapTransforms(SharpGLTF.Schema2.Node gltfNode,
            Jalvorix.MotionEngine.Nodes.Node modelNode)
        {
            var transform = new SharpGLTF.Transforms.AffineTransform(
                modelNode.LocalScale,
                new Quaternion(
                    modelNode.LocalRotation.X,
                    -modelNode.LocalRotation.Y,
                    -modelNode.LocalRotation.Z,
                    modelNode.LocalRotation.W),
                modelNode.LocalPosition * new Vector3(-1, 1, 1));

            gltfNode.LocalTransform = transform;
        }

        /// <summary>
        /// Walks every node of the model, root included. It converts each static or skinned mesh
        /// attribute whose mesh is non-null and passes the filter, and ignores other attribute
        /// types. The continue inside the switch skips to the next attribute of the same node.
        /// </summary>
        private static void ConvertMeshes(AnimationModel model, Context context, Func<Mesh.MeshAsset, bool> meshFilter)
        {
            foreach (var node in new Jalvorix.MotionEngine.Nodes.NodeTreeIterator(model.Root))
            {
                foreach (var attribute in node.Attributes)
                {
                    switch (attribute)
                    {
                        case StaticMeshAttribute { Mesh: not null } staticMesh:
                        {
                            if (!meshFilter(staticMesh.Mesh)) continue;

                            ConvertStaticMesh(node, staticMesh, context);
                        } break;
                        case Mesh.SkinnedMeshAttribute { Mesh: not null } skinnedMesh:
                        {
                            if (!meshFilter(skinnedMesh.Mesh)) continue;

                            ConvertSkinnedMesh(node, skinnedMesh, context);
                        } break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a mesh with position and color per vertex and one default material. Every vertex
        /// is mirrored along X and colored Vector4.One.
        /// </summary>
        private static void ConvertStaticMesh(Jalvorix.MotionEngine.Nodes.Node modelNode,
            StaticMeshAttribute staticMesh, Context context)
        {
            var gltfNode = context.Get(modelNode);

            var meshBuilder = new SharpGLTF.Geometry.MeshBuilder<VertexPosition, VertexColor1>(staticMesh.Mesh.Name);
            meshBuilder.VertexPreprocessor.SetValidationPreprocessors();
            var material = new SharpGLTF.Materials.MaterialBuilder("Default");
            var prim = meshBuilder.UsePrimitive(material);

            var mesh = staticMesh.Mesh;
            var gltfMeshVertexBuilders = new SharpGLTF.Geometry.VertexBuilder<VertexPosition, VertexColor1, SharpGLTF.Geometry.VertexTypes.VertexEmpty>[mesh.Vertices.Length];
            for (var i = 0; i < mesh.Vertices.Length; i++)
            {
                var vertex = mesh.Vertices[i] * new Vector3(-1, 1, 1);
                var gltfMeshVertexBuilder = new SharpGLTF.Geometry.VertexBuilder<VertexPosition, VertexColor1, SharpGLTF.Geometry.VertexTypes.VertexEmpty>(
                    vertex,
                    Vector4.One);
                gltfMeshVertexBuilders[i] = gltfMeshVertexBuilder;
            }

            // Triangles is a flat index list read three at a time. Its length must be a multiple
            // of three, or i + 1 and i + 2 run past the end. The X mirror flips orientation, so
            // (a, b, c) is emitted as (a, c, b) to keep faces pointing outward.
            for (var i = 0; i < mesh.Triangles.Length; i += 3)
            {
                prim.AddTriangle(
                    gltfMeshVertexBuilders[mesh.Triangles[i]],
                    gltfMeshVertexBuilders[mesh.Triangles[i + 2]],
                    gltfMeshVertexBuilders[mesh.Triangles[i + 1]]);
            }

            // The mesh is created in the model root and attached to the node mapped from the
            // engine node that holds the attribute.
            gltfNode.Mesh = gltfNode.LogicalParent.CreateMesh(meshBuilder);
        }

        /// <summary>
        /// Works like ConvertStaticMesh, but each vertex also carries up to four joint weights. The
        /// node gets a skin that binds Bones in array order, so a vertex joint index i refers to
        /// Bones[i].
        /// </summary>
        private static void ConvertSkinnedMesh(Jalvorix.MotionEngine.Nodes.Node modelNode,
            Mesh.SkinnedMeshAttribute skinnedMesh, Context context)
        {
            var gltfNode = context.Get(modelNode);
            // glTF places skinned vertices through the joints, so the mesh node's own transform is
            // reset to identity.
            gltfNode.LocalTransform = SharpGLTF.Transforms.AffineTransform.Identity;

            var mesh = skinnedMesh.Mesh;

            var meshBuilder = new SharpGLTF.Geometry.MeshBuilder<VertexPosition, VertexColor1, VertexJoints4>(mesh.Name);
            meshBuilder.VertexPreprocessor.SetValidationPreprocessors();
            var material = new SharpGLTF.Materials.MaterialBuilder("Default");
            var prim = meshBuilder.UsePrimitive(material);

            var gltfMeshVertexBuilders = new SharpGLTF.Geometry.VertexBuilder<VertexPosition, VertexColor1, VertexJoints4>[mesh.Vertices.Length];
            for (var i = 0; i < mesh.Vertices.Length; i++)
            {
                // Unfilled slots stay (0, 0f), and with null BoneWeights every vertex gets zero
                // weights. BoneWeights needs an entry for each vertex, and Weights needs at least
                // as many entries as the Indices read from it.
                var joints = new (int, float)[4];
                if (skinnedMesh.BoneWeights is not null)
                {
                    for (var j = 0; j < skinnedMesh.BoneWeights[i].Indices.Length && j < 4; j++)
                    {
                        joints[j] = (skinnedMesh.BoneWeights[i].Indices[j],
                            skinnedMesh.BoneWeights[i].Weights[j]);
                    }
                }

                var vertex = mesh.Vertices[i] * new Vector3(-1, 1, 1);
                var gltfMeshVertexBuilder = new SharpGLTF.Geometry.VertexBuilder<VertexPosition, VertexColor1, VertexJoints4>(
                    vertex,
                    Vector4.One,
                    joints);
                gltfMeshVertexBuilders[i] = gltfMeshVertexBuilder;
            }

            for (var i = 0; i < mesh.Triangles.Length; i += 3)
            {
                prim.AddTriangle(
                    gltfMeshVertexBuilders[mesh.Triangles[i]],
                    gltfMeshVertexBuilders[mesh.Triangles[i + 2]],
                    gltfMeshVertexBuilders[mesh.Triangles[i + 1]]);
            }

            var skin = gltfNode.LogicalParent.CreateSkin();

            var bindings =
                new (SharpGLTF.Schema2.Node Bone, Matrix4x4 BindPose)[skinnedMesh.Bones.Length];
            for (var i = 0; i < skinnedMesh.Bones.Length; i++)
            {
                bindings[i].Bone = context.Get(skinnedMesh.Bones[i]);

                // Bind poses are transposed, then mirrored like node transforms when Decompose
                // succeeds. If Decompose fails, the transpose is kept unmirrored. BindPoses needs
                // at least Bones.Length entries.
                var transpose = Matrix4x4.Transpose(skinnedMesh.BindPoses[i]);
                if (Matrix4x4.Decompose(transpose, out var scale, out var rotation, out var translation))
                {
                    translation.X = -translation.X;
                    rotation.Y = -rotation.Y;
                    rotation.Z = -rotation.Z;
                    transpose = Jalvorix.MotionEngine.Mathf.NumericsHelper.ComposeSRT(translation, rotation, scale);
                }
                // The last column is forced to (0, 0, 0, 1), so the stored matrix is affine
                // whichever branch ran.
                transpose.M14 = 0;
                transpose.M24 = 0;
                transpose.M34 = 0;
                transpose.M44 = 1;

                bindings[i].BindPose = transpose;
            }

            // The joint order here fixes the meaning of the joint indices written into the
            // vertices above.
            skin.BindJoints(bindings);

            gltfNode.Mesh = gltfNode.LogicalParent.CreateMesh(meshBuilder);
            gltfNode.Skin = skin;
        }

        /// <summary>
        /// Holds the state shared during export: the world view, the model root, the scene, and the
        /// one-to-one map from engine nodes to the glTF nodes created for them.
        /// </summary>
        private class Context
        {
            private readonly Dictionary<Jalvorix.MotionEngine.Nodes.Node, SharpGLTF.Schema2.Node> _map;

            public Context(IWorldView worldView, SharpGLTF.Schema2.ModelRoot modelRoot, SharpGLTF.Schema2.Scene scene)
            {
                WorldView = worldView;
                ModelRoot = modelRoot;
                Scene = scene;
                _map = new Dictionary<Jalvorix.MotionEngine.Nodes.Node, SharpGLTF.Schema2.Node>();
            }

            public IWorldView WorldView { get; }
            public SharpGLTF.Schema2.ModelRoot ModelRoot { get; }
            public SharpGLTF.Schema2.Scene Scene { get; }

            public void Map(SharpGLTF.Schema2.Node gltfNode, Jalvorix.MotionEngine.Nodes.Node modelNode)
            {
                // Add throws if an engine node is mapped twice, for example when two animation
                // models share nodes.
                _map.Add(modelNode, gltfNode);
            }

            public SharpGLTF.Schema2.Node Get(Jalvorix.MotionEngine.Nodes.Node modelNode)
            {
                // Throws KeyNotFoundException for a node that was never converted, such as a bone
                // outside every exported hierarchy.
                return _map[modelNode];
            }
        }
    }
}
