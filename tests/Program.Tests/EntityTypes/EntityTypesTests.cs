/*
 * Unit tests pin down the value types the entity layer shares: frame-rate presets and snapping,
 * float and tick-based times, time ranges, relative-time text, unix time conversion, parent and
 * child transforms, command API bone names, response JSON and recording time codes. They also
 * cover live sensor and face frames, a cell volume, a clamped alpha and the cast between two bone
 * enums. Each test builds its values directly and reads the results back through the types' own
 * accessors, so no state or call order links one test to another.
 */
using System.Numerics;
using Entities.Connection.Receivers;
using Entities.Helper;
using Entities.Volumes;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.Color;
using EntityTypes.CommandApiTypes;
using EntityTypes.LiveInputFrames;
using Jalvorix.MotionEngine.HumanoidBones;
using Newtonsoft.Json;
using Time = EntityTypes.Time;
using TimeRange = Entities.Helper.TimeRange;
using TimeFrameRate = EntityTypes.TimeFrameRate;
using TimeFrameRateMode = EntityTypes.TimeFrameRateMode;

namespace Program.Tests.EntityTypesTests;

/// <summary>
/// Frame rates and time values; each case reads back through the type's own fields and string
/// forms, so a change to rounding or formatting shows up here.
/// </summary>
public class TimeTypesTests
{
    /// <summary>
    /// A preset mode takes its rate from the rate table, and invRate must be its reciprocal to 12
    /// decimal places, for example 1 / 23.98 ≈ 0.0417014.
    /// </summary>
    [Theory]
    [InlineData(TimeFrameRateMode.CINEMA24, 24.0)]
    [InlineData(TimeFrameRateMode.FRAMES23_98, 23.98)]
    [InlineData(TimeFrameRateMode.FRAMES1000, 1000.0)]
    public void Frame_rate_presets_index_the_rate_table(TimeFrameRateMode mode, double rate)
    {
        var frameRate = new TimeFrameRate(mode);
        Assert.Equal(rate, frameRate.rate);
        Assert.Equal(1.0 / rate, frameRate.invRate, 12);
    }

    /// <summary>
    /// A raw rate snaps to the first table entry within 0.02 fps. 23.976 is 0.004 from 23.98. 23.99
    /// is 0.01 from both 23.98 and 24, so the entry that comes first wins. 47 is near no preset and
    /// is kept as a CUSTOM rate.
    /// </summary>
    [Theory]
    [InlineData(23.976, TimeFrameRateMode.FRAMES23_98, 23.98)]
    [InlineData(23.99, TimeFrameRateMode.CINEMA24, 24.0)] // 24 comes first in the table
    [InlineData(47.0, TimeFrameRateMode.CUSTOM, 47.0)]
    public void A_rate_snaps_to_the_first_preset_within_a_fiftieth(double rate, TimeFrameRateMode mode, double snapped)
    {
        var frameRate = new TimeFrameRate(rate);
        Assert.Equal(mode, frameRate.mode);
        Assert.Equal(snapped, frameRate.rate);
    }

    /// <summary>
    /// At 100 fps the frame field counts hundredths. 3725.5 s is 1 h (3600) + 2 min (120) + 5 s,
    /// plus 50 frames. Below a minute the hours and minutes are dropped (5.5 s gives 05:50), and
    /// below a second only the frame count is printed, with an f suffix.
    /// </summary>
    [Theory]
    [InlineData(3725.5f, "01:02:05:50")]
    [InlineData(65.25f, "00:01:05:25")]
    [InlineData(5.5f, "05:50")]
    [InlineData(0.5f, "50f")]
    public void Time_prints_as_time_code_shortened_below_a_minute_and_a_second(float seconds, string text)
    {
        Assert.Equal(text, new Time(seconds).ToString(new TimeFrameRate(TimeFrameRateMode.FRAMES100)));
    }

    [Fact]
    public void Time_code_at_a_fractional_rate_splits_by_the_nominal_rate()
    {
        var rate = new TimeFrameRate(TimeFrameRateMode.FRAMES29_97);
        // 3603.6 s at 29.97 fps is frame 108000, an hour of 30-frame time code seconds
        Assert.Equal("01:00:00:00", new TimeLong(3603.6).ToTimeCodeString(rate));
        // The float Time must give the same label as TimeLong, so both types split frames by the
        // nominal 30 rather than by 29.97.
        Assert.Equal("01:00:00:00", new Time(3603.6f).ToTimeCodeString(rate));
    }

