/*
 * Prepares world views for playing and exporting animation clips. FilterNewtonFaceMesh hides
 * meshes skinned to nodes named "Newton_HeadFace". BuildLoopSegmentClip either builds a looping
 * clip through ApplyLoopMagic or narrows the view to the source clip, and then adds the model and
 * face-mesh filters. CreateExportViewForSkeleton retargets a clip onto a second skeleton's model:
 * it pairs target nodes with source nodes that share a HumanBone, plays the source clip at 30
 * frames per second, and keys hips local position and per-bone rotations into new curves. The bake
 * helpers walk the node tree recursively and rely on the player having posed the source nodes for
 * the same time first.
 */
using Jalvorix.AnimationEditor.Server.models;
using Jalvorix.MotionEngine.HumanoidBones;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.MotionEngine.Helpers;
using Jalvorix.MotionEngine.Nodes;
using Jalvorix.MotionEngine.Time;
using System.Linq;
using System.Numerics;
using Jalvorix.MotionEngine.AnimationPath;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.WorldView;


namespace Jalvorix.AnimationEditor.Server.Extensions
{
    public static class WorldViewExtensionMethods
    {

        public static void FilterNewtonFaceMesh(this WorldView worldView)
        {
            // Face meshes from every model are gathered first so that one filter covers them all;
            // if no node matches, the set stays empty and the filter passes every mesh.
            var newtonFaceMeshesToExclude = new System.Collections.Generic.HashSet<Jalvorix.MotionEngine.Mesh.MeshAsset>();
            foreach (var model in worldView.GetItems<AnimationModel>())
            {
                foreach (var node in new NodeTreeIterator(model.Root))
                {
                    // The name match is exact and case-sensitive, and only the first
                    // SkinnedMeshAttribute on the node is checked.
                    if (node.Name == "Newton_HeadFace")
                    {
                        var skinnedMesh = node.Attributes.Find(a => a is Jalvorix.MotionEngine.Mesh.SkinnedMeshAttribute) as Jalvorix.MotionEngine.Mesh.SkinnedMeshAttribute;
                        if (skinnedMesh != null && skinnedMesh.Mesh != null)
                        {
                            newtonFaceMeshesToExclude.Add(skinnedMesh.Mesh);
                        }
                    }
                }
            }
            worldView.AttachItemFilter<Jalvorix.MotionEngine.Mesh.MeshAsset>(mesh => !newtonFaceMeshesToExclude.Contains(mesh));
        }

        /// <summary>
        /// Returns the view, the clip to play and a segment. The segment is null on the loop path
        /// because parameters.Segment was already passed to CreateLoopingClip; on the plain path it
        /// is handed back for the caller to use.
        /// </summary>
        public static (WorldView Filtered, AnimationClip Clip, TimeRange? Segment) BuildLoopSegmentClip(
            this WorldView worldView,
            AnimationClip sourceClip,
            LoopParameters parameters)
        {
            WorldView filteredWorldView;
            AnimationClip clipToApply;
            if (parameters.ApplyLoopMagic)
            {
                (filteredWorldView, clipToApply) = worldView.ApplyLoopMagic(sourceClip, parameters);
                // ApplyLoopMagic already limits clips and clip targets to the looped clip, and the
                // model and face-mesh filters are layered on top.
                filteredWorldView.AttachModelFilterForClip(clipToApply);
                filteredWorldView.FilterNewtonFaceMesh();
                return (filteredWorldView, clipToApply, null);
            }

            // Filters are attached to the view returned by GetCopyOfView, not to worldView itself.
            filteredWorldView = WorldViewBuilder.GetCopyOfView(worldView);
            // Only the source clip passes, and AttachModelFilterForClip then narrows the models
            // for that clip.
            filteredWorldView.AttachItemFilter<AnimationClip>(clip => clip == sourceClip);
            filteredWorldView.AttachModelFilterForClip(sourceClip);
            filteredWorldView.FilterNewtonFaceMesh();
            return (filteredWorldView, sourceClip, parameters.Segment);
        }

