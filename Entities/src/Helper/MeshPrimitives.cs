/*
 * Fills a MeshComponent with generated geometry. The first shape is a cylinder along Z, built from
 * stacked vertex rings plus two cap centres. The second is a box centred on the origin with
 * separate vertices per face. Both assign vertices, triangles, normals and UVs as whole arrays.
 */
using Entities.Components;
using EntityMathematics.Extensions;
using System;
using System.Numerics;

namespace Entities.Helper
{
    public static class MeshPrimitives
    {
        /// <summary>
        /// Hsegments is the ring count (at least 2) and Rsegments the side count. One extra vertex
        /// per ring closes the seam, so Rsegments 8 gives 9 ring vertices, with the first and last
        /// at the same spot but U 1 and U 0.
        /// </summary>
        public static void Cylinder(this MeshComponent m, float height, float radius, int Hsegments, int Rsegments,
            float uvRelation = 1)
        {
            Rsegments++;

            if (Hsegments < 2)
                Hsegments = 2;
            if (Rsegments < 4)
                Rsegments = 4;

            // The two extra vertices are the cap centres, at vertCount-2 (top) and vertCount-1
            // (bottom).
            var vertCount = Hsegments * Rsegments + 2;
            var currVert = 0;
            // With uvRelation above 0, V is scaled by height over circumference, so height 2π with
            // radius 1 gives a ratio of 1.
            var ratio = uvRelation > 0f ? height / MathF.PI / radius / 2 : 1f;

            var vertices = new Vector3[vertCount];
            var normals = new Vector3[vertCount];
            var tangents = new Vector4[vertCount];
            var uvs = new Vector2[vertCount];
            // Side quads use slot currVert*6 and caps use (H*R)*6 plus r*6. For example, Hsegments
            // 2 with 9 ring vertices needs 20*6+9*6 = 174 entries, and slots never written stay 0.
            var triangles = new int[vertCount * 2 * 3 + Rsegments * 2 * 3];

            var vspc = new Vector3[Rsegments];
            var hspc = new Vector3[Rsegments];
            for (var r = 0; r < Rsegments; r++)
            {
                // The step of 360/(Rsegments-1) brings the last column back to the first. vspc is
                // the outward direction, used for position and normal; hspc is the matching
                // sideways direction.
                var crot = NumericsExtension.AngleAxis(360f / (Rsegments - 1) * r,
                    Vector3.UnitZ);
                vspc[r] = crot.MultiplyWithVector(-Vector3.UnitY);
                hspc[r] = crot.MultiplyWithVector(-Vector3.UnitX);
            }

            for (var h = 0; h < Hsegments; h++)
            {
                // Rings are evenly spaced from Z 0 to Z height.
                var hPos = new Vector3(0, 0, height / (Hsegments - 1) * h);
                for (var r = 0; r < Rsegments; r++)
                {
                    vertices[currVert] = hPos + vspc[r] * radius;
                    normals[currVert] = vspc[r];
                    tangents[currVert] =
                        new Vector4(hspc[r].X, hspc[r].Y, hspc[r].Z,
                            -1);
                    var rf = 1f / (Rsegments - 1) * r;
                    var hf = 1f / (Hsegments - 1) * h;
                    // V runs from -ratio on the bottom ring up to 0 on the top ring.
                    uvs[currVert] = new Vector2(1 - rf, hf * ratio - ratio);

                    // Each vertex past the first ring and first column closes a quad with its
                    // previous-column and previous-ring neighbours, as two triangles.
                    if (h > 0 && r > 0)
                    {
                        triangles[currVert * 2 * 3 + 0] = currVert;
                        triangles[currVert * 2 * 3 + 1] = currVert - 1;
                        triangles[currVert * 2 * 3 + 2] = currVert - Rsegments - 1;
                        triangles[currVert * 2 * 3 + 3] = currVert - Rsegments - 1;
                        triangles[currVert * 2 * 3 + 4] = currVert - Rsegments;
                        triangles[currVert * 2 * 3 + 5] = currVert;
                    }

                    currVert++;
                }
            }

            //add top cap
            vertices[currVert] = new Vector3(0, 0, height);
            // Cap normals point along ±Z, and cap vertices share positions with no ring of their
            // own.
            normals[currVert] = Vector3.UnitZ;
            tangents[currVert] = tangents[currVert - 1];
            // Cap UVs lie outside the side's V range: the top is one ring step times ratio above
            // 0, and the bottom is the same distance below -ratio.
            uvs[currVert] = new Vector2(0.5f, 1f / (Hsegments - 1) * ratio);

            //add bottom cap
            vertices[currVert + 1] = new Vector3(0, 0, 0);
            normals[currVert + 1] = -Vector3.UnitZ;
            tangents[currVert + 1] = tangents[0];
            uvs[currVert + 1] = new Vector2(0.5f, -ratio - 1f / (Hsegments - 1) * ratio);

            //Add top/bottom triangles
            for (var r = 1; r < Rsegments; r++)
            {
                // curr equals H*R here, so curr-r-1 and curr-r walk the top ring, and r and r-1
                // walk the bottom ring, fanning each edge to its cap centre.
                var offset = currVert * 2 * 3;
                var curr = currVert;

                triangles[offset + r * 2 * 3 + 0] = curr - r - 1;
                triangles[offset + r * 2 * 3 + 1] = curr - r;
                triangles[offset + r * 2 * 3 + 2] = vertCount - 2;

                triangles[offset + r * 2 * 3 + 3] = r;
                triangles[offset + r * 2 * 3 + 4] = r - 1;
                triangles[offset + r * 2 * 3 + 5] = vertCount - 1;
            }

            m.vertices = vertices;
            m.triangles = triangles;
            m.normals = normals;
            m.uv = uvs;
        }

