using System.IO;
using Entities.Abstractions.Helper.IO;

namespace BeldaRel.ObjectPersistence
{
    /// <summary>
    /// The folder for temporary files under the Studio's persistent folder; it is emptied when the
    /// cache is cleared, as on sign-out.
    /// </summary>
    public class TempPersistence
    {
        private const string TEMP_FOLDER_NAME = "Temp";

        private readonly string _tempPersistencePath;

        public TempPersistence(string persistentPath)
        {
            _tempPersistencePath = Path.Combine(persistentPath, TEMP_FOLDER_NAME);
        }

        /// <summary>
        /// The temp folder with a trailing separator, so a name appended to it is a path inside it.
        /// </summary>
        public string GetTempPersistencePath()
        {
            return _tempPersistencePath + Path.DirectorySeparatorChar;
        }

        /// <summary>Deletes the temp folder and all it holds; a missing folder is fine.</summary>
        public void ClearCache()
        {
            IOHelper.DeleteFolder(_tempPersistencePath, deleteContents: true);
        }
    }
}
