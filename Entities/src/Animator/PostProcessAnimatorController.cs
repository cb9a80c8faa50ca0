/*
 * Runs post-processing for animation layers on a background worker thread. Callers register clips.
 * Each layer action's IPostProcessable constraints, and baked layers on actor clips, produce
 * post-process layers, which are kept in the public sceneLayers list under a lock and marked by a
 * modified flag. The worker copies that list into a private snapshot whenever the flag is set,
 * advances one unfinished layer per pass, and reports summed frame progress through an optional
 * IProgress. Change requests and restarts wake the worker through an auto-reset event. A finish
 * semaphore is released after each cycle of passes, and an exit semaphore after the thread ends;
 * the Wait methods await these.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Layers;
using Entities.Animation.Layers.PostProcess;
using Entities.Helper.Clock;
using Entities.Helper.Debugging;
using Entities.Persistence;
using EntityMathematics;
using EntityTypes;
using Serilog;

namespace Entities.Animator
{
    public class PostProcessAnimatorController : IDisposable
    {
        #region Class fields

        /// <summary>
        /// Wakes the worker. PostProcessStart, RestartAllLayers and any ChangeRequest that reports
        /// a change set it; without it the worker still wakes after its 1 s timeout.
        /// </summary>
        private readonly AutoResetEvent _dataEvent = new AutoResetEvent(false);

        /// <summary>
        /// At the start of each worker cycle this is replaced with a fresh zero-count semaphore,
        /// which is released once that cycle's passes end; WaitForFinishAsync awaits whichever
        /// instance is current.
        /// </summary>
        private SemaphoreSlim _finishSignal = new SemaphoreSlim(0, 1);

        private Thread _solverThread;

        /// <summary>
        /// A count of 1 means no worker holds it. PostProcessStart takes it and swaps in a
        /// zero-count instance that the new worker releases on exit, so waiters only get through
        /// after that thread ends.
        /// </summary>
        private SemaphoreSlim _exitSignal = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Set by every edit of sceneLayers and cleared only by the worker when it takes its
        /// snapshot, so it can still be set from earlier edits that have not been consumed.
        /// </summary>
        private bool _areSceneLayersModified;

        private readonly object _sceneLayersLock = new object();

        /// <summary>
        /// Snapshot that the worker iterates without the lock; it is replaced whole, never edited
        /// in place.
        /// </summary>
        private List<BasePostProcessLayer> _postProcessLayers = new List<BasePostProcessLayer>();

        /// <summary>
        /// Registered layers. The registration methods edit this list only inside _sceneLayersLock.
        /// </summary>
        public readonly List<BasePostProcessLayer> sceneLayers = new List<BasePostProcessLayer>();

        private IProgress<float> _progressor;

        private readonly ILogger _logger;

        public bool InProgress { get; private set; }

        public bool isSecondPassInProgress { get; private set; }
        public bool isRunning { get; private set; }

        public float progressFraction { get; private set; }

        /// <summary>
        /// Static, so the worker threads of all controllers share one tracker.
        /// </summary>
        public static readonly OperationTimeTracker s_postProcessLoopTimeTracker = new OperationTimeTracker();

        /// <summary>
        /// Makes the first worker run its loop body once even if isRunning is false. It is set true
        /// only in constructors, so later worker threads rely on isRunning alone.
        /// </summary>
        private bool _isFirstEntry = true;
        private readonly string _nameId = "";

        #endregion

        #region Member methods

        public PostProcessAnimatorController(ILogger logger)
        {
            _logger = logger.ForContext<PostProcessAnimatorController>();
            _isFirstEntry = true;
        }

        public PostProcessAnimatorController(string nameId)
        {
            _logger = Abstractions.Helper.Logger.GetLogger().ForContext<PostProcessAnimatorController>();
            _nameId = nameId;
            _isFirstEntry = true;
        }

        public void ConnectProgressor(IProgress<float> progressor)
        {
            _progressor = progressor;
        }

        public bool EnterClip(IClipPlayer clip)
        {
            // A player with no clips returns false at once, registering and starting nothing.
            if (!clip.HasClips()) return false;
            lock (_sceneLayersLock)
            {
                foreach (var animClip in clip.GetClips())
                {
                    // First avoid re-adding layers (in case of resuming previous animations)
                    var postLayer = sceneLayers.Find(e => e.animationClip == animClip);
                    // An already-entered clip is skipped whole, so entering a resumed clip again
                    // adds no layers for it.
                    if (postLayer != null)
                    {
                        _logger.Warning("[PostProcessManager] clip " + clip.name + " is already entered");
                        continue;
                    }

                    // Look for post process layers
                    foreach (var layer in animClip.layers)
                    {
                        if (layer.action == null) continue;
                        // Each IPostProcessable constraint yields its own layer; a layer that
                        // reports NotReady is dropped rather than queued.
                        foreach (var constraint in layer.action.GetFirstConstraintsWithInterface<IPostProcessable>())
                        {
                            var postProcessLayer = constraint.GetNewPostProcessLayer(animClip, layer, _logger);
                            if (postProcessLayer.GetStatus() != BasePostProcessLayer.ProcessStatus.NotReady)
                            {
                                sceneLayers.Add(postProcessLayer);
                                _areSceneLayersModified = true;
                            }
                        }
                    }
                }
            }

            // Look for PostProcessFilterClip on baked layers
            UpdateBakedProcessLayers(clip);

            // The flag may also be set by earlier edits the worker has not picked up yet, so a
            // call that added nothing can still start the worker and return true.
            if (_areSceneLayersModified)
            {
                PostProcessStart();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Manually check if should add a PostProcessFilterClip for any track of this clip (baked layers)
        /// </summary>
        /// <param name="clip"></param>
        public void UpdateBakedProcessLayers(IClipPlayer clip, bool doTriggerStart = false)
        {
            lock (_sceneLayersLock)
            {
                foreach (var animClip in clip.GetClips())
                {
                    // Look for BakedTimeActionInstanceLayer (only if layers count > 1)
                    for (int i = 0; i < animClip.layers.Count; i++)
                    {
                        // Index 0 is excluded, so a baked layer gets a filter only when it is not
                        // the clip's first layer, and only on ActorClip instances.
                        if (animClip.layers[i] is BakedTimeActionInstanceLayer && i > 0 && animClip is ActorClip)
                        {
                            // Only if not already added
                            if (sceneLayers.Find(e => CheckIfBakedLayerAlreadyAdded(e, animClip, animClip.layers[i]))
                                == null)
                            {
                                // New filter layers start at time zero.
                                var filterLayer =
                                    new PostProcessFilterClip(_logger, animClip, animClip.layers[i], TimeLong.zero);
                                    sceneLayers.Add(filterLayer);
                                    _areSceneLayersModified = true;
                            }
                        }
                    }
                }
            }
            // The worker is not started by default; EnterClip starts it itself after calling this.
            if (doTriggerStart && _areSceneLayersModified)
                PostProcessStart();
        }

        /// <summary>
        /// Only a baked post-process clip on the same clip and the same target layer counts as a
        /// match, so other layer kinds on that clip don't block adding a filter.
        /// </summary>
        private bool CheckIfBakedLayerAlreadyAdded(BasePostProcessLayer postLayer, AnimationClip animClip,
            BaseLayer bakedTargetLayer)
        {
            var processClip = postLayer as BasePostProcessBakedClip;
            if (processClip == null) return false;
            if (postLayer.animationClip != animClip) return false;
            if (processClip.bakedTargetLayer != bakedTargetLayer) return false;

            return true;
        }

        private void PostProcessStart()
        {
            // isRunning is set before the event, so an already-running worker wakes and keeps
            // looping.
            isRunning = true;
            _dataEvent.Set();
            // A thread is created only when none exists or the last one has ended; otherwise the
            // live worker picks up the change through the event and the flag.
            if (_solverThread == null || _solverThread.IsAlive == false)
            {
                // Blocks until any previous worker has released the exit semaphore, then installs
                // a zero-count one for the new thread to release.
                _exitSignal.Wait();
                _exitSignal = new SemaphoreSlim(0, 1);
                _solverThread = new Thread(() => PostProcessLoop());
                _solverThread.IsBackground = true;
                _solverThread.Priority = ThreadPriority.Highest;
                _solverThread.Start();
            }
        }

        public void LeaveClip(IClipPlayer clip)
        {
            lock (_sceneLayersLock)
            {
                foreach (var animClip in clip.GetClips())
                {
                    // Remove layers that use clip
                    var postLayers = sceneLayers.FindAll(e => e.animationClip == animClip);
                    foreach (var postLayer in postLayers)
                    {
                        // The event is not set here, so the worker drops these layers from its
                        // snapshot only when it next wakes, at the latest after its 1 s timeout.
                        postLayer.ClearClipReferences();
                        sceneLayers.Remove(postLayer);
                        _areSceneLayersModified = true;
                    }
                }
            }
        }

        public async Task LeaveAllClips()
        {
            lock (_sceneLayersLock)
            {
                sceneLayers.Clear();
                _areSceneLayersModified = true;
            }

            // Clearing the list and the flag lets the worker finish its cycle, take an empty
            // snapshot and exit. The await returns once it releases the exit semaphore, or at once
            // if no worker was ever started.
            isRunning = false;
            await WaitForExitAsync();
        }

        public void CurrentTimeChanged(TimeLong currentTime, bool isPlaying)
        {
            // Iterates sceneLayers without taking the lock.
            foreach (var layer in sceneLayers)
            {
                layer.CurrentTimeChanged(currentTime, isPlaying);
            }
        }

        public void RestartAllLayers()
        {
            foreach (var layer in sceneLayers)
            {
                layer.Restart();
            }

            // Restarting alone does not recompute; setting the event wakes the worker to do it.
            _dataEvent.Set();
        }

        public void ChangeRequest(BasePostProcessLayer postProcessLayer, Helper.TimeRangeLong changeTimeRange,
            bool inClipSpace = false)
        {
            // Matches by reference; an unregistered layer is logged and ignored.
            var postLayer = sceneLayers.Find(e => e == postProcessLayer);
            if (postLayer == null)
            {
                _logger.Warning(
                    $"[ChangeRequest] requested post process locomotion layer {postProcessLayer.guid} is not registered");
                return;
            }

            if (postLayer.ChangeRequest(changeTimeRange, inClipSpace))
            {
                _dataEvent.Set();
            }
        }

        public void ChangeRequest(AnimationClip animationClip, Helper.TimeRangeLong changeTimeRange,
            bool inClipSpace = false)
        {
            // Only the first layer found for the clip receives the request.
            var postLayer = sceneLayers.Find(e => e.animationClip == animationClip);
            if (postLayer != null)
            {
                if (postLayer.ChangeRequest(changeTimeRange, inClipSpace))
                {
                    // A change on a pass-0 layer is forwarded to every layer in the worker's
                    // snapshot, so later passes recompute the same range; layers added since the
                    // last snapshot are not reached.
                    if (postLayer.layerPass == 0)
                        foreach (var FilterLayer in _postProcessLayers)
                        {
                            FilterLayer.ChangeRequest(changeTimeRange, inClipSpace);
                        }

                    _dataEvent.Set();
                }
            }
        }

        public void ChangeRequest(BaseLayer layer, Helper.TimeRangeLong changeTimeRange, bool inClipSpace = false)
        {
            // Every layer whose source layers include the given layer gets the request, and the
            // worker is woken only if at least one accepts it.
            var postLayers = sceneLayers.FindAll(e => e._sourceLayers.Find(l => l == layer) != null);
            var anyChange = false;
            foreach (var postLayer in postLayers)
            {
                if (postLayer.ChangeRequest(changeTimeRange, inClipSpace))
                    anyChange = true;
            }

            if (anyChange)
            {
                _dataEvent.Set();
            }
        }

        private void PostProcessLoop()
        {
            // Each cycle waits for a wake-up or 1 s, then runs passes until no layer has work
            // left.
            while (isRunning || _isFirstEntry)
            {
                _isFirstEntry = false;
                _dataEvent.WaitOne(1000);
                _dataEvent.Reset();
                InProgress = true;
                progressFraction = 0;
                int reportCounter = 0;
                // Start progress tracker
                if (_progressor != null) _progressor.Report(progressFraction);

                _finishSignal = new SemaphoreSlim(0, 1);

                while (InProgress)
                {
                    s_postProcessLoopTimeTracker.Start();
                    var globalTotalFrames = 0;
                    var globalCurrentFrames = 0;
                    InProgress = false;
                    // Only one layer is advanced per pass: the first non-Ready layer whose
                    // RunMainPostProcessLoop returns true. Later layers are skipped because
                    // InProgress is now true; a layer returning false lets the next one try.
                    foreach (var pPLayer in _postProcessLayers)
                    {
                        if (!InProgress && pPLayer.GetStatus() != BasePostProcessLayer.ProcessStatus.Ready)
                        {
                            pPLayer._frameTimeTracker.Start();
                            if (pPLayer.RunMainPostProcessLoop())
                            {
                                pPLayer._frameTimeTracker.Stop();
                                // a Loop has been run at least once for a layer that has to be run again
                                InProgress = true;
                            }
                        }
                        // Frames are summed over all snapshot layers, whether or not they ran in
                        // this pass.
                        globalTotalFrames += pPLayer.totalFrames;
                        globalCurrentFrames += pPLayer.currentFrame;
                    }

                    // Check for dynamically added layers
                    if (_areSceneLayersModified)
                    {
                        // The snapshot is copied under the lock, and InProgress is forced on so
                        // that new layers get a pass.
                        lock (_sceneLayersLock)
                        {
                            _postProcessLayers = new List<BasePostProcessLayer>(sceneLayers);
                            _areSceneLayersModified = false;
                        }

                        InProgress = true;
                    } else if (globalTotalFrames == 0) // Double check
                    {
                        // When no layer has any frames, the cycle ends even if a layer asked to
                        // continue.
                        InProgress = false;
                    }

                    if (InProgress)
                    {
                        // The +1 keeps the divisor positive and the fraction below 1 until the
                        // final report; for example, 50 of 99 frames gives 50/100 = 0.5.
                        progressFraction = (float) globalCurrentFrames / (globalTotalFrames + 1);
                        // Update progressor
                        if (reportCounter++ >= 50)
                        {
                            // The counter is checked before it is incremented and reset after each
                            // report, so progress goes out on every 51st pass.
                            if (_progressor != null) _progressor.Report(progressFraction);
                            reportCounter = 0;
                        }

                        s_postProcessLoopTimeTracker.Stop();
                    }
                    else
                    {
                        s_postProcessLoopTimeTracker.Stop();
                    }
                }

                // When the passes end, progress is forced to 1 and waiters on this cycle's finish
                // semaphore are released.
                progressFraction = 1;
                if (_progressor != null) _progressor.Report(progressFraction);
                _finishSignal.Release();
                // The worker stops itself only when no edits are pending and its snapshot is
                // empty; otherwise it waits for the next wake-up.
                if (_areSceneLayersModified == false && _postProcessLayers.Count == 0)
                {
                    isRunning = false;
                }
            }
            // Released only after the loop has exited; WaitForExit, WaitForExitAsync and
            // PostProcessStart wait on it.
            _exitSignal.Release();
        }

        public void StopRunning()
        {
            // Only clears the flag. The worker exits after its current cycle, which can include
            // the 1 s wait.
            isRunning = false;
        }

        public async Task WaitForFinishAsync()
        {
            // Awaits the finish semaphore that is current at call time; the worker replaces it
            // every cycle.
            await _finishSignal.WaitAsync();
        }
        
        public void WaitForExit()
        {
            // Taken and then given back at once, so the semaphore stays available to other waiters
            // and to PostProcessStart.
            _exitSignal.Wait();
            _exitSignal.Release();
        }
        
        public async Task WaitForExitAsync()
        {
            await _exitSignal.WaitAsync();
            _exitSignal.Release();
        }

        public bool GetProcessingStats(AnimationClip clip, out int currentFrame, out int totalFrames)
        {
            // Returns false whenever the worker is not flagged as running, even if layers are
            // registered.
            if (!isRunning)
            {
                currentFrame = 0;
                totalFrames = 0;
                return false;
            }

            // Stats come from the first layer registered for the clip.
            var postClip = sceneLayers.Find(e => e.animationClip == clip);
            if (postClip != null)
            {
                currentFrame = postClip.currentFrame;
                totalFrames = postClip.totalFrames;
                return true;
            }
            else
            {
                currentFrame = 0;
                totalFrames = 0;
                return false;
            }
        }

        public void Dispose()
        {
            // Returns without waiting for the worker; WaitForExit does that. Setting the flag
            // makes a live worker take the empty snapshot and stop.
            StopRunning();
            _postProcessLayers = new List<BasePostProcessLayer>();
            lock (_sceneLayersLock)
            {
                sceneLayers.Clear();
                _areSceneLayersModified = true;
            }
        }

        #endregion
    }
}
