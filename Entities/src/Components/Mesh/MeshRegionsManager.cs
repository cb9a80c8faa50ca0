/*
 * Loads named face regions from two text resources, then measures and tests them against a
 * deformed vertex array passed in on each call. ReadFaceRegionsProjectedOnFace builds the regions
 * and their vertices, each pinned to a mesh triangle by three vertex indices and two weights.
 * ReadFaceRegionsGeometry then adds polygon corner lists, but only to regions the first read
 * created. At query time CalculateTriPoint rebuilds each region vertex from the current deformed
 * positions, so regions follow the mesh. GetFaceRegionEdgeCenter also caches per-polygon points,
 * centers and planes, which IsCollide reads, so it must run for both regions before a collision
 * test.
 */
using Entities.Persistence;
using EntityMathematics;
using MessagePack;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using EntityTypes.Color;

namespace Entities.Components.Mesh
{
    [Serializable]
    public class MeshRegionsManager
    {
        /// <summary>
        /// Regions are stored and compared by string hash code; the first column of each resource
        /// line is hashed the same way, so these values match regions by name.
        /// </summary>
        public static int REGION_UPPER_LID_LEFT_NAME = "regionUpperLidLeft".GetHashCode();
        public static int REGION_LOWER_LID_LEFT_NAME = "regionLowerLidLeft".GetHashCode();
        public static int REGION_UPPER_LID_RIGHT_NAME = "regionUpperLidRight".GetHashCode();
        public static int REGION_LOWER_LID_RIGHT_NAME = "regionLowerLidRight".GetHashCode();
        public static int REGION_UPPER_LIP_NAME = "regionUpperLip".GetHashCode();
        public static int REGION_LOWER_LIP_NAME = "regionLowerLip".GetHashCode();
        public static int REGION_UPPER_TEETH_NAME = "regionUpperTeeth".GetHashCode();
        public static int REGION_LOWER_TEETH_NAME = "regionLowerTeeth".GetHashCode();

        /// <summary>
        /// One named region: its vertices, a flat list of polygon corner indices into those
        /// vertices (PolyVertexCount per polygon), and the per-polygon data that
        /// GetFaceRegionEdgeCenter caches.
        /// </summary>
        class FaceRegion
        {
            public int NameHash { get; private set; }
            /// <summary>
            /// Stays 3 until ReadFaceRegionsGeometry sets it; the last geometry line read for a
            /// region sets the size used for every polygon in it.
            /// </summary>
            public int PolyVertexCount { get; set; } = 3;
            public List<int> indices = new List<int>();
            public FaceRegionVertex[] vertices;
            public Color DisplayColor { get; private set; }
            public Vector3 center { get; private set; }
            public List<Vector3> polyCenters = new List<Vector3>();
            public List<Plane> polyNormals = new List<Plane>();
            public List<PolyPoints> polyPoints = new List<PolyPoints>();

            public FaceRegion(int nameHash, Color displayColor)
            {
                NameHash = nameHash;
                DisplayColor = displayColor;
            }

            public void SetCenter(Vector3 center)
            {
                this.center = center;
            }
        }
        /// <summary>
        /// A region vertex placed on one mesh triangle; its point is A + uv.X*(B-A) + uv.Y*(C-A)
        /// over the deformed positions of projTriVertA, projTriVertB and projTriVertC.
        /// </summary>
        struct FaceRegionVertex
        {
            public Vector2 uv;
            public int projFaceId;
            public int projTriId;
            public int projTriVertA;
            public int projTriVertB;
            public int projTriVertC;
            public int liveTriIndex;
        }
        struct PolyPoints
        {
            public Vector3[] points;
        }

        /// <summary>
        /// Regions in the order they were first read; each hash lookup takes the first match.
        /// </summary>
        [IgnoreMember] readonly List<FaceRegion> _faceRegions = new List<FaceRegion>();
        /// <summary>
        /// Sorted, de-duplicated cache built by the first GetInvolvedVertexIndicesByRegions call
        /// and returned unchanged after that.
        /// </summary>
        [IgnoreMember] int[] _regionInvolvedVertexIndices;
        /// <summary>
        /// Returns the region's list position, or -1 when no region has that hash.
        /// </summary>
        public int FindRegion(int nameHash)
        {
            return _faceRegions.FindIndex(e => e.NameHash == nameHash);
        }

