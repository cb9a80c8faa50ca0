using Entities.Components.Locomotion;
using System.Collections.Generic;
using System.Linq;
using static Entities.Components.Locomotion.ImuIntegrator;
using System;
using static Entities.Components.Locomotion.ToeContactDetector;
using Entities;
using EntityMathematics;
using EntityMathematics.Extensions;

namespace Entities.Components.Locomotion
{
    public static class CurveComparer
    {
        public static float[] Normalize(float[] curve)
        {
            float mean = curve.Average();
            // A constant curve gives stdDev 0 and is mapped to all zeros, such as for the all-zero
            // "flat" entry.
            float stdDev = (float)Math.Sqrt(curve.Sum(x => (x - mean) * (x - mean)) / curve.Length);
            if (stdDev == 0) return new float[curve.Length];
            return curve.Select(x => (x - mean) / stdDev).ToArray();
        }

        public static float EuclideanDistance(float[] curve1, float[] curve2)
        {
            if (curve1.Length != curve2.Length)
                throw new System.ArgumentException("Curves must have the same length");

            float sum = 0f;
            for (int i = 0; i < curve1.Length; i++)
            {
                sum += (curve1[i] - curve2[i]) * (curve1[i] - curve2[i]);
            }
            return (float)Math.Sqrt(sum);
        }

        /// <summary>
        /// Scores are sorted in descending order, so index 0 holds the closest curve; as that
        /// curve sets the minimum distance, bestScore is 1 whenever a curve is found.
        /// </summary>
        public static string FindMostSimilarCurve(float[] inputCurve, Dictionary<string, float[]> database, out float bestScore)
        {
            var scores = GetSimilarityScores(inputCurve, database, false);
            if (scores.Count == 0)
            {
                bestScore = 0f;
                return null;
            }
            bestScore = scores[0].Item1;
            return scores[0].Item2;
        }
        public static List<(float, string)> GetSimilarityScores(float[] inputCurve, Dictionary<string, float[]> database, bool normalize = true)
        {
            float[] normalizedInput = normalize ? Normalize(inputCurve) : inputCurve;

            var scores = new List<(string, float)>();

            foreach (var entry in database)
            {
                float[] normalizedCurve = normalize ? Normalize(entry.Value) : entry.Value;

                // Entries of a different length are skipped silently rather than raising the
                // exception in EuclideanDistance.
                if (normalizedInput.Length == normalizedCurve.Length) // Only compare same-length curves
                {
                    float distance = EuclideanDistance(normalizedInput, normalizedCurve);
                    scores.Add((entry.Key, distance));
                }
            }

            if (scores.Count == 0)
                return new(); // No match

            // Get min-max for scaling
            float minDist = scores.Min(s => s.Item2);
            float maxDist = scores.Max(s => s.Item2);
            float range = maxDist - minDist;
            if (range == 0) range = 1e-6f; // Avoid divide-by-zero

            // Convert distance to score between 0 and 1
            return scores
                .Select(score => (1f - ((score.Item2 - minDist) / (range)), score.Item1))
                .OrderByDescending(s => s.Item1)
                .ToList();
        }

    }
}
