/*
 * Draws a volume's cells as gizmos. DrawVolume picks spheres, wire boxes or pivots by drawType.
 * Each drawer walks every cell index, skips cells whose value is below the threshold, and colours
 * the rest by blending colorMin toward colorMax by the cell value. The threshold is clamped to
 * [0.01, 1], so a threshold of 0 still hides cells under 0.01. Each gizmo is keyed by its cell
 * index as a string.
 */
using Entities.Volumes;
using EntityMathematics.Extensions;
using EntityTypes.Color;
using System.Numerics;
using System;
using Entities.Persistence;

namespace Entities.Helper
{
    public static class VolumeHelper
    {
        
        private const float VOLUME_TRESHOLD_MIN = 0.01f;    //These values are culled without question

        public static void DrawVolume(this Volume volume, Matrix4x4 matrix, Color colorMin, Color colorMax, float threshold, VolumeDrawType drawType)
        {
            switch(drawType)
            {
                case VolumeDrawType.SPHERES:
                    DrawSpheres(volume, matrix, colorMin, colorMax, threshold);
                    break;
                case VolumeDrawType.CUBES:
                    DrawCubes(volume, matrix, colorMin, colorMax, threshold);
                    break;
                case VolumeDrawType.GRID:
                    DrawGrid(volume, matrix, colorMin, colorMax, threshold);
                    break;
                default:
                    // Any other draw type throws, with the enum name as the message.
                    throw new NotSupportedException(drawType.ToString());
            }
        }

        public static void DrawSpheres(this Volume volume, Matrix4x4 matrix, Color colorMin, Color colorMax, float threshold)
        {
            // The sphere radius is half the cell's X size times the squared value. A cell 2 wide
            // with value 0.5 gets a radius of 1 × 0.25 = 0.25. Only X is used, so non-cubic cells
            // are sized by their width.
            float size = volume.GetCellSize().X / 2f;
            threshold = Math.Clamp(threshold, VOLUME_TRESHOLD_MIN, 1f);

            for (int i = 0; i < volume.GetLength(); i++)
            {
                float value = volume.GetValue(i);
                if (value >= threshold)
                {
                    Vector3 localPosition = volume.GetPosition(i);
                    // Spheres are moved into world space here, whereas DrawCubes passes the matrix
                    // and the local position to DrawWireBox.
                    Vector3 worldPosition = matrix.MultiplyPoint(localPosition);

                    EntitiesGizmo.DrawSphere(i.ToString(), worldPosition, (float)Math.Pow(value, 2.0) * size, (Vector4)Color.LerpHSL(colorMin, colorMax, value));
                }
            }
        }

        public static void DrawCubes(this Volume volume, Matrix4x4 matrix, Color colorMin, Color colorMax, float threshold)
        {
            // Boxes use the full cell size on all three axes and are not scaled by value.
            Vector3 size = volume.GetCellSize();
            threshold = Math.Clamp(threshold, VOLUME_TRESHOLD_MIN, 1f);

            for (int i = 0; i < volume.GetLength(); i++)
            {
                float value = volume.GetValue(i);
                if (value >= threshold)
                {
                    Vector3 localPosition = volume.GetPosition(i);
                    EntityGizmoShapes.DrawWireBox(i.ToString(), matrix, localPosition, size, Color.LerpHSL(colorMin, colorMax, value));
                }
            }
        }

        public static void DrawGrid(this Volume volume, Matrix4x4 matrix, Color colorMin, Color colorMax, float threshold)
        {
            float size = volume.GetCellSize().X;
            threshold = Math.Clamp(threshold, VOLUME_TRESHOLD_MIN, 1f);

            for (int i = 0; i < volume.GetLength(); i++)
            {
                float value = volume.GetValue(i);
                if (value >= threshold)
                {
                    Vector3 localPosition = volume.GetPosition(i);
                    Vector3 worldPosition = matrix.MultiplyPoint(localPosition);
                    // The rotation comes from the same matrix on every cell. The pivot is built
                    // from the world position and this rotation only, with the cell's X size as
                    // its size.
                    Quaternion rotation = matrix.GetQuaternion();
                    EntityGizmoShapes.Pivot("+", NumericsExtension.ComposeMatrix(worldPosition, rotation), size, Color.LerpHSL(colorMin, colorMax, value));
                }
            }
        }
    }
}
