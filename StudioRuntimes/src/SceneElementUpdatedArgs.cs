/*
 * Event arguments that hand a single updated scene element to event handlers.
 */
using System;
using Entities;

namespace StudioRuntimes {
    public class SceneElementUpdatedArgs : EventArgs {
        public ISceneElement SceneElement { get; }

        public SceneElementUpdatedArgs(ISceneElement sceneElement) {
            SceneElement = sceneElement;
        }
    }
}