        /// <summary>
        /// Bakes animationClip, as played on the first model of initialWorld, onto the single model
        /// in skeletonWorldView. It throws for any skeleton value other than the two accepted ones,
        /// when initialWorld has no model, or when no humanoid definition belongs to that model.
        /// Single throws unless the skeleton view holds exactly one model and one definition. The
        /// target model's namespace, its children and its node poses are changed in place.
        /// </summary>
        public static WorldView CreateExportViewForSkeleton(
            this WorldView initialWorld,
            IWorldView skeletonWorldView,
            AnimationClip animationClip,
            Skeleton skeleton)
        {
            if (skeleton != Skeleton.Mixamo && skeleton != Skeleton.HumanIK)
            {
                throw new System.ArgumentException("skeleton", $"Unrecognized skeleton type '{skeleton}', only '{Skeleton.Mixamo}' and '{Skeleton.HumanIK}' are currently supported.");
            }

            // Only the first model is used, and any other models in the view are ignored.
            var sourceModel = initialWorld.GetItems<AnimationModel>().FirstOrDefault();
            if (sourceModel == null)
            {
                throw new System.InvalidOperationException("No models found in the world view");
            }
            var sourceDefinition = initialWorld.GetItems<HumanoidDefinition>().FirstOrDefault(x => x.Model == sourceModel);
            if (sourceDefinition == null)
            {
                throw new System.InvalidOperationException("No humanoid definition found in the world view");
            }

            var targetModel = skeletonWorldView.GetItems<AnimationModel>().Single();
            var targetDefinition = skeletonWorldView.GetItems<HumanoidDefinition>().Single();
            var targetMeshes = skeletonWorldView.GetItems<Jalvorix.MotionEngine.Mesh.MeshAsset>().ToList();

            // A fixed namespace prefix is set for one skeleton value and cleared for the other.
            targetModel.NameSpace = skeleton == Skeleton.Mixamo ? "mixamorig" : null;
            // Only direct children of the root named "HeadFace" are removed; deeper nodes with
            // that name remain.
            targetModel.Root.Children.RemoveAll(x => x.Name == "HeadFace");

            var newAnimationClip = new AnimationClip(animationClip.Name);
            var newLayer = new AnimationLayer(skeleton.ToString());
            newAnimationClip.Layers.Add(newLayer);
            newLayer.Action = new AnimationAction();
            // This key names the curve collection and is reused for the ClipTarget path at the
            // end, so the player finds the baked curves under this layer.
            var referenceKey = new AnimatableReferenceKey(skeleton.ToString());

            // The CurveCollection holds this same dictionary, so the paths added later by the
            // Build methods appear in the new clip.
            var curves = new System.Collections.Generic.Dictionary<IAnimationPath, ICurve>();
            newLayer.Action.CurveCollection = new System.Collections.Generic.Dictionary<AnimatableReferenceKey, CurveCollection>
            {
                [referenceKey] = new CurveCollection
                {
                    Curves = curves
                }
            };
            
            // Only bones mapped in both definitions enter these maps, and target nodes without a
            // source counterpart get no keys. Dictionary.Add throws if GetMappedBones yields the
            // same target node twice.
            var targetToSourceNodeMap = new System.Collections.Generic.Dictionary<Node, Node>();
            var nodeTargetToHumanBoneMap = new System.Collections.Generic.Dictionary<Node, HumanBone>();

            foreach (var (humanBone, targetNode) in targetDefinition.GetMappedBones())
            {
                if (sourceDefinition.TryGetNode(humanBone, out var sourceNode))
                {
                    targetToSourceNodeMap.Add(targetNode, sourceNode);
                    nodeTargetToHumanBoneMap.Add(targetNode, humanBone);
                }
            }

            var positionCurves = new System.Collections.Generic.Dictionary<Node, SimpleVector3Curve>();
            var rotationCurves = new System.Collections.Generic.Dictionary<Node, SimpleQuaternionCurve>();
            // Curves and their paths are created before baking, and baking adds keys into those
            // same curve objects. Rotation curves exist for every target node, so unmapped nodes
            // keep empty curves.
            AddPositionCurves(targetDefinition, targetModel.Root, positionCurves);
            AddRotationCurves(targetModel.Root, rotationCurves);
            BuildAnimationPaths(curves, positionCurves);
            BuildRotationAnimationPaths(curves, rotationCurves);


            // Start is PlayRange.Start when a PlayRange is set, else the earliest layer time, else
            // zero. End is start plus PlayRange.Duration, or the clip Duration when there is no
            // PlayRange. For example, a PlayRange of start 2 s and duration 3 s samples 2 s to 5
            // s.
            var start = animationClip.PlayRange?.Start ?? (animationClip.TryGetLayerMinimumTime(out var autoStart) ? autoStart : TimeStruct.Zero);
            var end = animationClip.PlayRange?.Duration + start ?? animationClip.Duration;
            const double bakingFramerate = 30;
            // One sample every 1/30 s, about 33.3 ms.
            var timeStep = TimeStruct.FromSeconds(1.0 / bakingFramerate);

            // Only ClipTargets bound to this clip are given to the player, keyed by their path.
            var targets = new AnimatableTargetCollection();
            foreach (var clipTarget in initialWorld.GetItems<ClipTarget>().Where(x => x.Clip == animationClip))
            {
                targets.Collection.Add(clipTarget.Path, clipTarget.Target);
            }

            var player = new AnimationPlayer();
            foreach (var t in FrameTimeEnumerable.AllFrameTimes(start, end, timeStep))
            {
                // The order within each frame matters: the player must pose the source nodes at t
                // before the bake steps read them.
                player.PlaybackAtTime(animationClip, targets, t);
                BakePosition(targetModel.Root, targetToSourceNodeMap, positionCurves, t);
                BakeRotation(targetModel.Root, targetToSourceNodeMap, rotationCurves, sourceDefinition, targetDefinition, nodeTargetToHumanBoneMap, t);
            }

            // After baking, the target nodes keep the last frame's pose; this step returns each
            // reference-pose bone that has a target node to its reference world rotation.
            foreach (var (boneKey, boneRotation) in targetDefinition.ReferencePose.Rotations)
            {
                if (targetDefinition.TryGetNode(boneKey, out var referenceEntity) && referenceEntity != null)
                {
                    referenceEntity.SetWorldRotation(boneRotation);
                }
            }

            // The new view holds only the new clip, the target model, the skeleton view's meshes,
            // and one ClipTarget binding the new layer and reference key to the target model.
            var bakedWorldView = new WorldView(
                new ItemSource<AnimationClip>(new[] { newAnimationClip }),
                new ItemSource<AnimationModel>(new[] { targetModel }),
                new ItemSource<Jalvorix.MotionEngine.Mesh.MeshAsset>(targetMeshes),
                new ItemSource<ClipTarget>(new[] { new ClipTarget(newAnimationClip, targetModel, new Jalvorix.MotionEngine.Lacs.AnimatableCollection.AnimatablePath(new[] { new Jalvorix.MotionEngine.Lacs.AnimatableCollection.LayerSegment(newLayer.Name) }, referenceKey.Key)) }));

            return bakedWorldView;
        }

