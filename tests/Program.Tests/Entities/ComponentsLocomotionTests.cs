/*
 * Tests for locomotion and the geometry under it: foot locking over standing frames, a two-bone
 * limb solver, an angle-wrapping helper, box, capsule and mesh colliders, how a locomotion input
 * frame copies foot colliders, snap locking in the 2.5 body model and curve similarity scoring.
 * StandStill feeds a BipedalLocomotionLockMaster the same two resting contacts frame after frame.
 * StillBody serves as sensor source, body and lock provider at once. Its feet come from Foot,
 * which makes an entity with a transform and a collider. Each test builds its own objects, so no
 * state is shared between tests.
 */
using System.Numerics;
using Entities;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Components.Locomotion;
using Entities.Components.Locomotion.LocomotionEngine2Five;
using Entities.Components.Physics;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using Entities.Physics;
using Entities.Pipeline;
using EntityMathematics;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.Color;

namespace Program.Tests.EntitiesComponents;

public class ComponentsLocomotionTests
{
    // One gravity (accelerations are in g) on a foot at rest.
    private static readonly Vector3 AtRest = new(0, 1, 0);

    /// <summary>
    /// Builds a lock master from two feet at the given positions, each with identity rotation and a
    /// one-g upward acceleration. It then calls Update with that same input once for each frame
    /// number from 1 to frames, so the master has seen exactly that many updates when it is
    /// returned.
    /// </summary>
    private static BipedalLocomotionLockMaster StandStill(Vector3 left, Vector3 right, int frames)
    {
        var input = new[]
        {
            new ContactInput(left, Quaternion.Identity, AtRest),
            new ContactInput(right, Quaternion.Identity, AtRest),
        };
        var master = new BipedalLocomotionLockMaster(input);
        for (int i = 1; i <= frames; i++)
            master.Update(input, new TimeLong(i, 100));
        return master;
    }

    // A body standing still: every sensor sits on the hips but the foot sensors, which sit on their feet.
    private class StillBody : INewtonoid, ISmartsuitProData, ILockProvider
    {
        private readonly Entity _hips = new("Hips");
        private readonly BaseColliderComponent _left, _right;

        public StillBody(BaseColliderComponent left, BaseColliderComponent right)
        {
            // The hips sit one unit up, above the feet passed in at lower heights by the tests.
            _hips.AddComponent<TransformComponent>().SetLocalPosition(new Vector3(0, 1, 0));
            (_left, _right) = (left, right);
        }

        public bool IsPlayBack => false;
        public Vector3 GetCenterOfMass() => GetHipPosition();
        public Vector3 GetSensorPosition(SmartsuitMCUSensorType type) => GetTransform(SmartsuitProComponent.ConvertMCUSensorTypeToHumanBodyBone(type)).GetWorldPosition();
        public void SetHipPosition(Vector3 hipPosition) => _hips.transform.SetWorldPosition(hipPosition);
        public Vector3 GetHipPosition() => _hips.transform.GetWorldPosition();
        public ITransform GetHipsTransform() => _hips.transform;
        /// <summary>
        /// The left and right feet map to their collider entities' transforms, and every other
        /// bone, hips included, gets the hips transform. GetSensorPosition goes through this after
        /// turning the sensor type into a bone.
        /// </summary>
        public ITransform GetTransform(HumanBodyBone bone) => bone == HumanBodyBone.LeftFoot ? _left.entity.transform : bone == HumanBodyBone.RightFoot ? _right.entity.transform : _hips.transform;
        public ITransform GetRootTransform() => _hips.transform;
        /// <summary>
        /// Any bone other than LeftFoot gets the right foot's collider, not only RightFoot.
        /// </summary>
        public ICollider GetCollider(HumanBodyBone bone) => bone == HumanBodyBone.LeftFoot ? _left : _right;
        public Vector3 GetWorldAcceleration(SmartsuitMCUSensorType type) => AtRest;
        /// <summary>
        /// Every sensor type reports available except Unknown.
        /// </summary>
        public bool SensorAvailable(SmartsuitMCUSensorType type) => type != SmartsuitMCUSensorType.Unknown;
        public float Timestamp() => 0f;
        public void UpdateSensorsForwardDirection(float correction) { }
        /// <summary>
        /// Every bone reports locked, wherever it is.
        /// </summary>
        public bool GetLocked(HumanBodyBone bone) => true;
    }

    /// <summary>
    /// Makes a new entity named "Foot" with a transform at the given local position, adds a
    /// collider of type T to it and returns the collider.
    /// </summary>
    private static T Foot<T>(Vector3 position) where T : BaseColliderComponent
    {
        var foot = new Entity("Foot");
        foot.AddComponent<TransformComponent>().SetLocalPosition(position);
        return foot.AddComponent<T>();
    }