        public bool HasFaceRegions()
        {
            return _faceRegions.Count > 0;
        }
        public int GetRegionsCount()
        {
            return _faceRegions.Count;
        }
        public int GetRegionNameHash(int index)
        {
            return _faceRegions[index].NameHash;
        }

        /// <summary>
        /// The deformed array must contain every mesh vertex index the regions reference.
        /// </summary>
        public void DrawRegions(Vector3[] deformedVertices)
        {
            for (int i = 0; i < _faceRegions.Count; i++)
            {
                DrawRegion(i, deformedVertices);
            }
        }

        /// <summary>
        /// Walks the indices in steps of PolyVertexCount. Each corner connects to the next and the
        /// last wraps to the first, so four corners give the edges 0-1, 1-2, 2-3 and 3-0.
        /// </summary>
        void DrawRegion(int regionIndex, Vector3[] deformedVertices)
        {
            var region = _faceRegions[regionIndex];
            var indicesCount = region.indices.Count;
            var polyIndex = indicesCount / region.PolyVertexCount;

            for (int j = 0; j < indicesCount; j += region.PolyVertexCount)
            {
                for (int i = 0; i < region.PolyVertexCount; ++i)
                {
                    var v = region.vertices[region.indices[j + i]];
                    CalculateTriPoint(out Vector3 p1, deformedVertices, v.uv, v.projTriVertA, v.projTriVertB, v.projTriVertC);
                    var otherIndex = (i + 1) % region.PolyVertexCount;
                    var v2 = region.vertices[region.indices[j + otherIndex]];
                    CalculateTriPoint(out Vector3 p2, deformedVertices, v2.uv, v2.projTriVertA, v2.projTriVertB, v2.projTriVertC);
                    EntitiesGizmo.DrawLine(string.Empty, p1, p2, region.DisplayColor);
                }
            }
        }

        /// <summary>
        /// Averages the deformed position of each region vertex's projTriVertA, not its weighted
        /// point, so the result is a rough center. Returns zero when the region is unknown or has
        /// an empty vertex array.
        /// </summary>
        public Vector3 GetFaceRegionCenter(int nameHash, Vector3[] deformedVertices)
        {
            var region = _faceRegions.Find(e => e.NameHash == nameHash);
            if (region == null)
                return Vector3.Zero;

            var vertexCount = 0;
            var center = Vector3.Zero;
            foreach (var vertex in region.vertices)
            {
                center += deformedVertices[vertex.projTriVertA];
                vertexCount++;
            }

            if(vertexCount != 0)
                center /= vertexCount;

            return center;
        }