        /// <summary>
        /// Only the node equal to the definition's hips node gets a position curve, so no position
        /// curves exist if the definition has no hips. The hips lookup is repeated at every node of
        /// the walk.
        /// </summary>
        private static void AddPositionCurves(HumanoidDefinition definition, Node entity, System.Collections.Generic.Dictionary<Node, SimpleVector3Curve> positionCurves)
        {
            if (definition.TryGetNode(HumanBone.Hips, out var hipsRoot) && entity == hipsRoot)
            {
                positionCurves.Add(entity, new SimpleVector3Curve());
            }

            foreach (var child in entity.Children)
            {
                AddPositionCurves(definition, child, positionCurves);
            }
        }

        /// <summary>
        /// The source node's local position is copied as is at the same time; the walk continues
        /// through all children whether or not the current node was keyed.
        /// </summary>
        private static void BakePosition(Node targetNode, System.Collections.Generic.Dictionary<Node, Node> map, System.Collections.Generic.Dictionary<Node, SimpleVector3Curve> positionCurves, TimeStruct atTime)
        {
            if (positionCurves.TryGetValue(targetNode, out var curve) && map.TryGetValue(targetNode, out var sourceEntity))
            {
                curve.AddKey(atTime, sourceEntity.LocalPosition);
            }

            foreach (var child in targetNode.Children)
            {
                BakePosition(child, map, positionCurves, atTime);
            }
        }

