/*
 * Holds a scene folder built from an asset record: its name, path, id and a category chosen by
 * path prefix, plus the scene elements filed in it. Elements are matched by guid, so each lookup,
 * add and remove goes through GetSceneElementById. Name and path changes raise events only from
 * UpdateFolder and SetName.
 */
using System;
using System.Collections.Generic;
using Entities;
using Entities.Abstractions.Generics;
using EntityTypes.Folders;
using JalvorixTeams.models.assets;
using JalvorixTeams.models.ValueObjects;

namespace StudioRuntimes
{
    public class StudioFolder : SceneElement, IDisposable
    {
        /// <summary>
        /// Compares against the FolderId.EmptyFolderId sentinel using FolderId's own equality.
        /// </summary>
        public static bool IsEmptyFolderId(FolderId folderId)
        {
            return folderId == FolderId.EmptyFolderId;
        }

        public event EventHandler<string> onFolderNameChanged;
        
        public event EventHandler<string> onFolderPathChanged;

        public string folderPath { get; private set; }

        public FolderId folderId { get; }
        /// <summary>
        /// AddElementToFolder keeps at most one element per guid in this list; code that adds to it
        /// directly skips that rule.
        /// </summary>
        public readonly EventList<ISceneElement> folderContents = new EventList<ISceneElement>();
        private readonly FolderCategory _category;
        private readonly Serilog.ILogger _logger;

        public StudioFolder(RmpAsset asset)
        {
            if(asset == null)
                throw new ArgumentNullException("asset");

            if(asset.asset_id == null)
                throw new ArgumentException("asset_id");

            _logger = Entities.Abstractions.Helper.Logger.GetLogger<StudioFolder>();
            
            name = asset.name;
            folderPath = asset.folder_path;
            folderId = FolderId.FromString(asset.asset_id.Value);
            // The element id is a Guid made from the folder id, so the two stay tied.
            ChangeId(new Guid(folderId.Value));

            var folderCategories = new FolderCategoryNameEnumerator();

            // Each category name that prefixes the path overwrites _category, so the last match in
            // enumeration order wins; with no match the field keeps the enum's default value.
            foreach (var categoryName in folderCategories)
            {
                if (folderPath.StartsWith(categoryName))
                {
                    _category = (FolderCategory)Enum.Parse(typeof(FolderCategory), categoryName);
                }
            }
        }

        public FolderCategory GetFolderCategory()
        {
            return _category;
        }

        /// <summary>
        /// Only name and path are compared; folderId and the category set in the constructor stay
        /// as they are. Each event fires only when its value actually differs, name before path.
        /// </summary>
        public void UpdateFolder(RmpAsset asset)
        {
            if (name != asset.name)
            {
                name = asset.name;
                onFolderNameChanged?.Invoke(this, name);
            }

            if (folderPath != asset.folder_path)
            {
                folderPath = asset.folder_path;
                onFolderPathChanged?.Invoke(this, folderPath);
            }
        }

        public bool AddElementToFolder(ISceneElement sceneElement)
        {
            // A different instance with the same guid is swapped out first, so the new instance
            // replaces it rather than being rejected.
            var elementAlreadyInFolder = GetSceneElementById(sceneElement.guid);
            if (elementAlreadyInFolder != null && sceneElement != elementAlreadyInFolder)
            {
                RemoveElementFromFolder(elementAlreadyInFolder);
            }

            // Reaches true here only when this same instance is already present, since any other
            // instance with its guid was just removed.
            if (Contains(sceneElement))
            {
                _logger.Warning($"You are trying to add scene element {sceneElement.name} to a folder that already contains it");
                return false;
            }

            folderContents.Add(sceneElement);
            return true;
        }

        public bool RemoveElementFromFolder(ISceneElement sceneElement)
        {
            if (!Contains(sceneElement))
            {
                _logger.Warning($"You are trying to remove a scene element {sceneElement.name} to a folder that doesn't contain it");
                return false;
            }

            // The stored instance may differ from the one passed, because Contains matches by
            // guid; removing the stored one keeps the list consistent.
            var elementAlreadyInFolder = GetSceneElementById(sceneElement.guid);
            if (elementAlreadyInFolder != null && sceneElement != elementAlreadyInFolder)
            {
                folderContents.Remove(elementAlreadyInFolder);
            }
            else
            {
                folderContents.Remove(sceneElement);
            }

            return true;
        }

        public void EmptyContents()
        {
            folderContents.Clear();
        }

        public bool IsPopulated()
        {
            return folderContents.Count > 0;
        }
        
        public ISceneElement GetSceneElementById(Guid guid)
        {
            return folderContents.Find(x => x.guid == guid);
        }
        
        public bool Contains(ISceneElement sceneElement)
        {
            return GetSceneElementById(sceneElement.guid) != null;
        }

		public void Dispose()
		{
            folderContents.Clear();
		}

		/// <summary>
		/// Unlike UpdateFolder, fires the name event even when the name is unchanged.
		/// </summary>
		internal void SetName(string newName)
		{
			name = newName;
			onFolderNameChanged?.Invoke(this, newName);
		}
	}
}