    [Fact]
    public void Time_long_rounds_to_the_nearest_tick_and_rejects_times_past_its_range()
    {
        // The tick count implies 10^12 ticks per second: 1.5 s gives 1.5 × 10^12, and at 100 fps
        // that is frame 150.
        var time = new TimeLong(1.5);
        Assert.Equal(1_500_000_000_000L, time.GetTicks());
        Assert.Equal(150, time.GetFrame(new TimeFrameRate(TimeFrameRateMode.FRAMES100)));
        // 1e8 s would be 1e20 ticks, beyond long's maximum of about 9.22e18, so the constructor
        // throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => new TimeLong(1e8));
    }

    [Fact]
    public void Time_range_setters_and_copies_change_the_range()
    {
        var range = new TimeRange(1f, 2f);
        // Start is set from a float and end from a TimeLong, and both read back as floats.
        range.SetStart(0.5f);
        range.SetEnd(new TimeLong(3.0));
        Assert.Equal((0.5f, 3f), ((float)range.start, (float)range.end));

        // Converting to the long range keeps the seconds to 6 places, and converting back gives a
        // range that == reports equal to the source.
        var longRange = new TimeRangeLong(range);
        Assert.Equal(0.5, longRange.start.GetSecondsDouble(), 6);
        Assert.Equal(3.0, longRange.end.GetSecondsDouble(), 6);

        var copy = new TimeRange(longRange);
        Assert.True(copy == range);

        // Merge widens the range to the union: [0.5, 3] with [-1, 1] gives [-1, 3]. [2.5, 4] then
        // overlaps it, while [3.5, 4] starts after the end at 3 and does not.
        range.Merge(new TimeRange(-1f, 1f));
        Assert.Equal((-1f, 3f), ((float)range.start, (float)range.end));
        Assert.True(range.IsOverlap(new TimeRange(2.5f, 4f)));
        Assert.False(range.IsOverlap(new TimeRange(3.5f, 4f)));
    }

    /// <summary>
    /// The text names the largest whole unit passed: 30 s is under a minute and reads "just now",
    /// 90 s is one whole minute, and 7200 s is exactly two hours.
    /// </summary>
    [Theory]
    [InlineData(30, "just now")]
    [InlineData(90, "a minute ago")]
    [InlineData(7200, "2 hours ago")]
    public void Seconds_read_as_the_largest_whole_unit_passed(int seconds, string text)
    {
        Assert.Equal(text, TimeHelper.ConvertSecondsToTimePassed(seconds));
        // The cast binds to seconds before the multiply, so seconds × 1000 is computed in long and
        // the milliseconds form must give the same text.
        Assert.Equal(text, ((long)seconds * 1000).ConvertMillisecondsToTimePassed());
    }

    [Fact]
    public void Unix_seconds_become_milliseconds_and_milliseconds_stay()
    {
        // A seconds value is multiplied by 1000. A value that is already milliseconds
        // (1_700_000_000_123) comes back unchanged.
        Assert.Equal(1_700_000_000_000L, TimeHelper.ConvertFromUnixSecondsToUnixMilliseconds(1_700_000_000));
        Assert.Equal(1_700_000_000_123L, TimeHelper.ConvertFromUnixSecondsToUnixMilliseconds(1_700_000_000_123));
        // 12345 fits neither form, and the Try variant returns false with 0 in its out value.
        Assert.False(TimeHelper.TryConvertFromUnixSecondsToUnixMilliseconds(12345, out long ms));
        Assert.Equal(0, ms);
    }
}

/// <summary>
/// Checks that a child transform round-trips between local and world values under a moved and
/// turned parent, and which dirty flags a world write sets.
/// </summary>
public class TransformTests
{
    [Fact]
    public void A_child_syncs_world_from_local_and_local_from_world_under_its_parent()
    {
        var parent = new Transform();
        // The parent sits at x = 1 and is turned 90° about Y; SyncAll brings its stored values in
        // line before the child uses it.
        parent.SetWorldPosition(new Vector3(1, 0, 0));
        parent.SetWorldRotation(Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI / 2));
        parent.SyncAll();

        // The child names the same transform as both its parent and its root.
        var child = new Transform { parent = parent, root = parent };
        child.SetLocalPosition(new Vector3(0, 0, 2));
        child.SetLocalRotation(Quaternion.Identity);
        child.SyncAll();
        Vector3 world = child.position;
        // A rotation keeps lengths, so the local offset (0, 0, 2) must land 2 units from the
        // parent's world position, whichever way the parent turns it.
        Assert.Equal(2f, Vector3.Distance(world, parent.position), 4);

        child.SetWorldPosition(world);
        // A world-position write marks only Position dirty. Rotation and LocalPosition stay clean
        // until SyncAll derives the local value from the world value.
        Assert.True(child.IsDirty(TransformDirtyState.Position));
        Assert.False(child.IsDirty(TransformDirtyState.Rotation));
        Assert.False(child.IsDirty(TransformDirtyState.LocalPosition));
        child.SyncAll();
        Assert.False(child.IsDirty(TransformDirtyState.Position));
        // Writing back the same world position must give the original local (0, 0, 2), so the
        // world-to-local step inverts the local-to-world step.
        Assert.Equal(0f, Vector3.Distance(new Vector3(0, 0, 2), child.localPosition), 4);
    }
}