    /// <summary>
    /// With current at 0 and angle at 180, the angle is exactly half a turn away, and the call must
    /// leave it at 180 rather than move it. WaitAsync throws a TimeoutException after five seconds,
    /// which fails the test.
    /// </summary>
    [Fact]
    public async System.Threading.Tasks.Task ContinuousAngleValue_leaves_an_angle_exactly_half_a_turn_away()
    {
        float current = 0f;
        float angle = 180f;

        // Run aside so that a loop that never ends fails the test instead of hanging the run.
        await System.Threading.Tasks.Task.Run(() => KinematicStatic.ContinuousAngleValue(ref current, ref angle)).WaitAsync(System.TimeSpan.FromSeconds(5));

        Assert.Equal(180f, angle);
    }

    /// <summary>
    /// The hip sits at (0,1,0) and the target at (0.1,0.4,0.1), about 0.62 away (√0.38). That lies
    /// between the shortest reach of 0.2 (0.5 − 0.3) and the full length of 0.8, so the end can
    /// land on it exactly, and the check allows 1e-3.
    /// </summary>
    [Fact]
    public void RePose_puts_the_end_on_the_target_when_the_bones_differ_in_length()
    {
        Entity Bone(string name, Entity parent, Vector3 localPosition)
        {
            Entity bone = EntityFactory.CreateEntityWithTransform(name);
            if (parent != null)
                bone.SetParent(parent);
            bone.transform.SetLocalPosition(localPosition);
            return bone;
        }
        // Bones run along their local -Y; the shin (0.3) is shorter than the thigh (0.5).
        Entity upper = Bone("upperLeg", null, new Vector3(0, 1, 0));
        Entity lower = Bone("lowerLeg", upper, new Vector3(0, -0.5f, 0));
        Entity end = Bone("foot", lower, new Vector3(0, -0.3f, 0));
        // Rotating the shin 0.5 rad about X means the leg does not start straight.
        lower.transform.SetLocalRotation(Quaternion.CreateFromAxisAngle(Vector3.UnitX, -0.5f));   // knee bent
        var limb = new Limp(upper.transform, lower.transform, end.transform, new Vector3(0, 0, -1));
        var target = new Vector3(0.1f, 0.4f, 0.1f);

        KinematicStatic.RePose(limb, target, Vector3.Zero, true, true);

        Assert.True(Vector3.Distance(target, end.transform.position) < 1e-3f, $"end at {end.transform.position}");
    }

    /// <summary>
    /// Scale 2 and Size 1 give the box half-extents of 1 in the world. A ray from x = −5 along +X
    /// at height 0.5 therefore enters at x = −1 after 4. An unscaled box would be hit at x = −0.5
    /// after 4.5.
    /// </summary>
    [Fact]
    public void Box_collider_on_a_scaled_entity_is_hit_on_its_scaled_surface()
    {
        var entity = new Entity("Box");
        entity.AddComponent<TransformComponent>().SetLocalScale(new Vector3(2));
        var box = entity.AddComponent<BoxColliderComponent>();
        box.Size = Vector3.One; // 2 m wide in the world

        Assert.True(box.IntersectRay(out Vector3 point, out _, out float distance, new Ray(new Vector3(-5, 0.5f, 0), Vector3.UnitX)));
        Assert.Equal(-1f, point.X, 3);
        Assert.Equal(4f, distance, 3);
    }

    /// <summary>
    /// Height 2 spans the whole capsule, caps included, and with Direction 1 the asserts expect it
    /// to lie along Y. Its lowest point is at y = −1, and a ray going down from y = 5 hits the top
    /// at y = 1 after 4.
    /// </summary>
    [Fact]
    public void Capsule_collider_lowest_point_and_a_ray_along_its_axis_meet_its_ends()
    {
        var entity = new Entity("Capsule");
        entity.AddComponent<TransformComponent>();
        var capsule = entity.AddComponent<CapsuleColliderComponent>();
        capsule.Height = 2f;
        capsule.Radius = 0.5f;
        capsule.Direction = 1;

        Assert.Equal(-1f, capsule.LowestPoint().Y, 3);
        Assert.True(capsule.IntersectRay(out Vector3 point, out _, out float distance, new Ray(new Vector3(0, 5, 0), -Vector3.UnitY)));
        Assert.Equal(1f, point.Y, 3);
        Assert.Equal(4f, distance, 3);
    }