        /// <summary>
        /// Finds a point on the region's edge near the X = 0 plane. Corners whose outgoing edge
        /// midpoint has |X| no greater than lookUpThres grow a min/max box. The result is the box
        /// midpoint with Y taken from the box top (isUpper) or bottom, and it is also stored as the
        /// region's center. This call also rebuilds the cached polygon points, centers and planes
        /// that IsCollide uses.
        /// </summary>
        public Vector3 GetFaceRegionEdgeCenter(int nameHash, Vector3[] deformedVertices, float lookUpThres = 0.01f, bool isUpper = true)
        {
            var region = _faceRegions.Find(e => e.NameHash == nameHash);
            if (region == null)
                return Vector3.Zero;

            Vector3 vmin = Vector3.Zero;
            Vector3 vmax = Vector3.Zero;

            var indicesCount = region.indices.Count;
            var polyIndex = indicesCount / region.PolyVertexCount;

            // Cleared first so the caches hold only this call's deformed positions; as a result
            // the block below runs for every polygon.
            region.polyCenters.Clear();
            region.polyNormals.Clear();
            region.polyPoints.Clear();

            bool shouldAddNormals = region.polyNormals.Count == 0;
            for (int j = 0; j < indicesCount; j += region.PolyVertexCount)
            {
                for (int i = 0; i < region.PolyVertexCount; ++i)
                {
                    var v = region.vertices[region.indices[j + i]];
                    CalculateTriPoint(out Vector3 p1, deformedVertices, v.uv, v.projTriVertA, v.projTriVertB, v.projTriVertC);
                    var otherIndex = (i + 1) % region.PolyVertexCount;
                    var v2 = region.vertices[region.indices[j + otherIndex]];
                    CalculateTriPoint(out Vector3 p2, deformedVertices, v2.uv, v2.projTriVertA, v2.projTriVertB, v2.projTriVertC);

                    // A negated greater-than test, so a midpoint exactly at the threshold still
                    // counts. Only p1 joins the box; p2 serves only the midpoint test.
                    if (!(Mathf.Abs(Vector3.Lerp(p1, p2, 0.5f).X) > lookUpThres))
                    {
                        // A zero-length vmin means no corner has been taken yet, so the first
                        // qualifying corner sets both bounds. If no corner qualifies, both bounds
                        // stay zero and the result is the origin.
                        if (vmin.LengthSquared() > 0)
                        {
                            vmin = Vector3.Min(p1, vmin);
                            vmax = Vector3.Max(p1, vmax);
                        }
                        else
                        {
                            vmin = p1;
                            vmax = p1;
                        }
                    }
                }

                // Reads corners 0 to 3 of every polygon, so this path needs at least four corners
                // per polygon. The plane comes from the first three corners, and the cached center
                // is roughly their average (weight 0.3333).
                if (shouldAddNormals)
                {
                    var v1 = region.vertices[region.indices[j]];
                    CalculateTriPoint(out Vector3 p1, deformedVertices, v1.uv, v1.projTriVertA, v1.projTriVertB, v1.projTriVertC);
                    var v2 = region.vertices[region.indices[j + 1]];
                    CalculateTriPoint(out Vector3 p2, deformedVertices, v2.uv, v2.projTriVertA, v2.projTriVertB, v2.projTriVertC);
                    var v3 = region.vertices[region.indices[j + 2]];
                    CalculateTriPoint(out Vector3 p3, deformedVertices, v3.uv, v3.projTriVertA, v3.projTriVertB, v3.projTriVertC);
                    var v4 = region.vertices[region.indices[j + 3]];
                    CalculateTriPoint(out Vector3 p4, deformedVertices, v4.uv, v4.projTriVertA, v4.projTriVertB, v4.projTriVertC);

                    var normal = Plane.CreateFromVertices(p1, p2, p3);
                    region.polyNormals.Add(normal);
                    region.polyCenters.Add((p1 + p2 + p3) * 0.3333f);
                    region.polyPoints.Add(new PolyPoints { points = new[] { p1, p2, p3, p4 } });
                }
            }

            // Example: a box from (-0.01, 1.0, 0.2) to (0.01, 1.2, 0.3) with isUpper gives (0,
            // 1.2, 0.25).
            var center = Vector3.Lerp(vmin, vmax, 0.5f);
            center.Y = isUpper ? vmax.Y : vmin.Y;
            region.SetCenter(center);
            return center;
        }

        /// <summary>
        /// Rebuilds a point from its triangle weights. With vertices (0,0,0), (4,0,0) and (0,4,0)
        /// and uv (0.25, 0.5), p = (1, 2, 0).
        /// </summary>
        void CalculateTriPoint(out Vector3 p, Vector3[] deformedVertices, Vector2 uv, int index1, int index2, int index3)
        {
            var tri1 = deformedVertices[index1];
            var tri2 = deformedVertices[index2];
            var tri3 = deformedVertices[index3];
            p = tri1 + uv.X * (tri2 - tri1) + uv.Y * (tri3 - tri1);
        }

