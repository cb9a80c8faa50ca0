/*
 * Double-buffered store of frames from a live device. A producer hands each deserialized frame to
 * SetDeserializedFrameExchange, which can shift its timestamp to keep time increasing, copies it
 * into a 64-slot history and exchanges it into the write queue. The consumer calls SwapQueues so
 * the filled write queue becomes the read queue and the previous read queue is emptied for
 * writing. readQueueIndex picks the read queue and (readQueueIndex + 1) % 2 the write queue;
 * writeQueueLock guards swaps and history access. UpdateLiveInputComponentAndFrame applies the
 * newest history frame through the subclass hook and records the outcome in status.
 */
using System;
using System.Collections.Generic;
using Entities.Abstractions.Generics;
using Entities.Animation.Actions.LiveActions;
using Entities.Components.LiveInput;
using EntityTypes;
using EntityTypes.LiveInputFrames;

namespace Entities.JalvorixCaptureTools.InputFrameBuffers
{
    /// <summary>
    /// Base class for enqueueing input frames from a live device plugin.
    /// Abstract serves as interface towards the world updater..
    /// </summary>
    public abstract class LiveInputFrameBuffer
    {
        /// <summary>
        /// The DeviceLayout plugin ID the frames have been received from
        /// </summary>
        public int pluginID { get; set; }

        /// <summary>
        /// DeviceID of the frames.
        /// </summary>
        public string deviceID { get; set; } = "";

        /// <summary>
        /// Starts as NO_FRAMES and changes only inside UpdateLiveInputComponentAndFrame.
        /// </summary>
        public LiveInputFrameBufferStatus status { get; protected set; } = LiveInputFrameBufferStatus.NO_FRAMES;
        protected bool ensureTimestampContinuity { get; set; } = true;
        /// <summary>
        /// maxTime marks that no frame has been seen yet; the first frame replaces it with its own
        /// timestamp.
        /// </summary>
        protected TimeLong previousTimestamp { get; set; } = TimeLong.maxTime;
        /// <summary>
        /// Accumulated shift added to every incoming timestamp once one or more rewinds have
        /// occurred.
        /// </summary>
        protected TimeLong timeOffset { get; set; } = TimeLong.zero;
        /// <summary>
        /// True only for the single frame on which a rewind was detected, because every continuity
        /// check resets it first.
        /// </summary>
        public bool hasRewindTriggered { get; protected set; } = false;
        public int numberOfRewinds { get; protected set; } = 0;
        /// <summary>
        /// Raw, unshifted timestamp of the frame that came just before the latest rewind.
        /// </summary>
        public TimeLong lastRewindTimestamp { get; protected set; } = TimeLong.zero;
        
        // Exposing live Virtual Entity (Skeleton) and Action (Pose)
        // to be synced then with Live Input frames
        public Entity syncedLiveEntity { get; private set; } = null;
        public BaseLiveAction syncedLiveAction { get; private set; } = null;
        
        /// <summary>
        /// Either 0 or 1; the write queue is always the other index. It changes only inside
        /// SwapQueues, under writeQueueLock.
        /// </summary>
        protected int readQueueIndex { get; set; }
        /// <summary>
        /// Shared by the producer (history and write-queue writes) and the consumer (swaps and
        /// history reads).
        /// </summary>
        protected readonly object writeQueueLock = new object();
        
        public LiveInputFrameBuffer(int pluginID, string deviceID, bool ensureTimestampContinuity = true)
        {
            this.pluginID = pluginID;
            this.deviceID = deviceID;
            this.ensureTimestampContinuity = ensureTimestampContinuity;
        }

        /// <summary>
        /// Only stores the pair for outside readers; nothing in this buffer reads it back.
        /// </summary>
        public void SetSyncedEntityAndAction(Entity syncedEntity, BaseLiveAction liveAction)
        {
            syncedLiveEntity = syncedEntity;
            syncedLiveAction = liveAction;
        }