public class CommandApiTests
{
    /// <summary>
    /// Only exact-case names of numbered bones map. "Hip" resolves to Hips and so does the empty
    /// string, while "lefthand", "LastBone" and "Jaw" are rejected. The bone is compared only when
    /// the update reports success.
    /// </summary>
    [Theory]
    [InlineData("LeftHand", true, HumanBodyBone.LeftHand)]
    [InlineData("Hip", true, HumanBodyBone.Hips)] // another name of the same bone
    [InlineData("RightLowerLegRoll", true, HumanBodyBone.RightLowerLegRoll)]
    [InlineData("", true, HumanBodyBone.Hips)]
    [InlineData("lefthand", false, HumanBodyBone.NONE)]
    [InlineData("LastBone", false, HumanBodyBone.NONE)]
    [InlineData("Jaw", false, HumanBodyBone.NONE)]
    public void Tracker_bone_names_map_to_the_numbered_bones_only(string name, bool ok, HumanBodyBone bone)
    {
        var input = new CommandAPITrackerInput { boneAttached = name };
        Assert.Equal(ok, input.UpdateBoneAttached());
        if (ok)
            Assert.Equal(bone, input.boneAttachedIndex);
    }

    [Fact]
    public void Response_parameters_come_back_as_int_float_string_and_vectors()
    {
        // Create fills description with the code's text. For NotHumanoid, GetText returns the enum
        // name itself.
        var message = ResponseMessage.Create(CommandApiResponseCodes.AlreadyRecording);
        Assert.Equal("Recording is already ongoing", message.description);
        Assert.Equal(nameof(CommandApiResponseCodes.NotHumanoid), CommandApiResponseText.GetText(CommandApiResponseCodes.NotHumanoid));
        message.parameters = new object[] { 3, 0.5f, "name", new Vector3(1, 2, 3), new Quaternion(0, 0, 0, 1) };

        // After the JSON round trip the parameters come back with their CLR types. The int stays
        // an int, the float a float, and the vector and quaternion are rebuilt, otherwise object
        // equality with the expected array would fail.
        var read = JsonConvert.DeserializeObject<ResponseMessage>(JsonConvert.SerializeObject(message));

        Assert.Equal(CommandApiResponseCodes.AlreadyRecording, read.response_code);
        Assert.Equal(message.description, read.description);
        Assert.Equal(new object[] { 3, 0.5f, "name", new Vector3(1, 2, 3), new Quaternion(0, 0, 0, 1) }, read.parameters);
    }

    [Fact]
    public void Response_parameters_come_back_with_a_boolean()
    {
        var message = ResponseMessage.Create(CommandApiResponseCodes.OK);
        // A bool followed by an int also round-trips, so a boolean is not read back as a number.
        message.parameters = new object[] { true, 1 };

        var read = JsonConvert.DeserializeObject<ResponseMessage>(JsonConvert.SerializeObject(message));

        Assert.Equal(new object[] { true, 1 }, read.parameters);
    }

    [Fact]
    public void Recording_time_code_parses_at_the_frame_rate()
    {
        // The time code is hh:mm:ss:ff at 30 fps: 1 h 2 min 3 s is 3723 s, and 15 frames add 15 /
        // 30 = 0.5 s, giving 3723.5 s.
        var input = new CommandAPIRecordingInput { time = "01:02:03:15", frameRate = 30 };
        Assert.True(input.UpdateTimeSpan());
        Assert.Equal(TimeSpan.FromSeconds(3723.5), input.timeSpan);

        input.time = "01:02:03:30";
        // Frames at 30 fps run 0 to 29, so frame 30 fails, and so does text that is not a time
        // code.
        Assert.False(input.UpdateTimeSpan());
        input.time = "not a time code";
        Assert.False(input.UpdateTimeSpan());
    }
}

