/*
 * Transfer shapes for an animation curve, whose keys are stored by string id, each key having a
 * time, a value and left and right controls.
 */
using System.Collections.Generic;

namespace Jalvorix.AnimationEditor.Server.dto
{
    public class AnimationCurveDto
    {
        public Dictionary<string, AnimationKeyDto> Keys { get; set; } = new Dictionary<string, AnimationKeyDto>();
    }
    public class AnimationKeyControlsDto
    {
        /// <summary>
        /// Each control array starts as two zeros, and Controls stays null on a new key until it is
        /// assigned.
        /// </summary>
        public float[] Left { get; set; } = new float[2];
        public float[] Right { get; set; } = new float[2];
    }

    public class AnimationKeyDto
    {
        public AnimationKeyDto(string id)
        {
            Id = id;
        }
        public string Id { get; set; }
        public long Time { get; set; }
        public float Value { get; set; }
        public AnimationKeyControlsDto Controls { get; set; }
    }
}
