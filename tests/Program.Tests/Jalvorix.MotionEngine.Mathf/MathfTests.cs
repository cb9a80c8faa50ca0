/*
 * Checks the motion-engine math helpers against System.Numerics: the order in which matrices
 * compose scale, rotation and translation, ZXY Euler conversion and its round trip, unclamped and
 * weighted slerp, Gaussian smoothing of a quaternion sequence, vector and quaternion angles, sign
 * continuity, and per-component tolerance comparison. Two shared asserts compare points by
 * distance and rotations by absolute dot product, so q and -q count as one rotation. Each test
 * builds its own inputs and shares no state with the others.
 */
using System;
using System.Numerics;
using Jalvorix.MotionEngine.Mathf;

namespace Program.Tests.Mathf;

public class MathfTests
{
    /// <summary>
    /// Multiplying a degree count by this gives radians, e.g. 90 * Deg = π/2.
    /// </summary>
    private const float Deg = MathF.PI / 180f;

    /// <summary>
    /// Passes when the points lie within eps of each other; the message shows both values.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual, float eps = 1e-4f) =>
        Assert.True(Vector3.Distance(expected, actual) < eps, $"expected {expected}, got {actual}");

    /// <summary>
    /// The dot of two unit quaternions is cos(θ/2), so a threshold of 0.99999 allows roughly half a
    /// degree of difference. Taking the absolute value accepts q against -q.
    /// </summary>
    private static void SameRotation(Quaternion expected, Quaternion actual) =>
        Assert.True(MathF.Abs(Quaternion.Dot(expected, actual)) > 0.99999f, $"expected {expected}, got {actual}");

    [Fact]
    public void ComposedMatrices_ScaleThenRotateThenTranslate()
    {
        var position = new Vector3(1, 2, 3);
        var rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 90 * Deg);
        var scale = new Vector3(2, 3, 4);
        // Trace: scale (2,3,4) takes (1,0,0) to (2,0,0), 90° about Z turns that into (0,2,0), and
        // adding (1,2,3) gives (1,4,3). Rotating before scaling would give (1,5,3) instead, so
        // this point detects the order.
        var expected = new Vector3(1, 4, 3); // (1,0,0) -> (2,0,0) -> (0,2,0) -> + position

