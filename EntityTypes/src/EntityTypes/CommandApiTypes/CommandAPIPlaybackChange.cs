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
		FirstFrame = 1 << 2,
		LastFrame = 1 << 3,
		PlaybackSpeed = 1 << 4,
	}

	// This batch uses the CommandApi prefix on its types to distinguish them from the previous implementation.
	public enum CommandApiResponseCodes {
		OK,
		TryingToCalibrateFailed,
		NoTrackableActors,
		AlreadyInProgress,
		AlreadyRecording,
		NotRecording,
		GenericError,
		MustBeNumber,
		ApiCommandNotFound,
		InputNotFound,
		ConvertingToJsonFailed,
		CannotParseBoneIndex,
		InvalidPoseTimespanTypeConversion,
		InvalidDeviceID,
		NoLiveActions,
		NoPairedLiveActor,
		GlovesOnly,
		NoLocalWorldReference,
		SubscriptionPlanDoesNotAllow,
		NoCharacterizationFound,
		PoseNotUpToDate,
		NoActorFound,
		InProgress,
		NotHumanoid,

		// Other names callers use for the values above. An empty command input is accepted by
		// the commands that need none. Their order makes Newtonsoft's StringEnumConverter (a binary
		// search over the value-sorted names) write response_code under the name above.
		Success = OK,
		NoPairedLiveAction = NoPairedLiveActor,
		InvalidInputParams = InputNotFound,
	}

	/// <summary>
	/// Explicit values keep V1 at 0, the default for an unset field.
	/// </summary>
	public enum SupportedVersions {
		V1 = 0,
		V2 = 1,
	}
}
