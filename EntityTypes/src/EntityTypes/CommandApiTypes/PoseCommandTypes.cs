/*
 * Pose command enums for the input mode and the coordinate space, which Newtonsoft.Json writes and
 * reads as their EnumMember strings rather than numbers or member names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace EntityTypes.CommandApiTypes {

	[JsonConverter(typeof(StringEnumConverter))]
	public enum PoseInputMode {

	   [EnumMember(Value = "definition")]
	   Definition,

	   [EnumMember(Value = "motion")]
	   Motion,

	   /// <summary>
	   /// The wire name is "reference", not the member name.
	   /// </summary>
	   [EnumMember(Value = "reference")]
	   WithReferenceUpdate
	}

	[JsonConverter(typeof(StringEnumConverter))]
	public enum PoseCoordSpace {

		[EnumMember(Value = "world")]
		World,

		[EnumMember(Value = "local")]
		Local,

		/// <summary>
		/// The wire name "localref" differs from the member name Relative.
		/// </summary>
		[EnumMember(Value = "localref")]
		Relative  
	}
}