        /// <summary>
        /// Tests whether region B touches region A, using the caches from the last
        /// GetFaceRegionEdgeCenter call on each. Returns false if either region is unknown or B has
        /// no cached centers. From each B polygon center, two rays run along +Z, starting 0.003
        /// behind the center and 0.002 below or above it. A hit is any distance strictly between 0
        /// and 0.005 to one of A's quads, and the first hit ends both loops.
        /// </summary>
        public bool IsCollide(int nameHashA, int nameHashB, bool debugDraw = false)
        {
            var regionA = _faceRegions.Find(e => e.NameHash == nameHashA);
            if (regionA == null)
                return false;
            var regionB = _faceRegions.Find(e => e.NameHash == nameHashB);
            if (regionB == null)
                return false;

            Vector3 dir = new Vector3(0, 0, 1);
            Vector3 offset = new Vector3(0, -0.002f, -0.003f);
            Vector3 offset2 = new Vector3(0, 0.002f, -0.003f);
            float thres = 0.005f;
            bool hit = false;

            for (int i = 0; i < regionB.polyCenters.Count; ++i)
            {
                if (hit)
                    break;

                var p = regionB.polyCenters[i];
                if (debugDraw)
                {
                    EntitiesGizmo.DrawLine(string.Empty, p + offset, p + offset + dir);
                    EntitiesGizmo.DrawLine(string.Empty, p + offset2, p + offset2 + dir);
                }

                // Each A quad is split into triangles (0,1,2) and (1,2,3). Each triangle is tried
                // in both windings because IsPointTriIntersect rejects triangles that face away
                // from the ray.
                for (int j = 0; j < regionA.polyNormals.Count; ++j)
                {
                    var p1 = p + offset;
                    var dist = IsPointTriIntersect(p1, dir, regionA.polyPoints[j].points[2], regionA.polyPoints[j].points[1], regionA.polyPoints[j].points[0]);
                    hit = dist > 0 && dist < thres;
                    if (!hit)
                    {
                        dist = IsPointTriIntersect(p1, dir, regionA.polyPoints[j].points[3], regionA.polyPoints[j].points[2], regionA.polyPoints[j].points[1]);
                        hit = dist > 0 && dist < thres;
                    }

                    if (!hit)
                    {
                        dist = IsPointTriIntersect(p1, dir, regionA.polyPoints[j].points[0], regionA.polyPoints[j].points[1], regionA.polyPoints[j].points[2]);
                        hit = dist > 0 && dist < thres;
                    }
                    if (!hit)
                    {
                        dist = IsPointTriIntersect(p1, dir, regionA.polyPoints[j].points[1], regionA.polyPoints[j].points[2], regionA.polyPoints[j].points[3]);
                        hit = dist > 0 && dist < thres;
                    }

                    // The upper ray is tried only when the lower ray missed this quad.
                    if (!hit)
                    {
                        p1 = p + offset2;
                        dist = IsPointTriIntersect(p1, dir, regionA.polyPoints[j].points[2], regionA.polyPoints[j].points[1], regionA.polyPoints[j].points[0]);
                        hit = dist > 0 && dist < thres;
                        if (!hit)
                        {
                            dist = IsPointTriIntersect(p1, dir, regionA.polyPoints[j].points[3], regionA.polyPoints[j].points[2], regionA.polyPoints[j].points[1]);
                            hit = dist > 0 && dist < thres;
                        }

                        if (!hit)
                        {
                            dist = IsPointTriIntersect(p1, dir, regionA.polyPoints[j].points[0], regionA.polyPoints[j].points[1], regionA.polyPoints[j].points[2]);
                            hit = dist > 0 && dist < thres;
                        }
                        if (!hit)
                        {
                            dist = IsPointTriIntersect(p1, dir, regionA.polyPoints[j].points[1], regionA.polyPoints[j].points[2], regionA.polyPoints[j].points[3]);
                            hit = dist > 0 && dist < thres;
                        }
                    }

                    
                    // On a hit, draws A's plane normal from its cached center, the start of the
                    // ray that hit, and the quad outline.
                    if (hit && debugDraw)
                    {
                        EntitiesGizmo.DrawLine(string.Empty, regionA.polyCenters[j], regionA.polyCenters[j] + regionA.polyNormals[j].Normal);
                        EntitiesGizmo.DrawSphere(string.Empty, p1, 0.001f);
                        EntitiesGizmo.DrawLine(string.Empty, regionA.polyPoints[j].points[0], regionA.polyPoints[j].points[1]);
                        EntitiesGizmo.DrawLine(string.Empty, regionA.polyPoints[j].points[1], regionA.polyPoints[j].points[2]);
                        EntitiesGizmo.DrawLine(string.Empty, regionA.polyPoints[j].points[2], regionA.polyPoints[j].points[3]);
                        EntitiesGizmo.DrawLine(string.Empty, regionA.polyPoints[j].points[3], regionA.polyPoints[j].points[0]);
                    }
                    if (hit)
                        break;
                }
            }

            return hit;
        }