        public static void Box(this MeshComponent mesh, float width, float height, float depth)
        {
            var width2 = width / 2;
            var height2 = height / 2;
            var depth2 = depth / 2;

            // Four corners per face, so each face has its own UVs and normals, lining up with the
            // 24-entry UV and normal arrays.
            mesh.vertices = new[]
            {
                new Vector3(width2, -height2, depth2),
                new Vector3(-width2, -height2, depth2),
                new Vector3(-width2, -height2, -depth2),
                new Vector3(width2, -height2, -depth2),
                new Vector3(-width2, height2, depth2),
                new Vector3(-width2, height2, -depth2),
                new Vector3(-width2, -height2, -depth2),
                new Vector3(-width2, -height2, depth2),
                new Vector3(width2, height2, depth2),
                new Vector3(-width2, height2, depth2),
                new Vector3(-width2, -height2, depth2),
                new Vector3(width2, -height2, depth2),
                new Vector3(-width2, height2, -depth2),
                new Vector3(width2, height2, -depth2),
                new Vector3(width2, -height2, -depth2),
                new Vector3(-width2, -height2, -depth2),
                new Vector3(width2, height2, -depth2),
                new Vector3(width2, height2, depth2),
                new Vector3(width2, -height2, depth2),
                new Vector3(width2, -height2, -depth2),
                new Vector3(width2, height2, -depth2),
                new Vector3(-width2, height2, -depth2),
                new Vector3(-width2, height2, depth2),
                new Vector3(width2, height2, depth2),
            };
            // Each face's two triangles use corners 0,1,2 and 0,2,3 of its four-vertex group.
            mesh.triangles = new[]
            {
                0, 1, 2, //face bottom
                0, 2, 3,
                4, 5, 6, //face right
                4, 6, 7,
                8, 9, 10, //face front
                8, 10, 11,
                12, 13, 14, //face back
                12, 14, 15,
                16, 17, 18, //face left
                16, 18, 19,
                20, 21, 22, //face top
                20, 22, 23
            };

            var up = new Vector3(0, 1f, 0);
            var down = new Vector3(0, -1f, 0);
            var front = new Vector3(0, 0, +1f);
            var back = new Vector3(0, 0, -1f);
            // Names are used as they stand: left is +X and right is -X, matching the face labels
            // in the triangle list.
            var left = new Vector3(1f, 0, 0);
            var right = new Vector3(-1f, 0, 0);

            var zero = new Vector2(0, 0);
            var widthOne = new Vector2(1f, 0);
            var heightOne = new Vector2(0, 1f);
            var widthHeightOne = new Vector2(1f, 1f);

            // Every face maps its corners to (1,1), (0,1), (0,0), (1,0) in vertex order.
            mesh.uv = new[]
            {
                widthHeightOne, heightOne, zero, widthOne,
                widthHeightOne, heightOne, zero, widthOne,
                widthHeightOne, heightOne, zero, widthOne,
                widthHeightOne, heightOne, zero, widthOne,
                widthHeightOne, heightOne, zero, widthOne,
                widthHeightOne, heightOne, zero, widthOne
            };

            mesh.normals = new[]
            {
                down, down, down, down,
                right, right, right, right,
                front, front, front, front,
                back, back, back, back,
                left, left, left, left,
                up, up, up, up
            };
        }
    }
}
