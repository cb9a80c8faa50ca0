/*
 * Settings for baking animatable layers into one sampled layer; by default it samples at 100 per
 * second and skips disabled layers.
 */
using Entities.Animation.AnimXCurves;
using EntityTypes;

namespace Entities.Animation.PropertyAnimatable {
    public class BakeLayerOptions {
        public double sampleRate { get; set; } = 100.0;
        public bool skipDisabledLayers { get; set; } = true;
        public bool soloANewLayer { get; set; } = false;
        public bool useConstKeyReducer { get; set; } = false;
    }
}
