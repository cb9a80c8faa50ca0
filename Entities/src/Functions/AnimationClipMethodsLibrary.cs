/*
 * Picks the time at which a clip's first frame ends. It looks only at the first layer, and only
 * when that layer's action is a TimeAction. Among the curves with more than two keys, it takes the
 * time of each curve's second key and returns the time shared by the most curves. A null clip, a
 * clip with no layers or a first layer of another kind gives zero.
 */
using System.Collections.Generic;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.Layers;
using EntityTypes;

namespace Entities.Functions
{
    public static class AnimationClipMethodsLibrary
    {
        /// <summary>
        /// Calculates what time to trim the clip so the first frame for time actions are removed.
        /// </summary>
        /// <param name="clip"></param>
        /// <returns></returns>
        public static Time CalculateTimeToTrimFirstFrame(AnimationClip clip)
        {
            var defaultTimeToTrimFirstFrame = Time.zero;
            if (clip == null)
            {
                return defaultTimeToTrimFirstFrame;
            }

            // The cast requires GetLayers to return a List<BaseLayer>; any other collection type
            // throws InvalidCastException.
            var layers = (List<BaseLayer>)clip.GetLayers();

            if (layers.Count == 0)
            {
                return defaultTimeToTrimFirstFrame;
            }
            
            if (layers[0].action is TimeAction playTimeAction)
            {
                var curves = playTimeAction.curves.GetAllCurves();

                var frameTimesDictionary = new Dictionary<int, int>();
                var highestCount = 0;
                foreach (var curve in curves)
                {
                    // Curves with two keys or fewer cast no vote. The key at index 1 is the
                    // candidate trim time for each curve that qualifies.
                    if (curve.keyCount > 2)
                    {
                        var timeToCompare = (Time)curve.GetBaseKeyAt(1).GetTime();
                        // Times are grouped by whole milliseconds, truncated, so keys at 0.0334 s
                        // and 0.0338 s both count toward 33.
                        var millisecondsToCompare = (int)(timeToCompare.GetSeconds() * 1000);
                        var count = 1;
                        if (frameTimesDictionary.ContainsKey(millisecondsToCompare))
                        {
                            count = frameTimesDictionary[millisecondsToCompare] + 1;
                            frameTimesDictionary[millisecondsToCompare] = count;
                        }
                        else
                        {
                            frameTimesDictionary.Add(millisecondsToCompare, count);
                        }

                        // A strict comparison means a tie keeps the time that reached the count
                        // first. For example, with second-key times of 33, 40 and 40 ms, 33 leads
                        // at count 1, then 40 reaches count 2 and wins.
                        if (count > highestCount)
                        {
                            // The stored value is the exact key time of the curve that raised the
                            // count, not the truncated millisecond bucket.
                            defaultTimeToTrimFirstFrame = timeToCompare;
                            highestCount = count;
                        }
                    }
                }

                return defaultTimeToTrimFirstFrame;
            }
            return defaultTimeToTrimFirstFrame;
        }
    }
}
