using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Jalvorix.MotionEngine.HumanoidBones;
using Jalvorix.MotionEngine.Serialization;

namespace Program.Tests.HumanoidBones;

public class HumanBoneTests
{
    [Fact]
    public void Humanoid_map_keys_read_back_under_every_name_of_a_bone()
    {
        // Scene files key humanoid maps by bone name; a bone with several names is written under
        // one of them, and each must read back as the same bone.
        var all = Enum.GetValues<HumanBone>().Distinct().ToDictionary(b => b, b => b.ToString());
        var read = JsonSerializer.Deserialize<Dictionary<HumanBone, string>>(JsonSerializer.Serialize(all))!;
        Assert.Equal(all.OrderBy(p => p.Key), read.OrderBy(p => p.Key));

        var json = "{" + string.Join(",", new[] { "LeftThumbProximal", "LeftIndexProximal", "Invalid", "Last" }.Select(n => $"\"{n}\":\"\"")) + "}";
        Assert.Equal(new[] { HumanBone.Unknown, HumanBone.LeftHandThumbProximal, HumanBone.LeftHandIndexMiddle, HumanBone.LastBone },
            JsonSerializer.Deserialize<Dictionary<HumanBone, string>>(json)!.Keys.OrderBy(b => b));
    }

    [Fact]
    public void Scene_files_key_humanoid_maps_by_the_first_name_of_each_bone()
    {
        // As DefaultModel.json does: LeftHandIndexMiddle, not LeftIndexProximal.
        var firstNames = typeof(HumanBone).GetFields(BindingFlags.Public | BindingFlags.Static)
            .GroupBy(f => (HumanBone)f.GetValue(null)!).ToDictionary(g => g.Key, g => g.First().Name);
        var json = JsonSerializer.Serialize(new HumanoidMap(firstNames), OptionsFactory.Instance);

        foreach (var key in JsonDocument.Parse(json).RootElement.EnumerateObject())
            Assert.Equal(key.Value.GetString(), key.Name);
    }
}