    /// <summary>
    /// The collider first takes a four-vertex, two-triangle quad and draws it, then takes a
    /// three-vertex triangle and draws again. There is no assert, so the test passes when neither
    /// draw throws with the smaller mesh replacing the one drawn before.
    /// </summary>
    [Fact]
    public void Mesh_collider_draws_a_smaller_mesh_copied_in_after_a_draw()
    {
        var entity = new Entity("Mesh");
        entity.AddComponent<TransformComponent>();
        var mesh = entity.AddComponent<MeshComponent>();
        var collider = entity.AddComponent<MeshColliderComponent>();
        mesh.vertices = new[] { Vector3.Zero, Vector3.UnitX, Vector3.UnitY, Vector3.One };
        mesh.triangles = new[] { 0, 1, 2, 1, 3, 2 };
        collider.FromMeshComponent(mesh, false);
        collider.DrawWireMesh(Matrix4x4.Identity, Color.white);

        mesh.vertices = new[] { Vector3.Zero, Vector3.UnitX, Vector3.UnitY };
        mesh.triangles = new[] { 0, 1, 2 };
        collider.FromMeshComponent(mesh, false);

        collider.DrawWireMesh(Matrix4x4.Identity, Color.white);
    }

    /// <summary>
    /// Both feet rest at the same height with one-g acceleration for 100 frames. The hips must come
    /// out unlocked in both cases.
    /// </summary>
    [Theory]
    [InlineData(0f, true)]     // still feet on the floor are locked
    [InlineData(0.1f, false)]  // a foot more than 5 cm up is never locked, however still
    public void LockMaster_locks_still_feet_only_on_the_floor(float height, bool locked)
    {
        var master = StandStill(new Vector3(-0.1f, height, 0), new Vector3(0.1f, height, 0), 100);

        Assert.Equal(locked, master.GetLocked(HumanBodyBone.LeftFoot));
        Assert.Equal(locked, master.GetLocked(HumanBodyBone.RightFoot));
        Assert.False(master.GetLocked(HumanBodyBone.Hips));
    }

    /// <summary>
    /// The left foot is a box 0.2 up whose centre is 0.05 lower and whose height is 0.1. Its lowest
    /// point is therefore 0.2 − 0.05 − 0.05 = 0.1, and the frame's copy of the left foot collider
    /// must report that same height.
    /// </summary>
    [Fact]
    public void InputFrame_stores_a_foot_on_a_box_collider_with_its_lowest_point()
    {
        var box = Foot<BoxColliderComponent>(new Vector3(-0.1f, 0.2f, 0));
        box.Center = new Vector3(0, -0.05f, 0.05f);
        box.Size = new Vector3(0.1f, 0.1f, 0.3f);
        var body = new StillBody(box, Foot<SphereColliderComponent>(new Vector3(0.1f, 0.2f, 0)));
        var frame = new LocomotionInputFrame();

        // The same StillBody fills all three arguments.
        frame.StoreFrame(body, body, body);

        Assert.Equal(box.LowestPoint().Y, frame.GetCollider(HumanBodyBone.LeftFoot).LowestPoint().Y, 3);
    }

    /// <summary>
    /// Both feet start 0.3 up. With snap locking and a spacing of 1, the gap on Y between the left
    /// foot's IMU position and its model position must come out as a whole number, to three
    /// decimals.
    /// </summary>
    [Fact]
    public void BodyModel25_with_snap_locking_snaps_a_locked_foot_to_the_spacing()
    {
        var body = new StillBody(Foot<SphereColliderComponent>(new Vector3(-0.1f, 0.3f, 0)), Foot<SphereColliderComponent>(new Vector3(0.1f, 0.3f, 0)));
        var model = new SensorBodyModel25(body, Vector3.Zero);
        var param = new BodyModelParam { useKeys = true, leftFoot = true, rightFoot = true, snapLocking = true, snapSpacing = 1f, deltaTime = 0.01f };

        model.Update(body, param);

        var foot = model.GetRichSensor(SmartsuitMCUSensorType.LeftFoot);
        float sole = foot.worldIMUPosition.Y - foot.monkeyModel.position.Y;
        Assert.Equal(MathF.Round(sole), sole, 3);
    }

    /// <summary>
    /// The entries differ from the query (0,0) only in their first value, by 0.1, 1 and 2.1. The
    /// expected scores match 1 − (d − 0.1) / (2.1 − 0.1), giving 1, 0.55 and 0. They come back
    /// sorted from highest to lowest, with each key in Item2.
    /// </summary>
    [Fact]
    public void CurveComparer_scales_scores_from_1_for_the_nearest_to_0_for_the_farthest()
    {
        var database = new Dictionary<string, float[]>
        {
            { "near", new[] { 0.1f, 0f } },
            { "middle", new[] { 1f, 0f } },
            { "far", new[] { 2.1f, 0f } },
        };

        var scores = CurveComparer.GetSimilarityScores(new[] { 0f, 0f }, database, false);

        Assert.Equal(new[] { "near", "middle", "far" }, scores.Select(s => s.Item2));
        Assert.Equal(new[] { 1f, 0.55f, 0f }, scores.Select(s => MathF.Round(s.Item1, 3)));
    }
}
