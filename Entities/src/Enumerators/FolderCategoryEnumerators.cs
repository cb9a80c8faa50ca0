using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityTypes.Folders;

namespace Entities
{
    /// <summary>
    /// Yields each FolderCategory value once, ascending by value (names that share a value count
    /// once).
    /// </summary>
    public class FolderCategoryValueEnumerator : IEnumerable<FolderCategory>
    {
        public IEnumerator<FolderCategory> GetEnumerator()
        {
            foreach (FolderCategory category in Enum.GetValues(typeof(FolderCategory)).Cast<FolderCategory>().Distinct())
                yield return category;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Yields every FolderCategory name (Enum.Parse turns each back into its category).
    /// </summary>
    public class FolderCategoryNameEnumerator : IEnumerable<string>
    {
        public IEnumerator<string> GetEnumerator()
        {
            foreach (string name in Enum.GetNames(typeof(FolderCategory)))
                yield return name;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
