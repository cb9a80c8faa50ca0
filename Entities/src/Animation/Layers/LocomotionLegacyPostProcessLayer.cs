/*
 * Rebuilds a humanoid's hip and foot curves during a frame-by-frame post-process pass, so that
 * locked feet stay planted while the hip moves. OnStartPostProcess finds the hip and both feet,
 * reads each foot's lock curve through the layer's curve shortcuts, and resets all per-pass state.
 * OnPostProcessFrame then moves a simulated hip by the motion implied by the locked feet, keys
 * that hip into _hipCurve in pelvis space, and lets each ContactEntity write plant keys when its
 * lock ends. OnEndPostProcess stores the curves in the constraint container under fixed names and
 * smooths the hip curve, but only for a completed pass. Start must run before any frame, because
 * _contacts and _hipCurve are shared across these calls.
 */
using System;
using System.Linq;
using System.Numerics;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Constraints;
using Entities.Animation.Layers.PostProcess;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using Serilog;

namespace Entities.Animation.Layers
{
	public class LocomotionLegacyPostProcessLayer : BasePostProcessLocomotionLayer<LocomotionLegacyRuntimeData>
	{
		/// <summary>
		/// Minimum gap in frames before a hip snap moves its start back to the frame of the
		/// shortest foot distance or to the last lock release.
		/// </summary>
		private const int LEAST_FRAMES_UNSNAP = 25;
		/// <summary>
		/// Indexes into _contacts, matching the order in which OnStartPostProcess builds the array.
		/// </summary>
		private const int LEFTFOOT = 0;
		private const int RIGHTFOOT = 1;

		private Vector3Curve _hipCurve = null;
		private Components.HumanoidComponent _humanoid;
		private Entity _hip;
		private Vector3 _hipPosition;
		private Vector3 _hipVelocity;
		/// <summary>
		/// While a frame is being processed this still holds the previous frame's state; it is
		/// updated only near the end of OnPostProcessFrame.
		/// </summary>
		private LockState _lockstate;
		/// <summary>
		/// Frame index where the next EvenSnap range begins.
		/// </summary>
		private int _lastlockframe;
		/// <summary>
		/// OnStartPostProcess resets this to 0.1, so 0.08 applies only before the first pass
		/// starts.
		/// </summary>
		private float _ankleSphereRadius = 0.08f;
		private int _shortestfootindex;
		private int _lastcontactindex;
		/// <summary>
		/// Animated hip position from the previous frame, used to move the hip when no foot is
		/// locked.
		/// </summary>
		private Vector3 _hipModelPrevPosition = Vector3.Zero;

		private bool _initializationComplete;

		private enum LockState
		{
			NONE,
			LEFTFOOT,
			RIGHTFOOT,
			LEFTANDRIGHTFOOT
		}

		/// <summary>
		/// Per-foot state: the simulated foot position on the ground, lock edge flags, and the
		/// curves that receive plant keys.
		/// </summary>
		private class ContactEntity
		{
			public string Label { get; set; }
			public Entity root { get; set; }
			public Entity entity { get; set; }
			public FloatCurve lockCurve { get; set; }

			public Vector3Curve positionCurve { get; set; }
			public Vector3Curve orientationCurve { get; set; }

			public Vector3 rootPosition;
			public Vector3 position;
			public Vector3 hipTranslation;

			/// <summary>
			/// Vector from the upper-leg root to the foot as of the previous frame, compared with
			/// the current one to get the ankle-sphere angle.
			/// </summary>
			public Vector3 ContactDirection;

			public Vector3 ModelPosition
			{
				get
				{
					return this.entity.transform.position;
				}
			}

			public Quaternion ModelRotation
			{
				get
				{
					return this.entity.transform.rotation;
				}
			}

			public Vector3 ModelRootPosition
			{
				get
				{
					return this.root.transform.position;
				}
			}

			public bool Locked { get; set; }
			/// <summary>
			/// lockedStarted and lockedFinished are edge flags, recomputed every frame from the
			/// previous and current Locked values.
			/// </summary>
			public bool lockedStarted { get; set; }
			public bool lockedFinished { get; set; }

			public TimeLong lockstartTime;
			public Vector3 lockPositionStart;
			internal Vector3 _currentHip2Contact;

