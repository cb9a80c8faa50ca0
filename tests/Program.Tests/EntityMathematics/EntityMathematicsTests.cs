/*
 * Unit tests for the EntityMathematics helpers: quaternions from Euler angles and axes, matrix
 * composition, signed angles and azimuth limits, scalar and angle interpolation, bounds, ray hits
 * on boxes and planes, and line fitting. Expected values are worked out by hand from the inputs.
 * They are compared through Near for vectors and SameRotation for quaternions. The tests share no
 * state.
 */
using System;
using System.Numerics;
using Entities.Helper;
using Entities.Physics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityMathematics.Utils;
using M = EntityMathematics.Mathf;

namespace Program.Tests.EntityMaths;

public class EntityMathematicsTests
{
    private static void Near(Vector3 expected, Vector3 actual, float eps = 1e-3f) =>
        Assert.True(Vector3.Distance(expected, actual) < eps, $"expected {expected}, got {actual}");

    /// <summary>
    /// q and -q describe the same rotation, so the absolute dot product is compared, and either
    /// sign passes when the rotations agree.
    /// </summary>
    private static void SameRotation(Quaternion expected, Quaternion actual) =>
        Assert.True(MathF.Abs(Quaternion.Dot(expected, actual)) > 0.9999f, $"expected {expected}, got {actual}");

    [Fact]
    public void EulerDegrees_RoundTripThroughToEuler_AndRotateAsComposedMatrix()
    {
        var q = new Vector3(10, 20, 30).Euler();
        Near(new Vector3(10, 20, 30), q.ToEuler());
        Near(Vector3.UnitZ, NumericsExtension.Euler(90, 0, 0).MultiplyWithVector(Vector3.UnitY));

        var m = new Vector3(1, 2, 3).ComposeMatrix(NumericsExtension.Euler(0, 0, 90), new Vector3(2, 2, 2));
        // The matrix scales, then rotates, then translates: UnitX becomes (2,0,0), then (0,2,0)
        // after 90 degrees about Z, then (1,4,3).
        Near(new Vector3(1, 4, 3), m.MultiplyPoint3x4(Vector3.UnitX));
        // MultiplyPointVector applies scale and rotation but no translation, leaving (0,2,0).
        Near(new Vector3(0, 2, 0), m.MultiplyPointVector(Vector3.UnitX));
    }

    [Fact]
    public void GetQuaternion_ReadsTheRotationOfAComposedMatrix()
    {
        var q = NumericsExtension.Euler(0, 90, 0);
        SameRotation(q, new Vector3(1, 2, 3).ComposeMatrix(q).GetQuaternion());
    }

    [Theory]
    [InlineData(40f)]
    [InlineData(-120f)]
    public void SignedAngle_MatchesRotationAboutAxis_AndFromToRotationAlignsDirections(float degrees)
    {
        var axis = Vector3.Normalize(new Vector3(0.2f, 1, 0.1f));
        // Crossing with the axis makes from perpendicular to it, so the angle between from and to
        // equals the turn about the axis.
        var from = Vector3.Normalize(Vector3.Cross(axis, Vector3.UnitX));
        var to = degrees.AngleAxis(axis).MultiplyWithVector(from);

        Assert.Equal(degrees, from.SignedAngle(to, axis), 2);
        Assert.Equal(MathF.Abs(degrees), from.Angle(to), 2);
        Near(Vector3.Normalize(to), from.FromToRotation(to).MultiplyWithVector(from));
        Assert.Equal(Quaternion.Identity, NumericsExtension.AngleAxis(30, Vector3.Zero));
    }

    [Fact]
    public void Vector3Extensions_SignedAngle_FollowsTheAxis_AndFromToRotationTurnsOppositeDirections()
    {
        // Turning +X by +90 degrees about +Y lands on -Z, so positive angles follow the right-hand
        // rule.
        Assert.Equal(90f, Vector3Extensions.SignedAngle(Vector3.UnitX, -Vector3.UnitZ, Vector3.UnitY), 2);
        Near(-Vector3.UnitZ, Vector3.UnitZ.FromToRotation(-Vector3.UnitZ).MultiplyWithVector(Vector3.UnitZ));
    }

