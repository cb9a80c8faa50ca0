/*
 * Builds a triangle mesh on a scene node through native calls, then lets the caller attach
 * normals, UVs, a bind pose and skin weights to it. The constructor fixes the vertex and polygon
 * counts, and every later append checks its array length against them. So each array must match
 * the data given at construction. Bind pose setup briefly overwrites each joint node's native
 * transform, then restores it from that node's cached values.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using EntitiesExporters;
using static EntitiesExporters.FbxSdkWrapper.NativeMethods;
using Matrix4x4 = System.Numerics.Matrix4x4;

namespace Jalvorix.MotionEngine.SharpFbx;

public class FbxMesh
{
    private readonly FbxScene _parent;
    private readonly FbxNode _node;
    /// <summary>
    /// Corners per polygon; 3 is the only value the constructor accepts, and it sizes the
    /// per-polygon-vertex arrays.
    /// </summary>
    private readonly int _polygonSize;
    public MeshType MeshType { get; }
    public int NoPolygons { get; }
    public int NoVertices { get; }

    public FbxMesh(FbxScene parent, FbxNode node, MeshType meshType, double[] vertices, int[] polygons)
    {
        _parent = parent;
        _node = node;
        MeshType = meshType;
        // Any mesh type other than Triangle throws before any native call, so no native mesh is
        // created for it.
        if (meshType == MeshType.Triangle)
        {
            // Example: 36 indices give 12 triangles; integer division drops any leftover indices.
            NoPolygons = polygons.Length / 3;
            _polygonSize = 3;
        }
        else
        {
            throw new ArgumentException($"Unsupported mesh type '{meshType}'.");
        }

        // Vertices are four doubles each, so 32 values give 8 vertices.
        NoVertices = vertices.Length / 4;

        CloneAnimator_CreateTriangleMeshAtNode(_parent._modelInstance, NoVertices, vertices, NoPolygons, polygons, node.Id);
    }

    public void AppendPerPolygonVertexNormals(double[] normals)
    {
        // Per-polygon-vertex normals take four doubles for each triangle corner: 12 triangles need
        // 12 * 3 * 4 = 144 values.
        if (normals.Length != NoPolygons * _polygonSize * 4)
        {
            throw new ArgumentException(
                $"The length of the array of normals '{normals.Length}' is not of the expected length '{NoPolygons * _polygonSize * 4}'.");
        }
        CloneAnimator_AppendNormalsToMeshAtNode(_parent._modelInstance, _node.Id, FbxSdkWrapper.FbxLayerElement_EMappingMode.eByPolygonVertex, FbxSdkWrapper.FbxLayerElement_EReferenceMode.eDirect, NoPolygons * _polygonSize,
            normals, null);
    }
    
    public void AppendPerVertexNormals(double[] normals)
    {
        // Per-vertex normals are mapped by control point at four doubles each, so 8 vertices need
        // 32 values.
        if (normals.Length != NoVertices * 4)
        {
            throw new ArgumentException(
                $"The length of the array of normals '{normals.Length}' is not of the expected length '{NoVertices * 4}'.");
        }
        CloneAnimator_AppendNormalsToMeshAtNode(_parent._modelInstance, _node.Id, FbxSdkWrapper.FbxLayerElement_EMappingMode.eByControlPoint, FbxSdkWrapper.FbxLayerElement_EReferenceMode.eDirect, NoVertices,
            normals, null);
    }
    
    public void AppendPerPolygonVertexUVs(double[] uvs)
    {
        // UVs take two doubles per triangle corner, so 12 triangles need 72 values.
        if (uvs.Length != NoPolygons * _polygonSize * 2)
        {
            throw new ArgumentException(
                $"The length of the array of normals '{uvs.Length}' is not of the expected length '{NoPolygons * _polygonSize * 2}'.");
        }
        CloneAnimator_AppendUVToMeshAtNode(_parent._modelInstance, _node.Id, FbxSdkWrapper.FbxLayerElement_EMappingMode.eByPolygonVertex, FbxSdkWrapper.FbxLayerElement_EReferenceMode.eDirect, 
            NoPolygons * _polygonSize,
            uvs, null);
    }
    
    public void AppendPerVertexUVs(double[] uvs)
    {
        // Per-vertex UVs take two doubles per control point, so 8 vertices need 16 values.
        if (uvs.Length != NoVertices * 2)
        {
            throw new ArgumentException(
                $"The length of the array of normals '{uvs.Length}' is not of the expected length '{NoVertices * 2}'.");
        }
        CloneAnimator_AppendUVToMeshAtNode(_parent._modelInstance, _node.Id, FbxSdkWrapper.FbxLayerElement_EMappingMode.eByControlPoint, FbxSdkWrapper.FbxLayerElement_EReferenceMode.eDirect, 
            NoVertices,
            uvs, null);
    }

    /// <summary>
    /// Applies each joint's decomposed bind matrix to its native node and registers all joints as
    /// the mesh's bind pose. Afterwards it puts each joint back to its cached local transform.
    /// Passing false while applying the bind matrix leaves the cache untouched, so the restore step
    /// can still read it.
    /// </summary>
    public void SetBindPose(Dictionary<FbxNode, Matrix4x4> bindPose)
    {
        // The three buffers are reused for every joint; their identity values are overwritten
        // before the first use.
        var sBuffer = new double[3] { 1, 1, 1 };

        var qBuffer = new double[4] { 0, 0, 0, 1 };

        var tBuffer = new double[3] { 0, 0, 0 };

        var linkIds = new ulong[bindPose.Count];
        var count = 0;
        foreach (var keyValuePair in bindPose)
        {
            // Decompose all joint's transform at Bind Pose time to avoid (0,0,0) locations/rotations
            if (!Matrix4x4.Decompose(keyValuePair.Value, out Vector3 scale, out var rotation, out var position))
            {
                // If a matrix does not decompose, the call stops before the bind pose is created.
                // Joints handled earlier in the loop keep the bind transform.
                throw new Exception("Cannot decompose local bone matrix");
            }
            sBuffer[0] = scale.X;
            sBuffer[1] = scale.Y;
            sBuffer[2] = scale.Z;

            qBuffer[0] = rotation.X;
            qBuffer[1] = rotation.Y;
            qBuffer[2] = rotation.Z;
            qBuffer[3] = rotation.W;

            tBuffer[0] = position.X;
            tBuffer[1] = position.Y;
            tBuffer[2] = position.Z;
            
            keyValuePair.Key.SetLocalTransform(tBuffer, qBuffer, sBuffer, false);

            // linkIds follows the dictionary's enumeration order, the same order the transforms
            // were applied in.
            linkIds[count] = keyValuePair.Key.Id;
            ++count;
        }

        // Create BindPose
        CloneAnimator_CreateBindPoseForMesh(_parent._modelInstance, _node.Id, bindPose.Count, linkIds);

        // Restore the joint transform to the original world.
        foreach (var key in bindPose.Keys)
        {
            // Restores from the cache written by the last caching SetLocalTransform; a node never
            // set that way gets its constructor identity.
            key.SetLocalTransform(key._localPosition, key._localRotation, key._localScale);
        }
    }
    
    /// <summary>
    /// Flattens the per-bone weight lists into parallel arrays for one native call: bone ids,
    /// per-bone vertex counts, then all (vertex index, weight) pairs joined in bone order. Example:
    /// bone A with 2 pairs and bone B with 3 gives counts [2, 3] and five pairs, with A's first.
    /// </summary>
    public void SetSkinningInformation(Dictionary<FbxNode, Tuple<int, double>[]> weightMap)
    {
        var piVertexCountPerBone = new int[weightMap.Count];
        var pnBoneIDList = new ulong[weightMap.Count];
        var totalWeights = 0;

        // This first pass only totals the pairs so the flat arrays can be sized exactly.
        foreach (var keyValuePair in weightMap)
        {
            totalWeights += keyValuePair.Value.Length;
        }

        var piVertexIndices = new int[totalWeights];
        var pBoneWeights = new double[totalWeights];

        var boneGroup = 0;
        var k = 0;

        foreach (var keyValuePair in weightMap)
        {
            // First, add the bone id
            pnBoneIDList[boneGroup] = keyValuePair.Key.Id;

            // Second, number of vertices influenced by that bone
            piVertexCountPerBone[boneGroup++] = keyValuePair.Value.Length;

            // Third, for each vertex, add its id and its weight
            for (var i = 0; i < keyValuePair.Value.Length; ++i)
            {
                piVertexIndices[k] = keyValuePair.Value[i].Item1;
                pBoneWeights[k] = keyValuePair.Value[i].Item2;
                ++k;
            }
        }
        
        CloneAnimator_AppendSkinningToMeshAtNode(_parent._modelInstance, _node.Id, pnBoneIDList.Length, pnBoneIDList, null, 
            piVertexCountPerBone, piVertexIndices, pBoneWeights);
    }
}
