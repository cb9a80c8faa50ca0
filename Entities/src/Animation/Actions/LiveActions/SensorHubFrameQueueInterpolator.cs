/*
 * Resamples timestamped SensorHubFrames that arrive at irregular times into output frames spaced
 * one fixed period apart. AddFrame queues frames in increasing timestamp order and tracks the
 * newest timestamp as targetTime. The output clock is baseTimeStamp + period × numberOfFrames;
 * PullSubStepFrame advances it by one step at a time and leaves the result in lastComputedFrame by
 * copying a queued frame or interpolating toward it. CheckCurrentTimeStamp jumps the clock forward
 * when the oldest queued frame is more than 0.5 s ahead, and ReBase restarts the clock at a given
 * frame.
 */
using Entities.Abstractions.Generics;
using EntityMathematics;
using EntityTypes;
using EntityTypes.LiveInputFrames;

namespace Entities.Animation.Actions.LiveActions
{
    public class SensorHubFrameQueueInterpolator
    {
        private CyclicQueue<SensorHubFrame> queue;
        public SensorHubFrame lastComputedFrame { get; private set; }

        public const double FREQUENCY_DEFAULT = 100.0;
        public const double PERIOD_DEFAULT = 1.0 / FREQUENCY_DEFAULT;


        /// <summary>
        /// Negative means no frame has been accepted yet.
        /// </summary>
        private TimeLong prevFrameTimeStamp = new TimeLong(-1);


        /// <summary>
        /// Catch-up threshold of 0.5 s used by CheckCurrentTimeStamp.
        /// </summary>
        private TimeLong timestampThres = new TimeLong(0.5);

        private TimeLong targetTime = new TimeLong(-1);
        /// <summary>
        /// -1 means the clock is not yet aligned; GetCurrentTime treats it as 0 and
        /// CheckCurrentTimeStamp realigns it.
        /// </summary>
        private int numberOfFrames = -1;
        private TimeLong baseTimeStamp = TimeLong.zero;
        private TimeLong period = new TimeLong(PERIOD_DEFAULT);

        public SensorHubFrameQueueInterpolator()
        {
            queue = new CyclicQueue<SensorHubFrame>(64, supportsPool: true);

            lastComputedFrame = new SensorHubFrame();
        }

        public bool AddFrame(ref SensorHubFrame frame)
        {
            // The first frame, or one more than 2 s from the previous timestamp in either
            // direction, is always accepted and restarts ordering; otherwise a frame not newer
            // than the previous one is rejected. Example: previous 10.0 s, frame at 9.5 s is
            // rejected, frame at 7.0 s is accepted.
            if (prevFrameTimeStamp < Time.zero || Mathf.Abs((frame.TimeStamp.GetSeconds() - prevFrameTimeStamp.GetSeconds())) > 2.0f)
            {
                prevFrameTimeStamp = frame.TimeStamp;
            }
            else if (frame.TimeStamp <= prevFrameTimeStamp) return false;


            prevFrameTimeStamp = frame.TimeStamp;

            // targetTime only grows, so GetNumberOfSteps measures against the newest frame ever
            // queued.
            targetTime = TimeLong.Max(frame.TimeStamp, targetTime);

            queue.AddExchange(ref frame);

            return true;
        }

        public void SetFrequency(double frequency)
        {
            period = new TimeLong(1 / frequency);
        }

        public TimeLong GetPeriodTime()
        {
            return period;
        }

        public void SetPeriod(TimeLong value)
        {
            period = value;
        }

        public TimeLong GetCurrentTime()
        {
            // Example: base 1.00 s, period 0.01 s, numberOfFrames 5 gives 1.05 s.
            return baseTimeStamp + period * System.Math.Max(0, numberOfFrames);
        }

        public int GetNumberOfSteps()
        {
            if (queue.GetCount() == 0) return 0;

            CheckCurrentTimeStamp();

            TimeLong currentTime = GetCurrentTime();

            // Whole periods between the clock and targetTime, truncated; period 0.01 s, clock
            // 1.000 s, target 1.057 s gives 5.
            return (int)((targetTime.GetTicks() - currentTime.GetTicks()) / period.GetTicks());
        }

        public bool IsQueueEmpty()
        {
            return queue.GetCount() == 0;
        }
        public void ReBase(TimeLong timestamp, SensorHubFrame baseFrame)
        {
            numberOfFrames = 0;

            // Copies the given frame into the existing lastComputedFrame and resets the step
            // count, so the next output continues from this frame at timestamp.
            SensorHubFrame.CopyFrom(baseFrame, lastComputedFrame);

            baseTimeStamp = timestamp;
            lastComputedFrame.TimeStamp = timestamp;
        }

