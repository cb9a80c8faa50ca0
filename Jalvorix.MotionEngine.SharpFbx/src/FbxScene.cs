/*
 * Owns the native scene handle that every node, mesh and animation wrapper passes to its native
 * calls, and creates those wrappers. Each node gets its id from CloneAnimator_SetNode and is
 * indexed by it. Meshes are tracked against their node, so a node holds at most one. WriteToFile
 * hands the export a null-terminated UTF-8 copy of the path and frees it afterwards.
 */
using System.Runtime.InteropServices;
using static EntitiesExporters.FbxSdkWrapper.NativeMethods;
using FileFormat = EntitiesExporters.FbxSdkWrapper.FBXFileFormat;
using FileVersion = EntitiesExporters.FbxSdkWrapper.FBXFileVersion;

namespace Jalvorix.MotionEngine.SharpFbx;

public class FbxScene
{
    /// <summary>
    /// Created in the constructor and read by the node and mesh wrappers through internal access.
    /// </summary>
    internal nint _modelInstance;
    /// <summary>
    /// Counter passed to the native side for each new node, starting at 1.
    /// </summary>
    private int _nextId = 1;
    /// <summary>
    /// Builds a new list snapshot each time it is read.
    /// </summary>
    public IReadOnlyList<FbxNode> AllNodes => [.. _allNodes.Values];

    private readonly Dictionary<ulong, FbxNode> _allNodes = new Dictionary<ulong, FbxNode>();
    private readonly Dictionary<FbxMesh, FbxNode> _allMeshes = new Dictionary<FbxMesh, FbxNode>();

    public FbxScene()
    {
        _modelInstance = CloneAnimator_New(30, 1d, 1d, "clip");
        CloneAnimator_GetExposeScenePtr(_modelInstance, false);
    }

    public void WriteToFile(string filePath, FileFormat format, FileVersion version)
    {
        var nativePath = nint.Zero;
        try
        {
            var utf8 = System.Text.Encoding.UTF8.GetBytes(filePath);
            // One extra byte holds the terminating zero; the finally block frees the buffer even
            // if the export throws.
            nativePath = Marshal.AllocHGlobal(utf8.Length + 1);
            Marshal.Copy(utf8, 0, nativePath, utf8.Length);
            Marshal.WriteByte(nativePath + utf8.Length, 0); // null terminator

            CloneAnimator_Export(_modelInstance, (int)format, nativePath, version.ToString(), false, false, false, 30, true);
        }
        finally
        {
            if (nativePath != nint.Zero) Marshal.FreeHGlobal(nativePath);
        }
    }

    private int GetUniqueNodeId()
    {
        return _nextId++;
    }

    public FbxNode CreateNewNode(string name, FbxNode? parent, SkeletonBoneType boneType)
    {
        SkeletonBoneType skeletonBoneType = boneType;
        int nodeAttrib;
        // None and Mesh map to -1, and Root, Limb, LimbNode and Effector map to 0, 1, 2 and 3. Any
        // other value throws before a node is created.
        switch(skeletonBoneType)
        {
            case SkeletonBoneType.None:
            case SkeletonBoneType.Mesh:
                nodeAttrib = -1;
                break;
            case SkeletonBoneType.Root:
                nodeAttrib = 0;
                break;
            case SkeletonBoneType.Limb:
                nodeAttrib = 1;
                break;
            case SkeletonBoneType.LimbNode:
                nodeAttrib = 2;
                break;
            case SkeletonBoneType.Effector:
                nodeAttrib = 3;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(boneType));
        }
        
        // A null parent passes id 0. The node is keyed by the id the native call returns, not by
        // the counter value. If that id repeats, Dictionary.Add throws after the native call has
        // already run.
        var nodeId = CloneAnimator_SetNode(_modelInstance, parent?.Id ?? default, name, "", GetUniqueNodeId(), nodeAttrib);
        var node = new FbxNode(name, nodeId, this);
        _allNodes.Add(nodeId, node);
        return node;
    }
    
    public FbxMesh CreateMesh(FbxNode node, double[] vertices, int[] triangles)
    {
        // ContainsValue scans every tracked mesh, so this one-mesh-per-node check takes longer as
        // more meshes are added.
        if (_allMeshes.ContainsValue(node)) throw new InvalidOperationException("Only one mesh per node is currently supported.");
        var mesh = new FbxMesh(this, node, MeshType.Triangle, vertices, triangles);
        _allMeshes.Add(mesh, node);
        return mesh;
    }

    public FbxAnimation CreateAnimation()
    {
        return new(this);
    }
}
