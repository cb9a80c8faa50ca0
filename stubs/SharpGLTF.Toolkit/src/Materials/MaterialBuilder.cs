// Stand-in for SharpGLTF.Toolkit's SharpGLTF.Materials.MaterialBuilder (the Toolkit package is not
// served): a named material; written as a default metallic-roughness glTF material (white base
// color), one glTF material per builder instance.
namespace SharpGLTF.Materials
{
    public class MaterialBuilder
    {
        public MaterialBuilder(string name = null)
        {
            Name = name;
        }

        public string Name { get; set; }

        public bool DoubleSided { get; set; }
    }
}
