using EntitiesExporters.Importers.FBX;
using Jalvorix.MotionEngine.FbxRepresentation;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Nodes;

namespace Program.Tests.FbxRepresentation;

public class FbxExportTests
{
    [Fact]
    public void A_model_without_a_clip_exports_its_nodes_and_no_animation()
    {
        // With no clip in the world the scene gets no keys, so the file has no animation stack.
        var root = new Node("Root");
        new Node("Hips").SetParent(root, false);
        var world = new MotionEngineWorld();
        world.Add(new AnimationModel { Id = Guid.NewGuid(), Root = root });
        var path = Path.Combine(Path.GetTempPath(), $"h14-fbx-{Guid.NewGuid():N}.fbx");

        try
        {
            FbxWriter.WriteModelToFile(FbxNodeConverter.ConvertScene(world.WorldView), path);

            var read = new FbxImporter().ReadWorldSync(path, new FbxImporterOptions());
            var model = read.RootEntities.Single().GetChild(0);
            Assert.Equal(("Root", "Hips"), (model.name, model.GetChild(0).name));
            Assert.Empty(read.animation.sceneAnimationClips);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
