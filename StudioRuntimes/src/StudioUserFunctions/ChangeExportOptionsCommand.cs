/*
 * Wraps an export-options change as an undoable command. The constructor stores the new and
 * previous options as one-element doValues and undoValues, and Do, Redo and Undo pass the matching
 * value to the supplied setter. Undo therefore replays the earlier options rather than computing
 * an inverse.
 */
using System;
using EntitiesExporters.Export;
using EntitiesUserFunctions;

namespace StudioRuntimes.StudioUserFunctions
{
    public class ChangeExportOptionsCommand : ICommand
    {
        public string doPath { get; }
        public string undoPath { get; }
        public object[] doValues { get; }
        public object[] undoValues { get; }
        
        private readonly Action<ExportOptions> _setExportOptions;

        public ChangeExportOptionsCommand(Action<ExportOptions> setExportOptions, ExportOptions newOptions, ExportOptions prevOptions)
        {
            // A null setter is rejected here, so Do and Undo can invoke it without further checks.
            _setExportOptions = setExportOptions ?? throw new ArgumentNullException(nameof(setExportOptions));
            
            doValues = new object[] { newOptions };
            undoValues = new object[] { prevOptions };
        }
        
        public bool Do()
        {
            _setExportOptions.Invoke((ExportOptions)doValues[0]);
            return false;
        }

        public bool Redo()
        {
            return Do();
        }

        public bool Undo()
        {
            _setExportOptions.Invoke((ExportOptions)undoValues[0]);
            return false;
        }
    }
}
