using Jalvorix.MotionEngine.FbxRepresentation;
using Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Nodes;

namespace Program.Tests.FbxRepresentation;

public class FbxExportTests
{
    [Fact]
    public void Fbx_export_reaches_the_native_fbx_library()
    {
        // The native FbxLibrary is not part of this build: the export runs until its first native
        // call and stops there.
        var root = new Node("Root");
        new Node("Hips").SetParent(root, false);
        var world = new MotionEngineWorld();
        world.Add(new AnimationModel { Id = Guid.NewGuid(), Root = root });

        Assert.Throws<DllNotFoundException>(() => FbxNodeConverter.ConvertScene(world.WorldView));
    }
}
