using Entities.Components;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

using EntityTypes.Color;

namespace Entities.Components
{
	public class LightComponent : EntityComponent // here we inherit from EntityComponent to define this as custom component
	{
		/* The IgnoreMember attribute is used to mark properties, that should not be included in the component persistence.
		 */
		[IgnoreMember]
		public override string FriendlyName => "Light";

		// The key attribute defines the serialisation key for the member
		[Key("indirectMultiplier")]
		[ExposedProperty("Indirect Multiplier")]
		public float indirectMultiplier;

		/// <summary>
		/// The type is serialized under the key "type". Changing the LightType members can change
		/// how saved values are read back.
		/// </summary>
		[Key("type")]
		[ExposedProperty("Type")]
		public LightType type;

		/// <summary>
		/// The default is white, so new lights are not tinted.
		/// </summary>
		[Key("color")]
		[ExposedProperty("Color")]
		public Color color = new Color{r = 1f, g= 1f, b= 1f};
		
		/// <summary>
		/// The intensity defaults to 1. indirectMultiplier has no initializer, so it starts at 0.
		/// </summary>
		[Key("intensity")]
		[ExposedProperty("Intensity")]
		public float intensity = 1f;
	}
}