			/// <summary>
			/// At most one action runs per call: a lock start only records its start, and a lock
			/// finish writes keys.
			/// </summary>
			public void HandleLocks(TimeLong time, Components.TransformComponent parent, bool lastframe = false)
			{
				if (lockedStarted)
				{
					BeginLock(time);
					return;
				}

				if (lockedFinished)
				{
					PlantLockKeys(time, parent, lastframe);
					return;
				}
			}

			/// <summary>
			/// The key's Y component is used as a lift flag: 1 marks the edges of a lock and 0
			/// marks the planted span. The position is the midpoint of the lock start and the
			/// current simulated position, converted into the parent's space.
			/// </summary>
			internal void PlantLockKeys(TimeLong time, Components.TransformComponent parent, bool lastframe = false)
			{
				// Convert into local
				Vector3 modelposition = (lockPositionStart + position) / 2;

				Quaternion parentrotationinverse = Quaternion.Inverse(parent.rotation);
				modelposition = parentrotationinverse.MultiplyWithVector(modelposition) - parent.position;
				Vector3 localEuler = (parentrotationinverse * entity.transform.rotation).ToEuler();
				// Only the Y Euler component is kept, so the plant stores heading alone.
				localEuler.Z = 0;
				localEuler.X = 0;

				float diff = (time - lockstartTime).GetSeconds();
				// A lock with zero or negative length writes no keys.
				if (diff <= 0)
					return;

				if (diff > 0.5f)
					diff = 0.5f;

				const double MINIMIZE_INTERPOLATION = 0.1;

				// The margin is 0.1 clamped into [0.1·diff, 0.45·diff]. With diff capped at 0.5 it
				// stays 0.1 for diff ≥ 0.2223; for diff 0.1 it becomes 0.045.
				var timeToMiddle = new TimeLong(Mathf.Clamp(MINIMIZE_INTERPOLATION, MINIMIZE_INTERPOLATION * diff, (1 - MINIMIZE_INTERPOLATION) / 2 * diff));
				TimeLong startTime = lockstartTime + timeToMiddle;
				TimeLong endTime = time - timeToMiddle;

				// A lock that starts after minimalTime gets a lifted key, then a planted key at
				// startTime. An earlier lock gets one planted key at zero, unless a key already
				// sits there.
				if (lockstartTime >= LocomotionLegacyPostProcessLayer.minimalTime)
				{
					modelposition.Y = 1;
					positionCurve.AddKey(lockstartTime, modelposition);
					modelposition.Y = 0;
					positionCurve.AddKey(startTime, modelposition);
					orientationCurve.AddKey(lockstartTime, localEuler);
				}
				else if (positionCurve.keyCount == 0 || positionCurve.GetKeyTime(0) != TimeLong.zero)
				{
					modelposition.Y = 0;
					positionCurve.AddKey(TimeLong.zero, modelposition);
					orientationCurve.AddKey(TimeLong.zero, localEuler);
				}

				// On the last frame the lock closes with a planted key only. Otherwise it gets a
				// planted key at endTime and a lifted key at time.
				if (lastframe)
				{
					modelposition.Y = 0;
					positionCurve.AddKey(time, modelposition);
					orientationCurve.AddKey(time, localEuler);
				}
				else if (time > lockstartTime && time > LocomotionLegacyPostProcessLayer.minimalTime)
				{
					modelposition.Y = 0;
					positionCurve.AddKey(endTime, modelposition);
					modelposition.Y = 1;
					positionCurve.AddKey(time, modelposition);
					orientationCurve.AddKey(time, localEuler);
				}
			}

			internal void BeginLock(TimeLong time)
			{
				lockstartTime = time;
				// position here is the simulated foot position computed earlier in this frame.
				lockPositionStart = position;
			}

		}

		private ContactEntity[] _contacts;

		protected Constraints.LocomotionLegacyConstraint locomotionLegacyConstraint { get; private set; } = default;

		protected Constraints.TimeConstraintContainer constraintContainer { get; private set; } = default;

		private Vector3 _snapMove = Vector3.Zero;
		private float _shortestfootposition = float.MaxValue;
		/// <summary>
		/// Lock curves are never sampled before this time, and locks that start before it are keyed
		/// from zero.
		/// </summary>
		private static TimeLong minimalTime { get { return new TimeLong(1, 100); } }      //0.01f
		protected override bool canStartPostProcessFromControlPoint { get { return false; } }