        public bool UpdateLiveInputComponentAndFrame(Entity rootEntity)
        {
            // With an empty history the subclass hook is not called, and the status reports that
            // no frames were received.
            if (!HasHistoryFrames())
            {
                status = LiveInputFrameBufferStatus.NO_FRAMES;

                return false;
            }

            // Uses the newest history frame rather than the read queue, so the entity follows the
            // latest received frame no matter when the queues were last swapped.
            if (!OnUpdateLiveInputComponentAndFrame(rootEntity, GetLatestHistoryFrame()))
            {
                // Any false result from the subclass is reported as MISSING_DEFINITION_FRAME,
                // whatever the subclass's reason.
                status = LiveInputFrameBufferStatus.MISSING_DEFINITION_FRAME;
                return false;
            }

            status = LiveInputFrameBufferStatus.OK;
            return true;
        }
        
        public abstract bool IsDataReady();
        public abstract int GetPendingJobsCount();
        public abstract void SwapQueues();
        public abstract int GetReadQueueCount();
        public abstract BaseLiveInputFrame GetReadQueueFrameByIndex(int i);
        public abstract bool HasHistoryFrames();
        public abstract BaseLiveInputFrame GetLatestHistoryFrame();
        public abstract List<BaseLiveInputFrame> GetHistoryFrames(TimeLong hwTime);
        
        public abstract Entity CreateLiveInputRoot();
        protected abstract bool OnUpdateLiveInputComponentAndFrame(Entity rootEntity, BaseLiveInputFrame frame);
    }
    
    public abstract class TypedLiveInputFrameBuffer<DataFrameType> : LiveInputFrameBuffer where DataFrameType : BaseLiveInputFrame, ICopyable, new()
    {
        /// <summary>
        /// Nominal interval between frames, used as the gap inserted when timestamps jump
        /// backwards.
        /// </summary>
        protected abstract TimeLong defaultProductFrameTime { get; }
        
        /// <summary>
        /// Only stored and returned; the buffer itself never reads it.
        /// </summary>
        private DataFrameType definitionFrame;
        /// <summary>
        /// Two 64-slot cyclic queues that trade the write and read roles on every swap.
        /// </summary>
        private readonly CyclicQueue<DataFrameType>[] queues = new CyclicQueue<DataFrameType>[]
        {
            new CyclicQueue<DataFrameType>(64, true), //queueSize, resetBuffersWhenRemovingAll
            new CyclicQueue<DataFrameType>(64, true)
        };

        /// <summary>
        /// Gets a copy of every written frame. It is never cleared by SwapQueues, so recent frames
        /// stay available to GetHistoryFrames across swaps.
        /// </summary>
        private readonly CyclicQueue<DataFrameType> history = new CyclicQueue<DataFrameType>(64, true);

        public TypedLiveInputFrameBuffer(int pluginID, string deviceID, bool ensureTimestampContinuity = true) : base(pluginID, deviceID, ensureTimestampContinuity)
        {
        }

        #region Writing

        public override bool IsDataReady()
        {
            // Checks the write queue, meaning frames that are waiting for the next swap.
            return queues[(readQueueIndex + 1) % 2].IsDataReady();
        }

        /// <summary>
        /// Pending jobs in write queue
        /// </summary>
        public override int GetPendingJobsCount()
        {
            return queues[(readQueueIndex + 1) % 2].GetCount();
        }

        public void SetDeserializedFrameExchange(ref DataFrameType deserializedFrame)
        {
            // Runs before the lock and changes the frame's timestamp in place, so the history copy
            // and the queued frame both carry the shifted time.
            if (ensureTimestampContinuity)
            {
                EnsureTimestampContinuity(deserializedFrame);
            }

            // History is written under the same lock that GetHistoryFrames reads it with.
            lock (writeQueueLock)
            {
                // The copy is taken first because AddExchange takes the frame by ref, so the
                // caller's variable may no longer refer to the same frame afterwards.
                history.AddCopy(deserializedFrame);
                queues[(readQueueIndex + 1) % 2].AddExchange(ref deserializedFrame);
            }
        }

        public void SetDefinitionFrame(DataFrameType deserializedFrame)
        {
            definitionFrame = deserializedFrame;
        }

        public DataFrameType GetDefinitionFrame()
        {
            return definitionFrame;
        }

