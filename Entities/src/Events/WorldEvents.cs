/*
 * Event data for world recording. One class holds the entities being recorded when recording
 * starts; the other holds the clip player for the recorded clip when it stops.
 */
using System;
using System.Collections.Generic;
using Entities.Animation.ClipPlayer;

namespace Entities.Events
{
    public class WorldEvents
    {
        public class OnRecordingStartedEventArgs : EventArgs {
            /// <summary>
            /// Exposed read-only, so listeners cannot change the collection through this property.
            /// </summary>
            public IReadOnlyCollection<Entity> EntitiesBeingRecorded { get; }

            public OnRecordingStartedEventArgs(IReadOnlyCollection<Entity> entitiesBeingRecorded) {
                EntitiesBeingRecorded = entitiesBeingRecorded;
            }
        }
        
        public class OnRecordingStoppedEventArgs : EventArgs {
            public IClipPlayer RecordedClip { get; }

            public OnRecordingStoppedEventArgs(IClipPlayer recordedClip) {
                RecordedClip = recordedClip;
            }
        }
    }
}
