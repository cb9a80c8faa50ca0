/*
 * Evaluates a property value over time from a list of curve layers, falling back to a custom
 * getter or a stored value when no enabled layer has curves. Layers are folded in list order into
 * a running result, each curve sampling on top of it with a flag that is true for non-override
 * layers. Layers are addressed either by list index or by AnimatableLayerID through FindLayerById.
 * BakeLayersSpecial samples the blended stack at a fixed rate into one sampled-key layer.
 * Subclasses supply AllocTypedCurve, which gives new layers curves of the right concrete type.
 */
using System;
using System.Collections.Generic;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Curves;
using Entities.Animation.Curves.SpatialCurves;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.PropertyAnimatable {
    public abstract class PropertyAnimatable<DataType, CurveType>
        where DataType : struct
        where CurveType : class, IAnimationCurve {
        /// <summary>
        /// When false, Evaluate ignores all layers and uses the getter or the stored value.
        /// </summary>
        public bool useLayers { get; set; } = true;

        /// <summary>
        /// Fallback result of Evaluate, set by SetValue or cached by EvaluateCandidate; the float
        /// subclass's implicit conversion reads it.
        /// </summary>
        protected DataType value;
        /// <summary>
        /// Order matters: EvaluateLayers folds layers in list order, so later layers are applied on
        /// top of earlier ones.
        /// </summary>
        protected readonly List<PropertyAnimatableLayer<DataType>> layers = new List<PropertyAnimatableLayer<DataType>>();
        /// <summary>
        /// Optional source used by Evaluate when layers are off or none qualify; it takes
        /// precedence over value.
        /// </summary>
        protected Func<DataType> getter = null;
        //  ############################ Constructor ################################
        public PropertyAnimatable(Func<DataType> customGetter = null) {
            getter = customGetter;
        }

        //  ######################## Curve Database Methods #########################
        public void ClearLayers() {
            layers.Clear();
        }

        /// <summary>
        /// Appends without checking the id, so duplicates are possible, and FindLayerById then
        /// resolves to the first one.
        /// </summary>
        public void AddLayer(AnimatableLayerID id, bool isEnabled, bool isOverride, IAnimationCurve curves) {
            layers.Add(new PropertyAnimatableLayer<DataType>() {id = id, isEnabled = isEnabled, isOverride = isOverride, curves = curves});
        }

        /// <summary>
        /// An existing layer is updated in place and keeps its list position, so blending order is
        /// unchanged.
        /// </summary>
        public void AddLayerIfNotExist(AnimatableLayerID id, bool isEnabled, bool isOverride, IAnimationCurve curves) {
            int k = FindLayerById(id);
            if (k < 0) {
                layers.Add(new PropertyAnimatableLayer<DataType>() { id = id, isEnabled = isEnabled, isOverride = isOverride, curves = curves });
            } else {
                layers[k].isEnabled = isEnabled;
                layers[k].isOverride = isOverride;
                layers[k].curves = curves;
            }
        }

        /// <summary>
        /// Copies the source layer's curves into the destination. When the destination is absent,
        /// it is created with a fresh curve of matching key count, key type, start time and
        /// sampling rate. An existing destination keeps its own curve object, flags and enabled
        /// state and only receives the copied data. Returns false only when the source id is not
        /// found.
        /// </summary>
        public bool DuplicateLayer(AnimatableLayerID srcId, AnimatableLayerID dstId, bool isEnabled) {
            int i = FindLayerById(srcId);
            if (i < 0) {
                return false;
            }

            int j = FindLayerById(dstId);
            if (j < 0) {
                var isOverride = layers[i].isOverride;
                var srcCurves = layers[i].curves;
                var dstCurves = (IAnimationCurve)AllocTypedCurve(srcCurves.keyCount, srcCurves.keyType, srcCurves.startTime, srcCurves.samplingRate);
                layers.Add(new PropertyAnimatableLayer<DataType>() { id = dstId, isEnabled = isEnabled, isOverride = isOverride, curves = dstCurves });
                // The new layer was appended, so it is last in the list.
                j = layers.Count - 1;
            }
            layers[j].curves.CopyFrom(layers[i].curves);
            return true;
        }

        public void RemoveLayer(int index) {
            layers.RemoveAt(index);
        }

        public int GetNumberOfLayers() {
            return layers.Count;
        }

        /// <summary>
        /// Returns the index of the first layer with the id, or -1 when none matches.
        /// </summary>
        public int FindLayerById(AnimatableLayerID id) {
            return layers.FindIndex((e) => { return e.id == id; });
        }

        public bool SetLayerActive(AnimatableLayerID id, bool state) {
            int index = FindLayerById(id);
            if (index >= 0) {
                SetLayerActive(index, state);
                return true;
            } else {
                return false;
            }
        }

        public void SetLayerActive(int index, bool state) {
            layers[index].isEnabled = state;
        }

        /// <summary>
        /// Applies states by position up to the shorter length: with 3 layers and 5 states only the
        /// first 3 are set, and with 5 layers and 3 states layers 3 and 4 keep their flags.
        /// </summary>
        public void SetLayerActive(bool[] states) {
            int n = layers.Count;
            int m = states.Length;
            for (int i = 0; i < n && i < m; i++) {
                layers[i].isEnabled = states[i];
            }
        }

        /// <summary>
        /// Ids that are not found are skipped silently.
        /// </summary>
        public void SetLayerActive((AnimatableLayerID, bool)[] states) {
            for (int i = 0; i < states.Length; ++i) {
                int index = FindLayerById(states[i].Item1);
                if (index >= 0) {
                    SetLayerActive(index, states[i].Item2);
                }
            }
        }

        public void SetLayerOverride(int index, bool state) {
            layers[index].isOverride = state;
        }

        public void SetLayerCurves(int index, CurveType curves) {
            layers[index].curves = curves;
        }

        public void SetLayersDirty() {
            foreach (var layer in layers) {
                if (layer.curves != null) {
                    layer.curves.SetDirty();
                }
            }
        }

        public CurveType GetLayerCurves(int index) {
            // Returns null when the stored curve is not a CurveType, since the list holds plain
            // IAnimationCurve.
            return layers[index].curves as CurveType;
        }

        public CurveType GetLayerCurves(AnimatableLayerID id) {
            int index = FindLayerById(id);
            if (index >= 0) {
                return GetLayerCurves(index);
            } else {
                return null;
            }
        }

        /// <summary>
        /// Ignores the override flag and the id, and returns the first enabled layer with curves in
        /// list order.
        /// </summary>
        public IAnimationCurve GetFirstActiveLayerCurves() {
            foreach (var layer in layers) {
                if (layer.isEnabled && layer.curves != null) {
                    return layer.curves;
                }
            }
            return null;
        }

        public bool HasLayers(bool skipDisabled = true, AnimatableLayerID skipId = AnimatableLayerID.INVALID) {
            for (int i = 0; i < layers.Count; ++i) {
                var layer = layers[i];
                if (skipDisabled && !layer.isEnabled) {
                    continue;
                }
                if (skipId != AnimatableLayerID.INVALID && layer.id == skipId) {
                    continue;
                }
                if (layer.isEnabled && layer.curves != null) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns -1 when no layer qualifies; BakeLayersSpecial uses that to refuse baking.
        /// </summary>
        public int GetFirstLayerIndex(bool skipDisabled = true, AnimatableLayerID skipId = AnimatableLayerID.INVALID) {
            for (int i = 0; i < layers.Count; ++i) {
                var layer = layers[i];
                if (skipDisabled && !layer.isEnabled) {
                    continue;
                }
                if (skipId != AnimatableLayerID.INVALID && layer.id == skipId) {
                    continue;
                }
                if (layer.isEnabled && layer.curves != null) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Starts from default(DataType) and folds every qualifying layer into it in list order.
        /// </summary>
        private DataType EvaluateLayers(TimeLong time, bool skipDisabled = true, AnimatableLayerID skipLayerID = AnimatableLayerID.INVALID) {
            DataType sampledValue = default;
            // iterate over each layers. for each type, take the value and blend it with the next biggest so far.

            foreach (var layer in layers) {
                if (skipDisabled && !layer.isEnabled) {
                    continue;
                }
                if (skipLayerID != AnimatableLayerID.INVALID && layer.id == skipLayerID) {
                    continue;
                }
                if (layer.curves == null) {
                    continue;
                }
                // The running value is boxed so the non-generic curve can read it and write its
                // result back through ref. The unboxing cast throws if the curve writes a value of
                // another type.
                object lerpOutValue = sampledValue;
                // The last argument is true for non-override layers and false for override ones.
                layer.curves.Evaluate(ref lerpOutValue, time, layer.isOverride == false);
                sampledValue = (DataType)lerpOutValue;
            }
            return sampledValue;
        }

        /// <summary>
        /// This is called when all animatable layers are of the same type wither fixed sampled curves, evaluating each the
        /// keys of each layers instead of interpolating values and blending them, this method blend the keys together and returns the blended values.
        /// </summary>
        /// <param name="frameIndex"> The index of the keys to retrieve from each frame. </param>
        /// <param name="skipDisabled"> Skip disabled layers. </param>
        /// <returns> The computed blended key value from all layers of the same keyframe index. </returns> 
        private DataType GetSyncedLayersValue(int frameIndex, bool skipDisabled, AnimatableLayerID skipLayerId= AnimatableLayerID.BAKED) {
            // Same fold as EvaluateLayers, but it reads the stored key at frameIndex from each
            // curve instead of sampling at a time. The default excluded layer is BAKED.
            DataType sampledValue = default;
            foreach (var layer in layers) {
                if (skipDisabled && !layer.isEnabled) {
                    continue;
                }
                if (layer.id == skipLayerId || layer.curves == null) {
                    continue;
                }
                object lerpOutValue = sampledValue;
                layer.curves.GetKeyValue(ref lerpOutValue, frameIndex, layer.isOverride == false);
                sampledValue = (DataType)lerpOutValue;
            }
            return sampledValue;
        }

        /// <summary>
        /// Samples the blended layer stack at options.sampleRate across the union of the
        /// contributing layers' time ranges and writes the samples into layer bakeIntoLayerId. That
        /// layer is itself excluded from the range and from evaluation. Returns false when no layer
        /// qualifies or the union has zero or negative length.
        /// </summary>
        public bool BakeLayersSpecial(AnimatableLayerID bakeIntoLayerId, BakeLayerOptions options) {
            // get top level enabled layer to use as the base, or the layer itself maybe...
            int firstLayerIndex = GetFirstLayerIndex(options.skipDisabledLayers, bakeIntoLayerId);
            if (firstLayerIndex == -1) {
                return false;
            }
            //Build the time range by what is enabled in the layers, start from the first layer because there is atleast one curve in it
            var totalStart = layers[firstLayerIndex].startTime;
            var totalEnd = layers[firstLayerIndex].endTime;
            // Widens the range to cover the start and end of every contributing layer.
            for (int i = firstLayerIndex; i < layers.Count; ++i) {
                var layer = layers[i];
                if (options.skipDisabledLayers && !layer.isEnabled || layer.curves == null || layer.id == bakeIntoLayerId) {
                    continue;
                }
                totalStart = TimeLong.Min(totalStart,layer.startTime);
                totalEnd = TimeLong.Max(totalEnd,layer.endTime);
            }
            var totalDuration = totalEnd - totalStart;
            if (totalDuration <= TimeLong.zero) {
                return false;
            }
            // The rate goes through TimeFrameRate, and frameRate.rate is then used both for the
            // key count and for the sample times.
            var frameRate = new TimeFrameRate();
            frameRate.SetFromRate(options.sampleRate);
            var targetFPS = frameRate.rate;
            // One key per frame, including both ends: a range spanning 200 frames at the target
            // rate gives 201 keys.
            var totalLength = totalDuration.GetFrame(targetFPS) + 1;

            int newLayerIndex = FindLayerById(bakeIntoLayerId);
            IAnimationCurve curves;
            // The existing bake layer's curve is reused only when it already starts at the range
            // start with exactly the needed key count; otherwise a fresh sampled curve is
            // allocated.
            if (newLayerIndex < 0 || layers[newLayerIndex].startTime != totalStart || layers[newLayerIndex].keyCount != totalLength) {
                curves = (IAnimationCurve)AllocTypedCurve(totalLength, CurveKeyType.SAMPLED, totalStart, options.sampleRate);
                // The new curve is stored under bakeIntoLayerId, and the index is looked up
                // again for it.
                AddLayerIfNotExist(bakeIntoLayerId, true, true, curves);
                newLayerIndex = FindLayerById(bakeIntoLayerId);
            }
            else
                curves = layers[newLayerIndex].curves;

            for (int i = 0; i < totalLength; ++i) {
                // Key i is sampled i frames after totalStart, so key 0 sits at the range start.
                var time = totalStart + new TimeLong(i, frameRate.rate);
                // Excluding the bake layer here keeps its previous contents from feeding into the
                // new samples.
                curves.SetKeyValue(i, EvaluateLayers(time, options.skipDisabledLayers, bakeIntoLayerId));
            }

            // Soloing disables every layer and then re-enables only the bake layer, so later
            // evaluations see only the baked result.
            if (options.soloANewLayer) {
                for (int i = 0; i < GetNumberOfLayers(); ++i)
                    SetLayerActive(i, false);
                SetLayerActive(newLayerIndex, true);
            }
            return true;
        }

        /// <summary>
        /// Precedence is enabled layers with curves, then the getter, then the stored value.
        /// HasLayers runs with its defaults, so disabled layers never lead into the layer path.
        /// </summary>
        public DataType Evaluate(TimeLong time) {
            if (useLayers && HasLayers()) {
                return EvaluateLayers(time);
            } else if (getter != null) {
                return getter();
            }
            return value;
        }

        /// <summary>
        /// Caches the current result in value, which the float implicit conversion later returns.
        /// </summary>
        public void EvaluateCandidate(TimeLong time) {
            value = Evaluate(time);
        }

        public void SetValue(DataType value) {
            this.value = value;
        }

        /// <summary>
        /// Called by DuplicateLayer and BakeLayersSpecial to create curves of the concrete type for
        /// new layers.
        /// </summary>
        public abstract CurveType AllocTypedCurve(int keyCount, CurveKeyType keyType, TimeLong startTime, double samplingRate);

    }
}
