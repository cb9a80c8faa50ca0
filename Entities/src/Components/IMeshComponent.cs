using Entities.Animation.Actions.LiveActions;
using Entities.Components.Animation;
using Entities.Components.Animation.IK;
using Entities.Components.Physics;
using Entities.Components.Reference;
using Entities.Events;
using Entities.Persistence.Serializer;
using Entities.Pipeline.Passes;
using EntityMathematics;
using Entities.Reflection;
using EntityTypes.BlendShapes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using EntityTypes.Animation;
using System.Numerics;
using System.Runtime.CompilerServices;
using EntityTypes.Color;
using MessagePack;
using EntityTypes.Bones;
using Newtonsoft.Json.Converters;

namespace Entities.Components
{
    public interface IMeshComponent
    {
        /// <summary>
        /// Each event passes the new array, so listeners get the replacement value rather than a
        /// diff.
        /// </summary>
        event EventHandler<Vector3[]> onNormalsChanged;
        event EventHandler<Vector2[]> onUvChanged;
        event EventHandler<Vector2[]> onUv2Changed;
        event EventHandler<Vector2[]> onUv3Changed;
        event EventHandler<Vector2[]> onUv4Changed;
        event EventHandler<Int32[]> onTrianglesChanged;
        event EventHandler<Vector3[]> onVerticesChanged;
        event EventHandler<Color[]> onMeshColorsChanged;
        event EventHandler<Alpha> onMeshAlphaChanged;
        event EventHandler<Matrix4x4[]> onBindPosesChanged;
        event EventHandler<BoneWeight[]> onBoneWeightsChanged;
        event EventHandler<TransformComponent[]> onBonesChanged;
        event EventHandler<TransformComponent> onRootBoneChanged;

        bool Visible { get; }
        
        /// <summary>
        /// Holds indices into vertices, so every entry must be smaller than vertices.Length.
        /// </summary>
        int[] triangles { get; set; }
        /// <summary>
        /// FBX only supports zero or one material for each meshing component.
        /// There is no material index moving with the vertices, so multiple material indices
        /// would not make sense.
        /// </summary>
        int[] materialIndices { get; set; }
        int[] smoothingGroups { get; set; }
        Vector2[] uv { get; set; } 
        Vector2[] uv2 { get; set; }
        Vector2[] uv3 { get; set; }
        Vector2[] uv4 { get; set; }
        Vector3[] normals { get; set; }
        Vector3[] vertices { get; set; }
        Color[] colors { get; set; }
        Alpha alpha { get; set; }
        Matrix4x4[] bindPoses { get; set; }
        /// <summary>
        /// Only meaningful when bindPoses is set.
        /// </summary>
        NodeMatrixPose BindPoseSnapshot { get; set; } // if mesh has bindPoses set, this contains a pose copy stored as pose of corresponding bone struct
        /// <summary>
        /// boneWeights and boneWeights1 hold one entry per vertex, so their length has to match
        /// vertices.
        /// </summary>
        BoneWeight[] boneWeights { get; set; } // bone influence per vertex, can be null if no rig exists
        BoneWeight1[] boneWeights1 { get; set; } // bone influence per vertex, can be null if no rig exists
        /// <summary>
        /// bones[i] pairs with bindPoses[i]; reordering either array without the other gives the
        /// wrong skinning.
        /// </summary>
        TransformComponent[] bones { get; set; } // have to follow the exact order of bindPoses and matches each boneWeight reference, can be null if no rig exists
        TransformComponent rootBone { get; set; }  // can be null if root bone is not assigned, occurs most probably
        Blendshape[] blendshapes { get; set; }
        /// <summary>
        /// Maps each source control point to every vertex split from it, so one point can own
        /// several vertices.
        /// </summary>
        Dictionary<int, List<int>> mapControlPointToVertices { get; }
        bool IsSkinnedMesh { get; }
        TransformComponent entityTransform { get; }
    }
}