        /// <summary>
        /// Every node in the tree, including the root, gets an empty rotation curve.
        /// </summary>
        private static void AddRotationCurves(Node entity, System.Collections.Generic.Dictionary<Node, SimpleQuaternionCurve> rotationCurves)
        {
            rotationCurves.Add(entity, new SimpleQuaternionCurve());

            foreach (var child in entity.Children)
            {
                AddRotationCurves(child, rotationCurves);
            }
        }

        /// <summary>
        /// For each target node that has a curve, a source node and a bone, this computes a world
        /// rotation from the source bone's rotation relative to its model root. It then keys that
        /// rotation in the parent's space. Parents are visited before their children, so each
        /// child's local key uses a parent rotation already set for this frame.
        /// </summary>
        private static void BakeRotation(
            Node targetNode,
            System.Collections.Generic.Dictionary<Node, Node> targetToSourceNodeMap,
            System.Collections.Generic.Dictionary<Node, SimpleQuaternionCurve> rotationCurves,
            HumanoidDefinition sourceDefinition,
            HumanoidDefinition targetDefinition,
            System.Collections.Generic.Dictionary<Node, HumanBone> nodeTargetToHumanBoneMap,
            TimeStruct atTime)
        {
            if (rotationCurves.TryGetValue(targetNode, out var curve) && targetToSourceNodeMap.TryGetValue(targetNode, out var sourceEntity) && nodeTargetToHumanBoneMap.TryGetValue(targetNode, out var bone))
            {
                var sourceBoneReferenceRotation = sourceDefinition.ReferencePose.GetBoneRotation(bone);
                var sourceBoneReferenceInverseRotation = Quaternion.Inverse(sourceBoneReferenceRotation);
                // This is the offset between the two reference poses. Applying it on the right
                // maps a rotation expressed for the source reference onto the target bone's
                // reference. If both reference rotations are equal, the offset is the identity.
                var targetBoneRotationInSourcePoseSpace = sourceBoneReferenceInverseRotation * targetDefinition.ReferencePose.GetBoneRotation(bone);

                // Removing the source root's world rotation keeps the result independent of how
                // the whole source model is oriented.
                var sourceToWorld = Quaternion.Inverse(sourceEntity.GetRootNode().WorldRotation) * sourceEntity.WorldRotation;
                var targetRotation = sourceBoneReferenceInverseRotation * sourceToWorld;
                targetRotation = sourceBoneReferenceRotation * targetRotation;
                // The target root's world rotation places the result back in the target model's
                // world.
                var targetRotationWorld = targetDefinition.Model.Root.WorldRotation * targetRotation * targetBoneRotationInSourcePoseSpace;

                // The node itself must be rotated, not only keyed, because its children derive
                // their local keys from this world rotation.
                targetNode.SetWorldRotation(targetRotationWorld);
                // The local key is inverse(parent world) times world; a node without a parent keys
                // its world rotation directly.
                curve.AddKey(atTime, targetNode.Parent != null ? Quaternion.Inverse(targetNode.Parent.WorldRotation) * targetRotationWorld : targetRotationWorld);
            }

            foreach (var child in targetNode.Children)
            {
                BakeRotation(child, targetToSourceNodeMap, rotationCurves, sourceDefinition, targetDefinition, nodeTargetToHumanBoneMap, atTime);
            }
        }