/// <summary>
/// Live input frames: blending and copying sensor-hub frames, and keeping face shape order through
/// the transfer object.
/// </summary>
public class LiveInputFrameTests
{
    [Fact]
    public void Sensor_hub_frames_copy_and_blend_their_sensors_and_time()
    {
        var a = new SensorHubFrame { sensors = new SensorHubFrameMCU[1], TimeStamp = new TimeLong(1.0) };
        a.sensors[0].acceleration = Vector3.Zero;
        a.sensors[0].quaternion = Quaternion.Identity;
        var b = new SensorHubFrame { sensors = new SensorHubFrameMCU[1], TimeStamp = new TimeLong(2.0), UserProductID = "hub" };
        b.sensors[0].acceleration = new Vector3(2, 0, 0);
        b.sensors[0].quaternion = Quaternion.Identity;
        b.sensors[0].addr = 7;

        // Lerp writes into its first argument. Halfway between 1 s and 2 s is 1.5 s, acceleration
        // between 0 and (2, 0, 0) is (1, 0, 0), and addr ends as b's 7.
        SensorHubFrame.Lerp(a, b, 0.5);
        Assert.Equal(1.5, a.TimeStamp.GetSecondsDouble(), 6);
        Assert.Equal(new Vector3(1, 0, 0), a.sensors[0].acceleration);
        Assert.Equal(7, a.sensors[0].addr);

        // CopyFrom gives the copy its own sensor array, so setting b's addr to 9 afterwards leaves
        // the copy at 7.
        var copy = SensorHubFrame.CopyFrom(b);
        b.sensors[0].addr = 9;
        Assert.Equal(7, copy.sensors[0].addr);
        Assert.Equal("hub", copy.UserProductID);
    }

    [Fact]
    public void Face_frames_keep_their_shape_order_through_the_transfer_object()
    {
        var frame = new FaceFrame { headRotation = Quaternion.Identity };
        // Every one of the 52 shape slots holds its own index, so a value read back also tells
        // which slot it came from.
        for (int i = 0; i < 52; i++)
            frame.shapeValues[i] = i;

        // Through the DTO and back every value keeps its slot, and the device type comes from the
        // argument. Name lookup therefore shows jawOpen at index 17 and tongueOut at index 51.
        var read = FaceFrameDTO.CreateFaceFrame(FaceFrameDTO.CreateDTO(frame), FaceCaptureSourceDevice.Android);

        Assert.Equal(frame.shapeValues, read.shapeValues);
        Assert.Equal(FaceCaptureSourceDevice.Android, read.deviceType);
        Assert.Equal(17f, read.GetShapeValueByName("jawOpen"));
        read.SetShapeValueByName("tongueOut", 0.25f);
        Assert.Equal(0.25f, read.shapeValues[51]);
    }
}

/// <summary>
/// Small value types: a cell volume, a clamped alpha and the numeric match between two bone enums.
/// </summary>
public class ValueTypesTests
{
    [Fact]
    public void Volume_cells_are_found_by_position_and_give_their_centre_back()
    {
        // A 10-unit cube split 4 ways on each axis has 2.5-unit cells and spans -5 to 5 about the
        // origin.
        var volume = new Volume(new Vector3(10, 10, 10), 4, 4, 4);
        Assert.Equal(new Vector3(2.5f), volume.GetCellSize());

        // (-4, 0.1, 4) falls in the cells -5..-2.5, 0..2.5 and 2.5..5, whose centre is (-3.75,
        // 1.25, 3.75).
        int index = volume.GetNearestIndex(new Vector3(-4, 0.1f, 4));
        Assert.Equal(new Vector3(-3.75f, 1.25f, 3.75f), volume.GetPosition(index));
        // SetValue by position and AddValue by index reach the same cell: 2 + 1 = 3.
        volume.SetValue(new Vector3(-4, 0.1f, 4), 2f);
        volume.AddValue(index, 1f);
        Assert.Equal(3f, volume.GetValue(index));
        // An index equal to the length is one past the last cell and reads NaN. A y of 5.1 lies
        // outside the ±5 span.
        Assert.True(float.IsNaN(volume.GetValue(volume.GetLength())));
        Assert.False(volume.Contains(new Vector3(0, 5.1f, 0)));
    }

    [Fact]
    public void Alpha_is_clamped_to_the_unit_range()
    {
        // The float and double constructors both clamp: 1.5 becomes 1 and -0.5 becomes 0. Equal
        // in-range values compare equal across the two.
        Assert.Equal(1f, new Alpha(1.5f).a);
        Assert.Equal(0f, new Alpha(-0.5).a);
        Assert.True(new Alpha(0.5f) == new Alpha(0.5));
    }

    /// <summary>
    /// The thumb case pairs a metacarpal with a proximal bone. Its names differ, but the two enums
    /// share the same number, so the cast holds by numbering, not by name.
    /// </summary>
    [Theory]
    [InlineData(HumanBodyBone.Hips, HumanBone.Hips)]
    [InlineData(HumanBodyBone.LeftThumbMetacarpal, HumanBone.LeftHandThumbProximal)]
    [InlineData(HumanBodyBone.RightLittleDistal, HumanBone.RightHandLittleDistal)]
    public void Body_bones_cast_by_number_to_the_same_human_bones(HumanBodyBone bodyBone, HumanBone bone)
    {
        // The studio-to-motion-engine bake casts every bone below Animated by number.
        Assert.True(bodyBone < HumanBodyBone.Animated);
        Assert.Equal(bone, (HumanBone)bodyBone);
    }
}