    [Theory]
    [InlineData(AzimuthRotation.RollAxis.Z_FORWARD)]
    [InlineData(AzimuthRotation.RollAxis.X_REVERSE)]
    public void AzimuthVector_RoundTrips_AndApplyLimitsClampsTwistAndTilt(AzimuthRotation.RollAxis axis)
    {
        var rotation = NumericsExtension.Euler(20, -15, 25);
        var azimuth = rotation.RotationToAzimuthVector(axis);
        SameRotation(rotation, azimuth.AzimuthVectorToRotation(axis));

        var wide = new Vector3(90, 90, 90);
        SameRotation(rotation, rotation.ApplyLimits(-wide, wide, axis));

        // The assertions below hold the Z part of the azimuth vector within 10 and the length of
        // its X,Y part within 5, so tilt is bounded as a whole rather than per component.
        var limited = rotation.ApplyLimits(new Vector3(-5, -5, -10), new Vector3(5, 5, 10), axis).RotationToAzimuthVector(axis);
        Assert.InRange(MathF.Abs(limited.Z), 0f, 10.01f);
        Assert.InRange(new Vector2(limited.X, limited.Y).Length(), 0f, 5.01f);
    }

    [Fact]
    public void Mathf_ClampsLerps_AndWrapsAngles()
    {
        Assert.Equal(1f, M.InverseLerp(4.0f, 4.8f, 5f));
        // Descending ranges work: (0.19 - 0.25) / (0.01 - 0.25) = 0.25.
        Assert.Equal(0.25f, M.InverseLerp(0.25f, 0.01f, 0.19f), 4);
        Assert.Equal(0f, M.InverseLerp(2f, 2f, 3f));
        // Lerp clamps t = 2 to 1, while LerpUnclamped gives 1 + 2 * (3 - 1) = 5.
        Assert.Equal(3f, M.Lerp(1f, 3f, 2f));
        Assert.Equal(5f, M.LerpUnclamped(1f, 3f, 2f));
        Assert.Equal(4, M.Mod(-1, 5));
        // -170 is shifted by 360 to 190, the value within 180 degrees of 170.
        Assert.Equal(190f, M.NearestAngle(170f, -170f), 3);
        // -160 is taken as 200, so halfway from 170 gives 185 instead of a turn through zero.
        Assert.Equal(185f, M.LerpAngleValue(170f, -160f, 0.5f), 3);
        Assert.Equal(0.5f, M.Smooth01(0.5f));
        Assert.Equal(1f, M.RescaleSmoothf(0.9f, 0f, 0.5f, 0f, 1f));
        Assert.Equal(1f, 3f.ClampFromAbove(1f));
        Assert.False(M.IsInRange(3, 3));
    }

    [Fact]
    public void SmoothDampLerp_ConvergesToTarget_TheShortWayForAngles()
    {
        float value = 0f, velocity = 0f;
        for (var i = 0; i < 2000; i++) value = M.SmoothDampLerp(value, 1f, ref velocity, 0.1f);
        Assert.Equal(1f, value, 2);

        float angle = 170f, angularVelocity = 0f;
        // With the angle flag set, the step from 170 toward -170 goes up through 180, the
        // 20-degree way.
        angle = M.SmoothDampLerp(angle, -170f, ref angularVelocity, 0.1f, true);
        Assert.True(angle > 170f, $"expected to move up past 170, got {angle}");
    }

    [Fact]
    public void Bounds_EncapsulateAndRotate_KeepCentreAndGrowExtents()
    {
        var bounds = new Bounds(Vector3.Zero);
        bounds.Encapsulate(new Vector3(2, -1, 0));
        // The second argument is the extents: centre (-1,0,0) with extents 1 spans (-2,-1,-1) to
        // (0,1,1), so the union is (-2,-1,-1) to (2,1,1).
        bounds.Encapsulate(new Bounds(new Vector3(-1, 0, 0), new Vector3(1, 1, 1)));
        Near(new Vector3(-2, -1, -1), bounds.Min);
        Near(new Vector3(2, 1, 1), bounds.Max);

        // Turning a unit-extent box 45 degrees about Y widens its X and Z extents to cos 45 + sin
        // 45 = √2, while Y and the centre stay put.
        var box = new Bounds(new Vector3(5, 0, 0), new Vector3(1, 1, 1)).AABBRotation(NumericsExtension.Euler(0, 45, 0));
        Near(new Vector3(5, 0, 0), box.Center);
        Near(new Vector3(MathF.Sqrt(2), 1, MathF.Sqrt(2)), box.Extents);

        // Size goes from (4,2,2) to (5,3,3), so the amount is added to each extent.
        bounds.Expand(0.5f);
        Near(new Vector3(5, 3, 3), bounds.Size);
    }

