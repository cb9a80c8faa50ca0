/*
 * Keeps a double-buffered snapshot of one humanoid's pose, refreshed on every world update while
 * running. The humanoid is looked up by guid each time. The manager stops itself if the humanoid
 * is gone, or if SwapPose has not been called for more than three seconds. The world-update
 * handler and SwapPose share the buffers and index under one lock. Once stopped, Start must be
 * called again to resume.
 */
using Entities;
using Entities.Character.Humanoid;
using Entities.Components;
using System;
using System.Diagnostics;

namespace Entities.Helper
{
    public class PoseSubscriptionManager : IDisposable
    {
        const double TIMEOUT_TIME = 3.0;

        private readonly Entities.Persistence.World _world;
        private readonly System.Guid _humanoidGuid = System.Guid.Empty;
        /// <summary>
        /// Updates write the slot after _poseSnapshotIndex, and SwapPose advances the index to that
        /// slot before handing it out.
        /// </summary>
        private readonly HumanBodyPose[] _poseSnapshot = new HumanBodyPose[2] { new HumanBodyPose(), new HumanBodyPose() };
        private readonly object _syncObject = new object();
        private bool _isRunning = false;
        private bool _hasAnyUpdate = false;
        private int _poseSnapshotIndex = 0;
        /// <summary>
        /// Stopwatch timestamp of the last Start or SwapPose, which world updates compare against
        /// for the timeout.
        /// </summary>
        private long _lastUpdateTime = 0;

        public bool IsRunning => _isRunning;

        public bool HasAnyUpdate => _hasAnyUpdate;

        public HumanoidComponent Humanoid => _world.Indexer.GetComponent(_humanoidGuid) as HumanoidComponent;

        public PoseSubscriptionManager(Entities.Persistence.World world, HumanoidComponent humanoid)
        {
            _world = world;
            _humanoidGuid = humanoid.guid;
            Start();
        }

        public void Start()
        {
            // The lock is re-entrant, so UpdatePose, and any Stop it calls, can lock again on this
            // thread. Start also takes a snapshot immediately.
            lock (_syncObject)
            {
                if (!_isRunning)
                {
                    _isRunning = true;
                    _hasAnyUpdate = false;
                    _lastUpdateTime = Stopwatch.GetTimestamp();
                    UpdatePose();
                    _world.onWorldUpdated += World_onWorldUpdated;
                }
            }
        }

        public void Stop()
        {
            lock (_syncObject)
            {
                if (_isRunning)
                {
                    _world.onWorldUpdated -= World_onWorldUpdated;
                    _isRunning = false;
                    _hasAnyUpdate = false;
                }
            }
        }

        /// <summary>
        /// Locked, so a world update cannot be writing the next slot while the caller swaps.
        /// </summary>
        public void SwapPose(ref HumanBodyPose pose)
        {
            lock (_syncObject)
            {
                // The caller receives the most recently written slot, and its old object takes
                // that slot's place. With index 0, an update fills slot 1, the swap moves the
                // index to 1 and hands slot 1 out, and the next update fills slot 0.
                _poseSnapshotIndex = (_poseSnapshotIndex + 1) % 2;
                (pose, _poseSnapshot[_poseSnapshotIndex]) = (_poseSnapshot[_poseSnapshotIndex], pose);
                _lastUpdateTime = Stopwatch.GetTimestamp();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void World_onWorldUpdated(object sender, EventArgs e)
        {
            UpdatePose();

            // Timestamp ticks divided by Stopwatch.Frequency give seconds. For example, 3.5 s
            // since the last swap exceeds TIMEOUT_TIME and unsubscribes.
            var secondsDelta = (double)(Stopwatch.GetTimestamp() - _lastUpdateTime) / Stopwatch.Frequency;

            if (secondsDelta > TIMEOUT_TIME)
            {
                Stop();
            }
        }

        private void UpdatePose()
        {
            var humanoid = _world.Indexer.GetComponent(_humanoidGuid) as HumanoidComponent;

            // A humanoid no longer found in the world stops the subscription.
            if (humanoid == null)
            {
                Stop();
                return;
            }

            lock (_syncObject)
            {
                var index = (_poseSnapshotIndex + 1) % 2;

                _poseSnapshot[index].InitializeFromHumanoid(humanoid);
                _hasAnyUpdate = true;
            }
        }
    }
}