        Near(expected, NumericsHelper.ComposeMatrix(position, rotation, scale).MultiplyPoint3X4(Vector3.UnitX));
        // ComposeSRT used with Vector3.Transform must land on the same point as ComposeMatrix with
        // MultiplyPoint3X4.
        Near(expected, Vector3.Transform(Vector3.UnitX, NumericsHelper.ComposeSRT(position, rotation, scale)));
        // MultiplyPointVector applies scale and rotation but drops the translation.
        Near(new Vector3(0, 2, 0), NumericsHelper.ComposeMatrix(position, rotation, scale).MultiplyPointVector(Vector3.UnitX));
        Near(new Vector3(0, 1, 0), rotation.MultiplyWithVector(Vector3.UnitX));
    }

    [Fact]
    public void EulerZXY_RotatesZThenXThenY_AndRoundTrips()
    {
        var q = new Vector3(10, 20, 30).ToQuaternionZXY();
        // System.Numerics applies the right-hand factor first, so this expected value rotates 30°
        // about Z, then 10° about X, then 20° about Y. The Euler components are (x, y, z) in
        // degrees.
        var expected = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 20 * Deg)
                       * Quaternion.CreateFromAxisAngle(Vector3.UnitX, 10 * Deg)
                       * Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 30 * Deg);

        SameRotation(expected, q);
        Near(new Vector3(10, 20, 30), q.ToEuler(), 1e-3f);
        // A negative X angle must come back as -40, not as another angle that gives the same
        // rotation.
        Near(new Vector3(-40, 0, 0), new Vector3(-40, 0, 0).ToQuaternionZXY().ToEuler(), 1e-3f);
    }

    [Theory]
    [InlineData(2f, 60f)]
    [InlineData(3f, 90f)]
    [InlineData(-1f, -30f)]
    [InlineData(0.5f, 15f)]
    public void SlerpUnclamped_ExtrapolatesBeyondBothEnds(float t, float expectedDegrees)
    {
        var q1 = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 30 * Deg);

        // The rotation angle scales with t along the identity-to-30° arc: t=2 gives 60°, t=-1
        // gives -30° and t=0.5 gives 15°.
        SameRotation(Quaternion.CreateFromAxisAngle(Vector3.UnitY, expectedDegrees * Deg),
            QuaternionExtensions.SlerpUnclamped(Quaternion.Identity, q1, t));
    }

    [Fact]
    public void WeightedSlerp_BlendsByWeightShare()
    {
        var q90 = Quaternion.CreateFromAxisAngle(Vector3.UnitX, 90 * Deg);

        // Weights 1 and 3 give shares of 1/4 and 3/4, so the blend lies three quarters of the way
        // to 90°, at 67.5°.
        SameRotation(Quaternion.CreateFromAxisAngle(Vector3.UnitX, 67.5f * Deg),
            QuaternionExtensions.WeightedSlerp(new[] { Quaternion.Identity, q90 }, new[] { 1f, 3f }));
        // With empty inputs the result is identity, and mismatched lengths throw
        // ArgumentException.
        Assert.Equal(Quaternion.Identity, QuaternionExtensions.WeightedSlerp(ReadOnlySpan<Quaternion>.Empty, ReadOnlySpan<float>.Empty));
        Assert.Throws<ArgumentException>(() => QuaternionExtensions.WeightedSlerp(new[] { q90 }, new[] { 1f, 2f }));
    }

    [Fact]
    public void GaussianSmoothing_KeepsSteadyRotation_SoftensASpike()
    {
        var steady = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 20 * Deg);
        var spike = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 80 * Deg);
        // One 80° frame at index 3 among frames of a steady 20°, a spike of 60°.
        var input = new[] { steady, steady, steady, spike, steady, steady, steady };

        var smoothed = QuaternionExtensions.ApplyGaussianSmoothing(input);

        Assert.Equal(input.Length, smoothed.Count);
        SameRotation(steady, smoothed[0]);
        // The spike's difference from steady must fall from 60° into 5–45°, so it is softened but
        // not flattened away. Frame 0, far from the spike, stays at the steady rotation.
        var spikeAngle = NumericsHelper.Angle(steady, smoothed[3]) / Deg;
        Assert.InRange(spikeAngle, 5f, 45f);
        // A window size of 4 is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => QuaternionExtensions.ApplyGaussianSmoothing(input, windowSize: 4));
    }

    [Fact]
    public void Angles_InRadians_SignFromAxis()
    {
        Assert.Equal(MathF.PI / 2, NumericsHelper.Angle(Vector3.UnitX, Vector3.UnitY), 5);
        // A zero vector gives an angle of 0.
        Assert.Equal(0f, NumericsHelper.Angle(Vector3.Zero, Vector3.UnitY));
        // Turning from X to Y about the axis -Z gives -π/2, so the axis sets the sign of the
        // result.
        Assert.Equal(-MathF.PI / 2, NumericsHelper.SignedAngle(Vector3.UnitX, Vector3.UnitY, -Vector3.UnitZ), 5);
        var q = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, 60 * Deg);
        Assert.Equal(60 * Deg, NumericsHelper.Angle(Quaternion.Identity, q), 4);
        // q and -q measure 0 apart, so the sign of the quaternion is ignored.
        Assert.Equal(0f, NumericsHelper.Angle(q, -q), 3);
    }

    /// <summary>
    /// With eps 0.01: 3 against -0.2 becomes -3 and -3 against 0.5 becomes 3. A magnitude of 0.001
    /// is within eps and keeps its sign, and a zero comparator leaves 3 unchanged.
    /// </summary>
    [Theory]
    [InlineData(3f, -0.2f, -3f)]
    [InlineData(-3f, 0.5f, 3f)]
    [InlineData(0.001f, -1f, 0.001f)] // within eps keeps its sign
    [InlineData(3f, 0f, 3f)]
    public void KeepContinuous_TakesComparatorSign(float value, float comparator, float expected)
    {
        Assert.Equal(expected, NumericsHelper.KeepContinuous(value, comparator, 0.01f));
        // The Vector3 overload must give the same result in every component.
        Assert.Equal(new Vector3(expected), new Vector3(value).KeepContinuous(new Vector3(comparator), 0.01f));
    }

    [Fact]
    public void EqualToWithinTolerance_ComparesEachComponent()
    {
        var q = new Quaternion(0.1f, 0.2f, 0.3f, 0.9f);

        // With a tolerance of 0.01, a difference of 0.001 in X passes, but a difference of 0.02 in
        // W fails.
        Assert.True(q.EqualToWithinTolerance(q + new Quaternion(0.001f, 0, 0, 0), 0.01f));
        Assert.False(q.EqualToWithinTolerance(q + new Quaternion(0, 0, 0, 0.02f), 0.01f));
    }

    [Fact]
    public void EqualToWithinTolerance_ByDefault_AcceptsRoundingOnly()
    {
        var q = new Quaternion(0.1f, 0.2f, 0.3f, 0.9f);

        // The default tolerance accepts a difference of one float step (BitIncrement) but rejects
        // a difference of 0.01.
        Assert.True(q.EqualToWithinTolerance(new Quaternion(MathF.BitIncrement(q.X), q.Y, q.Z, q.W)));
        Assert.False(q.EqualToWithinTolerance(q + new Quaternion(0, 0, 0, 0.01f)));
    }
}
