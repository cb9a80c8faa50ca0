/*
 * Triangle-mesh collider that keeps its own copy of vertex positions and triangle indices in the
 * entity's local space. Data comes in by cloning a MeshComponent, optionally re-expressing its
 * vertices relative to this entity's transform. A local bounding box is then rebuilt and the
 * cached gizmo edge list is cleared. GetAABB uses that local box, ray tests reject rays far from
 * it before checking triangles, and LowestPoint scans the vertices.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails.Attributes;
using EntityTypes.Color;
using MessagePack;
using Entities.Physics;

namespace Entities.Components.Physics
{
    public class MeshColliderComponent : BaseColliderComponent
    {
        /// <summary>
        /// Flat index list with three entries per triangle; every loop over it assumes the length
        /// is a multiple of three.
        /// </summary>
        [Key("triangles")]
        private int[] _triangles;
        [Key("vertices")]
        private System.Numerics.Vector3[] _vertices;
        [Key("bounds")]
        private Bounds bounds;
        
        [IgnoreMember]
        public override string FriendlyName => "Mesh Collider";

        [IgnoreMember]
        public int[] triangles { get => _triangles; set => _triangles = value; }

        [IgnoreMember]
        public System.Numerics.Vector3[] vertices { get => _vertices; set => _vertices = value; }

        [ExposedMethod]
        private void CopyMeshComponent()
        {
            // Copies the MeshComponent on this same entity; because it shares the transform,
            // TransformVerticies leaves the vertices as they are.
            FromMeshComponent(entity.GetComponent<MeshComponent>());
        }

        private void CopyMeshComponent(MeshComponent meshcomponent, bool recalculatebounds)
        {
            if (meshcomponent != null)
            {
                colliderLayer = 2;
                // Cloning gives this collider its own arrays, so edits here do not reach the mesh
                // component's arrays. Clearing lines makes the edge cache rebuild.
                _vertices = (System.Numerics.Vector3[])meshcomponent.vertices.Clone();
                _triangles = (int[])meshcomponent.triangles.Clone();
                lines = null;
                if (recalculatebounds) { RecalculateBounds(); }
            }
        }

        public void FromMeshComponent(MeshComponent meshComponent, bool translatePosition = true)
        {
            colliderLayer = 2;
            // Bounds are skipped during the copy because vertices may still move; they are rebuilt
            // once at the end.
            CopyMeshComponent(meshComponent, false);
            if (translatePosition)
            {
                TransformVerticies(meshComponent.entity.transform, transform);
            }
            RecalculateBounds();
        }

        private void TransformVerticies(TransformComponent from, TransformComponent to)
        {
            // Nothing changes when both transforms are the same or one is missing, or when the
            // target matrix cannot be inverted.
            if (from == to || from == null || to == null) { return; }
            System.Numerics.Matrix4x4 localToWorld = from.localToWorldMatrix;
            System.Numerics.Matrix4x4 worldToLocal;
            if (System.Numerics.Matrix4x4.Invert(to.localToWorldMatrix, out worldToLocal))
            {
                // Combines the source's local-to-world matrix with the target's inverse, so one
                // multiply takes each vertex from the mesh's local space into this entity's local
                // space.
                System.Numerics.Matrix4x4 toFrom = worldToLocal * localToWorld;
                for (int i = 0; i < _vertices.Length; i++) { _vertices[i] = toFrom.MultiplyPoint(_vertices[i]); }
            }
        }

        public void TranslateVerticies(System.Numerics.Vector3 translation)
        {
            // Vertices change in place but bounds are not rebuilt, so GetAABB and the ray
            // early-out keep the old box until a mesh is copied in again.
            for (int i = 0; i < _vertices.Length; i++) { _vertices[i] = translation + _vertices[i]; }
        }

        public void RotateVerticies(System.Numerics.Quaternion rotation)
        {
            for (int i = 0; i < _vertices.Length; i++) { _vertices[i] = rotation.MultiplyWithVector(_vertices[i]); }
        }

        private void RecalculateBounds()
        {
            // An empty vertex array keeps the previous bounds. Seeding the box with the first
            // vertex keeps a default origin out of it.
            if (_vertices.Length > 0)
            {
                Bounds newbounds = new Bounds(_vertices[0]);
                for (int i = 0; i < _vertices.Length; i++) { newbounds.Encapsulate(_vertices[i]); }
                bounds = newbounds;
            }
        }

        [IgnoreMember]
        private int[] lines;
        //janky alg to remove duplicate lines (and store L to R evenly)
        private struct Line
        {
            public readonly int a;
            public readonly int b;

            public Line(int A, int B)
            {
                // Putting the smaller index first makes (3,1) and (1,3) equal under the struct's
                // field-wise equality, so List.Contains catches shared edges.
                a = A < B ? A : B;
                b = A < B ? B : A;
            }
        }

        private void RecalculateLines()
        {
            List<Line> lines = new List<Line>();
            // e.g. triangles {0,1,2, 2,1,3} give (0,1), (1,2), (0,2), (1,3) and (2,3). The shared
            // edge (1,2) is kept once, so lines gets 10 entries.
            for (int i = 0; i < _triangles.Length; i+= 3)
            {
                Line a = new Line(_triangles[i], _triangles[i + 1]);
                Line b = new Line(_triangles[i + 1], _triangles[i + 2]);
                Line c = new Line(_triangles[i + 2], _triangles[i]);
                if (!lines.Contains(a)) { lines.Add(a); }
                if (!lines.Contains(b)) { lines.Add(b); }
                if (!lines.Contains(c)) { lines.Add(c); }
            }
            this.lines = new int[lines.Count * 2];
            for (int i = 0;i < lines.Count; i++)
            {
                this.lines[i * 2] = lines[i].a;
                this.lines[i * 2 + 1] = lines[i].b;
            }
        }

        public override Bounds GetAABB()
        {
            // The local box centre goes to world space and its extents are scaled by lossy scale;
            // AABBRotation then widens the box for the entity's rotation.
            Bounds bounds = new Bounds(entity.transform.TransformPoint(this.bounds.Center), entity.transform.lossyScale.Scale(this.bounds.Extents));
            return bounds.AABBRotation(entity.transform.rotation);
        }

        public override System.Numerics.Vector3 LowestPoint()
        {
            if (_vertices.Length == 0) { return entity.transform.position; }
            float lowestY = float.MaxValue;
            int lowestPointIndex = 0;

            System.Numerics.Quaternion rotation = entity.transform.rotation;
            for (int i = 0; i < _vertices.Length; i++)
            {
                // Vertices are ranked by rotated Y only, with no scale or translation; the winning
                // vertex is then fully transformed to world space.
                System.Numerics.Vector3 lowestPoint = rotation.MultiplyWithVector(_vertices[i]);
                if (lowestPoint.Y < lowestY)
                {
                    lowestY = lowestPoint.Y;
                    lowestPointIndex = i;
                }
            }

            return entity.transform.TransformPoint(_vertices[lowestPointIndex]);
        }

        public override bool IntersectRay(out System.Numerics.Vector3 intersectPoint, out System.Numerics.Vector3 intersectNormal, out float distance, Ray ray)
        {
            //intersect small distance from bounds -> punted or not relivent to actual intersect of geometry, so we can escape early.
            //otherwise reposition ray
            System.Numerics.Vector3 position = transform.InverseTransformPoint(ray.position);
            System.Numerics.Vector3 direction = transform.InverseTransformDirection(ray.direction);
            
            Ray localray = new Ray(position, direction);
            
            // Triangles are checked only when the point ProjectPointOnRay gives for the bounds
            // centre is closer to that centre than the box's half-diagonal, the radius of a sphere
            // around the box.
            if ((localray.ProjectPointOnRay(this.bounds.Center) - bounds.Center).Magnitude() < bounds.Extents.Magnitude())
            {
                for (int i = 0; i < triangles.Length; i+=3)
                {
                    // Triangles are tried in index order, and the first positive hit along the
                    // local ray is returned.
                    distance = RayIntersectTriangle(localray, vertices[triangles[i]], vertices[triangles[i + 1]], vertices[triangles[i + 2]]);
                    if (distance > 0)
                    {
                        intersectPoint = transform.TransformPoint(localray.GetPoint(distance));
                        System.Numerics.Vector3 n = System.Numerics.Vector3.Cross(vertices[triangles[i+1]] - vertices[triangles[i]], vertices[triangles[i+2]] - vertices[triangles[i]]);
                        intersectNormal = transform.TransformDirection(System.Numerics.Vector3.Normalize(n));
                        // Distance is reported in world units from the world ray's origin, not as
                        // the local ray parameter.
                        distance = System.Numerics.Vector3.Distance(ray.position, intersectPoint);
                        return true;
                    }

                }
            }
            // A miss gives a zero point, an up normal and a NaN distance.
            intersectPoint = System.Numerics.Vector3.Zero;
            intersectNormal = System.Numerics.Vector3.UnitY;
            distance = Single.NaN;
            return false;
        }

        //https://en.wikipedia.org/wiki/Möller%E2%80%93Trumbore_intersection_algorithm
        private float RayIntersectTriangle(Ray ray, System.Numerics.Vector3 a, System.Numerics.Vector3 b, System.Numerics.Vector3 c)
        {
            const float EPSILON = 0.0001f;

            System.Numerics.Vector3 edge1 = b - a;
            System.Numerics.Vector3 edge2 = c - a;

            System.Numerics.Vector3 h = System.Numerics.Vector3.Cross(ray.direction, edge2);
            float det = System.Numerics.Vector3.Dot(edge1, h);
            // det is positive only when the ray runs against edge1 × edge2, the normal used in
            // IntersectRay. This threshold therefore drops parallel rays and triangles facing away
            // from the ray.
            if (det < EPSILON) { return -1; }

            System.Numerics.Vector3 aToRayOrigin = ray.position - a;
            float u = System.Numerics.Vector3.Dot(aToRayOrigin, h);
            // u and v are barycentric weights still scaled by det, so they are bounded by det and
            // divided only once at the end.
            if (u < 0 || u > det) { return -1; }

            System.Numerics.Vector3 q = System.Numerics.Vector3.Cross(aToRayOrigin, edge1);
            float v = System.Numerics.Vector3.Dot(ray.direction, q);
            if (v < 0 || u + v > det) { return -1; }

            float t = System.Numerics.Vector3.Dot(edge2, q);

            float invDet = 1.0f / det;
            t *= invDet;
            u *= invDet;
            v *= invDet;

            // t > 0 keeps only hits in front of the ray origin.
            if (u >= 0 && v >= 0 && u + v <= 1 && t > 0)
            {
                return t;
            }

            return -1f;
        }

        public override void OnGizmoDraw(bool selected)
        {
            if (!selected) { return; }
            System.Numerics.Matrix4x4 matrix = entity.transform.localToWorldMatrix;
            DrawWireMesh(matrix, new System.Numerics.Vector4(0, 0.8f, 0.8f, 1));
            System.Numerics.Vector3 lowestpoint = LowestPoint();
            // A short blue upward ray marks the lowest vertex next to the wire mesh.
            Persistence.EntitiesGizmo.DrawRay("lowestpoint", lowestpoint, System.Numerics.Vector3.UnitY * 0.01f, new EntityTypes.Color.Color(0, 0, 1, 1));
        }

        public void DrawWireMesh(System.Numerics.Matrix4x4 matrix, Color color)
        {
            // Lines are cached and rebuilt after a mesh is copied in; other vertex or triangle changes are not reflected.
            if (lines == null) { RecalculateLines(); }
            for (int i = 0; i < lines.Length; i+= 2)
            {
                // Each edge's name joins the entity name with its index in lines.
                Persistence.EntitiesGizmo.DrawLine(this.entity.name + "meshcollider" + i, matrix.MultiplyPoint3x4(_vertices[lines[i]]), matrix.MultiplyPoint3x4(_vertices[lines[i + 1]]), color);
            }
        }

        //So that it doesnt need the matrix multiply each frame.
        public void DrawWireMesh(System.Numerics.Vector3 translation, System.Numerics.Quaternion rotation, Color color)
        {
            if (lines == null) { RecalculateLines(); }
            for (int i = 0; i < lines.Length; i += 2)
            {
                // Only rotation and translation are applied, so scale is ignored, and every line
                // shares an empty name.
                Persistence.EntitiesGizmo.DrawLine("", rotation.MultiplyWithVector(_vertices[lines[i]]) + translation, rotation.MultiplyWithVector(_vertices[lines[i + 1]]) + translation, color);
            }
        }
    }
}
