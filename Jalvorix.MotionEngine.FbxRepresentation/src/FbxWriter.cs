using System.IO;
using Jalvorix.MotionEngine.SharpFbx;
using static EntitiesExporters.FbxSdkWrapper;

namespace Jalvorix.MotionEngine.FbxRepresentation
{
    public class FbxWriter
    {
        public enum FileFormat
        {
            Binary,
            ASCII
        }

        #region Public methods ---------------------------------------------------------------------
        public static void WriteModelToFile(FbxModel model, string filePath, FileFormat fileFormat = FileFormat.Binary)
        {
            // SharpFbx will add the extension correctly, otherwise it ends up with two of them
            string path = Path.ChangeExtension(filePath, null); // Sets path to have no extension

            // The cast relies on FileFormat listing Binary and ASCII in the same order as the
            // scene's format enum.
            model.Scene.WriteToFile(path, (FBXFileFormat) fileFormat, FBXFileVersion.FBX202000);
        }
        #endregion
    }
}
