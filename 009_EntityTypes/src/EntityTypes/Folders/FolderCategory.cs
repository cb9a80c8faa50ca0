namespace EntityTypes.Folders
{
    public enum FolderCategory
    {
        /// <summary>
        /// ClipFolder is 0 and therefore the default, not Undefined.
        /// </summary>
        ClipFolder, Undefined
    }
}
