using Entities.Helper;
using Entities.Persistence;
using MessagePack;
using System;
using System.Collections.Generic;
using EntityTypes;

namespace Entities.Animation.ClipPlayer
{
    /// <summary>
    /// Explicit values; keep them stable.
    /// </summary>
    public enum ClipType
    {
        ANIMATION_CLIP = 1,
        CLIP_GROUP = 2
    }

    /// <summary>
    /// The union indexes are serialized, so existing ids must not change.
    /// </summary>
    [MessagePack.Union(0, typeof(AnimationClip))]
    [MessagePack.Union(1, typeof(ClipGroup))]
    public interface IClipPlayer : ISceneElement
    {
        /// <summary>
        /// Raised with the new name.
        /// </summary>
        event EventHandler<string> onClipPlayerRenamed;

        ClipType clipType { get; }

        void Rename(string newName);

        #region Clip playback loop methods

        /// <summary>
        /// Imports an animatable component normally during playback.
        /// </summary>
        /// <param name="time">[us]</param>
        void PlaybackAnimationPass(TimeLong time);

        /// <returns>The start times of this clip player across all clips.</returns>
        TimeLong GetStartTime();

        /// <returns>The end time of this clip player across all clips.</returns>
        TimeLong GetEndTime();

        #endregion

        #region Clip methods

        List<AnimationClip> GetClips();

        AnimationClip GetFirstValidClip();

        bool HasClips();

        /// <summary>
        /// The out form also returns the clip that holds the entity.
        /// </summary>
        bool IsEntityWithGuidInClip(Guid entityGuid);

        bool IsEntityWithGuidInClip(Guid entityGuid, out AnimationClip clip);

        #endregion

        #region Playback Range methods

        TimeLong GetPlayRangeStartTime();

        TimeLong GetPlayRangeEndTime();

        TimeRangeLong GetPlayRange();

        /// <summary>
        /// Sets the playback range.
        /// </summary>
        void SetPlayRange(TimeRangeLong range);

        #endregion

        #region Clip properties

        /// <summary>
        /// Min and max times across layers.
        /// </summary>
        TimeLong GetLayersMinTime();

        TimeLong GetLayersMaxTime();

        /// <summary>
        /// Calculate the duration of the ClipPlayer, from playhead zero to max clip / layer end time.
        /// </summary>
        /// <returns>Calculated duration as seconds in a float.</returns>
        float GetDuration();

        float GetLayersDuration();

        #endregion

        /// <summary>
        /// Restore internal reference objects.
        /// </summary>
        void Deserialize(World world);
    }
}