        /// <summary>
        /// Each path lists node names from just below the root down to the node, and it is built by
        /// inserting at index 0 while climbing. For example, Root &gt; Hips &gt; Spine gives [Hips,
        /// Spine]. The root itself gets an empty segment list.
        /// </summary>
        private static void BuildAnimationPaths(System.Collections.Generic.Dictionary<IAnimationPath, ICurve> curves, System.Collections.Generic.Dictionary<Node, SimpleVector3Curve> positionCurves)
        {
            foreach (var curveRef in positionCurves)
            {
                var nodeEntity = curveRef.Key;
                var path = new Jalvorix.MotionEngine.Nodes.AnimationPath.NodeAnimationPath();
                while (nodeEntity.Parent != null)
                {
                    path.Segments.Insert(0, new Jalvorix.MotionEngine.Nodes.AnimationPath.NodeSegment { Name = nodeEntity.Name });
                    nodeEntity = nodeEntity.Parent;
                }
                path.PropertySegment = new Jalvorix.MotionEngine.Nodes.AnimationPath.LocalPositionSegment();
                curves.Add(path, curveRef.Value);
            }
        }

        /// <summary>
        /// Paths are built the same way as for positions, but with a local rotation property
        /// segment, so the root node's curve also gets an empty path.
        /// </summary>
        private static void BuildRotationAnimationPaths(System.Collections.Generic.Dictionary<IAnimationPath, ICurve> curves, System.Collections.Generic.Dictionary<Node, SimpleQuaternionCurve> quaternionCurves)
        {
            foreach (var curveRef in quaternionCurves)
            {
                var nodeEntity = curveRef.Key;
                var path = new Jalvorix.MotionEngine.Nodes.AnimationPath.NodeAnimationPath();
                while (nodeEntity.Parent != null)
                {
                    path.Segments.Insert(0, new Jalvorix.MotionEngine.Nodes.AnimationPath.NodeSegment() { Name = nodeEntity.Name });
                    nodeEntity = nodeEntity.Parent;
                }

                path.PropertySegment = new Jalvorix.MotionEngine.Nodes.AnimationPath.LocalRotationSegment(false);
                curves.Add(path, curveRef.Value);
            }
        }

        /// <summary>
        /// The layer to loop is the first one whose name starts with "*Smoothing*", or else layer
        /// 0, so the clip needs at least one layer.
        /// </summary>
        private static (WorldView Filtered, AnimationClip Clip) ApplyLoopMagic(
            this WorldView worldView,
            AnimationClip sourceClip,
            LoopParameters parameters)
        {
            var animToLoop = sourceClip.Layers[0];
            foreach (var layer in sourceClip.Layers)
            {
                if (layer.Name.StartsWith("*Smoothing*"))
                {
                    animToLoop = layer;
                    break;
                }
            }

            var newLoopedClip = AnimationLayerHelper.CreateLoopingClip(
                animToLoop,
                parameters.Segment,
                parameters.StartFromOrigin,
                parameters.LockAxis,
                parameters.CloseLoop,
                parameters.Feather
            );

            // The model comes from the first ClipTarget bound to sourceClip, and First throws if
            // there is none.
            var model = worldView
                .GetItems<ClipTarget>()
                .Where(t => t.Clip == sourceClip)
                .Select(t => t.Target)
                .First();

            // Every looped layer is bound with the curve-collection key of the first looped layer,
            // and each gets one ClipTarget on the same model.
            var newClipKey = newLoopedClip.Layers[0].Action.CurveCollection.Keys.First();
            var loopedTargets = new System.Collections.Generic.List<ClipTarget>();
            foreach (var layer in newLoopedClip.Layers)
            {
                var animatablePath = Jalvorix.MotionEngine.Lacs.AnimatableCollection.AnimatablePathFactory
                    .PathFor()
                    .Layer(layer.Name)
                    .Key(newClipKey.Key);

                loopedTargets.Add(new ClipTarget(newLoopedClip, model, animatablePath));
            }

            // The looped clip and its targets are added as new sources, and the filters then hide
            // every other clip and ClipTarget.
            var newWorldView = WorldViewBuilder.GetCopyOfView(worldView);
            newWorldView.AddSource(new ItemSource<AnimationClip>(new[] { newLoopedClip }));
            newWorldView.AttachItemFilter<AnimationClip>(clip => clip == newLoopedClip);

            newWorldView.AddSource(new ItemSource<ClipTarget>(loopedTargets));
            newWorldView.AttachItemFilter<ClipTarget>(clipTarget => loopedTargets.Contains(clipTarget));

            return (newWorldView, newLoopedClip);
        }
    }
}
