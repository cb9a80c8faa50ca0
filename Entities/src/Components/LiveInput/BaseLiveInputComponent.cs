/*
 * Abstract base for live input device components. It holds a numeric product ID, a device ID
 * string and two timestamps, each under a MessagePack key. Subclasses must supply an animatable
 * key and build a live action from a frame buffer. Older data that stores the timestamps under the
 * Time keys is still read: set-only properties convert those values into the TimeLong fields.
 */
using System.Numerics;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation.Attributes;
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Animation;
using Entities.Animation.Actions.LiveActions;
using Entities.Connection;
using Entities.Helper;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using Entities.Synchronization;
using MessagePack;
using Newtonsoft.Json;

namespace Entities.Components.LiveInput
{
	[MessagePackObject]
	public abstract class BaseLiveInputComponent : EntityComponent, IInputSyncable, IDeserializerHandler, IInputDevice
	{
		[Key("PluginID")]
		public int ProductID { get; protected set; }

		[ExposedProperty("User Product ID", false)]
		[Key("UserProductID")]
		protected string UserProductID { get; set; }

		[Key("TimeStampLong")]
		[ExposedProperty("Time Stamp", false), AnimationTarget("TimeStamp")]
		public TimeLong timeStamp = TimeLong.zero;

		/// <summary>
		/// Has no getter, so the value only flows in: it is turned into seconds and written into
		/// timeStamp.
		/// </summary>
		[Key("TimeStamp")] // This is being kept for reverse compatibility
		public Time TimeStampLegacy
		{
			set => this.SetTimeStamp(value);
		}

		public void SetTimeStamp(Time time)
		{
			// Goes through seconds and calls SetSeconds on the existing field instead of assigning
			// a new value.
			this.timeStamp.SetSeconds(time.GetSeconds());
		}

		public void SetTimeStamp(TimeLong time)
		{
			this.timeStamp = time;
		}

		[Key("SoftwareTimeStampLong")]
		[ExposedProperty("Software TimeStamp", false)]
		public TimeLong softwareTimeStamp = TimeLong.zero;

		/// <summary>
		/// Same one-way legacy path as TimeStampLegacy, feeding softwareTimeStamp.
		/// </summary>
		[Key("SoftwareTimeStamp")] // This is being kept for reverse compatibility
		public Time softwareTimeStampLegacy
		{
			set => this.SetSoftwareTimeStamp(value);
		}

		public void SetSoftwareTimeStamp(Time time)
		{
			this.softwareTimeStamp.SetSeconds(time.GetSeconds());
		}

		public void SetSoftwareTimeStamp(TimeLong time)
		{
			this.softwareTimeStamp = time;
		}

		/// <summary>
		/// Held by Copy while it reads the other component; it is protected so subclasses can guard
		/// their own state with the same lock.
		/// </summary>
		[IgnoreMember] protected readonly object threadLock = new object();

		[SerializationConstructor]
		public BaseLiveInputComponent()
		{
		}

		public BaseLiveInputComponent(int pluginID, string deviceID)
		{
			this.ProductID = pluginID;
			this.UserProductID = deviceID;
		}

		[IgnoreMember]
		[ExposedProperty("Animatable Key", false)]
		public abstract string animatableKey { get; }

		public void SetDeviceID(string deviceID)
		{
			this.UserProductID = deviceID;
		}

		/// <summary>
		/// Copies only the device ID, and only when the source is also a live input component.
		/// Other sources are ignored, and ProductID and the timestamps stay unchanged.
		/// </summary>
		public virtual void Copy(EntityComponent otherComponent)
		{
			lock (this.threadLock)
			{
				if (otherComponent is BaseLiveInputComponent otherBaseLiveInputComponent)
				{
					this.UserProductID = otherBaseLiveInputComponent.UserProductID;
				}
			}
		}

		[IgnoreMember]
		public string DeviceID => this.UserProductID;

		public virtual void OnDeserialize()
		{
		}

		/// <summary>
		/// Each device type builds its own action, driven by the given frame buffer.
		/// </summary>
		public abstract BaseLiveAction CreateNewLiveAction(LiveInputFrameBuffer liveInputFrameBuffer);
	}
}
