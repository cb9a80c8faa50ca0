using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Jalvorix.MotionEngine.HumanoidBones;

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
}
