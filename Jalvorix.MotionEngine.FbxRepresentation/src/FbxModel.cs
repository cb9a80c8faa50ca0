/*
 * Converts the animation models, meshes and clips held by a world view into an FBX scene wrapped
 * in an FbxModel. ConvertScene first builds one FBX node per model node through a recursive walk,
 * recording each pair in a shared Context map. Mesh, bind-pose, skin and animation conversion then
 * look FBX nodes up in that map, so the hierarchy pass must run before them. Node translations,
 * vertex coordinates, bind-pose translations and keyed positions are all multiplied by 100 on the
 * way out. Each clip is sampled at 30 frames per second by playing it onto its target models and
 * recording every node's local position and rotation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Jalvorix.MotionEngine.Abstraction.NodeAttribute;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Mathf;
using Jalvorix.MotionEngine.Mesh;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Nodes;
using Jalvorix.MotionEngine.SharpFbx;
using Jalvorix.MotionEngine.Time;
using Jalvorix.MotionEngine.WorldView;

namespace Jalvorix.MotionEngine.FbxRepresentation
{
    /// <summary>
    /// Holds the FBX scene produced by FbxNodeConverter.ConvertScene so it can be handed on for
    /// writing.
    /// </summary>
    public class FbxModel
    {
        public FbxModel(FbxScene scene)
        {
            Scene = scene;
        }

        public FbxScene Scene { get; }
    }


    public class FbxNodeConverter
    {
        #region Public methods ---------------------------------------------------------------------
        /// <summary>
        /// Builds the scene in two stages: hierarchy and meshes for each model, then animation for
        /// each clip. A non-null timeRange overrides every clip's own frame range and shifts
        /// exported key times so that the range start becomes time zero.
        /// </summary>
        public static FbxModel ConvertScene(
            IWorldView worldView, TimeRange? timeRange = null) {
            FbxScene fbxScene = new FbxScene();

            HashSet<AnimationModel> models = new HashSet<AnimationModel>(
                worldView.GetItems<AnimationModel>());

            // With no animation models the scene stays empty, and no meshes or clips are converted
            // even if the world view holds them.
            if (models.Count == 0) {
                return new FbxModel(fbxScene);
            }

            Context context = new Context(worldView, fbxScene);
            // Only meshes registered as MeshAsset items in the world view pass the filter given to
            // ConvertMeshes; mesh attributes pointing at any other asset are skipped.
            HashSet<MeshAsset> meshes = new HashSet<MeshAsset>(worldView.GetItems<MeshAsset>());

            // Hierarchy conversion comes before mesh conversion because mesh, bind-pose and skin
            // export resolve FBX nodes, bones included, through the context map.
            foreach (AnimationModel model in models) {
                ConvertHierarchy(model, context);
                ConvertMeshes(model, context, meshes.Contains);
            }

            HashSet<AnimationClip> clips = new HashSet<AnimationClip>(worldView.GetItems<AnimationClip>());
            foreach (AnimationClip clip in clips) {

                // Each clip is exported only for the models that some ClipTarget links to it; a
                // model targeted several times appears once because of the set.
                IEnumerable<ClipTarget> clipTargets = worldView.GetItems<ClipTarget>();
                IEnumerable<ClipTarget> filteredClipTargets =
                    clipTargets.Where(t => t.Clip == clip);
                IEnumerable<AnimationModel> animationModels =
                    filteredClipTargets.ToList().ConvertAll(t => t.Target);
                HashSet<AnimationModel> clipModels = new HashSet<AnimationModel>(animationModels);
                ConvertAnimation(clip, clipModels, timeRange, context);
            }

            return new FbxModel(fbxScene);
        }
        #endregion


        #region Private methods --------------------------------------------------------------------
        private static void ConvertHierarchy(AnimationModel model, Context context)
        {
            // A blank namespace yields a null prefix, and concatenating null leaves the name
            // unchanged; namespace "rig" with root "Hips" gives "rig:Hips".
            string namespacePrefix = string.IsNullOrWhiteSpace(model.NameSpace)
                ? null : model.NameSpace + ":";

            // The root gets no FBX parent and is always typed Root, regardless of its children or
            // mesh attributes; the same prefix is then passed down to every descendant.
            FbxNode fbxNode = context.FbxScene.CreateNewNode(namespacePrefix + model.Root.Name, null,
                SkeletonBoneType.Root);
            context.Map(fbxNode, model.Root);
            MapTransforms(model.Root, context);

            foreach (Node child in model.Root.Children) {
                ConvertNode(child, fbxNode, context, namespacePrefix);
            }
        }

        private static void ConvertNode(
            Node modelNode, FbxNode parentNode, Context context, string namespacePrefix = null)
        {
            // Nodes with children become Limb and leaves become LimbNode; any static or skinned
            // mesh attribute overrides either choice with Mesh.
            SkeletonBoneType boneType =
                modelNode.Children.Count > 0 ? SkeletonBoneType.Limb : SkeletonBoneType.LimbNode;

            // if has mesh, create a mesh (weird datatype cause FBX)
            foreach (NodeAttribute nodeAttribute in modelNode.Attributes) {
                if (nodeAttribute is SkinnedMeshAttribute || nodeAttribute is StaticMeshAttribute) {
                    boneType = SkeletonBoneType.Mesh;
                    break;
                }
            }

            FbxNode fbxNode = context.FbxScene.CreateNewNode(namespacePrefix + modelNode.Name,
                parentNode, boneType);
            // Map throws on a node that is already mapped, so a node reachable from two converted
            // models stops the conversion.
            context.Map(fbxNode, modelNode);
            MapTransforms(modelNode, context);

            foreach (Node child in modelNode.Children) {
                ConvertNode(child, fbxNode, context, namespacePrefix);
            }
        }

        /// <summary>
        /// Copies the node's local transform onto its mapped FBX node; translation is multiplied by
        /// 100, so a local X of 1.5 is written as 150.
        /// </summary>
        private static void MapTransforms(Node modelNode, Context context)
        {
            // Scale the node as FBX has a base unit of 1 == 1 m
            double[] translation = {
                modelNode.LocalPosition.X * 100,
                modelNode.LocalPosition.Y * 100,
                modelNode.LocalPosition.Z * 100
            };

            // Rotation is passed as a quaternion in X, Y, Z, W order, not as Euler angles.
            double[] rotation = {
                modelNode.LocalRotation.X,
                modelNode.LocalRotation.Y,
                modelNode.LocalRotation.Z,
                modelNode.LocalRotation.W
            };

            // Scale normalized
            double[] scale = {
                (float) modelNode.LocalScale.X,
                (float) modelNode.LocalScale.Y,
                (float) modelNode.LocalScale.Z
            };

            // Get relies on Map having been called for this node just before; rotation and scale
            // are passed through unchanged apart from the float cast on scale.
            context.Get(modelNode).SetLocalTransform(translation, rotation, scale, true);
        }

        /// <summary>
        /// Walks every node under the model root and converts each static or skinned mesh attribute
        /// with a non-null mesh that the filter accepts; a node carrying several such attributes
        /// yields several meshes.
        /// </summary>
        private static void ConvertMeshes(AnimationModel model, Context context,
            Func<MeshAsset, bool> meshFilter)
        {
            // traverse the hierarchy to find mesh attributes
            foreach (Node node in new NodeTreeIterator(model.Root)) {
                foreach (NodeAttribute nodeAttribute in node.Attributes) {
                    // find static meshes
                    if (nodeAttribute is StaticMeshAttribute {Mesh: not null} staticMesh) {
                        if (meshFilter(staticMesh.Mesh)) {
                            ConvertStaticMesh(node, staticMesh, context);
                        }
                    }
                    // find skinned meshes
                    else if (nodeAttribute is SkinnedMeshAttribute {Mesh: not null} skinnedMesh) {
                        if (meshFilter(skinnedMesh.Mesh)) {
                            ConvertSkinnedMesh(node, skinnedMesh, context);
                        }
                    }
                }
            }
        }

        private static void ConvertStaticMesh(
            Node modelNode, StaticMeshAttribute staticMesh, Context context)
        {
            MeshAsset mesh = staticMesh.Mesh;

            // get the vertices (world space i.e. global transformation already applied)
            int vertexCount = mesh.Vertices.Length;
            // Four doubles per vertex with only the first three written, so 3 vertices give 12
            // slots with slots 3, 7 and 11 left at 0.
            double[] vertices = new double[vertexCount * 4]; // (x,y,z,w)

            for (int i = 0; i < vertexCount; i++) {
                // Scale the node as FBX has a base unit of 1 == 1 m
                vertices[i * 4] = mesh.Vertices[i].X * 100.0;
                vertices[i * 4 + 1] = mesh.Vertices[i].Y * 100.0;
                vertices[i * 4 + 2] = mesh.Vertices[i].Z * 100.0;
                // leave position w at 0
            }


            // A mesh without triangle indices is rejected; the normal and UV exporters below also
            // read Triangles.Length and rely on this check.
            if (mesh.Triangles == null) {
                throw new NotSupportedException();
            }
            
            // The mesh is attached to the FBX node created for the node carrying the attribute.
            FbxMesh fbxMesh = context.FbxScene.CreateMesh(context.Get(modelNode), vertices,
                mesh.Triangles);

            // Normals
            ExportMeshNormals(fbxMesh, mesh);

            // UVs
            ExportMeshUVs(fbxMesh, mesh);
        }

        /// <summary>
        /// Chooses the normal layout by comparing the normal count with the triangle index count: 2
        /// triangles give 6 indices, so 6 normals are exported per polygon vertex and 4 normals per
        /// vertex. A mesh whose vertex count equals its index count is therefore treated as per
        /// polygon vertex.
        /// </summary>
        private static void ExportMeshNormals(FbxMesh fbxMesh, MeshAsset mesh)
        {
            int indexCount = mesh.Triangles.Length;
            Vector3[] normals = mesh.Normals;
   
            // A missing or empty normal array exports no normal layer at all.
            if (normals == null || normals.Length == 0) {
                return;
            }

            if (normals.Length == indexCount) {
                // Is as per polygon vertex
                double[] outNormals = new double[indexCount * 4];

                // Each normal is padded to four components with the fourth left at 0, the same
                // layout as the vertices.
                for (int i = 0; i < indexCount; i++) {
                    outNormals[i * 4] = normals[i].X;
                    outNormals[i * 4 + 1] = normals[i].Y;
                    outNormals[i * 4 + 2] = normals[i].Z;
                }

                fbxMesh.AppendPerPolygonVertexNormals(outNormals);
            }
            else {
                // Is per vertex
                int vertexCount = normals.Length;
                double[] outNormals = new double[vertexCount * 4];

                for (int i = 0; i < vertexCount; i++) {
                    outNormals[i * 4] = normals[i].X;
                    outNormals[i * 4 + 1] = normals[i].Y;
                    outNormals[i * 4 + 2] = normals[i].Z;
                }

                fbxMesh.AppendPerVertexNormals(outNormals);
            }
        }
        /// <summary>
        /// Uses the same count test as the normals, with two doubles per UV; 6 UVs for 6 indices go
        /// per polygon vertex, any other non-zero count per vertex.
        /// </summary>
        private static void ExportMeshUVs(FbxMesh fbxMesh, MeshAsset mesh)
        {
            int indexCount = mesh.Triangles.Length;

            if (mesh.Uv == null || mesh.Uv.Length == 0) {
                return;
            }

            Vector2[] uv = mesh.Uv;

            if (uv.Length == indexCount) {
                // Is as per polygon vertex
                double[] outUvs = new double[indexCount * 2];

                for (uint i = 0; i < indexCount; i++) {
                    outUvs[i * 2] = uv[i].X;
                    outUvs[i * 2 + 1] = uv[i].Y;
                }
                fbxMesh.AppendPerPolygonVertexUVs(outUvs);
            }
            else {
                // Is per vertex
                double[] outUvs = new double[uv.Length * 2];

                for (uint i = 0; i < uv.Length; i++) {
                    outUvs[i * 2] = uv[i].X;
                    outUvs[i * 2 + 1] = uv[i].Y;
                }

                fbxMesh.AppendPerVertexUVs(outUvs);
            }
        }

        /// <summary>
        /// Exports vertices, normals and UVs exactly as for a static mesh, then adds the bind pose
        /// and skin weights, both of which look up bone nodes in the context map.
        /// </summary>
        private static void ConvertSkinnedMesh(
            Node modelNode, SkinnedMeshAttribute skinnedMesh, Context context)
        {
            MeshAsset mesh = skinnedMesh.Mesh;

            // get the vertices (world space i.e. global transformation already applied)
            int vertexCount = mesh.Vertices.Length;
            double[] vertices = new double[vertexCount * 4]; // (x,y,z,w)

            for (int i = 0; i < vertexCount; i++) {
                // Scale the node as FBX has a base unit of 1 == 1 m
                vertices[i * 4] = mesh.Vertices[i].X * 100.0;
                vertices[i * 4 + 1] = mesh.Vertices[i].Y * 100.0;
                vertices[i * 4 + 2] = mesh.Vertices[i].Z * 100.0;
                // leave position w at 0
            }

            if (mesh.Triangles == null) {
                throw new NotSupportedException();
            }

            FbxMesh fbxMesh = context.FbxScene.CreateMesh(context.Get(modelNode), vertices,
                mesh.Triangles);

            // Normals
            ExportMeshNormals(fbxMesh, mesh);
            
            // UVs
            ExportMeshUVs(fbxMesh, mesh);

            // Bind pose is set before skinning information; both need every bone of the mesh to
            // have been mapped during hierarchy conversion, or Get throws.
            ExportBindPose(fbxMesh, modelNode, skinnedMesh, context);

            ExportSkin(fbxMesh, skinnedMesh, context);
        }

        private static void ExportBindPose(
            FbxMesh fbxMesh, Node modelNode, SkinnedMeshAttribute mesh, Context context)
        {
            Dictionary<Node, Matrix4x4> bindPoseMatrices = GetBindPoseMatrices(modelNode, mesh);

            Dictionary<FbxNode, Matrix4x4> fbxBindPoseMatrices =
                new Dictionary<FbxNode, Matrix4x4>();

            foreach (var entry in bindPoseMatrices) {
                fbxBindPoseMatrices.Add(context.Get(entry.Key), entry.Value);
            }

            fbxMesh.SetBindPose(fbxBindPoseMatrices);
        }

        /// <summary>
        /// Computes one matrix per bone, in scaled FBX units, by combining the bone's inverted
        /// bone-to-mesh matrix with a matrix taken from its parent. The parent contributes its
        /// bone-to-mesh matrix when it is in the same bone list, otherwise its bind pose from
        /// another skinned mesh, otherwise its current world-to-local matrix.
        /// </summary>
        private static Dictionary<Node, Matrix4x4> GetBindPoseMatrices(
            Node modelNode, SkinnedMeshAttribute mesh)
        {
            Dictionary<Node, Matrix4x4> bindPose = new Dictionary<Node, Matrix4x4>();
            Dictionary<Node, Node> boneParents = new Dictionary<Node, Node>();

            // Records the parent only for bones whose parent is outside this mesh's bone list;
            // those are exactly the bones resolved in the else branch below. A bone listed twice
            // makes Add throw.
            for (int i = 0; i < mesh.Bones.Length; i++) {
                if (!mesh.Bones.Contains(mesh.Bones[i].Parent)) {
                    boneParents.Add(mesh.Bones[i], mesh.Bones[i].Parent);
                }
            }

            Matrix4x4 meshNodeWorldToLocalMatrix = modelNode.WorldToLocalMatrix;

            Dictionary<Node, Matrix4x4> localMatrices = new Dictionary<Node, Matrix4x4>();
            Dictionary<Node, Matrix4x4> globalMatrices = new Dictionary<Node, Matrix4x4>();

            // calculate all bone matrices
            for (int i = 0; i < mesh.Bones.Length; i++) {
                Node bone = mesh.Bones[i];

                // BindPoses is read at the same index as Bones, so both arrays must share their
                // order and BindPoses must be at least as long.
                Matrix4x4 boneToMesh = mesh.BindPoses[i] * meshNodeWorldToLocalMatrix;
                // A singular bone-to-mesh matrix, such as one with a zero scale axis, stops the
                // export.
                if (!Matrix4x4.Invert(boneToMesh, out Matrix4x4 localMatrix)) {
                    throw new Exception("Cannot invert local bone matrix");
                }

                localMatrices[bone] = localMatrix;
                globalMatrices[bone] = boneToMesh;
            }

            for (int i = 0; i < mesh.Bones.Length; i++) {
                Node bone = mesh.Bones[i];

                Matrix4x4 matrix = localMatrices[bone];

                // When the parent is in the list, its bone-to-mesh matrix is multiplied on the
                // left of this bone's inverted matrix.
                if (mesh.Bones.Contains(bone.Parent)) {
                    matrix = globalMatrices[
                        mesh.Bones.First(x => x == bone.Parent)] * matrix;
                }
                else {
                    bool boneParentFound = false;

                    // Scans the whole tree from the mesh node's root for nodes whose first other
                    // skinned mesh attribute lists the parent bone, and folds that mesh's bind
                    // pose for the parent into the matrix.
                    foreach (Node n in new NodeTreeIterator(modelNode.GetRootNode())) {
                        if (n.Attributes.Find(c =>
                                c is SkinnedMeshAttribute item &&
                                item != mesh) is SkinnedMeshAttribute skinnedMesh) {
                            for (int j = 0; j < skinnedMesh.Bones.Length; j++) {
                                if (skinnedMesh.Bones[j] == boneParents[bone]) {
                                    boneParentFound = true;
                                    matrix = skinnedMesh.BindPoses[j] *
                                        meshNodeWorldToLocalMatrix * matrix;
                                    break;
                                }
                            }
                        }
                    }

                    // Falls back to the parent's current world-to-local matrix when no other
                    // skinned mesh lists the parent bone.
                    if (!boneParentFound) {
                        // Get the Node's world to local transform
                        matrix = boneParents[bone].WorldToLocalMatrix * matrix;
                    }
                }

                // The matrix is transposed before decomposition, and only the translation is
                // scaled by 100 when recomposing; a translation of 0.5 becomes 50 while rotation
                // and scale are kept.
                if (!Matrix4x4.Decompose(Matrix4x4.Transpose(matrix), out Vector3 scale, out Quaternion rotation,
                        out Vector3 translation)) {
                    throw new Exception("Cannot decompose local bone matrix");
                }

                // Scale to FBX up-scale
                bindPose.Add(bone, NumericsHelper.ComposeSRT(translation * 100f, rotation, scale));
            }

            return bindPose;
        }

        /// <summary>
        /// Inverts per-vertex weights into per-bone lists of (vertex index, weight): vertex 5 with
        /// indices [0, 2] and weights [0.7, 0.3] adds (5, 0.7) to bone 0 and (5, 0.3) to bone 2.
        /// </summary>
        private static void ExportSkin(FbxMesh fbxMesh, SkinnedMeshAttribute mesh, Context context)
        {
            Dictionary<int, List<Tuple<int, double>>> skinningInformation =
                new Dictionary<int, List<Tuple<int, double>>>();
            // Every bone gets a list up front, so bones that influence no vertex are still
            // exported with an empty array, and an index outside 0 to Bones.Length - 1 throws
            // KeyNotFoundException.
            for (int i = 0; i < mesh.Bones.Length; i++) {
                skinningInformation.Add(
                    i, new List<Tuple<int, double>>());
            }

            for (int i = 0; i < mesh.BoneWeights.Length; i++) {
                BoneWeight boneWeight = mesh.BoneWeights[i];
                for (int j = 0; j < boneWeight.Indices.Length; j++) {
                    int boneIndex = boneWeight.Indices[j];
                    // Weights is read at the same position as Indices, so the two arrays of a
                    // BoneWeight must line up.
                    skinningInformation[boneIndex].Add(
                        new Tuple<int, double>(i, boneWeight.Weights[j]));
                }
            }

            Dictionary<FbxNode, Tuple<int, double>[]> fbxData =
                new Dictionary<FbxNode, Tuple<int, double>[]>();

            foreach (var entry in skinningInformation) {
                fbxData.Add(context.Get(mesh.Bones[entry.Key]), entry.Value.ToArray());
            }

            fbxMesh.SetSkinningInformation(fbxData);
        }

        /// <summary>
        /// Samples the clip at a fixed 30 frames per second over an inclusive frame range and
        /// writes one key per node per frame.
        /// </summary>
        private static void ConvertAnimation(AnimationClip clip, HashSet<AnimationModel> models,
            TimeRange? timeRange, Context context)
        {
            TimeFrameRate frameRate = new TimeFrameRate(30);
            TimeRange frameRange = new TimeRange(TimeStruct.Zero, TimeStruct.Zero);
            // Start from layer range if exists
            if (TryGetLayerRangeTime(clip, out TimeRange layerRange)) {
                frameRange.Start = layerRange.Start;
                frameRange.End = layerRange.End;
            }
            else {
                frameRange.Start = TimeStruct.Zero;
                frameRange.End = clip.Duration;
            }
            // Override if capture range has been provided
            if (timeRange != null) {
                // An explicit capture range replaces both the layer range and the clip duration.
                frameRange.Start = timeRange.Value.Start;
                frameRange.End = timeRange.Value.End;
            }

            // Truncating casts turn times into whole frames: a 2 s start gives frame 60, and
            // because the loop below includes both ends, 0 to 1 s yields 31 keys.
            int startFrame = (int) frameRange.Start.GetFramePrecise<float>(frameRate);
            int endFrame = (int) frameRange.End.GetFramePrecise<float>(frameRate);

            FbxAnimation fbxAnimation = context.FbxScene.CreateAnimation();

            var frames =
                new Dictionary<Node, Dictionary<double, FbxAnimation.AnimationFrame>>();

            // Prepare animation channels
            foreach (AnimationModel model in models) {
                foreach (Node node in new NodeTreeIterator(model.Root)) {
                    // Add throws if a node occurs under two of the clip's models, since each node
                    // gets exactly one key dictionary.
                    frames.Add(node, new Dictionary<double, FbxAnimation.AnimationFrame>());
                }
            }

            var animationEngine = new AnimationPlayer();
            AnimatableTargetCollection targets = new AnimatableTargetCollection();
            // Only ClipTargets of this clip whose target model is in the set are bound, each under
            // its path.
            foreach (ClipTarget clipTarget in
                     context.WorldView.GetItems<ClipTarget>().Where((t) => t.Clip == clip && models.Contains(t.Target)) ) {
                targets.Collection.Add(clipTarget.Path, clipTarget.Target);
            }

            // Convert frames to FBX ticks timing scale
            for (int frame = startFrame; frame <= endFrame; frame++) {
                // frameOffset counts from 0 at the first sampled frame and is stored in each key
                // next to the millisecond time.
                int frameOffset = frame - startFrame;
                TimeStruct timing = TimeStruct.FromSeconds(frame / frameRate.Rate);

                // Capture time may not start at 0
                double seconds = timeRange == null
                    ? timing.GetSeconds<double>()
                    : (timing - timeRange.Value.Start).GetSeconds<double>();

                // FBX time unit is in milliseconds
                double fbxMs = seconds * 1000.0;

                // Playback poses the target models in place, so the loop below reads each node's
                // local position and rotation right after this frame's pose is applied; scale is
                // not keyed.
                animationEngine.PlaybackAtTime(clip, targets, timing);
                // Add frame data for all nodes at frame
                foreach (AnimationModel model in models) {
                    foreach (Node node in new NodeTreeIterator(model.Root)) {
                        // Position is scaled by 100 like the static transforms, while rotation is
                        // kept as a quaternion.
                        frames[node].Add(fbxMs,
                            new FbxAnimation.AnimationFrame(frameOffset,
                                node.LocalPosition * 100f,
                                node.LocalRotation));
                    }
                }
            }

            // Create channels on FbxScene
            foreach (AnimationModel model in models) {
                foreach (Node node in new NodeTreeIterator(model.Root)) {
                    // Channels are created only after every frame is sampled, one set per node, on
                    // the FBX node mapped during hierarchy conversion.
                    fbxAnimation.CreateChannels(context.Get(node), frames[node]);
                }
            }
        }

        /// <summary>
        /// Unions the ranges of all layers that have one, taking the earliest start and latest end;
        /// layers [1 s, 3 s] and [2 s, 5 s] give [1 s, 5 s]. With no ranged layer it returns false
        /// and range holds MaxValue to MinValue, which the caller ignores.
        /// </summary>
        private static bool TryGetLayerRangeTime(AnimationClip clip, out TimeRange range)
        {
            bool hasRange = false;
            TimeStruct min = TimeStruct.MaxValue;
            TimeStruct max = TimeStruct.MinValue;

            foreach (AnimationLayer layer in clip.Layers) {
                if (layer.Range != null) {
                    hasRange = true;

                    if (layer.Range.Value.Start < min) {
                        min = layer.Range.Value.Start;
                    }

                    if (layer.Range.Value.End > max) {
                        max = layer.Range.Value.End;
                    }
                }
            }

            range = new TimeRange(min, max);
            return hasRange;
        }
        #endregion Private methods -----------------------------------------------------------------

        #region Private Classes --------------------------------------------------------------------
        /// <summary>
        /// Carries the world view, the FBX scene under construction and the one-to-one map from
        /// model nodes to FBX nodes that every conversion step shares.
        /// </summary>
        private class Context
        {
            private readonly Dictionary<Node, FbxNode> _map;

            public Context(IWorldView worldView, FbxScene fbxScene) {
                WorldView = worldView;
                FbxScene = fbxScene;
                _map = new Dictionary<Node, FbxNode>();
            }

            public IWorldView WorldView { get; }
            public FbxScene FbxScene { get; }

            public void Map(FbxNode fbxNode, Node modelNode) {
                // Add rejects a node mapped twice, keeping the map one-to-one.
                _map.Add(modelNode, fbxNode);
            }

            public FbxNode Get(Node modelNode) {
                // The indexer throws KeyNotFoundException for a node that was never mapped, such
                // as a bone outside every converted model.
                return _map[modelNode];
            }
        }
        #endregion
    }
}
