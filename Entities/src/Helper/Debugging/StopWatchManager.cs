/*
 * A keyed registry of stopwatches for profiling, shared through a static instance. BeginStopwatch
 * creates an entry when needed and restarts its stopwatch. EndStopwatch stops it, writes the
 * elapsed milliseconds into an 8-slot ring, adds the hit to slot 0 of hitsPerMinute, and moves
 * that count into one of slots 1 to 7 once more than a second has passed. String keys are mapped
 * through GetHashCode, so two strings with equal hashes share one entry.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace Entities.Helper.Debugging
{
	public class StopWatchManager
	{
		private const int NUMBER_OF_SAMPLES = 8;
		public static readonly StopWatchManager instance = new StopWatchManager();

		internal readonly Dictionary<int, StopwatchEntry> entries = new Dictionary<int, StopwatchEntry>();

		public Stopwatch GetOrCreateWatch(string key)
		{
			return GetOrCreateWatch(key.GetHashCode());
		}

		public Stopwatch GetOrCreateWatch(int key)
		{
			if (!entries.ContainsKey(key))
			{
				entries.Add(key, new StopwatchEntry(new Stopwatch(), 0, new long[NUMBER_OF_SAMPLES], 0, new int[NUMBER_OF_SAMPLES]));
			}
			return entries[key].stopwatch;
		}

		public Stopwatch BeginStopwatch(int key)
		{
			if (!entries.ContainsKey(key))
			{
				entries.Add(key, new StopwatchEntry(new Stopwatch(), 0, new long[NUMBER_OF_SAMPLES], 0, new int[NUMBER_OF_SAMPLES]));
			}

			StopwatchEntry entry = entries[key];
			entry.stopwatch.Restart();

			return entry.stopwatch;
		}

		public StopwatchEntry EndStopwatch(int key)
		{
			if (!entries.TryGetValue(key, out StopwatchEntry entry))
			{
				// An unknown key returns null and does not create an entry, so BeginStopwatch must
				// run first.
				return null;
			}
			entry.stopwatch.Stop();

			long timeStamp = Stopwatch.GetTimestamp();

			entry.numberOfHits += 1;
			// The hit count is raised before indexing, so the first sample lands in slot 1 and
			// slot 0 is filled on the eighth hit.
			entry.averageTime[entry.numberOfHits % NUMBER_OF_SAMPLES] = entry.stopwatch.ElapsedMilliseconds;

			entry.hitsPerMinute[0] += 1;

			if ((timeStamp - entry.lastTimeStamp) > Stopwatch.Frequency)
			{
				// The target slot comes from the hit count modulo 7 plus 1, for example 14 hits
				// give slot 1, so slots are not filled in turn and some can keep older counts.
				entry.hitsPerMinute[(entry.numberOfHits % 7) + 1] = entry.hitsPerMinute[0];
				entry.hitsPerMinute[0] = 0;
				entry.lastTimeStamp = timeStamp;
			}

			return entry;
		}

		public long GetAverageTime(string key)
		{
			return GetAverageTime(key.GetHashCode());
		}

		public long GetAverageTime(int key)
		{
			if (!entries.TryGetValue(key, out StopwatchEntry entry))
			{
				return 0;
			}

			return entry.GetAverageTime();
		}

		public int GetHitsPerSecond(string key)
		{
			return GetHitsPerSecond(key.GetHashCode());
		}

		public int GetHitsPerSecond(int key)
		{
			if (!entries.TryGetValue(key, out StopwatchEntry entry))
			{
				return 0;
			}

			return entry.GetHitsPerSecond();
		}
	}
}
