using System;

namespace Entities.Helper.Clock
{
    /// <summary>
    /// Initialize must run before Start; Stop resets the clock, while Pause keeps its position.
    /// </summary>
    public interface IClock : IDisposable
    {
        /// <summary>
        /// Bool to tell whether the clock is currently running
        /// </summary>
        bool isRunning { get; }
        
        /// <summary>
        /// A callback action that will be fired every time a clock tick occurs
        /// </summary>
        event Action<ClockInfo> onClockTick;

        /// <summary>
        /// A multiplier that can be used to change the playback speed of a clock.
        /// This will directly change the execution-rate of the game loop(or equivalent) if slowed down, 
        /// or vice versa if decreased!
        /// </summary>
        float playbackSpeedMultiplier { get; set; }
        
        
        /// <summary>
        /// Initialize a clock with a given playback speed in ticks.
        /// This needs to be the very first function that is ran when working with a clock!
        /// </summary>
        /// <param name="ticksPerSecond"></param>
        void Initialize(float ticksPerSecond);
        
        /// <summary>
        /// Start the clock if it hasn't yet been started before or previously been started and paused
        /// This sets isRunning to true!
        /// </summary>
        void Start();
        
        /// <summary>
        /// Pause a working clock.
        /// This sets isRunning to false!
        /// </summary>
        void Pause();
        
        /// <summary>
        /// Stop a working clock. This resets the clock.
        /// This sets isRunning to false!
        /// </summary>
        void Stop();
    }
}
