/*
 * Records live input frames into the live actions paired with input devices, spreading the work
 * over up to three background threads. StartRecording keeps only devices whose live action is
 * manually paired, has a recorded action and no own solver, catches each one up on its history
 * frames, and starts the threads. A device at index i in the accepted list belongs to thread i
 * modulo the thread count. AddJob wakes the owning thread, which swaps that device's queues,
 * records each frame at its time since the action's base timestamp, and runs the solvers.
 * PrepareToStopRecording only raises a flag: a thread ends processing and sets recordingEvent once
 * no synced action is still recording, and StopRecording waits for that event before joining the
 * threads.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Threading;using Entities.Animation;using Entities.Animation.Actions;using Entities.Animation.Actions.LiveActions;using Entities.Animation.Layers;using Entities.Components;using Entities.Components.LiveInput;using Entities.Components.Reference;using Entities.Helper;using Entities.Persistence;using EntityMathematics;using System.Diagnostics;using Entities.JalvorixCaptureTools.InputFrameBuffers;using MessagePack;using Serilog;using EntityTypes;namespace Entities.Persistence{public class WorldRecorder
{private ILogger logger;private const int NUMBER_OF_THREADS=3;[IgnoreMemberAttribute]private RecordingDurationProvider recordingDuration;[IgnoreMemberAttribute]private TimeLong startLocalTime=TimeLong.zero;[IgnoreMemberAttribute]protected bool isProcessing{get;private set;}[IgnoreMemberAttribute]protected bool isPendingStop{get;private set;}[IgnoreMemberAttribute]internal AutoResetEvent recordingEvent{get;private set;}=new AutoResetEvent(false);[IgnoreMemberAttribute]protected Thread[]recorderThreads{get;private set;}[IgnoreMemberAttribute]protected AutoResetEvent[]recorderResetEvents{get;private set;}[IgnoreMemberAttribute]protected World recorderWorld{get;private set;}[IgnoreMemberAttribute]private List<string>inputDevicesIDs=new List<string>();
// we should have every reference through the input device ID
[IgnoreMemberAttribute]private List<LiveInputFrameBuffer>inputDevicesJobs=new List<LiveInputFrameBuffer>();
/// <summary>
/// Taken by GetJobsCount while it sums pending jobs over the accepted devices.
/// </summary>
[IgnoreMemberAttribute]private object inputDevicesJobsLock=new object();
[IgnoreMemberAttribute]public TimeLong lastProcessedTime=TimeLong.zero;[IgnoreMemberAttribute]public TimeLong lastTimeStamp=TimeLong.zero;
/// <summary>
/// Counts inputDevicesIDs, a list separate from the device buffers that StartRecording accepts.
/// </summary>
public int GetInputDeviceCount(){return inputDevicesIDs.Count;}
public int GetJobsCount(){var result=0;lock(inputDevicesJobsLock){foreach(var inputDevice in inputDevicesJobs){result+=inputDevice.GetPendingJobsCount();}}
return result;}
/// <summary>
/// Constructor, called from within the inputRecord method of a Newton. Network-version
/// </summary>
public WorldRecorder(ILogger logger,RecordingDurationProvider recordingDuration,TimeLong startLocalTime){this.logger=logger.ForContext<WorldRecorder>();this.startLocalTime=startLocalTime;this.recordingDuration=recordingDuration;}
/// <summary>
/// One reset event is made for every possible thread, three in all, even when fewer threads start,
/// because AddJob and each thread look these events up by thread index.
/// </summary>
public void StartRecording(World originWorld,List<LiveInputFrameBuffer>inputDevices){recorderWorld=originWorld;isPendingStop=false;recordingEvent.Reset();recorderResetEvents=new AutoResetEvent[NUMBER_OF_THREADS];for(var i=0;i<NUMBER_OF_THREADS;i++){recorderResetEvents[i]=new AutoResetEvent(false);}
// The list is rebuilt here, so a device's index, and with it the thread that handles it, depends
// on the order of the accepted devices in inputDevices.
inputDevicesJobs=new List<LiveInputFrameBuffer>();var numberOfDevices=0;foreach(var inputDevice in inputDevices){var recordedRigAction=originWorld.GetLiveActionByDeviceID(inputDevice.deviceID);
// Waiting for the frame cache first means the history replay below records into a prepared action.
if(recordedRigAction!=null&&originWorld.IsLiveActionManuallyPaired(recordedRigAction)&&recordedRigAction.HasRecordedAction()&&!recordedRigAction.hasOwnSolver){recordedRigAction.WaitForPreparingFrameCache();inputDevicesJobs.Add(inputDevice);inputDevice.SetSyncedEntityAndAction(recordedRigAction.GetSyncedLiveEntity(),recordedRigAction);
// Frames from before this call are replayed at their offset from syncTime with full weight, so a
// frame at base plus 40 ms is recorded at 40 ms.
TimeLong syncTime=recordedRigAction.recordingBaseTimestamp;var unprocessedPastFrames=inputDevice.GetHistoryFrames(syncTime);foreach(var pastFrame in unprocessedPastFrames){inputDevice.UpdateLiveInputComponentAndFrame(recordedRigAction.GetSyncedLiveEntity());recordedRigAction.RecordInputFrameDirect(pastFrame,pastFrame.TimeStamp-syncTime,1);}
// Solvers run once, after the whole history is replayed rather than per frame.
recordedRigAction.OnUpdateFromLatestLiveFrame();
// we want to set the solver for these mapped-solved properties to the world (live)
if(recordedRigAction.GetSyncedLiveEntity().TryGetComponentWithInterface(out BaseLiveInputComponent liveInputComponent))
{recorderWorld.UpdateCoilProFromLiveInput(liveInputComponent,recordedRigAction,false);}
numberOfDevices++;}}
// For example, five accepted devices start three threads and two devices start two. With none, no
// thread starts and recordingEvent is set at once, so StopRecording does not wait for its timeout.
var threadCount=Math.Min(NUMBER_OF_THREADS,numberOfDevices);if(threadCount==0){recordingEvent.Set();//finish recording process
return;}
// threadId is a fresh copy on each pass, so every lambda captures its own index.
recorderThreads=new Thread[threadCount];for(var i=0;i<threadCount;i++){var threadId=i;recorderThreads[threadId]=new Thread(()=>InputDeviceJobsProcessing(threadId,recorderResetEvents[threadId]));}
// isProcessing is set before any thread starts, so the thread loops do not exit at once.
// Background threads do not keep the process alive.
isProcessing=true;foreach(var recorderThread in recorderThreads){recorderThread.IsBackground=true;recorderThread.Start();}}
/// <summary>
/// Called by input devices
/// </summary>
/// <param name="deviceID"></param>
public void AddJob(string deviceID){if(!isProcessing)return;var deviceIndex=inputDevicesJobs.FindIndex(e=>e.deviceID==deviceID);if(deviceIndex<0)return;// find the thread which is handling this device
// With three threads, the device at index 4 wakes thread 1. This is the same modulo rule that
// IsThreadDataReady uses.
int threadIndex=deviceIndex%recorderThreads.Length;recorderResetEvents[threadIndex].Set();}
/// <summary>
/// Called to prepare to stopping recording process.
/// </summary>
public void PrepareToStopRecording(){isPendingStop=true;}
/// <summary>
/// Called to stop recording process. Called from outside recorder.
/// </summary>
public void StopRecording(){
// Waits up to one second for a thread to report that recording is finished. Clearing isProcessing
// afterwards makes any thread still looping leave, so the joins below can return.
recordingEvent.WaitOne(1000);if(isProcessing){isProcessing=false;
}
// wait for all threads to finish
if(recorderThreads!=null)foreach(var recorderThread in recorderThreads){recorderThread.Join();}
recorderThreads=null;recorderWorld=null;}
/// <summary>
/// Called from Recorder.Merge()
/// Merge all recorded actions (coil01-clips) to another Newton (recordingEntities),
/// to keep original one (originPlayableEntities) integrate.
/// </summary>
public void ApplyRecordedLiveLayerIntoANewLayer(BaseTimeActionLayer liveClipLayer,ActorClip newActorClip // Coil01Clip
){var stopWatch=Stopwatch.StartNew();var recordedLiveAction=liveClipLayer.typedAction as BaseLiveAction;if(recordedLiveAction!=null&&!recordedLiveAction.IsRecordedActionNotEmpty()){logger.Warning($"Recorded action for {recordedLiveAction} is empty and will be excluded from the recorded clip.");return;}
// A null action falls to the error log. Otherwise a layer named after the action is added to the
// clip before the recorded data is applied over recordingDuration.
if(recordedLiveAction!=null){var layer=new TimeActionInstanceLayer(recordedLiveAction.name);newActorClip.AddLayer(layer);var action=layer.typedAction;
// Update Action AnimationTarget (when opening a project, pose data does not recreated until gameobject freeze
// until new animation is applied
action.animatables[0].target.component=newActorClip.mainTarget.component;
// Apply saved live data into the new action

recordedLiveAction.ApplyRecordedActionIntoANewLayerAction(newActorClip,layer,action,recordingDuration.duration);
// Animatables are cloned from the source layer only after the recorded data has been applied.
layer.CloneAnimatables(liveClipLayer);logger.Information($"Apply Recorded Action {recordedLiveAction.name} time - {stopWatch.ElapsedMilliseconds} ms");}
else{logger.Error($"Not able to apply recording into a new layer: {recordedLiveAction}:{(recordedLiveAction?.HasRecordedAction().ToString()??"<NULL>")}:{(recordedLiveAction?.IsRecordedActionNotEmpty().ToString()??"<NULL>")}");}}
/// <summary>
/// A thread counts as ready only when all of its devices are ready, and a thread with no devices
/// counts as ready.
/// </summary>
private bool IsThreadDataReady(int id){
// for each thread j, it processes inputDevicesJobs with index i % NUMBER_OF_THREADS == j
for(var i=0;i<inputDevicesJobs.Count;i++){if(i%recorderThreads.Length!=id)continue;if(!inputDevicesJobs[i].IsDataReady()){return false;}}
return true;}
/// <summary>
/// Jobs with no synced action are ignored, so processing counts as finished once no synced action
/// is still recording.
/// </summary>
private bool CheckIfProcessingIsFinished(){for(var i=0;i<inputDevicesJobs.Count;i++){var inputJob=inputDevicesJobs[i];if(inputJob.syncedLiveAction!=null&&inputJob.syncedLiveAction.isRecording)return false;}
return true;}
/// <summary>
/// Until this thread's data is ready, it waits up to 10 ms for an AddJob signal, and on each
/// timeout it checks whether a pending stop can complete.
/// </summary>
private void InputDeviceJobsProcessing(int id,AutoResetEvent dataEvent){while(isProcessing){if(!IsThreadDataReady(id)){if(dataEvent.WaitOne(10)==false){if(isPendingStop&&CheckIfProcessingIsFinished()){isPendingStop=false;isProcessing=false;recordingEvent.Set();}}
continue;}
for(var i=0;i<inputDevicesJobs.Count;i+=1)
{if(i%recorderThreads.Length!=id)continue;var job=inputDevicesJobs[i];if(!job.IsDataReady()||job.syncedLiveAction==null)continue;var liveAction=job.syncedLiveAction;if(!liveAction.isRecording)continue;job.SwapQueues();
// Frames earlier than the base timestamp are clamped to zero and are not recorded. In PendingStop,
// the first frame past the duration is blended: with a duration of 10 s, a previous frame at 9.9 s
// and this frame at 10.1 s, normalizedAmount is 0.5 and the frame is recorded at 10 s. Recording
// then ends, and the rest of the queue is dropped.
var count=job.GetReadQueueCount();for(var frameIndex=0;frameIndex<count;frameIndex++){var frame=job.GetReadQueueFrameByIndex(frameIndex);var isElapsedTimeNegative=false;var elapsedTime=frame.TimeStamp-liveAction.recordingBaseTimestamp;if(elapsedTime<TimeLong.zero){isElapsedTimeNegative=true;elapsedTime=TimeLong.zero;}
if(liveAction.recordingPhase==BaseLiveAction.RecordingPhase.PendingStop&&elapsedTime>recordingDuration.duration)
{var timeBeforeLastFrame=liveAction.LastHardwareTimestamp-liveAction.recordingBaseTimestamp;var normalizedAmount=timeBeforeLastFrame>TimeLong.zero
?
(recordingDuration.duration-timeBeforeLastFrame).GetSecondsDouble()/(elapsedTime-timeBeforeLastFrame).GetSecondsDouble():0;if(normalizedAmount>0)
{job.UpdateLiveInputComponentAndFrame(liveAction.GetSyncedLiveEntity());
// set last keys to the duration
liveAction.RecordInputFrameDirect(frame,recordingDuration.duration,normalizedAmount);}
// finish recording
liveAction.SetRecordingPhase(BaseLiveAction.RecordingPhase.NoRecording);break;}
if(!isElapsedTimeNegative)
{liveAction.averageRealHardwareStep=Mathf.Lerp(liveAction.averageRealHardwareStep,(frame.TimeStamp-liveAction.LastHardwareTimestamp).GetSeconds(),0.5f);
// LastHardwareTimestamp is updated only after the step is computed, so the next gap is measured
// from this frame.
liveAction.LastHardwareTimestamp=frame.TimeStamp;liveAction.LastSystemAlignedStamp=liveAction.LastSystemTimestamp;job.UpdateLiveInputComponentAndFrame(liveAction.GetSyncedLiveEntity());liveAction.RecordInputFrameDirect(frame,elapsedTime,1.0);}}
// process solvers for finished queue
liveAction.OnUpdateFromLatestLiveFrame();

// Devices whose entity has no live input component skip the world update.
if(!(job.syncedLiveEntity.TryGetComponentWithInterface(out BaseLiveInputComponent liveInputComponent))) continue;
// we want to set the solver for these mapped-solved properties to the world (live)
recorderWorld.UpdateCoilProFromLiveInput(liveInputComponent,liveAction,false);}
// Checking again after each pass lets a pending stop complete without waiting for a 10 ms timeout,
// and setting recordingEvent releases StopRecording.
if(isPendingStop&&CheckIfProcessingIsFinished()){isPendingStop=false;isProcessing=false;recordingEvent.Set();}}
logger.Information($"input device jobs processing for {id} is finished");}
public class TemplateRecordData{public BaseLiveAction action{get;private set;}public World newton{get;private set;}}}}
