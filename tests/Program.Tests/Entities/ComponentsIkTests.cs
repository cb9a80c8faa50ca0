/*
 * Checks joint limits, rotation constraints, a bend chain and parenting on entities built with
 * EntityFactory, comparing the results with values worked out by hand. Rotations are made from an
 * axis and an angle in degrees and compared by absolute dot product, so a quaternion and its
 * negation count as equal.
 */
using System;
using System.Numerics;
using Entities;
using Entities.Components;
using Entities.Components.Animation.IK;
using Entities.Components.Constraints;
using Entities.Components.Limits;
using Entities.Pipeline;
using EntityTypes.Animation;

namespace Program.Tests.EntitiesComponents;

public class ComponentsIkTests
{
    /// <summary>
    /// Angles are written in degrees throughout and converted to radians only here for
    /// CreateFromAxisAngle.
    /// </summary>
    private static Quaternion AboutDegrees(Vector3 axis, float degrees) =>
        Quaternion.CreateFromAxisAngle(axis, degrees * MathF.PI / 180f);

    private static void SameRotation(Quaternion expected, Quaternion actual) =>
        Assert.True(MathF.Abs(Quaternion.Dot(expected, actual)) > 0.9999f, $"expected {expected}, got {actual}");

    [Theory]
    [InlineData(90f, 45f)]  // past the limit: turned back to the limit (the limit works in degrees)
    [InlineData(30f, 30f)]  // inside the limits: kept
    public void HingeLimit_drops_the_swing_and_clamps_the_twist(float twist, float expected)
    {
        var joint = EntityFactory.CreateEntityWithTransform("joint");
        var limit = joint.AddComponent<HingeLimitComponent>();
        limit.Axis = Vector3.UnitX;
        limit.SecondAxis = Vector3.UnitY;
        limit.Min = -45f;
        limit.Max = 45f;
        // A small swing about Z on top of the twist about the hinge axis.
        joint.transform.SetLocalRotation(AboutDegrees(Vector3.UnitZ, 10f) * AboutDegrees(Vector3.UnitX, twist));

        limit.ApplyLimitToTransfrom();

        SameRotation(AboutDegrees(Vector3.UnitX, expected), joint.transform.localRotation);
    }

    [Theory]
    [InlineData(10f, 10f)]  // inside the limits: kept
    [InlineData(50f, 30f)]  // past the limit: clamped to it
    public void RotationLimit_clamps_the_Y_angle_to_its_limits(float degrees, float expected)
    {
        var limit = new RotationLimitComponent();
        // Only the Y limit is enabled, with a range of -30 to 30 degrees.
        var data = limit.RotationLimitDataContainer;
        data.isRotationLimitEnabled = true;
        data.isYRotationLimitEnabled = true;
        data.minRotation = new Vector3(0, -30f, 0);
        data.maxRotation = new Vector3(0, 30f, 0);

        SameRotation(AboutDegrees(Vector3.UnitY, expected), limit.RotationLimit(AboutDegrees(Vector3.UnitY, degrees)));
    }

    [Fact]
    public void RotationConstraintList_blends_equally_weighted_sources_evenly()
    {
        var target = EntityFactory.CreateEntityWithTransform("target");
        var list = target.AddComponent<RotationConstraintListComponent>();
        list.NormalizeWeights = false;
        foreach (float degrees in new[] { 0f, 90f, 0f })
        {
            var source = EntityFactory.CreateEntityWithTransform("source");
            source.transform.SetWorldRotation(AboutDegrees(Vector3.UnitY, degrees));
            list.AddSource(source.transform, Quaternion.Identity, 1f);
        }

        // A normalized lerp of the three sources gives about 29.3 degrees, not exactly 30. That
        // result still passes the 0.9999 dot tolerance against 30.
        list.HandleSecondPass(0f);

        // One third of the way from 0 to 90 degrees (the blend is a normalized lerp).
        SameRotation(AboutDegrees(Vector3.UnitY, 30f), target.transform.rotation);
    }

    [Fact]
    public void BendChain_blends_the_links_towards_the_source_and_applies_their_limits()
    {
        var root = EntityFactory.CreateEntityWithTransform("base");
        var mid = EntityFactory.CreateEntityWithTransform("mid");
        var tip = EntityFactory.CreateEntityWithTransform("tip");
        var source = EntityFactory.CreateEntityWithTransform("source");
        mid.SetParent(root);
        tip.SetParent(mid);
        // The chain runs base, mid, tip, one unit apart on Y. The source turns 90 degrees about Y,
        // and only mid has a hinge limit, ±30 about Y.
        mid.transform.SetLocalPosition(new Vector3(0, 1, 0));
        tip.transform.SetLocalPosition(new Vector3(0, 1, 0));
        source.transform.SetWorldRotation(AboutDegrees(Vector3.UnitY, 90f));

        var hinge = mid.AddComponent<HingeLimitComponent>();
        hinge.Axis = Vector3.UnitY;
        hinge.SecondAxis = Vector3.UnitX;
        hinge.Min = -30f;
        hinge.Max = 30f;

        var bend = tip.AddComponent<BendChainConstrainComponent>();
        bend.BaseTransform.component = root.transform;
        bend.RotationSource.component = source.transform;
        // Initialize runs after the base and source are set and before the pass.
        bend.Initialize();
        bend.HandleSecondPass(0f);

        // Weights run 0, 0.5, 1 from the base: the base stays, the middle link would turn half way
        // (45 degrees) but its hinge allows 30, and the tip takes the source's rotation.
        SameRotation(Quaternion.Identity, root.transform.rotation);
        SameRotation(AboutDegrees(Vector3.UnitY, 30f), mid.transform.rotation);
        SameRotation(AboutDegrees(Vector3.UnitY, 90f), tip.transform.rotation);
    }

    [Fact]
    public void Unparenting_with_persisted_local_values_keeps_the_locals()
    {
        var parent = EntityFactory.CreateEntityWithTransform("parent");
        var child = EntityFactory.CreateEntityWithTransform("child");
        child.SetParent(parent);
        parent.transform.SetLocalPosition(new Vector3(0, 2, 0));
        child.transform.SetLocalPosition(new Vector3(1, 0, 0));

        // The parent sits at (0, 2, 0). Unparenting with persistLocalValues keeps the local (1, 0,
        // 0), so the world position moves from (1, 2, 0) to (1, 0, 0).
        child.SetParent(null, persistLocalValues: true);

        Assert.Equal(new Vector3(1, 0, 0), child.transform.localPosition);
        Assert.Equal(new Vector3(1, 0, 0), child.transform.position);
    }

    [Fact]
    public void Actor_profile_hand_width_spreads_the_fingers()
    {
        Entity actor = EntityFactory.CreateEntityWithActorProfile();
        var humanoid = actor.GetComponent<NewtonComponent>().humanoidComponent;
        var profile = actor.GetComponent<ActorProfileComponent>();
        float Spread() => Vector3.Distance(humanoid.GetBoneEntity(HumanBodyBone.LeftIndexMetacarpal).transform.position,
            humanoid.GetBoneEntity(HumanBodyBone.LeftLittleMetacarpal).transform.position);
        float spread = Spread();

        // The height is set as well before the profile is applied. The spread between the left
        // index and little metacarpals must scale by the same factor of 2 as the width, to 3
        // decimal places.
        profile.totalHeight = 1.77f;
        profile.handWidth = 2 * 0.0844909f; // twice the default hand width
        profile.ApplyProfileToSkeleton();

        Assert.Equal(2 * spread, Spread(), 3);
    }
}
