/*
 * Builds a Root, Hips, Spine hierarchy with a triangle mesh on Spine and a clip keying Spine's
 * rotation and Hips' position, writes it as GLB into memory and reads it back. It then checks the
 * animation's name, its sampled keys and the mesh. Keys read back are converted out of glTF's
 * mirrored X axis before being compared with the source values.
 */
using System.Linq;
using System.Numerics;
using Jalvorix.MotionEngine.GLTFRepresentation;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Lacs.AnimatableCollection;
using Jalvorix.MotionEngine.Mesh;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Nodes;
using Jalvorix.MotionEngine.Nodes.AnimationPath;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.Time;
using Node = Jalvorix.MotionEngine.Nodes.Node;

namespace Program.Tests.GltfRepresentation;

public class GltfRoundTripTests
{
    /// <summary>
    /// Its Y and Z components are non-zero, so the mirrored read-back differs from the source until
    /// FromGltf undoes it.
    /// </summary>
    private static readonly Quaternion Turned = Quaternion.CreateFromAxisAngle(Vector3.Normalize(new Vector3(0, 1, 1)), 0.8f);

    [Fact]
    public void A_clip_exported_to_glb_reads_back_with_its_keyed_rotations_and_mesh()
    {
        var root = new Node("Root");
        var hips = new Node("Hips");
        var spine = new Node("Spine");
        hips.SetParent(root, false);
        spine.SetParent(hips, false);
        var mesh = new MeshAsset
        {
            Name = "tri",
            Vertices = [new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0)],
            Triangles = [0, 1, 2],
        };
        spine.Attributes.Add(new StaticMeshAttribute { Mesh = mesh });
        var model = new AnimationModel { Id = Guid.NewGuid(), Root = root };

        var rotation = new SimpleQuaternionCurve();
        rotation.AddKey(TimeStruct.Zero, Quaternion.Identity);
        rotation.AddKey(TimeStruct.FromSeconds(1), Turned);
        var position = new SimpleVector3Curve();
        position.AddKey(TimeStruct.Zero, new Vector3(1, 1, 0));
        position.AddKey(TimeStruct.FromSeconds(1), new Vector3(1, 2, 0));
        var clip = new AnimationClip("wave") { Id = Guid.NewGuid() };
        clip.Layers.Add(new AnimationLayer("base")
        {
            Action = new AnimationAction
            {
                CurveCollection = new()
                {
                    [new AnimatableReferenceKey("actor")] = new CurveCollection
                    {
                        Curves = new()
                        {
                            [new NodeAnimationPath([new NodeSegment("Hips"), new NodeSegment("Spine")]) { PropertySegment = new LocalRotationSegment(false) }] = rotation,
                            [new NodeAnimationPath([new NodeSegment("Hips")]) { PropertySegment = new LocalPositionSegment() }] = position,
                        },
                    },
                },
            },
        });
        var world = new MotionEngineWorld();
        world.Add(model);
        world.Add(mesh);
        world.Add(clip);
        // Ties the model to the clip through the path of layer 'base' and key 'actor', the same
        // names the layer and its curve collection use.
        world.Add(new ClipTarget(clip, model, AnimatablePathFactory.PathFor().Layer("base").Key("actor")));

        using var glb = new MemoryStream();
        GLTFWriter.WriteModelToByteStream(GLTFNodeConverter.ConvertScene(world.WorldView), glb);
        // The writer leaves the stream at its end; the reader needs it rewound.
        glb.Position = 0;
        var read = GLTFReader.ReadModelFromByteStream(glb).ModelRoot;

        var animation = Assert.Single(read.LogicalAnimations);
        Assert.Equal("wave", animation.Name);
        var spineKeys = animation.Channels.Single(c => c.TargetNode.Name == "Spine").GetRotationSampler().GetLinearKeys().ToList();
        Assert.True(spineKeys.Count >= 31); // sampled at 30 fps from 0 s, the end keyed at 1 s
        // glTF is mirrored on X: a rotation comes back as (x, -y, -z, w).
        static Quaternion FromGltf((float Time, Quaternion Value) key) => new(key.Value.X, -key.Value.Y, -key.Value.Z, key.Value.W);
        // A dot above 0.9999 means nearly the same rotation with the same sign; a read-back of -q
        // would fail here.
        Assert.True(Quaternion.Dot(Quaternion.Identity, FromGltf(spineKeys[0])) > 0.9999f);
        Assert.Equal(1f, spineKeys[^1].Item1, 4);
        Assert.True(Quaternion.Dot(Turned, FromGltf(spineKeys[^1])) > 0.9999f);
        // Hips can carry more than one channel, so the one with a translation sampler is picked.
        var hipsKeys = animation.Channels.Single(c => c.TargetNode.Name == "Hips" && c.GetTranslationSampler() != null).GetTranslationSampler().GetLinearKeys().ToList();
        // The last key (1, 2, 0) comes back with X negated.
        Assert.Equal(new Vector3(-1, 2, 0), hipsKeys[^1].Item2);

        var readMesh = Assert.Single(read.LogicalMeshes);
        Assert.Equal(3, readMesh.Primitives.Single().GetVertexAccessor("POSITION").Count);
        // The read-back Spine node refers to that same mesh object.
        Assert.Same(readMesh, read.LogicalNodes.Single(n => n.Name == "Spine").Mesh);
    }
}
