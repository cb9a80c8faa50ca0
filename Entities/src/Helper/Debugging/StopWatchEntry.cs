/*
 * Holds one stopwatch with its ring of elapsed-time samples and its hit slots for
 * StopWatchManager, and computes a mean time and a hits-per-second figure from those arrays.
 */
using System.Diagnostics;

namespace Entities.Helper.Debugging
{
	public class StopwatchEntry
	{
		public Stopwatch stopwatch { get; private set; }
		public int numberOfHits { get; set; }
		public long[] averageTime { get; private set; }
		public long lastTimeStamp { get; set; }
		public int[] hitsPerMinute { get; private set; }

		public StopwatchEntry(Stopwatch stopwatch, int numberOfHits, long[] averageTime, long lastTimeStamp, int[] hitsPerMinute)
		{
			this.stopwatch = stopwatch;
			this.numberOfHits = numberOfHits;
			this.averageTime = averageTime;
			this.lastTimeStamp = lastTimeStamp;
			this.hitsPerMinute = hitsPerMinute;
		}

		public long GetAverageTime()
		{
			long sum = 0;
			int count = averageTime.Length;
			for (int i = 0; i < count; ++i)
			{
				sum += averageTime[i];
			}

			// The sum is divided by the full array length, including slots not yet filled. For
			// example, with 8 slots holding only 10 and 20 ms, the result is 30/8 = 3 in integer
			// division.
			return sum / count;
		}

		public int GetHitsPerSecond()
		{
			int count = hitsPerMinute.Length;
			int validCount = 0;
			int sum = 0;
			// Slot 0 holds the running count for the current second, so the loop starts at 1.
			// Empty slots are skipped; for example, slots holding 5, 0 and 7 give (5+7)/2 = 6.
			for (int i = 1; i < count; ++i)
			{
				if (hitsPerMinute[i] != 0)
				{
					validCount++;
					sum += hitsPerMinute[i];
				}
			}

			if (validCount == 0)
			{
				return 0;
			}

			return sum / validCount;
		}
	}

}
