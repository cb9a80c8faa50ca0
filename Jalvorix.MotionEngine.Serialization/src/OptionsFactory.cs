/*
 * Builds the JSON serializer settings for this layer. Names are written in camelCase without
 * indentation and matched case-insensitively on read, and custom converters are registered for
 * engine types such as nodes, curves, animation data, vectors, quaternions and matrices.
 */
namespace Jalvorix.MotionEngine.Serialization;

using Jalvorix.MotionEngine.Serialization.Converters;

public static class OptionsFactory
{
	/// <summary>
	/// The expression body builds a new options object on every read. A caller can change its copy
	/// without affecting others, but repeated reads never share one instance.
	/// </summary>
	public static System.Text.Json.JsonSerializerOptions Instance => new()
	{
		PropertyNameCaseInsensitive = true,
		PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
		WriteIndented = false,
		Converters =
		{
			new NodeConverter(),
			new CurveConverter(),
			new SimpleFloatCurveConverter(),
			new RealQuaternionCurveConverter(),
			new AnimationActionConverter(),
			new AnimationPathConverter(),
			new AnimatablePathConverter(),
			new AnimationLayerConverter(),
			new CurveCollectionConverter(),
			new NodeAttributeConverter(),
			new NodeAttributePropertySegmentConverter(),
			new Vector2Converter(),
			new Vector3Converter(),
			new Vector4Converter(),
			new QuaternionConverter(),
			new Matrix4x4Converter(),
			new BoneWeightConverter(),
			new TimeTransformerConverter(),
			new TimeRangeConverter(),
			new HumanoidMapConverter(),
		},
	};
}
