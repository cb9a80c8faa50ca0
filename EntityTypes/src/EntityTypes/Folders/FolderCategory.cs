namespace EntityTypes.Folders
{
    public enum FolderCategory
    {
        /// <summary>
        /// CLIP_FOLDER is 0 and therefore the default. FOLDER stands for any category rather than
        /// a list of its own. The names are written at the start of folder paths and parsed back.
        /// </summary>
        CLIP_FOLDER, FOLDER
    }
}