        private void EnsureTimestampContinuity(DataFrameType hubFrame)
        {
            var hubFrameTimestamp = hubFrame.TimeStamp;
            hasRewindTriggered = false;

            // On the first frame there is nothing to compare against: its time is kept and the
            // offset starts at zero.
            if (previousTimestamp == TimeLong.maxTime)
            {
                previousTimestamp = hubFrame.TimeStamp;
                timeOffset = TimeLong.zero;
                return;
            }

            // Rewind example with offset 0 and a 1/60 s frame time: the previous raw time is 10.0
            // s and the new raw time is 2.0 s. The offset becomes 10.0 - 2.0 + 0.0167 = 8.0167, so
            // the new frame is stamped 10.0167 s. An equal timestamp does not count as a rewind.
            if (previousTimestamp > hubFrame.TimeStamp)
            {
                timeOffset = timeOffset + previousTimestamp - hubFrame.TimeStamp + defaultProductFrameTime;
                numberOfRewinds++;
                lastRewindTimestamp = previousTimestamp;
                hasRewindTriggered = true;
            }

            hubFrame.TimeStamp += timeOffset;
            // Stores the raw timestamp captured before shifting, so the next check compares raw
            // device times. Storing the shifted value would make every later raw time look like a
            // rewind once the offset is above zero.
            previousTimestamp = hubFrameTimestamp;
        }

        #endregion

        #region Reading

        /// <summary>
        /// Returns the last frame in the write queue.
        /// </summary>
        public DataFrameType GetLatestLiveFrameTyped()
        {
            // Reads the write queue, so it returns frames that have not been swapped in yet.
            return queues[(readQueueIndex + 1) % 2].GetLast();
        }

        public DataFrameType GetLatestReadFrame()
        {
            return queues[readQueueIndex].GetLast();
        }

        public DataFrameType GetFirstReadFrame()
        {
            return queues[readQueueIndex].GetFirst();
        }

        public override void SwapQueues()
        {
            // The lock is required since the frame deserializer is using the queue
            // thread. Otherwise, clearing the readQueueIndex is causing:
            // Task Entities.JalvorixCaptureTools.InputFrameBuffers.LiveInputFrameBuffer`1[EntityTypes.LiveInputFrames.BaseLiveInputFrame].UpdateLiveInputComponentAndFrame threw exception: System.NullReferenceException: Object reference not set to an instance of an object.
            // because of RemoveAll.

            lock (writeQueueLock)
            {
                // The index flips first and the old read queue is cleared afterwards. The frames
                // just written stay readable in the new read queue until the next swap.
                int oldReadIndex = readQueueIndex;
                readQueueIndex = (readQueueIndex + 1) % 2;
                // This should not clear sensors since we are not allocating in the write.
                queues[oldReadIndex].Clear();
            }
        }

        public CyclicQueue<DataFrameType> GetReadQueue()
        {
            return queues[readQueueIndex];
        }

        public override int GetReadQueueCount()
        {
            return GetReadQueue().GetCount();
        }

        public override BaseLiveInputFrame GetReadQueueFrameByIndex(int i)
        {
            return (BaseLiveInputFrame)GetReadQueue().GetByIndex(i);
        }

        public override bool HasHistoryFrames()
        {
            return history.IsDataReady();
        }

        public override BaseLiveInputFrame GetLatestHistoryFrame()
        {
            lock (writeQueueLock)
            {
                // The lock stops the newest-frame read from overlapping a producer adding to
                // history.
                return (BaseLiveInputFrame)history.GetLast();
            }
        }

        public override List<BaseLiveInputFrame> GetHistoryFrames(TimeLong hwTime)
        {
            // The count is read before the lock is taken, so the loop covers only the frames
            // counted at that moment.
            var historyCount = history.GetCount();
            List<BaseLiveInputFrame> frames = new List<BaseLiveInputFrame>(historyCount);
            lock (writeQueueLock)
            {
                for (int i = 0; i < historyCount; i++)
                {
                    // Compares shifted timestamps. Example: with hwTime 5.0, frames at 5.0 and 5.1
                    // are kept and a frame at 4.9 is dropped.
                    if (((BaseLiveInputFrame)history.GetByIndex(i)).TimeStamp >= hwTime)
                    {
                        frames.Add((BaseLiveInputFrame)history.GetByIndex(i));
                    }
                }
            }

            return frames;
        }

        #endregion

    }
}