        /// <summary>
        /// Möller–Trumbore ray/triangle test. It returns the distance along dir, in units of dir's
        /// length, or -1 when the ray misses or the hit is not ahead of p. A det below 0.0001 also
        /// returns -1; this rejects triangles seen from the back as well as those parallel to the
        /// ray.
        /// </summary>
        float IsPointTriIntersect(Vector3 p, Vector3 dir, Vector3 a, Vector3 b, Vector3 c)
        {
            var e1 = b - a;
            var e2 = c - a;

            var pvec = Vector3.Cross(dir, e2);
            var det = Vector3.Dot(e1, pvec);
            if (det < 0.0001f)
                return -1;

            var tvec = p - a;
            var u = Vector3.Dot(tvec, pvec);
            // u and v are compared with det before dividing, so most misses return without the
            // division.
            if (u < 0 || u > det)
                return -1;

            var qvec = Vector3.Cross(tvec, e1);
            var v = Vector3.Dot(dir, qvec);
            if (v < 0 || u + v > det)
                return -1;
            var dis = Vector3.Dot(e2, qvec);

            float invDet = 1 / det;
            dis *= invDet;
            u *= invDet;
            v *= invDet;
            if (u >= 0 && v >= 0 && u + v <= 1f)
            {
                if (dis > 0)
                    return dis;
            }
            return -1;
        }

        /// <summary>
        /// Loads both resources first if no regions exist yet, then gathers every mesh vertex index
        /// that any region vertex depends on. Example: region vertices on triangles (5,2,9) and
        /// (2,7,5) give [2,5,7,9]. The array is cached, so later region reloads don't change it,
        /// and every caller gets the same array instance.
        /// </summary>
        public void GetInvolvedVertexIndicesByRegions(out int[] involvedVertexIndices)
        {
            if (_regionInvolvedVertexIndices == null)
            {
                if (!HasFaceRegions())
                {
                    ReadFaceRegionsProjectedOnFace();
                    ReadFaceRegionsGeometry();
                }

                var hashSet = new HashSet<int>();
                foreach (var faceRegion in _faceRegions)
                {
                    foreach (var v in faceRegion.vertices)
                    {
                        hashSet.Add(v.projTriVertA);
                        hashSet.Add(v.projTriVertB);
                        hashSet.Add(v.projTriVertC);
                    }
                }
                
                _regionInvolvedVertexIndices = new int[hashSet.Count];
                hashSet.CopyTo(_regionInvolvedVertexIndices);
                Array.Sort(_regionInvolvedVertexIndices);
            }

            involvedVertexIndices = _regionInvolvedVertexIndices;
        }