		public LocomotionLegacyPostProcessLayer(ILogger logger, Animation.IPostProcessable constraint, AnimationClip parentClip, BaseLayer targetlayer, LocomotionLegacyRuntimeData runtimeData) : base(logger, constraint, parentClip, targetlayer, runtimeData)
		{
			locomotionLegacyConstraint = constraint as Constraints.LocomotionLegacyConstraint;
			// The container is looked up by the constraint's guid; ReplaceCurve and IsCurveEmpty
			// both work on it.
			constraintContainer = locomotionLayer.typedAction.GetConstraintContainerById(locomotionLegacyConstraint.guid) as Constraints.TimeConstraintContainer;

		}

		/// <summary>
		/// The stored curve is swapped only when it is a different instance: the old one is removed
		/// and the new one added under the same path.
		/// </summary>
		private void ReplaceCurve(string path, IAnimationCurve curve)
		{
			var existingCurve = constraintContainer.xCurves.GetCurve(path);
			if (existingCurve != curve)
			{
				constraintContainer.xCurves.RemoveCurveIfExists(path);
				constraintContainer.xCurves.AddCurve(path, curve);
			}


		}

		private bool IsCurveEmpty(string path)
		{
			var existingCurve = constraintContainer.xCurves.GetCurve(path);
			return existingCurve == null || existingCurve.keyCount == 0;
		}

		protected override void OnStartPostProcess(int startFrame, int totalFrames, TimeLong time, BaseRuntimeData runtimeData)
		{
			// Cleared first so that an early return below leaves every frame idling.
			this._initializationComplete = false;

			_humanoid = locomotionLegacyConstraint.constrainedComponent.GetReferencedComponent(this.animatables.ToArray());

			// Index 0 is left and index 1 is right; each foot's root is its upper leg.
			_contacts = new ContactEntity[] {
					new ContactEntity() { Label = "Left Foot" , entity = this._humanoid.leftfoot.entity, root = this._humanoid.leftupperleg.entity},
					new ContactEntity() {  Label = "Right Foot" ,entity = this._humanoid.rightfoot.entity, root = this._humanoid.rightupperleg.entity}
				};

			_hip = this._humanoid.hip.entity;
			_hipCurve = new Vector3Curve(totalFrames, CurveKeyType.SMALL, true);

			for (int i = 0; i < this._contacts.Length; i++)
			{
				ContactEntity contact = this._contacts[i];
				CurveReference cr = locomotionLayer.curveShortcuts.FirstOrDefault((c) => { return c.Label == contact.Label; });
				// A missing shortcut label stops setup here, which leaves _initializationComplete
				// false.
				if (cr == null)
				{
					logger.Warning("shortcut label not found: " + contact.Label);
					return;
				}
				contact.lockCurve = locomotionLayer.typedAction.fCurves.GetCurve(cr.FullPath) as FloatCurve;
				contact.position = _contacts[i].ModelPosition;
				// Simulated feet live on the ground plane, so Y is zeroed.
				contact.position.Y = 0;
				contact.rootPosition = _contacts[i].ModelRootPosition;
				contact.ContactDirection = _contacts[i].ModelPosition - _contacts[i].ModelRootPosition;
				// Sampling just after time makes a lock key set exactly at the start count, giving
				// the frame loop a correct state to compare against.
				contact.Locked = _contacts[i].lockCurve.Evaluate(time + minimalTime) > 0;
				contact.lockPositionStart = _contacts[i].position;
				contact.lockedStarted = false;
				contact.lockedFinished = false;
				contact.lockstartTime = time;
				contact.positionCurve = new Vector3Curve(totalFrames, CurveKeyType.SMALL, true);
				contact.orientationCurve = new Vector3Curve(totalFrames, CurveKeyType.SMALL, true);
			}

			this._hipPosition = this._hip.transform.position;
			this._hipVelocity = Vector3.Zero;
			this._ankleSphereRadius = 0.1f;
			this._hipModelPrevPosition = this._hip.transform.position;

			this._lastlockframe = 0;
			this._lastcontactindex = 0;
			this._lockstate = LockState.NONE;
			this._snapMove = Vector3.Zero;
			this._shortestfootposition = float.MaxValue;
			this._shortestfootindex = 0;
			this._initializationComplete = true;

			if (locomotionLegacyConstraint != null)
			{
				// isPostProcessing is raised only when no hip curve has been stored yet.
				bool isHipCurveEmpty = IsCurveEmpty("hipPosition");
				if (isHipCurveEmpty)
				{
					locomotionLegacyConstraint.isPostProcessing = true;
				}
			}
		}

