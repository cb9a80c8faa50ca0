/*
 * Extends the default System.Text.Json contract resolver so that values declared as the
 * NodeAttribute base type are written and read polymorphically. Each value is tagged with a
 * "$node-attribute-type" discriminator that picks either the skinned or the static mesh attribute
 * subclass.
 */
namespace Jalvorix.MotionEngine.Serialization;

using System;

public class NodeAttributeTypeResolver : System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver
{
	public override System.Text.Json.Serialization.Metadata.JsonTypeInfo GetTypeInfo(Type type, System.Text.Json.JsonSerializerOptions options)
	{
		var jsonTypeInfo = base.GetTypeInfo(type, options);
		var NodeAttributeType = typeof(Jalvorix.MotionEngine.Abstraction.NodeAttribute.NodeAttribute);
		// The comparison is exact, so only the base type gets these options. An unknown
		// discriminator falls back to the base type instead of throwing. Serializing a subclass
		// that is not listed here fails.
		if (jsonTypeInfo.Type == NodeAttributeType)
		{
			jsonTypeInfo.PolymorphismOptions = new System.Text.Json.Serialization.Metadata.JsonPolymorphismOptions
			{
				TypeDiscriminatorPropertyName = "$node-attribute-type",
				IgnoreUnrecognizedTypeDiscriminators = true,
				UnknownDerivedTypeHandling = System.Text.Json.Serialization.JsonUnknownDerivedTypeHandling.FailSerialization,
				DerivedTypes =
				{
					new System.Text.Json.Serialization.Metadata.JsonDerivedType(typeof(Jalvorix.MotionEngine.Mesh.SkinnedMeshAttribute), "skinnedMesh"),
					new System.Text.Json.Serialization.Metadata.JsonDerivedType(typeof(Jalvorix.MotionEngine.Mesh.StaticMeshAttribute), "staticMesh"),
				},
			};
		}
		return jsonTypeInfo;
	}
}
