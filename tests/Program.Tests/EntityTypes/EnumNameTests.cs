using System;
using System.Linq;
using System.Reflection;
using EntityTypes.Animation;
using EntityTypes.CommandApiTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Program.Tests.EntityTypesEnumNames;

/// <summary>
/// Enums with several names for one value: the name written out must be the first one declared.
/// </summary>
public class EnumNameTests
{
    /// <summary>Each value with its first name, counting from the field named <paramref name="from"/>.</summary>
    private static (T Value, string Name)[] FirstNames<T>(string from = null) where T : struct, Enum =>
        typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static).SkipWhile(f => from != null && f.Name != from)
            .GroupBy(f => (T)f.GetValue(null)).Select(g => (g.Key, g.First().Name)).ToArray();

    [Fact]
    public void Body_bones_are_named_by_their_first_name()
    {
        // The live stream names bones by ToString (Hips, not Pelvis); skeleton templates by Enum.GetName.
        foreach (var (bone, name) in FirstNames<HumanBodyBone>(nameof(HumanBodyBone.NONE)))
            Assert.Equal(name, bone.ToString());
    }

    [Fact]
    public void Command_api_response_carries_the_first_name_of_its_code()
    {
        foreach (var (code, name) in FirstNames<CommandApiResponseCodes>())
            Assert.Equal(name, (string)JObject.Parse(JsonConvert.SerializeObject(ResponseMessage.Create(code)))["response_code"]);
    }
}