		protected override void OnPostProcessFrame(int currentFrame, TimeLong time, TimeFrameRate postProcessRate)
		{
			if (!_initializationComplete)
				{
					SetStatus(BasePostProcessLayer.ProcessStatus.Idling);
					if (locomotionLegacyConstraint != null)
					{
						locomotionLegacyConstraint.isPostProcessing = false;
					}

					return;
				}

			// Simulated hip from the previous frame; the difference from it gives _hipVelocity.
			Vector3 prevPosition = this._hipPosition;
			Vector3 hipPosition = this._hip.transform.position;

			for (int i = 0; i < _contacts.Length; i++)
			{
				bool locked = false;
				ContactEntity contact = this._contacts[i];
				// Before a foot's first lock key the foot counts as unlocked, and sampling never
				// goes below minimalTime.
				if (contact.lockCurve.keyCount > 0 && time >= contact.lockCurve.GetKeyTime(0))
					locked = contact.lockCurve.Evaluate(TimeLong.Max(minimalTime, time)) > 0;
				contact.lockedStarted = locked && !contact.Locked;
				contact.lockedFinished = !locked && contact.Locked;
				contact.Locked = locked;

				// hipTranslation is how far the hip moved relative to this foot: the previous
				// simulated offset against the current animated offset.
				Vector3 prevHip2Contact = _hipPosition - contact.position;
				contact._currentHip2Contact = hipPosition - contact.ModelPosition;
				contact.hipTranslation = contact._currentHip2Contact - prevHip2Contact;

				//ankle sphere
				var conDir = contact.ContactDirection;
				var currentDir = contact.ModelPosition - contact.ModelRootPosition;
				// Ankle sphere: as the leg swings, the hip rolls over a sphere of
				// _ankleSphereRadius. The angle is in degrees, and Deg2Rad converts it to
				// radians, giving arc length = angle × radius.
				float angle = currentDir.Angle(conDir);
				// A zero angle is skipped so that a zero-length cross product is never normalized.
				if (angle > float.Epsilon)
				{
					// With an angle of 10° and a radius of 0.1, the roll adds about 10·0.01745·0.1
					// ≈ 0.0175 in a horizontal direction.
					var dir = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, Vector3.Cross(currentDir, conDir))) * angle * Mathf.Deg2Rad * _ankleSphereRadius;
					contact.hipTranslation += dir;

				}

				contact.ContactDirection = currentDir;
			}

			Vector3 hipTranslation = hipPosition - this._hipModelPrevPosition;

			LockState lockstate = _lockstate;
			ContactEntity leftContact = _contacts[LEFTFOOT];
			ContactEntity rightContact = _contacts[RIGHTFOOT];

			// With both feet locked, X and Z are averaged and Y takes the larger rise. Left Y 0.02
			// and right Y −0.01 give 0.02.
			if (leftContact.Locked && rightContact.Locked)
			{
				Vector3 hipTran = (leftContact.hipTranslation + rightContact.hipTranslation) / 2;
				float min = Mathf.Max(leftContact.hipTranslation.Y, rightContact.hipTranslation.Y);
				hipTran.Y = min;
				this._hipPosition += hipTran;
				lockstate = LockState.LEFTANDRIGHTFOOT;
			}
			else
			{
				if (leftContact.Locked)
				{
					this._hipPosition += leftContact.hipTranslation;
					lockstate = LockState.LEFTFOOT;
				}
				else if (rightContact.Locked)
				{
					this._hipPosition += rightContact.hipTranslation;
					lockstate = LockState.RIGHTFOOT;
				}
				else
				{
					this._hipPosition += hipTranslation;
					lockstate = LockState.NONE;
				}

				// With one or no foot locked, X and Z drift 2% toward the animated hip on every
				// frame. A simulated X of 1.0 and an animated X of 2.0 give 1.02.
				float hipX = Mathf.Lerp(this._hipPosition.X, hipPosition.X, 0.02f);
				float hipZ = Mathf.Lerp(this._hipPosition.Z, hipPosition.Z, 0.02f);
				this._hipPosition.X = hipX;
				this._hipPosition.Z = hipZ;
			}