    [Fact]
    public void HitBoundingBox_HitsNearFace_MissesBehindAndBeside()
    {
        var box = new Bounds(Vector3.Zero, Vector3.One);
        // The box spans -1 to 1 on every axis: the ray from x = -5 meets the x = -1 face after 4
        // units, and the normal faces back along the ray.
        Assert.True(IntersectRayBox.HitBoundingBox(box, new Ray(new Vector3(-5, 0.5f, 0), Vector3.UnitX), out var point, out var normal, out var distance));
        Near(new Vector3(-1, 0.5f, 0), point);
        Near(-Vector3.UnitX, normal);
        Assert.Equal(4f, distance, 4);

        Assert.False(IntersectRayBox.HitBoundingBox(box, new Ray(new Vector3(-5, 0, 0), -Vector3.UnitX), out _, out _, out _));
        Assert.False(IntersectRayBox.HitBoundingBox(box, new Ray(new Vector3(-5, 2, 0), Vector3.UnitX), out _, out _, out _));
        // A ray starting inside the box counts as a hit at distance 0.
        Assert.True(IntersectRayBox.HitBoundingBox(box, new Ray(Vector3.Zero, Vector3.UnitY), out point, out _, out distance));
        Assert.Equal(0f, distance);
    }

    [Fact]
    public void LineMath_ClampsToSegment_AndFitsPolynomialOfHeight()
    {
        Near(new Vector3(0, 0, 0), LineMath.ClampPointToLine(new Vector3(-3, 1, 0), Vector3.Zero, Vector3.UnitX * 2));
        Near(new Vector3(1, 0, 0), LineMath.ClampPointToLine(new Vector3(1, 1, 0), Vector3.Zero, Vector3.UnitX * 2));

        var points = new Vector2[8];
        for (var i = 0; i < points.Length; i++)
        {
            var y = i * 0.25f;
            points[i] = new Vector2(1 - 2 * y + 0.5f * y * y * y, y);
        }

        // The fit gives x as a cubic in the second component, with coefficients in ascending
        // powers, and exact samples let it recover 1, -2, 0, 0.5.
        var p = LineMath.PolynomialFit(points, 3);
        Assert.Equal(1.0, p[0], 3);
        Assert.Equal(-2.0, p[1], 3);
        Assert.Equal(0.0, p[2], 3);
        Assert.Equal(0.5, p[3], 3);
        Assert.Equal(1 - 2 * 1.2 + 0.5 * 1.2 * 1.2 * 1.2, LineMath.PolynomialEvaluate(p, 1.2), 3);
    }

    [Fact]
    public void PlaneRaycast_HitsInFront_NotBehindOrParallel()
    {
        var plane = PlaneExtensions.MakeAPlane(new Vector3(0, 2, 0), Vector3.UnitY);
        var ray = new Ray(Vector3.Zero, new Vector3(0, 2, 0));
        Assert.True(plane.Raycast(ray, out var enter));
        Near(new Vector3(0, 2, 0), ray.GetPoint(enter));
        Assert.False(plane.Raycast(new Ray(Vector3.Zero, -Vector3.UnitY), out _));
        Assert.False(plane.Raycast(new Ray(Vector3.Zero, Vector3.UnitX), out _));
    }

    [Fact]
    public void PlaneDistanceAndProject_HoldForANonUnitNormal()
    {
        // The normal is three units long, yet (5,3,0) is at distance 1 and projects to (5,2,0), so
        // the normal's length scales neither result.
        var plane = PlaneExtensions.MakeAPlane(new Vector3(0, 2, 0), new Vector3(0, 3, 0));
        Assert.Equal(1f, plane.Distance(new Vector3(5, 3, 0)), 4);
        Near(new Vector3(5, 2, 0), plane.Project(new Vector3(5, 3, 0)));
    }
}
