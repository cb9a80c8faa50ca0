using System.Numerics;
using Entities.Components;
using EntitiesExporters.Importers.FBX;
using Jalvorix.MotionEngine.FbxRepresentation;
using Jalvorix.MotionEngine.Mesh;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Nodes;

namespace Program.Tests.FbxRepresentation;

public class FbxExportTests
{
    /// <summary>
    /// The FBX export the JSON-RPC export takes, of a model without a clip and with a triangle skinned
    /// to Hips (at (0,1,0), scaled 2): the file has no animation stack, and its bind pose puts Hips
    /// where it stands, so the mesh reads back with the inverse of Hips' matrix as its bind pose.
    /// </summary>
    [Fact]
    public void A_model_without_a_clip_exports_its_nodes_and_skinned_mesh_and_no_animation()
    {
        var root = new Node("Root");
        var hips = new Node("Hips");
        hips.SetParent(root, false);
        hips.SetLocalPosition(new Vector3(0, 1, 0));
        hips.SetLocalScale(new Vector3(2, 2, 2));
        var mesh = new MeshAsset { Vertices = [Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ], Triangles = [0, 1, 2] };
        var body = new Node("Body");
        body.SetParent(root, false);
        body.Attributes.Add(new SkinnedMeshAttribute
        {
            Mesh = mesh, RootBone = hips, Bones = [hips], BindPoses = [hips.WorldToLocalMatrix],
            BoneWeights = [.. Enumerable.Repeat(new BoneWeight { Indices = [0], Weights = [1f] }, 3)],
        });
        var world = new MotionEngineWorld();
        world.Add(new AnimationModel { Id = Guid.NewGuid(), Root = root });
        world.Add(mesh);
        var path = Path.Combine(Path.GetTempPath(), $"h14-fbx-{Guid.NewGuid():N}.fbx");

        try
        {
            FbxWriter.WriteModelToFile(FbxNodeConverter.ConvertScene(world.WorldView), path);

            var read = new FbxImporter().ReadWorldSync(path, new FbxImporterOptions());
            var model = read.RootEntities.Single().GetChild(0);
            Assert.Equal(("Root", "Hips"), (model.name, model.GetChild(0).name));
            Assert.Empty(read.animation.sceneAnimationClips);
            var skin = read.RootEntities[0].GetComponentInChildren<MeshComponent>();
            Assert.Equal("Hips", Assert.Single(skin.bones).entity.name);
            Assert.True(Matrix4x4.Invert(Assert.Single(skin.bindPoses), out var bound));
            // Column-vector layout: the translation is the last column.
            Assert.True(Vector3.Distance(new Vector3(0, 1, 0), new Vector3(bound.M14, bound.M24, bound.M34)) < 1e-4f, $"{bound}");
            Assert.Equal(2f, bound.M11, 4);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
