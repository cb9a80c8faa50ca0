/*
 * Yields the distinct key times, in seconds, across all curves of a time action, by repeatedly
 * taking the smallest next key time. Each curve is tracked as a tuple of the curve, its key count
 * and the index of its last consumed key, starting at -1. FindNextTimeStamp picks the minimum over
 * the curves' next keys and advances every curve whose next key matches that minimum. A time equal
 * to the previous one within 0.00001 is not yielded again.
 */
using Entities.Animation.Actions;
using EntityTypes;
using System;
using System.Collections.Generic;

namespace Entities.Enumerators
{
    public class TimeActionFrameEnumerator : IEnumerable<float>
    {
        private TimeAction action;
        public TimeActionFrameEnumerator(TimeAction action)
        {
            this.action = action;
        }

        public IEnumerator<float> GetEnumerator()
        {
            bool areThereAnyKeys = false;
            // The lambda records whether any curve has keys while it builds the tuples; with no
            // curves or only empty ones, nothing is yielded.
            List<(Entities.Animation.Curves.TimeCurve, int, int)> curves = action.curves.GetAllCurves().ConvertAll(x =>
            {
                areThereAnyKeys |= x.keyCount > 0;
                return (x, x.keyCount, -1);
            });

            if (areThereAnyKeys)
            {
                // Starting at float.MinValue keeps the first real timestamp from being treated as
                // a repeat.
                float lastFrameTimeStamp = float.MinValue;
                while (FindNextTimeStamp(curves, out var timestamp))
                {
                    // The previous value is updated even when it is skipped, so a run of
                    // near-equal times yields only its first.
                    if(!AreFloatsEqual(lastFrameTimeStamp, timestamp))
                         yield return timestamp;
                    lastFrameTimeStamp = timestamp;
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private bool FindNextTimeStamp(List<(Entities.Animation.Curves.TimeCurve, int, int)> curves, out float timestamp)
        {
            float minTimestamp = float.MaxValue;
            bool wasNextKeyFound = false;

            // First loop through all curves and find the minimum time stamp of the available ones
            for (int i = 0; i < curves.Count; i++)
            {
                var (timeCurve, totalKeyCount, currentIndex) = curves[i];

                // A curve whose last key is already consumed drops out of both loops.
                if (currentIndex + 1 >= totalKeyCount) continue;
                wasNextKeyFound = true;

                Time time = (Time) timeCurve.GetKeyAt(currentIndex + 1).GetTime();
                minTimestamp = Math.Min(minTimestamp, time.GetSeconds());
            }

            // If there are not more keys in any of the timeline, it's finished
            if (!wasNextKeyFound)
            {
                // With every curve exhausted, -1 is returned along with false, which ends the
                // caller's loop.
                timestamp = -1;
                return false;
            }

            // Second loop finds all the curves with a key at that time stamp and increments their key index
            for (int i = 0; i < curves.Count; i++)
            {
                var (timeCurve, totalKeyCount, currentIndex) = curves[i];
                if (currentIndex + 1 >= totalKeyCount) continue;

                // Curves A with keys [0, 1] and B with keys [0.5, 1] yield 0 (A advances), then
                // 0.5 (B advances), then 1 (both advance), and then false.
                if (AreFloatsEqual((float)(Time)timeCurve.GetKeyAt(currentIndex + 1).GetTime(), minTimestamp))
                {
                    curves[i] = (timeCurve, totalKeyCount, currentIndex + 1);
                }
            }

            timestamp = minTimestamp;
            return true;
        }

        private bool AreFloatsEqual(float v1, float v2)
        {
            // Absolute tolerance of 0.00001 seconds, also used to group keys of different curves
            // into one timestamp.
            return Math.Abs(v1 - v2) < 0.00001f;
        }
    }
}