			this._hipVelocity = this._hipPosition - prevPosition;


			for (int i = 0; i < _contacts.Length; i++)
			{
				ContactEntity contact = this._contacts[i];
				// Feet are re-derived from the new simulated hip and this frame's offsets.
				contact.position = this._hipPosition - contact._currentHip2Contact;
				contact.rootPosition = this._hipPosition - contact.ContactDirection;
			}

			//SNAP sinle legs together on peak
			if (lockstate == LockState.LEFTANDRIGHTFOOT)
			{
				if (leftContact.position.Y < rightContact.position.Y)
				{
					rightContact.position.Y -= leftContact.position.Y;
					this._snapMove.Y = -leftContact.position.Y;
					leftContact.position.Y = 0;
				}
				else
				{
					leftContact.position.Y -= rightContact.position.Y;
					rightContact.position.Y = 0;
					this._snapMove.Y = -leftContact.position.Y;
				}
			}
			else
			{
				// Entering a single-foot lock records how far that foot sits off the ground.
				if (this._lockstate != LockState.LEFTFOOT && lockstate == LockState.LEFTFOOT)
				{
					this._snapMove.Y = -leftContact.position.Y;
				}
				else if (this._lockstate != LockState.RIGHTFOOT && lockstate == LockState.RIGHTFOOT)
				{
					this._snapMove.Y = -rightContact.position.Y;
				}
			}

			for (int i = 0; i < _contacts.Length; i++)
			{
				this._contacts[i].position.Y = 0;
			}

			// Uses the previous frame's state: a locked hip is raised by the sphere radius, and an
			// unlocked hip keeps its animated height.
			float hipY = this._lockstate != LockState.NONE ? this._hipPosition.Y + _ankleSphereRadius : hipPosition.Y;

			Components.TransformComponent pelvis = _hip.transform.parent;
			Vector3 hipPosi = new Vector3(this._hipPosition.X, hipY, this._hipPosition.Z);

			// Same world-to-parent conversion as PlantLockKeys.
			Vector3 modelhippos = Quaternion.Inverse(pelvis.rotation).MultiplyWithVector(hipPosi) - pelvis.position;

			// One key per frame, so EvenSnap can treat frame numbers as key indexes.
			this._hipCurve.AddKey(time, modelhippos);

			//snap hips
			if (_hipVelocity.Y > 0.01f && currentFrame - 1 - _lastlockframe > 1)
			{
				if ((currentFrame - _lastlockframe) > LEAST_FRAMES_UNSNAP && this._shortestfootindex > _lastlockframe)
				{

					_lastlockframe = this._shortestfootindex;
				}
				else if (_lockstate == LockState.NONE && currentFrame - _lastcontactindex > LEAST_FRAMES_UNSNAP && this._lastcontactindex > _lastlockframe)
				{
					this._lastlockframe = this._lastcontactindex;
				}

				Vector3 snapv = new Vector3(0, _hipVelocity.Y, 0);
				// Spreads the hip's vertical velocity over the keys from _lastlockframe to the
				// previous frame.
				EvenSnap(this._hipCurve, this._lastlockframe, currentFrame - 1, snapv);
				this._lastlockframe = currentFrame;
				this._snapMove = Vector3.Zero;
				this._shortestfootposition = float.MaxValue;
			}

			// Records the frame where the feet went from some lock to none.
			if (lockstate == LockState.NONE && _lockstate != LockState.NONE)
			{
				this._lastcontactindex = currentFrame;
			}

			this._lockstate = lockstate;

			// Tracks the frame with the closest feet since the last snap reset
			// _shortestfootposition.
			float footDistance = Vector3.Distance(leftContact.position, rightContact.position);
			if (footDistance < this._shortestfootposition)
			{
				this._shortestfootposition = footDistance;
				this._shortestfootindex = currentFrame;
			}