        /// <summary>
        /// Rebuilds all regions from the projected resource and skips its first line. The columns
        /// are: region name, a column not read here, the two weights (parsed with invariant
        /// culture), face id, triangle id, and the three mesh vertex indices. An empty resource
        /// leaves no regions.
        /// </summary>
        public void ReadFaceRegionsProjectedOnFace()
        {
            _faceRegions.Clear();
            var lines = EntitiesResources.FaceRegionsResource.ReadResourceInLines("Resources.face_regions_proj.txt");
            if (lines.Length == 0)
                return;

            String region = String.Empty;
            FaceRegion faceRegion = null;
            Dictionary<string, List<FaceRegionVertex>> verticesPair = new Dictionary<string, List<FaceRegionVertex>>();
            for (var i = 1; i < lines.Length; ++i)
            {
                var columns = lines[i].Split(' ');
                var regionName = columns[0];
                // The region is looked up again only when the name differs from the previous
                // line's, so consecutive lines of one region reuse it. A name seen earlier finds
                // its existing region and keeps adding to its vertex list.
                if (String.IsNullOrEmpty(region) || regionName != region)
                {
                    region = regionName;
                    faceRegion = _faceRegions.Find(e => e.NameHash == regionName.GetHashCode());
                }
                if (faceRegion == null)
                {
                    faceRegion = new FaceRegion(regionName.GetHashCode(), GetFaceRegionColor(regionName));
                    _faceRegions.Add(faceRegion);
                    verticesPair[regionName] = new List<FaceRegionVertex>();
                }
                verticesPair[regionName].Add(new FaceRegionVertex()
                {
                    uv = new Vector2(float.Parse(columns[2], CultureInfo.InvariantCulture.NumberFormat), float.Parse(columns[3], CultureInfo.InvariantCulture.NumberFormat)),
                    projFaceId = int.Parse(columns[4]),
                    projTriId = int.Parse(columns[5]),
                    projTriVertA = int.Parse(columns[6]),
                    projTriVertB = int.Parse(columns[7]),
                    projTriVertC = int.Parse(columns[8]),
                    liveTriIndex = -1,
                });
            }

            // Vertex arrays are set only after all lines are read, because a region's lines are
            // first gathered into a list.
            foreach (var item in verticesPair)
            {
                faceRegion = _faceRegions.Find(e => e.NameHash == item.Key.GetHashCode());
                faceRegion.vertices = item.Value.ToArray();
            }
        }

        /// <summary>
        /// Red for upper lids, blue for lower lids, yellow for teeth, green for lips, and white for
        /// any other name.
        /// </summary>
        Color GetFaceRegionColor(string regionName)
        {
            var hashCode = regionName.GetHashCode();
            if (hashCode == REGION_UPPER_LID_LEFT_NAME || hashCode == REGION_UPPER_LID_RIGHT_NAME)
                return Color.red;
            if (hashCode == REGION_LOWER_LID_LEFT_NAME || hashCode == REGION_LOWER_LID_RIGHT_NAME)
                return Color.blue;
            if (hashCode == REGION_UPPER_TEETH_NAME || hashCode == REGION_LOWER_TEETH_NAME)
                return Color.yellow;
            if (hashCode == REGION_UPPER_LIP_NAME || hashCode == REGION_LOWER_LIP_NAME)
                return Color.green;
            return Color.white;
        }

        /// <summary>
        /// Must run after ReadFaceRegionsProjectedOnFace, because lines naming a region it didn't
        /// create are skipped; the first line is skipped too. Each line appends one polygon's
        /// corner indices into that region's vertices array. Indices are never cleared here, so
        /// each call adds to the existing ones.
        /// </summary>
        public void ReadFaceRegionsGeometry()
        {
            var lines = EntitiesResources.FaceRegionsResource.ReadResourceInLines("Resources.face_regions.txt");
            for (var i = 1; i < lines.Length; ++i)
            {
                var columns = lines[i].Split(' ');
                var regionName = columns[0];
                var region = _faceRegions.Find(e => e.NameHash == regionName.GetHashCode());
                if (region != null)
                {
                    // "<region name> face <polyVertexNum> <indices for that polyVertexNum times>"
                    var polyVertexCount = int.Parse(columns[2]);
                    region.PolyVertexCount = polyVertexCount;
                    for (int col = 0; col < polyVertexCount; ++col)
                    {
                        region.indices.Add(int.Parse(columns[/* <region name> face <polyVertexNum> */3 + col]));
                    }
                }
            }
        }

    }
}
