/*
 * Turns a bundled command list into one path and value array. Exactly two entries are read as a
 * path and values pair, and more than two become a multi-property batch.
 */
using System.Collections.Generic;

namespace EntitiesUserFunctions.Commands.Helper
{
    /// <summary>
    /// Extension class to get arguments in commands.
    /// </summary>
    public static class CommandsExtensions
    {
        public static bool CommitBundledCommands(this List<object> bundledCommands, out string doPath, out object[] doValues)
        {
            // With two entries the first must be a string and the second an object[]; otherwise
            // the casts throw InvalidCastException.
            if (bundledCommands.Count == 2 )
            {
                doPath = (string)bundledCommands[0];
                doValues = (object[])bundledCommands[1];

            }
            else if (bundledCommands.Count > 2)
            {
                // With three or more entries the whole list becomes the values; for example, four
                // entries give a four-element doValues.
                doPath = "MultiplePropertiesPrefix";
                doValues = bundledCommands.ToArray();
            }
            else
            {
                // Zero or one entry yields no command, so the caller gets false.
                doPath = string.Empty;
                doValues = null;
                return false;
            }
            return true;
        }
    }
}
