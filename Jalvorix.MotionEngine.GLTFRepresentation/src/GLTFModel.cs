/*
 * Wraps a SharpGLTF model root so the converter, reader and writer all pass one type.
 */
using SharpGLTF.Schema2;

namespace Jalvorix.MotionEngine.GLTFRepresentation
{
    public class GLTFModel
    {
        public GLTFModel(ModelRoot modelRoot)
        {
            ModelRoot = modelRoot;
        }

        public ModelRoot ModelRoot { get; }
    }
}
