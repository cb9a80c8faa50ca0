/*
 * Writes a GLTFModel's model root to a stream as binary glTF (GLB), applying strict SharpGLTF
 * validation while writing.
 */
using SharpGLTF.Schema2;

namespace Jalvorix.MotionEngine.GLTFRepresentation
{
    public class GLTFWriter
    {
        public static void WriteModelToByteStream(GLTFModel model, Stream stream)
        {
            var settings = new WriteSettings
            {
                Validation = SharpGLTF.Validation.ValidationMode.Strict
            };

            model.ModelRoot.WriteGLB(stream, settings);
        }
    }
}