        private void CheckCurrentTimeStamp()
        {
            TimeLong currentTimeAccurate = GetCurrentTime();

            SensorHubFrame sensorHubFrame = queue.GetFirst();

            //checking if catch-up is necessary
            if (numberOfFrames < 0 || sensorHubFrame.TimeStamp - currentTimeAccurate > timestampThres)
            {
                // Realigns to the step nearest the oldest queued frame. Example: base 0, period
                // 0.01 s, frame at 2.3456 s gives round(234.56) = 235 steps and a clock of 2.35 s.
                double f = 1.0 / period.GetSecondsDouble();
                numberOfFrames = (int)System.Math.Round((sensorHubFrame.TimeStamp.GetSecondsDouble() - baseTimeStamp.GetSecondsDouble()) * f);

                // CopyFrom with a null target yields a new frame, which replaces lastComputedFrame
                // and is stamped with the realigned clock.
                lastComputedFrame = SensorHubFrame.CopyFrom(sensorHubFrame, null);
                lastComputedFrame.TimeStamp = GetCurrentTime();
            }

        }

        public bool PullSubStepFrame()
        {
            if (queue.GetCount() == 0) return false;

            CheckCurrentTimeStamp();


            bool found = false;
            while (queue.GetCount() > 0)
            {
                SensorHubFrame sensorHubFrameSource = queue.GetByIndex(0);
                TimeLong currentTimeAccurate = GetCurrentTime();
                TimeLong diffToNext = sensorHubFrameSource.TimeStamp - currentTimeAccurate;
                TimeLong diffSensorToLast = sensorHubFrameSource.TimeStamp - lastComputedFrame.TimeStamp;
                
                // A frame exactly at the clock or at the last output time is taken as is; it ends
                // the step only on the first step or when it lies at least one period (minus
                // 0.0001 tolerance) after the previous output, otherwise draining continues.
                if (diffToNext.IsZero() || diffSensorToLast.IsZero())
                {
                    SensorHubFrame.CopyFrom(sensorHubFrameSource, lastComputedFrame);
                    queue.PopFirst();

                    if (numberOfFrames == 0 || diffSensorToLast >= period - 0.0001f)
                    {
                        found = true;
                        break;
                    }
                    continue;
                }
                else if (diffToNext < TimeLong.zero)
                {
                    //skipping frame
                    queue.PopFirst();
                    continue;
                }
                else if (diffToNext < period)
                {
                    // Frame less than one period ahead: lerp0 = period / gap from the last output.
                    // A gap of at most one period gives lerp0 ≥ 1, so the frame is copied and
                    // consumed; a larger gap interpolates part of the way and keeps the frame
                    // queued unless it sits within the tolerance of a full period ahead.
                    if (diffSensorToLast > TimeLong.zero)
                    {
                        double lerp0 = Mathf.Clamp01(period.GetSecondsDouble() / diffSensorToLast.GetSecondsDouble());
                        if (lerp0 >= 1.0)
                        {
                            SensorHubFrame.CopyFrom(sensorHubFrameSource, lastComputedFrame);
                            queue.PopFirst();
                        }
                        else
                        {
                            SensorHubFrame.Lerp(lastComputedFrame, sensorHubFrameSource, lerp0);
                            if (diffToNext >= period - 0.0001f)
                            {
                                queue.PopFirst();
                                numberOfFrames++;
                                found = true;
                                break;
                            }
                        }
                    }
                    
                    // Ends the step once the computed frame is more than a period past the clock;
                    // otherwise the loop looks at the next queued frame.
                    if (lastComputedFrame.TimeStamp - currentTimeAccurate > (period - 0.0001f))
                    {
                        numberOfFrames++;
                        found = true;
                        break;
                    }
                    else continue;
                }
                else
                {
                    // Frame at least one period ahead: t is the fraction of the gap from the last
                    // output needed to reach clock + period. Example: period 0.01 s, clock and
                    // last output both 1.00 s, frame at 1.04 s gives t = 0.01 / 0.04 = 0.25, so
                    // the frame stays queued.
                    if (diffSensorToLast > TimeLong.zero)
                    {
                        double t = ((period).GetSecondsDouble() - (lastComputedFrame.TimeStamp.GetSecondsDouble() - currentTimeAccurate.GetSecondsDouble())) / diffSensorToLast.GetSecondsDouble();

                        SensorHubFrame.Lerp(lastComputedFrame, sensorHubFrameSource, Mathf.Clamp01(t));

                        // The frame is consumed only when the interpolation effectively reaches
                        // it.
                        if (t > 0.9999f) queue.PopFirst();
                    }
                    // This branch always produces a step, even if the last output already equals
                    // the queued frame.
                    numberOfFrames++;
                    found = true;
                    break;
                }
            }

            return found;
        }
    }
}
