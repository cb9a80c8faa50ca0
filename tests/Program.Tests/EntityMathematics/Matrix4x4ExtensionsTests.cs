/*
 * Tests two Matrix4x4 helpers: fitting a rigid transform to matching point sets, and flattening a
 * matrix into a 16-element double buffer and rebuilding it. Both write into storage the caller
 * supplies, by ref or as an array.
 */
using System;
using System.Linq;
using System.Numerics;
using EntityMathematics.Extensions;

namespace Program.Tests.EntityMaths;

public class Matrix4x4ExtensionsTests
{
    [Fact]
    public void The_rigid_fit_of_three_moved_points_gives_back_their_rotation_and_translation()
    {
        var rotation = Quaternion.CreateFromYawPitchRoll(0.7f, -0.3f, 1.9f);
        var translation = new Vector3(1, -2, 0.5f);
        var from = new[] { Vector3.Zero, new Vector3(1, 0.2f, 0), new Vector3(0.1f, 1, 0.3f) };
        var to = from.Select(p => Vector3.Transform(p, rotation) + translation).ToArray();
        var fit = new Matrix4x4();

        // Three non-collinear points fix the rotation uniquely, so the fit must recover both the
        // rotation and the translation.
        Matrix4x4Extensions.ComputeRigidTransform(ref fit, from, to);

        Assert.True(MathF.Abs(Quaternion.Dot(rotation, Quaternion.CreateFromRotationMatrix(fit))) > 0.9999f);
        Assert.True(Vector3.Distance(translation, fit.Translation) < 1e-4f);
    }

    [Fact]
    public void A_flattened_matrix_reads_back_row_by_row_with_the_translation_last()
    {
        var matrix = Matrix4x4.CreateFromYawPitchRoll(0.2f, 0.4f, 0.6f) * Matrix4x4.CreateTranslation(3, 4, 5);
        var buffer = new double[16];
        var read = new Matrix4x4();

        matrix.Flatten(buffer);
        Matrix4x4Extensions.CreateMatrixFromBuffer(ref read, buffer);

        // The buffer is filled row by row, so its last four entries are M41 to M44: the
        // translation (3,4,5) and 1.
        Assert.Equal(new[] { 3d, 4d, 5d, 1d }, buffer[12..]);
        // Exact equality works because every float survives the round trip through double
        // unchanged.
        Assert.Equal(matrix, read);
    }
}
