using System;

namespace EntityTypes.CommandApiTypes
{
	/// <summary>
	/// Bit flags, so several playback fields can change in one request; None means nothing changed.
	/// </summary>
	[Flags]
	public enum CommandAPIPlaybackChange {
		None = 0,
		IsPlaying = 1 << 0,
		CurrentTime = 1 << 1,
		GoToFirstFrame = 1 << 2,
		GoToLastFrame = 1 << 3,
		PlaybackSpeed = 1 << 4,
	}

	// This batch uses the CommandApi prefix on its types to distinguish them from the previous implementation.
	public enum CommandApiResponseCodes {
		OK,
		NO_CALIBRATEABLE_ACTORS,
		NO_TRACKABLE_ACTORS,
		CALIBRATION_ALREADY_ONGOING,
		RECORDING_ALREADY_STARTED,
		RECORDING_NOT_STARTED,
		UNEXPECTED_ERROR,
		MUST_BE_NUMBER,
		INVALID_REQUEST,
		COMMAND_INPUT_IS_EMPTY,
		COMMAND_INPUT_INVALID,
		INVALID_BONE_NAME,
		INVALID_TIMECODE_FORMAT,
		NO_ACTOR_FOUND_BY_DEVICE_ID,
		NO_LIVE_DEVICES,
		NO_PAIRED_LIVE_DEVICES,
		DEVICE_IS_NO_SMARTSUIT,
		WORLD_REF_NOT_SET,
		NOT_SUPPORTED_IN_SUBSCRIPTION_PLAN,
		NO_CHARACTERIZATION_FOUND,
		MOTION_FRAME_IS_NOT_READY,
		NO_VISIBLE_ACTOR_OR_CHARACTER_FOUND
	}

	/// <summary>
	/// Explicit values keep V1 at 0, the default for an unset field.
	/// </summary>
	public enum SupportedVersions {
		V1 = 0,
		V2 = 1,
	}
}
