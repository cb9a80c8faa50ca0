/*
 * Contract for an undo/redo command stack. Do takes an ICommand with canUndo defaulting to true,
 * CanUndo and CanRedo report availability, and the GoTo methods target a specific command.
 */
using System;
using Entities.Abstractions.Generics;
using EntitiesUserFunctions;

namespace StudioRuntimes {
    public interface IStudioCommandStack {
        event EventHandler<StudioSceneCommand> onSceneCommandUpdated;

        EventList<StudioSceneCommand> SceneCommands { get; }

        bool CanUndo { get; }
        bool CanRedo { get; }

        void GoToUndoCommand(ICommand targetCommand);
        void GoToRedoCommand(ICommand targetCommand);

        void Do(ICommand command, bool canUndo = true);
        void Undo();
        void Redo();
    }
}
