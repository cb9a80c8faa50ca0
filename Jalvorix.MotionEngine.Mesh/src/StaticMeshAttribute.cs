/*
 * Converts a StaticMeshAttribute to and from JSON, keeping only the mesh name under "meshName".
 * Reading sets Mesh to a new MeshAsset that holds just that name, so other mesh data is neither
 * written nor restored.
 */
using Jalvorix.MotionEngine.Abstraction.NodeAttribute;
using System.Text.Json.Serialization;

namespace Jalvorix.MotionEngine.Mesh;

public class StaticMeshAttributeConverter : JsonConverter<StaticMeshAttribute>
{
    public override StaticMeshAttribute Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        var obj = new StaticMeshAttribute();

        while (reader.Read())
        {
            if (reader.TokenType == System.Text.Json.JsonTokenType.EndObject)
                break;

            if (reader.TokenType == System.Text.Json.JsonTokenType.PropertyName)
            {
                string? propName = reader.GetString();
                // Moves to the value token so GetString reads the property's value.
                reader.Read();

                // For any other property name, the switch keeps the current Mesh.
                obj.Mesh = propName switch
                {
                    "meshName" => new MeshAsset { Name = reader.GetString() },
                    _ => obj.Mesh
                };
            }
        }

        return obj;
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, StaticMeshAttribute value, System.Text.Json.JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // With no mesh, an empty object is written, which reads back with Mesh left null.
        if (value.Mesh != null)
            writer.WriteString("meshName", value.Mesh.Name);
        writer.WriteEndObject();
    }
}

public class StaticMeshAttribute : NodeAttribute
{
    public MeshAsset? Mesh { get; set; }
}
