/*
 * Turns per-frame foot contact input into a lock weight for each contact, exposed through Locks,
 * and debug values exposed through Meta. Callers pass a ContactInput array to Update or
 * UpdateDeltaTime. Each frame first updates every FootContact and ranks the contacts by height,
 * speed and lockability. It then tracks a virtual floor pulled by a growing vertical velocity to
 * mark jumps and landings, and runs a running model that steers body velocity and picks a running
 * foot. Finally it sets each lock from running, jumping or standing rules. Contacts 0 and 1 are
 * read directly, as left and right, so at least two contacts are needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;

using EntityTypes;
using EntityTypes.Animation;

namespace Entities.Components.Locomotion
{
	public class BipedalLocomotionLockMaster : ILockProvider
	{
		FootContact[] _contacts;
		float[] _locks;

		Dictionary<string, float> _meta;

		TimeLong _time;

		float _floorLevel;

		/// <summary>
		/// Starts at 1 so that on the first frame the virtual floor, 0 + 1, snaps down to any
		/// contact lower than 1.
		/// </summary>
		Vector3 _vertVelocity = new Vector3(0, 1, 0);
		Vector3 _vertAcceleration = Vector3.Zero;

		Vector3 _prevVertDelta = Vector3.Zero;
		Vector3 _vertPeakDelta = Vector3.Zero;
		Vector3 _virtualFloor = Vector3.Zero;

		bool _isJumping;
		bool _forceLanding;
		int _forcedToLand;

		TimeLong _jumpTimestamp = TimeLong.zero;
		TimeLong _landingTimestamp = TimeLong.zero;

		Vector3 _bodyVelocity = Vector3.Zero;
		Vector3 _previousBodyVelocity = Vector3.Zero;
		Vector3 _bodyAcceleration = Vector3.Zero;

		int _contactMode = 0;
		Vector3 _smoothVelocity = Vector3.Zero;

		/// <summary>
		/// These indices carry over between frames; each is replaced only when another contact
		/// beats the current one.
		/// </summary>
		int _slowestContact = 0;
		int _slowestContactFiltered = 0;
		int _fastestContact = 0;

		bool _hasRunningContact;

		int _lowestContact = 0;
		int _downwardsMost = 0;
		int _bestLockable = 0;
		int _lowestContactFiltered;

		Vector3 _interfeetVector = Vector3.Zero;
		Vector3 _interfeetDelta = Vector3.Zero;

		/// <summary>
		/// Sliding windows: each is trimmed when its count exceeds a limit, then appended, so they
		/// hold at most 26, 4, 3 and 13 samples.
		/// </summary>
		Queue<Vector3> _velocitySamples = new Queue<Vector3>();
		Queue<int> _runningFootSamples = new Queue<int>();
		Queue<float> _jumpingSamples = new Queue<float>();
		Queue<float> _twoFeetSamples = new Queue<float>();

		int _runningContact;
		TimeLong _runningEventTimestamp;
		TimeLong _runningContactTimestamp;


		public float[] Locks
		{
			get
			{
				return _locks;
			}
		}


		public Dictionary<string, float> Meta
		{
			get
			{
				return _meta;
			}
		}

		/// <summary>
		/// Every contact gets the same two ball offsets. Meta is filled once here, so all keys
		/// exist before the first update.
		/// </summary>
		public BipedalLocomotionLockMaster(ContactInput[] initialpositions)
		{
			Vector3 ballRight = new Vector3(0, 0.05f, 0.07f);
			Vector3 ballLeft = new Vector3(0, -0.12f, 0.07f);

			_contacts = new FootContact[initialpositions.Length];

			_locks = new float[initialpositions.Length];
			for (int i = 0; i < _contacts.Length; i++)
			{
				_contacts[i] = new FootContact(new Vector3[] { ballRight, ballLeft });
				_contacts[i].Init(initialpositions[i]);
			}
			_meta = new Dictionary<string, float>();

			_velocitySamples.Enqueue(Vector3.Zero);

			_floorLevel = _contacts[0].SupportPoint.Vertical;

			_time = TimeLong.zero;
			UpdateMetaTracks();
		}




		/// <summary>
		/// data must have at least as many entries as there are contacts; extra entries are
		/// ignored.
		/// </summary>
		internal void SetValues(ContactInput[] data)
		{
			for (int i = 0; i < _contacts.Length; i++)
			{
				_contacts[i].SetInputValues(data[i]);
			}
		}

		/// <summary>
		/// Advances the internal clock; Update with an explicit time leaves _time unchanged.
		/// </summary>
		public void UpdateDeltaTime(ContactInput[] data, TimeLong dt)
		{
			_time += dt;
			SetValues(data);
			Update(_time);
		}

		public void Update(ContactInput[] data, TimeLong time)
		{
			SetValues(data);
			Update(time);
		}

		/// <summary>
		/// AddOrReplace keeps one key per name. Values are scaled for display: VirtualFloor at
		/// height 0 reads (0 + 1 - 0.01) * 10 = 9.9.
		/// </summary>
		public void UpdateMetaTracks()
		{
			void AddOrReplace(string name, float value)
			{
				if (_meta.ContainsKey(name))
				{
					_meta[name] = value;
				}
				else
				{
					_meta.Add(name, value);
				}
			}

			AddOrReplace("Speed", _bodyVelocity.Magnitude() * 100);

			AddOrReplace("Body Velocity_X", _bodyVelocity.X * 100);
			AddOrReplace("Body Velocity_Z", _bodyVelocity.Z * 100);

			AddOrReplace("VirtualFloor", (_virtualFloor.Y + 1 - 0.01f) * 10);
			AddOrReplace("VertVelocity", _vertVelocity.Y * 100);

			AddOrReplace("IsJumping", _isJumping ? 1 : 0);
			AddOrReplace("ForcedLanding", _forceLanding ? 1 : 0);
			AddOrReplace("ContactMode", _contactMode);

			AddOrReplace("Left Run", _contacts[0].RunningSupport);
			AddOrReplace("Right Run", _contacts[1].RunningSupport);

			AddOrReplace("Left speed", _contacts[0].SupportPoint.Velocity.Magnitude() * 100);
			AddOrReplace("Right speed", _contacts[1].SupportPoint.Velocity.Magnitude() * 100);

			AddOrReplace("Left support", _contacts[0].StandingSupport);
			AddOrReplace("Right support", _contacts[1].StandingSupport);

			AddOrReplace("Left Lockable", _contacts[0].Lockable);
			AddOrReplace("Right Lockable", _contacts[1].Lockable);

			AddOrReplace("Left rawAccel", _contacts[0].rawAcceleration.Magnitude());
			AddOrReplace("Right rawAccel", _contacts[1].rawAcceleration.Magnitude());

			AddOrReplace("InterFeet Delta Mag", _interfeetDelta.Magnitude() * 100);

			AddOrReplace("Left Spin", _contacts[0].verticalSpin * 1);
			AddOrReplace("Right Spin", _contacts[1].verticalSpin * 1);
		}

		/// <summary>
		/// Works on horizontal velocity only, since the vertical component is zeroed first.
		/// </summary>
		void HandleRunningModel(TimeLong time)
		{
			_bodyVelocity.Y = 0;
			float magnitude = _bodyVelocity.Magnitude();
			Vector3 direction = magnitude > 0 ? Vector3.Normalize(_bodyVelocity) : Vector3.UnitY;

			_previousBodyVelocity = _bodyVelocity;

			int runningFootIndex = -1;

			for (int i = 0; i < _contacts.Length; i++)
			{
				_contacts[i].UpdateBodyVelocity(direction, magnitude);
			}

			// Below 0.6 horizontal speed, body velocity is blended toward foot velocities, and the
			// result feeds a 25-divided moving sum in _smoothVelocity.
			if (magnitude < 0.6f)
			{
				float slowestHorizontal = _contacts[_slowestContact].SupportPoint.HorizontalSpeed;
				float fastestHorizontal = _contacts[_fastestContact].SupportPoint.HorizontalSpeed;

				float currentSpeed = _bodyVelocity.Magnitude();
				bool similarDirection = Vector3.Dot(_contacts[_fastestContact].SupportPoint.HorizontalVelocity, _contacts[_slowestContact].SupportPoint.HorizontalVelocity) > 0;

				int notRunningFootsteps = 0;
				int highestRunning = 0;

				Vector3 avgHorizVelocities = Vector3.Zero;
				for (int i = 0; i < _contacts.Length; i++)
					{
					if (_contacts[i].motionDelta > 0)
					{
						notRunningFootsteps++;
					}
					if (_contacts[i].motionDelta > _contacts[highestRunning].motionDelta)
					{
						highestRunning = i;
					}
					avgHorizVelocities += _contacts[i].SupportPoint.HorizontalVelocity;
				}
				if (notRunningFootsteps == 0)
				{
					_hasRunningContact = false;
				}
				avgHorizVelocities /= _contacts.Length;

				// Feet nearly still but drifting while the body is stopped: blend 10% per frame
				// toward their average, or toward the slowest foot if they move apart.
				if (slowestHorizontal > 0.0001f && fastestHorizontal < 0.01f && currentSpeed < 0.001f)
				{
					if (similarDirection)
					{
						_bodyVelocity = Vector3.Lerp(_bodyVelocity, avgHorizVelocities, 0.1f);
					}
					else
					{
						_bodyVelocity = Vector3.Lerp(_bodyVelocity, _contacts[_slowestContact].SupportPoint.HorizontalVelocity, 0.1f);

						runningFootIndex = _slowestContact;
					}
				}
				else if (currentSpeed >= 0.001f && similarDirection && notRunningFootsteps == 0)
				{
					_bodyVelocity = Vector3.Lerp(_bodyVelocity, avgHorizVelocities, 0.1f);
					runningFootIndex = _lowestContact;
				}
				else if (notRunningFootsteps > 0 && highestRunning == _slowestContact)
				{
					if (currentSpeed < _contacts[highestRunning].motionDelta)
					{
						if (currentSpeed > 0.01f && _contacts[highestRunning].SupportPoint.HorizontalSpeed > 0.01f)
						{
							_bodyVelocity = Vector3.Lerp(_bodyVelocity, _contacts[highestRunning].SupportPoint.HorizontalVelocity, 0.01f);
						}
						else
						{
							_bodyVelocity = Vector3.Lerp(_bodyVelocity, _contacts[highestRunning].SupportPoint.HorizontalVelocity, 0.1f);
						}
						runningFootIndex = highestRunning;
					}
					else
					{
						_bodyVelocity *= 0.99f;
						runningFootIndex = _slowestContact;
					}
				}
				else if (similarDirection && notRunningFootsteps > 1)
				{
					_bodyVelocity = Vector3.Lerp(_bodyVelocity, avgHorizVelocities, 0.05f);
				}

				if (_velocitySamples.Count > 25)
				{
					_velocitySamples.Dequeue();
				}

				_velocitySamples.Enqueue(_bodyVelocity);

				Vector3 sum = Vector3.Zero;
				foreach (var item in _velocitySamples)
				{
					sum += item;
				}

				sum /= 25;

				_smoothVelocity = sum;
			}

			// The running foot is the contact with positive motionDelta closest to body speed
			// within 10% of it. Example: speed 1.0 gives minError 0.1, so motionDelta 0.95 (error
			// 0.05) wins and 0.85 (error 0.15) does not. At speed 0 no foot qualifies.
			magnitude = _bodyVelocity.Magnitude();
			float minError = magnitude * 0.1f;
			runningFootIndex = -1;

			for (int i = 0; i < _contacts.Length; i++)
			{
				if (_contacts[i].motionDelta > 0)
				{
					float error = Mathf.Abs(_contacts[i].motionDelta - magnitude);
					if (error < minError)
					{
						runningFootIndex = i;
						minError = error;
					}
				}
			}

			if (_runningFootSamples.Count > 3)
			{
				_runningFootSamples.Dequeue();
			}
			_runningFootSamples.Enqueue(runningFootIndex);

			// A foot counts as the runner only if it was picked in every sample of the window; any
			// disagreement means no runner this frame.
			int finalRunner = runningFootIndex;
			foreach (var item in _runningFootSamples)
				{
				if (item != runningFootIndex)
				{
					finalRunner = -1;
				}
			}
			for (int i = 0; i < _contacts.Length; i++)
			{
				_contacts[i].UpdateRunning(i == finalRunner);
			}

			_bodyAcceleration = Vector3.Lerp(_bodyAcceleration, _bodyVelocity - _previousBodyVelocity, 0.5f);
		}

		public void Update(TimeLong time)
		{
			// Locks are zeroed before being recomputed, so a contact that matches no rule ends at
			// 0.
			for (int i = 0; i < _contacts.Length; i++)
			{
				_contacts[i].Update(time);
				_locks[i] = 0;
			}

			for (int i = 0; i < _contacts.Length; i++)
			{
				// Each candidate is compared with the previous pick, so ties keep the old choice.
				// The filtered slowest needs a 0.0015 speed margin and the best lockable a 0.02
				// margin before switching, which damps flicker.
				if (_contacts[i].SupportPoint.Vertical < _contacts[_lowestContact].SupportPoint.Vertical)
				{
					_lowestContact = i;
				}
				if (_contacts[i].SupportPoint.HorizontalSpeed < _contacts[_slowestContact].SupportPoint.HorizontalSpeed)
				{
					_slowestContact = i;
				}
				if (_contacts[i].SupportPoint.HorizontalSpeed > _contacts[_fastestContact].SupportPoint.HorizontalSpeed)
				{
					_fastestContact = i;
				}
				if (_contacts[i].SupportPoint.HorizontalSpeed + 0.0015f < _contacts[_slowestContactFiltered].SupportPoint.HorizontalSpeed)
				{
					_slowestContactFiltered = i;
				}

				if (_contacts[i].Lockable > _contacts[_bestLockable].Lockable + 0.02f)
				{
					_bestLockable = i;
				}
				if (_contacts[i].SupportPoint.Vertical < _contacts[_downwardsMost].SupportPoint.Vertical)
				{
					_downwardsMost = i;
				}
			}

			// Vector from contact 1 to contact 0; its frame-to-frame change is smoothed 50% into
			// _interfeetDelta.
			Vector3 newInterfeetVector = _contacts[0].SupportPoint.position - _contacts[1].SupportPoint.position;
			_interfeetDelta = Vector3.Lerp(_interfeetDelta, newInterfeetVector - _interfeetVector, 0.5f);
			_interfeetVector = newInterfeetVector;

			float maxVert = _contacts[_lowestContact].SupportPoint.Velocity.Y;

			// The floor velocity grows by an acceleration that itself grows by 0.00005 per frame,
			// so the floor speeds up each frame while nothing resets it.
			_vertVelocity.Y += _vertAcceleration.Y;

			_vertAcceleration.Y += 0.00005f;

			float deltaFloor = Mathf.Max(0, _contacts[_lowestContact].SupportPoint.position.Y - _virtualFloor.Y);

			if (maxVert > 0)
			{
				_vertPeakDelta.Y = 0;
			}
			else if (maxVert < _vertPeakDelta.Y && deltaFloor == 0)
			{
				_vertPeakDelta.Y = maxVert;
				if (_vertPeakDelta.Y < _vertVelocity.Y)
				{
					_vertVelocity.Y = _vertPeakDelta.Y;
					_vertAcceleration.Y = 0;
				}
			}

			_prevVertDelta.Y = maxVert;

			// The floor moves by its velocity but never rises above the lowest contact.
			_virtualFloor.Y = Mathf.Min(_contacts[_lowestContact].SupportPoint.position.Y, _virtualFloor.Y + _vertVelocity.Y);


			_floorLevel = Mathf.Lerp(_floorLevel, _contacts[_lowestContact].SupportPoint.position.Y, 0.1f);

			Vector3 bodyBase = new Vector3(0, _floorLevel, 0);

			for (int i = 0; i < _contacts.Length; i++)
			{
				_contacts[i].UpdateProximity(bodyBase);

			}

			float maxZ = 1;
			for (int i = 0; i < _contacts.Length; i++)
			{
				_contacts[i].NormalizeProximity(maxZ);
			}

			deltaFloor = _virtualFloor.Y - _contacts[_lowestContact].SupportPoint.position.Y;

			// A frame is marked as jumping when the lowest contact is more than 0.025 above the
			// virtual floor; with up to 3 samples, any marked sample makes the average positive.
			float currentJumpMark = deltaFloor < -0.025f ? 1 : 0;

			if (_jumpingSamples.Count > 2)
			{
				_jumpingSamples.Dequeue();
			}
			_jumpingSamples.Enqueue(currentJumpMark);

			bool jumpingSimple = _jumpingSamples.Average() > 0;

			// A jump start sets a 0.15 s guard; a landing counts only after it, and then opens a
			// 0.1 s forced-landing window.
			if (jumpingSimple && !_isJumping)
			{
				_jumpTimestamp = time + TimeLong.Seconds(0.15f);
			}
			else if (!jumpingSimple && _isJumping && time > _jumpTimestamp)
			{
				_landingTimestamp = time + TimeLong.Seconds(0.1f);
			}

			_isJumping = jumpingSimple;

			// The downward-most contact is latched when the forced-landing window opens and held
			// while it lasts.
			if (!_forceLanding)
			{
				_forcedToLand = _downwardsMost;
			}

			_forceLanding = time < _landingTimestamp;

			HandleRunningModel(time);

			float vel = _bodyVelocity.Magnitude();

			// Hysteresis: moving mode starts above 0.0175 and ends below 0.0125, so a speed of
			// 0.015 keeps the current mode.
			if (_contactMode == 0 && vel > 0.0175f)
			{
				_contactMode = 1;
			}
			else if (_contactMode == 1 && vel < 0.0125f)
			{
				_contactMode = 0;
			}

			// Both feet count as grounded when their heights differ by under 0.05 and their
			// relative motion is tiny; the final value needs more than half of up to 13 samples.
			bool bothFeetGrounded = Mathf.Abs(_interfeetVector.Y) < 0.05f && _interfeetDelta.Magnitude() < 0.0005f && Mathf.Abs(_interfeetDelta.Y) < 0.0005f;

			if (_twoFeetSamples.Count > 12)
			{
				_twoFeetSamples.Dequeue();
			}
			_twoFeetSamples.Enqueue(bothFeetGrounded ? 1 : 0);

			bothFeetGrounded = _twoFeetSamples.Average() > 0.5f;

			// Rules apply in order: a contact above 0.05 never locks; in moving mode it locks by
			// RunningSupport unless rising; while jumping it never locks. Otherwise only the best
			// lockable contact, or any contact when both feet are grounded, locks by
			// StandingSupport, and only if its vertical spin is at most 0.005.
			for (int i = 0; i < _contacts.Length; i++)
			{
				if (_contacts[i].position.Y > 0.05f)
				{
					_locks[i] = 0;
				}
				else if (_contactMode == 1)
				{
					float velY = _contacts[i].SupportPoint.Velocity.Y > 0 ? 0 : 1;

					_locks[i] = _contacts[i].RunningSupport * velY;
				}
				else if (_isJumping)
				{
					_locks[i] = 0;
				}
				else if (i == _bestLockable | bothFeetGrounded)
				{
					float vertOri = Mathf.Abs(_contacts[i].verticalSpin) > 0.005f ? 0 : 1;

					_locks[i] = vertOri * _contacts[i].StandingSupport;
				}
				else
				{
					_locks[i] = 0;
				}
			}

			UpdateMetaTracks();
		}

		/// <summary>
		/// Index 0 is the left foot and index 1 the right; a weight above 0.1 counts as locked.
		/// </summary>
		public bool GetLocked(HumanBodyBone bone)
		{
			return bone switch
			{
				HumanBodyBone.LeftFoot => _locks[0] > 0.1f,
				HumanBodyBone.RightFoot => _locks[1] > 0.1f,
				_ => false,
			};
		}
	}
}
