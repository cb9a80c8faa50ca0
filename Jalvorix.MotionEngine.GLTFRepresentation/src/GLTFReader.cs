/*
 * Reads a binary glTF (GLB) stream into a GLTFModel and fails on any content that strict SharpGLTF
 * validation rejects.
 */
using SharpGLTF.Schema2;

namespace Jalvorix.MotionEngine.GLTFRepresentation
{
    public class GLTFReader
    {
        public static GLTFModel ReadModelFromByteStream(Stream stream)
        {
            var settings = new ReadSettings
            {
                Validation = SharpGLTF.Validation.ValidationMode.Strict
            };

            return new GLTFModel(ModelRoot.ReadGLB(stream, settings));
        }
    }
}