			for (int i = 0; i < this._contacts.Length; i++)
			{
				// On the last frame a lock still open is forced to finish so that it gets keys.
				bool isLast = currentFrame + 1 >= totalFrames;
				if (_contacts[i].Locked && isLast)
				{
					_contacts[i].lockedFinished = true;
				}
				_contacts[i].HandleLocks(time, pelvis, isLast);
			}

			this._hipModelPrevPosition = hipPosition;
		}

		protected override void OnEndPostProcess(bool isCompleted)
		{
			// An interrupted pass writes nothing and leaves isPostProcessing unchanged.
			if (!isCompleted)
			{
				return;
			}

			this.ReplaceCurve("hipPosition", this._hipCurve);
			this.ReplaceCurve("LeftFootPosition", this._contacts[0].positionCurve);
			this.ReplaceCurve("LeftFootOrientation", this._contacts[0].orientationCurve);
			this.ReplaceCurve("RightFootPosition", this._contacts[1].positionCurve);
			this.ReplaceCurve("RightFootOrientation", this._contacts[1].orientationCurve);

			// Smoothing uses a window of 5 and needs more than 10 keys.
			if (isCompleted && this._hipCurve != null && this._hipCurve.keyCount > 10)
			{
				SmoothCurve(this._hipCurve, 5);
			}

			if (locomotionLegacyConstraint != null)
			{
				locomotionLegacyConstraint.isPostProcessing = false;
			}
			
			// References are dropped so that a new pass has to rebuild the curves in
			// OnStartPostProcess.
			this._hipCurve = null;
			this._contacts[0].positionCurve = null;
			this._contacts[0].orientationCurve = null;
			this._contacts[1].positionCurve = null;
			this._contacts[1].orientationCurve = null;
		}

		private Vector3 Avg(Span<Vector3> vectors)
		{
			Vector3 result = Vector3.Zero;
			for (int i = 0; i < vectors.Length; i++)
			{
				result += vectors[i];
			}

			return result / vectors.Length;
		}

		/// <summary>
		/// The range is capped at 100 keys before indexend and at the curve's key count. Weights
		/// rise linearly and never reach 1: start 10 and end 13 give weights 0, 0.25, 0.5 and 0.75
		/// for keys 10 to 13.
		/// </summary>
		private void EvenSnap(Vector3Curve curve, int indexstart, int indexend, Vector3 amount)
		{
			int snapstart = Mathf.Max(indexstart, indexend - 100);
			int snapend = Mathf.Min(indexend + 1, curve.keyCount);
			for (int i = snapstart; i < snapend; i++)
			{
				float amt = Mathf.InverseLerp(snapstart, snapend, i);
				curve.AddKeyValue(i, amount * amt);
			}
		}


		/// <summary>
		/// Moving average kept in a ring buffer seeded with the first key. Read indexes are clamped
		/// so the ends repeat their edge values. Each write lands offset keys behind the read,
		/// which centers the window: with samples 5, i=4 writes key 2 as the mean of keys 0 to 4.
		/// The first and last keys are never changed.
		/// </summary>
		public void SmoothCurve(Vector3Curve curve, int samples = 3)
		{
			// Windows under 8 use stack memory, avoiding a heap allocation.
			var m_vectorsamples = samples < 8 ? stackalloc Vector3[samples] : new Vector3[samples];

			int index = 0;
			int offset = samples / 2;
			Vector3 first = curve.GetKeyValue(0);
			for (int i = 0; i < m_vectorsamples.Length; i++)
			{
				m_vectorsamples[i] = first;
			}

			for (int i = -(samples); i < curve.keyCount + samples; i++)
			{
				int gi = Mathf.Clamp(i, 0, curve.keyCount - 1);
				int si = Mathf.Clamp(i - offset, 0, int.MaxValue);

				m_vectorsamples[index] = curve.GetKeyValue(gi);

				// Calculate average of curve value
				if (si > 0 && si < curve.keyCount - 1)
				{
					curve.SetKeyValue(si, Avg(m_vectorsamples));
				}

				index++;
				if (index > (samples - 1))
				{
					index = 0;
				}
			}
		}

		protected override LocomotionLegacyRuntimeData StoreSimulationState(TimeLong actionTime)
		{
			// No simulation state is kept for this layer.
			return null;
		}

		protected override void OnPostProcessInterupt()
		{

		}
	}
}
