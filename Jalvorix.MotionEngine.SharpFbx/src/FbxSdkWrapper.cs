/*
 * Declares the managed side of a native scene, mesh, material and animation interface. The nested
 * NativeMethods class binds the native library's entry points through P/Invoke, and the static
 * helpers on FbxSdkWrapper turn native buffers and character pointers into managed values. Data
 * mostly crosses in two steps: a native count or length call sizes a managed array or
 * StringBuilder, then a second call fills it. Array fills get no length argument, so the two calls
 * must agree. Native objects stay on the native side and are passed around only as IntPtr pointers
 * or ulong ids, which callers carry from one call into the next. Enum parameters cross as their
 * underlying int, so member order and explicit values are part of the native contract.
 */
#nullable enable
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using EntityTypes.Color;

namespace EntitiesExporters;

/// <summary>
/// Holds no state of its own. Every helper is static and works only on the pointers and delegates
/// passed to it, and the nested enums and NativeMethods are reached through this class's name.
/// </summary>
public class FbxSdkWrapper
{
    /// <summary>
    /// Reads a layer's flat vertex-color data and regroups it into Color values, four consecutive
    /// doubles per color, each narrowed to float. The native count is the number of doubles, not
    /// the number of colors, so the result holds count / 4 entries by integer division. A count of
    /// 12 gives 3 colors. A count of 10 gives 2 colors, and the last two doubles are copied but
    /// never used.
    /// </summary>
    internal static Color[] ExposeMesh_GetVertexColors(IntPtr layer)
    {
        var numberOfChannels = NativeMethods.ExposeLayer_GetNumberOfVertexColorChannels(layer);
        // A zero or negative count returns the shared empty array and skips the copy call, so no
        // zero-length buffer is handed to the native side.
        if (numberOfChannels <= 0) return Array.Empty<Color>();
        // The array length is the only bound on the native copy, because
        // ExposeLayer_GetVertexColorChannels takes no size argument. It must therefore be
        // allocated from this same count, immediately before the copy.
        var colors = new double[numberOfChannels];
        // The double array is blittable, so it is pinned for the call and the native code writes
        // straight into it; the loop below then reads the filled values.
        NativeMethods.ExposeLayer_GetVertexColorChannels(layer, colors);

        var result = new Color[numberOfChannels / 4];
        for (var i = 0; i < numberOfChannels / 4; i++)
        {
            // j is the offset of color i in the flat buffer. For i = 2, j = 8, and doubles 8, 9,
            // 10 and 11 become the four constructor arguments in that order.
            var j = i * 4;
            result[i] = new Color((float)colors[j], (float)colors[j + 1], (float)colors[j + 2], (float)colors[j + 3]);
        }

        return result;
    }

    /// <summary>
    /// Copies the native texture-type text into a managed string. Marshal.PtrToStringAnsi returns
    /// null when the native call returns IntPtr.Zero, which is why the result is nullable.
    /// Otherwise it reads up to the first zero byte and builds a new managed string from those
    /// bytes.
    /// </summary>
    internal static string? ExposeFbxProperty_GetTextureTypeMarshalled(IntPtr ptr)
    {
        var textureTypePtr = NativeMethods.ExposeFbxProperty_GetTextureType(ptr);
        return Marshal.PtrToStringAnsi(textureTypePtr);
    }

    /// <summary>
    /// Same conversion for a file texture's file name. ptr and fileTexture go to the native call
    /// unchanged, and a zero pointer back gives null rather than an exception, so callers must
    /// handle a null name.
    /// </summary>
    internal static string? ExposeFbxProperty_GetFileTextureFileNameMarshalled(IntPtr ptr, IntPtr fileTexture)
    {
        var fileName = NativeMethods.ExposeFbxProperty_GetFileTextureFileName(ptr, fileTexture);
        return Marshal.PtrToStringAnsi(fileName);
    }

    /// <summary>
    /// Reads a native name in two steps. length(ptr) gives the character count, and the builder
    /// gets room for one more so the native side can write a terminating zero. nameFunc then
    /// receives the builder and its capacity as the buffer size. For a name of length 5 the
    /// capacity is 6, and ToString returns the 5 characters before the terminator. A length of 0
    /// still gives a 1-character buffer. Any length and copy pair of the right shape fits, for
    /// example ExposeNode_GetLengthOfName with ExposeNode_CopyNameToBuffer.
    /// </summary>
    internal static string WrapperGetName(IntPtr ptr, Func<IntPtr, int> length, Action<IntPtr, StringBuilder, int> nameFunc)
    {
        var stringBuilder = new StringBuilder(length(ptr) + 1);
        // Capacity is passed rather than the raw length, so the size the native side sees always
        // includes the extra slot for the terminator.
        nameFunc(ptr, stringBuilder, stringBuilder.Capacity);
        // The marshaler copies the native text back into the builder up to the first zero
        // character, so ToString returns only what was written.
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Calls a native probe and reports true only when it returns exactly 1; any other value gives
    /// false. If the library itself cannot be found or loaded, the P/Invoke call throws
    /// DllNotFoundException instead of returning false, so a caller using this as a presence check
    /// must be ready for that exception.
    /// </summary>
    internal static bool LibraryExists()
    {
        return NativeMethods.SmartLinker_LibraryAvailabilityTest() == 1;
    }

    /// <summary>
    /// Checks that the animator entry points can be called. It creates an animator with fps 100,
    /// scale factor 100, multiplier 1 and clip name "clip", then destroys it at once. The result is
    /// true whenever both calls return. A failure shows up only as an exception from loading or
    /// calling into the library, never as false.
    /// </summary>
    internal static bool TestAnimatorClass()
    {
        var animator = NativeMethods.CloneAnimator_New(100.0, 100.0, 1.0, "clip");
        // Destroy follows New directly, so the native object made for the check is released before
        // the method returns.
        NativeMethods.CloneAnimator_Destroy(animator);
        return true;
    }

    #region Enumerations

    /// <summary>
    /// Passed by value to ExposeFbxGeometry_GetDeformerTypeCount, so each member crosses as its
    /// implicit int: eUnknown 0, eSkin 1, eBlendShape 2, eVertexCache 3. Reordering the members
    /// would change which deformer kind the native side is asked to count.
    /// </summary>
    internal enum EDeformerType
    {
        eUnknown,
        eSkin,
        eBlendShape,
        eVertexCache
    }

    /// <summary>
    /// Members are numbered implicitly from 0. The texture members continue straight after
    /// eVisibility, which is 13, so eTextureDiffuse is 14 and eTextureDisplacementVector is 30.
    /// eTypeCount is 31, equal to the number of members before it, which makes it usable as the
    /// length of arrays indexed by this enum. Inserting a member anywhere shifts every later value
    /// and that count.
    /// </summary>
    internal enum EType
    {
        eUnknown, //Unidentifiable
        eNormal, //Normals
        eBiNormal, //Binormals
        eTangent, //Tangents
        eMaterial, //Material Index
        ePolygonGroup, //Polygon Group Index
        eUV, //UV coordinates
        eVertexColor, //Vertex Colors
        eSmoothing, //Smoothing informations (for Subdiv Surfaces)
        eVertexCrease, //Crease for vertices (for Subdiv Surfaces)
        eEdgeCrease, //Crease for edges (for Subdiv Surfaces)
        eHole, //Hole informations (for Subdiv Surfaces)
        eUserData, //User Data
        eVisibility, //Polygon visibility

        eTextureDiffuse,
        eTextureDiffuseFactor,
        eTextureEmissive,
        eTextureEmissiveFactor,
        eTextureAmbient,
        eTextureAmbientFactor,
        eTextureSpecular,
        eTextureSpecularFactor,
        eTextureShininess,
        eTextureNormalMap,
        eTextureBump,
        eTextureTransparency,
        eTextureTransparencyFactor,
        eTextureReflection,
        eTextureReflectionFactor,
        eTextureDisplacement,
        eTextureDisplacementVector,

        /// <summary>
        /// eTypeCount must stay last for its value to equal the number of real members.
        /// </summary>
        eTypeCount
    }


    /// <summary>
    /// DefaultValue is metadata that reflection-based tools such as designers and serializers read;
    /// it does not change default(FBXFileFormat). That is Binary here anyway, because Binary is 0.
    /// The Description texts give display names for the two members.
    /// </summary>
    [DefaultValue(Binary)]
    public enum FBXFileFormat
    {
        [Description("Binary")] Binary,
        [Description("ASCII")] ASCII
    }

    /// <summary>
    /// DefaultValue names FBX201600 for tools that read the attribute. A field of this type that is
    /// never assigned still holds 0, which is FBX201100. Members are numbered from 0 in the order
    /// listed, so FBX201600 is 4 and FBX202000 is 8.
    /// </summary>
    [DefaultValue(FBX201600)]
    public enum FBXFileVersion
    {
        FBX201100,
        FBX201200,
        FBX201300,
        FBX201400,
        FBX201600,
        FBX201700,
        FBX201800,
        FBX201900,
        FBX202000
    }

    /// <summary>
    /// Values are the powers of two 2, 4 and 8 rather than a sequence from 0. Each member therefore
    /// has its own bit, and a raw code can be tested against a member with a bitwise AND as well as
    /// compared for equality. A raw int of 0, 1 or any other unlisted value has no named member.
    /// </summary>
    internal enum FbxAnimCurveDef_EInterpolationType
    {
        eInterpolationConstant = 0x00000002,
        eInterpolationLinear = 0x00000004,
        eInterpolationCubic = 0x00000008
    }

    /// <summary>
    /// Implicit values: eRightHanded is 0 and eLeftHanded is 1.
    /// </summary>
    internal enum FbxAxisSystem_ECoordSystem
    {
        eRightHanded,
        eLeftHanded
    }

    /// <summary>
    /// Starts at 1, so eParityEven is 1 and eParityOdd is 2. No member has the value 0, so casting
    /// a native 0 to this type yields an unnamed value.
    /// </summary>
    internal enum FbxAxisSystem_EFrontVector
    {
        eParityEven = 1,
        eParityOdd
    }

    /// <summary>
    /// eXAxis is 1, eYAxis 2 and eZAxis 3, again with no member for 0. If the int from
    /// ExposeScene_GetUpVector is cast to this type, a returned 2 reads as eYAxis.
    /// </summary>
    internal enum FbxAxisSystem_EUpVector
    {
        eXAxis = 1,
        eYAxis,
        eZAxis
    }

    /// <summary>
    /// Implicit values 0, 1 and 2 for eNormalize, eAdditive and eTotalOne.
    /// </summary>
    internal enum FbxCluster_ELinkMode
    {
        eNormalize,
        eAdditive,
        eTotalOne
    }

    /// <summary>
    /// eOrderXYZ is 0 through eOrderSphericXYZ at 6. The rotation-order ints exchanged by
    /// ExposeNode_GetRotationOrder and CloneAnimator_SetNodeDOF are plain ints, so casting them to
    /// this type assumes this numbering.
    /// </summary>
    internal enum FbxEuler_EOrder
    {
        eOrderXYZ,
        eOrderXZY,
        eOrderYZX,
        eOrderYXZ,
        eOrderZXY,
        eOrderZYX,
        eOrderSphericXYZ
    }

    /// <summary>
    /// eModelMaterial 0 and eDefaultMaterial 1, sent by value through
    /// ExposeFbxFileTexture_SetMaterialUse.
    /// </summary>
    internal enum FbxFileTexture_EMaterialUse
    {
        eModelMaterial,
        eDefaultMaterial
    }

    /// <summary>
    /// Passed directly as this type to ExposeElementMaterial_SetMappingMode and to the
    /// CloneAnimator append calls, so eNone 0 through eAllSame 5 are the ints the native side
    /// receives. The getters that return mapping modes as int can be read through the same
    /// numbering; for example, 2 is eByPolygonVertex.
    /// </summary>
    internal enum FbxLayerElement_EMappingMode
    {
        eNone,
        eByControlPoint,
        eByPolygonVertex,
        eByPolygon,
        eByEdge,
        eAllSame
    }

    /// <summary>
    /// eDirect 0, eIndex 1 and eIndexToDirect 2, passed the same way as the mapping mode. The
    /// trailing comma after the last member is allowed by C# and adds no member.
    /// </summary>
    internal enum FbxLayerElement_EReferenceMode
    {
        eDirect,
        eIndex,
        eIndexToDirect,
    }

    /// <summary>
    /// The explicit 0 and 1 are the ints each pivot-set argument carries to
    /// ExposeNode_CopyLocalTransformToBuffer, ExposeNode_GetRotationOrder and the other node calls
    /// that take this type.
    /// </summary>
    internal enum FbxNode_EPivotSet
    {
        eSourcePivot = 0,
        eDestinationPivot = 1
    }

    /// <summary>
    /// eHardShading 0 through eFullShading 5, sent by value through SetShadingMode.
    /// </summary>
    internal enum FbxNode_EShadingMode
    {
        eHardShading,
        eWireFrame,
        eFlatShading,
        eLightShading,
        eTextureShading,
        eFullShading
    }

    /// <summary>
    /// eRoot is 0 and eEffector is 3. CloneAnimator_SetSkeletonAtNode takes this type directly,
    /// while ExposeNode_GetSkeletonType returns a plain int.
    /// </summary>
    internal enum FbxSkeleton_EType
    {
        eRoot,
        eLimb, /* The primary property of the bone is the length of the bone.
                  The bone might have a  deformation as it inherits from its parent*/
        eLimbNode, /* The primary property of the bone is the length of the bone. The
                      bone always preserves a rigid shape*/
        eEffector
    }

    /// <summary>
    /// eNull 0 through eEnvironment 7, sent by value through ExposeFbxFileTexture_SetMappingType.
    /// </summary>
    internal enum FbxTexture_EMappingType
    {
        eNull,
        ePlanar,
        eSpherical,
        eCylindrical,
        eBox,
        eFace,
        eUV,
        eEnvironment
    }

    /// <summary>
    /// eStandard 0 through eBumpNormalMap 5, sent by value through
    /// ExposeFbxFileTexture_SetTextureUse.
    /// </summary>
    internal enum FbxTexture_ETextureUse
    {
        eStandard,
        eShadowMap,
        eLightMap,
        eSphericalReflectionMap,
        eSphereReflectionMap,
        eBumpNormalMap
    }

    #endregion

    /// <summary>
    /// Each declaration binds to an export of the same name in LIBRARY_NAME using the cdecl
    /// convention, so renaming a method breaks its binding. A missing export throws
    /// EntryPointNotFoundException on the first call to that method, not when the library loads.
    /// Strings go out as zero-terminated ANSI text; CharSet.Ansi is also the default where it is
    /// left out, and .NET uses UTF-8 for Ansi on Unix-like systems. StringBuilder arguments act as
    /// caller-allocated output buffers. Arrays of primitive types are pinned and passed as raw
    /// pointers, so native writes reach the managed array whether or not [Out] is written.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The runtime resolves this base name using the platform's usual prefix and extension,
        /// such as FbxLibrary.dll on Windows or libFbxLibrary.so on Linux. The library is loaded on
        /// the first call to any binding, not before.
        /// </summary>
        private const string LIBRARY_NAME = "FbxLibrary";

        #region ExposeScene

        /// <summary>
        /// Takes the path in a StringBuilder, which the marshaler passes as an ANSI character
        /// buffer, and returns a scene pointer that the other ExposeScene_ calls take as scenePtr.
        /// UnmanagedType.I1 sends redirectStdHandles as a single byte.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr ExposeScene_LoadFbxFromFile(StringBuilder fileName,
            [MarshalAs(UnmanagedType.I1)] bool redirectStdHandles);

        /// <summary>
        /// The source bytes arrive as a raw pointer. The caller must pin a managed array, or use
        /// unmanaged memory, for the whole call and pass its length in numOfBytes, because the
        /// garbage collector may move an unpinned array.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr ExposeScene_LoadFbxFromBytes(IntPtr byteArray, int numOfBytes,
            [MarshalAs(UnmanagedType.I1)] bool redirectStdHandles);

        /// <summary>
        /// Receives a scene pointer and passes no string, so the CharSet setting has no effect on
        /// this binding.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeScene_Destroy(IntPtr scenePtr);

        /// <summary>
        /// The return attribute reads the result as a single byte: zero means false and any other
        /// value means true.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool ExposeScene_IsSceneValid(IntPtr scenePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeScene_GetRootNode(IntPtr scenePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeScene_GetNumberOfAnimationStacks(IntPtr scenePtr);

        /// <summary>
        /// Stacks are reached by index. Walking a scene's stacks takes the count from the previous
        /// call and passes index values 0 through count - 1.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeScene_GetAnimationStackAtIndex(IntPtr scenePtr, int index);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeScene_SetSystemUnitToMeters(IntPtr scenePtr);

        /// <summary>
        /// The up, front and coordinate-system getters return plain ints. Read through the
        /// FbxAxisSystem_ enums, up and front values start at 1 and coordinate-system values at 0.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeScene_GetUpVector(IntPtr scenePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeScene_GetFrontVector(IntPtr scenePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeScene_GetCoordSystem(IntPtr scenePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeScene_SetUnitScaleToCm(IntPtr scenePtr);

        /// <summary>
        /// Returns the unit scaling factor as a float, so callers get only float precision even
        /// where the native value is wider.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern float ExposeScene_GetUnitScalingFactor(IntPtr scenePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeScene_SetLeftHandAxisSystem(IntPtr scenePtr);

        /// <summary>
        /// Takes the axis choice as three ints rather than the enums, so FbxAxisSystem_EUpVector,
        /// EFrontVector and ECoordSystem values must be cast to int. useDeepConversion crosses as
        /// one byte.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeScene_SetAxisSystem(IntPtr scenePtr, int upVector, int frontVector,
            int coordSystem,
            [MarshalAs(UnmanagedType.I1)] bool useDeepConversion);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeScene_GetOriginalUpAxis(IntPtr scenePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeScene_GetNumberOfPoses(IntPtr scenePtr);

        /// <summary>
        /// Pose calls address a pose by int index; ExposeScene_GetNumberOfPoses above gives the
        /// count those indices run below.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool ExposeScene_IsPoseBindPose(IntPtr scenePtr, int poseIndex);

        /// <summary>
        /// rootNodeId is a ulong id, the same type ExposeNode_GetUniqueID returns, not a node
        /// pointer.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool ExposeScene_IsPoseValidBindPose(IntPtr scenePtr, int poseIndex, ulong rootNodeId);

        /// <summary>
        /// Takes the same arguments as ExposeScene_IsPoseValidBindPose but returns a pointer
        /// instead of a bool.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeScene_GetIsPoseValidBindPoseStatus(IntPtr scenePtr, int poseIndex,
            ulong rootNodeId);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeScene_GetNumberOfNodesInPose(IntPtr scenePtr, int poseIndex);

        /// <summary>
        /// Takes the mesh node as a ulong id and a lower pose index as int, and returns an int.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeScene_FindBindPoseForMesh(IntPtr scenePtr, ulong meshNodeId, int lowerPoseIndex);

        /// <summary>
        /// The buffer has no length argument and no [Out] marker. As a pinned double array it still
        /// receives the native writes, so it must be allocated at the full size the native side
        /// fills.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeScene_CopyTransformOfPoseNode(IntPtr scenePtr, int poseIndex,
            int nodeIndex, double[] buffer);

        /// <summary>
        /// Writes into the [In][Out] matrix array and separately returns a ulong; the two results
        /// come back through different channels.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern ulong ExposeScene_CopyMatrixOfPoseNode(IntPtr scenePtr, int poseIndex, int nodeIndex,
            [In] [Out] double[] matrix);

        /// <summary>
        /// The output-text size and copy calls work as a pair: read the size first, create a
        /// StringBuilder with at least one more slot so the terminator fits (as WrapperGetName does
        /// for names), and pass that capacity as bufferSize. The error-output pair below and
        /// ExposeStatus_GetMessageSize with ExposeStatus_GetMessage follow the same order.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeScene_GetOutputFileBufferSize(IntPtr scenePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeScene_CopyOutputFileToBuffer(IntPtr scenePtr, StringBuilder buffer,
            int bufferSize);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeScene_GetErrorOutputFileBufferSize(IntPtr scenePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeScene_CopyErrorOutputFileToBuffer(IntPtr scenePtr, StringBuilder buffer,
            int bufferSize);

        /// <summary>
        /// nodeName is marshaled as a zero-terminated ANSI string. The lookup returns a node
        /// pointer, while ExposeScene_FindNodeWithId below finds a node by its ulong id instead.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeScene_FindNodeWithName(IntPtr scenePtr, string nodeName);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeScene_FindNodeWithId(IntPtr scenePtr, ulong nodeId);

        /// <summary>
        /// The three create calls each take the scene pointer and a name string and return a new
        /// pointer. ExposeMesh_AddDeformer and ExposeBlendshape_AddBlendshapeChannel take pointers
        /// of these kinds.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeScene_CreateShape(IntPtr scenePtr, string nodeName);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeScene_CreateBlendShape(IntPtr scenePtr, string nodeName);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeScene_CreateBlendshapeChannel(IntPtr scenePtr, string nodeName);

        /// <summary>
        /// Removes a node by ulong id rather than by pointer.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeScene_RemoveNode(IntPtr scenePtr, ulong nodeId);

        #endregion

        #region ExposeNode

        /// <summary>
        /// To walk a node's children, take the count from this call, then pass idx from 0 to count
        /// - 1 to ExposeNode_GetChildAtIndex for the same node.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeNode_GetChildCount(IntPtr nodePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeNode_GetChildAtIndex(IntPtr nodePtr, int idx);

        /// <summary>
        /// This length call and ExposeNode_CopyNameToBuffer match the delegate shapes
        /// WrapperGetName expects: Func&lt;IntPtr, int&gt; and Action&lt;IntPtr, StringBuilder,
        /// int&gt;.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeNode_GetLengthOfName(IntPtr nodePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeNode_CopyNameToBuffer(IntPtr nodePtr, StringBuilder buffer,
            int bufferSize);

        /// <summary>
        /// The pivot set crosses as its int value, eSourcePivot 0 or eDestinationPivot 1. The
        /// pinned [In][Out] buffer is filled in place without a length argument, like the other
        /// node copy calls here, so its size must match what the native side writes.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeNode_CopyLocalTransformToBuffer(IntPtr nodePtr, [In] [Out] double[] buffer,
            FbxNode_EPivotSet pPivotSet);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern bool ExposeNode_GetIsRotationPropertyActive(IntPtr nodePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeNode_CopyPrePostRotationToBuffer(IntPtr nodePtr, [In] [Out] double[] buffer,
            FbxNode_EPivotSet pPivotSet);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeNode_CopyGeometricTransformationToBuffer(IntPtr nodePtr,
            [In] [Out] double[] buffer, FbxNode_EPivotSet pPivotSet);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeNode_CopyPivotTransformationToBuffer(IntPtr nodePtr,
            [In] [Out] double[] buffer, FbxNode_EPivotSet pPivotSet);

        /// <summary>
        /// Returns a plain int. Read through FbxEuler_EOrder, 0 is eOrderXYZ and 6 is
        /// eOrderSphericXYZ.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeNode_GetRotationOrder(IntPtr nodePtr, FbxNode_EPivotSet pPivotSet);

        /// <summary>
        /// The translation, rotation and scale curve lookups each take the node, an animation layer
        /// pointer such as one from ExposeAnimationStack_GetAnimationLayerAtIndex, and an int
        /// component selector. They return a curve pointer for the ExposeAnimationCurve_ calls.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeNode_GetLclTranslationCurve(IntPtr nodePtr, IntPtr animationLayerPtr,
            int xyz);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeNode_GetLclRotationCurve(IntPtr nodePtr, IntPtr animationLayerPtr,
            int xyz);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeNode_GetLclScaleCurve(IntPtr nodePtr, IntPtr animationLayerPtr, int xyz);

        /// <summary>
        /// The ulong returned here is the id type taken by ExposeScene_FindNodeWithId,
        /// ExposeScene_RemoveNode and the pose calls.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern ulong ExposeNode_GetUniqueID(IntPtr nodePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeNode_GetMesh(IntPtr nodePtr);

        /// <summary>
        /// The single-byte return attribute reads zero as false and anything else as true.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool ExposeNode_IsSkeletonBone(IntPtr nodePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeNode_GetSkeletonType(IntPtr nodePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern double ExposeNode_GetSkeletonSize(IntPtr nodePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern double ExposeNode_GetSkeletonLength(IntPtr nodePtr);

        /// <summary>
        /// The global and local evaluations write into the pinned [In][Out] matrix without a length
        /// argument, so the array must be sized for the full matrix the native side writes.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeNode_EvaluateGlobalTransform(IntPtr nodePtr, [In] [Out] double[] matrix);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeNode_EvaluateLocalTransform(IntPtr nodePtr, [In] [Out] double[] matrix);

        /// <summary>
        /// Takes the evaluation time as a double in timeS and writes the result into buffer, with
        /// no length passed.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeNode_EvaluateLocalTransformAtTime(IntPtr nodePtr, double timeS,
            [In] [Out] double[] buffer);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeNode_GetLocalTranslation(IntPtr nodePtr, [In] [Out] double[] buffer);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeNode_GetLocalScaling(IntPtr nodePtr, [In] [Out] double[] buffer);

        /// <summary>
        /// Materials on a node are addressed by int index; the count bounds the i passed to
        /// ExposeNode_GetMaterialAt.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeNode_GetMaterialCount(IntPtr nodePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeNode_GetMaterialAt(IntPtr nodePtr, int i);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeNode_AddMaterial(IntPtr nodePtr, IntPtr materialPtr);

        /// <summary>
        /// This binding has no ExposeNode_ prefix, so it resolves only against an export named
        /// exactly SetShadingMode. The shading enum crosses as its int value.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void SetShadingMode(IntPtr nodePtr, FbxNode_EShadingMode shadingMode);

        #endregion

        #region ExposeAnimationStack

        /// <summary>
        /// Layers are reached in two steps: a stack from ExposeScene_GetAnimationStackAtIndex, then
        /// a layer by index within that stack. Each index is bounded by the matching GetNumberOf
        /// count.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeAnimationStack_GetNumberOfAnimationLayers(IntPtr animationStackPtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeAnimationStack_GetAnimationLayerAtIndex(IntPtr animationStackPtr,
            int index);

        /// <summary>
        /// Stack and layer names use the same length and copy pairs as node names, so both pairs
        /// can be passed to WrapperGetName.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeAnimationStack_GetLengthOfName(IntPtr animationStackPtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeAnimationStack_CopyNameToBuffer(IntPtr animationStackPtr,
            StringBuilder buffer, int bufferSize);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeAnimationLayer_GetLengthOfName(IntPtr animationLayerPtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeAnimationLayer_CopyNameToBuffer(IntPtr animationLayerPtr,
            StringBuilder buffer, int bufferSize);

        #endregion

        #region ExposeAnimationCurve

        /// <summary>
        /// Keys can be read one at a time through key pointers from
        /// ExposeAnimationCurve_GetAnimationCurveKeyAtIndex, or all at once with
        /// ExposeAnimationCurve_CopyKeyDataToBuffer.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeAnimationCurve_GetNumberOfKeys(IntPtr animationCurvePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeAnimationCurve_GetAnimationCurveKeyAtIndex(IntPtr animationCurvePtr,
            int index);

        /// <summary>
        /// Fills three parallel arrays in one call, one element per key: times as long, values as
        /// float, and interpolation codes as one signed byte each. None of the arrays carries a
        /// length, so all three must be allocated from ExposeAnimationCurve_GetNumberOfKeys for the
        /// same curve. For 40 keys that is 40 longs, 40 floats and 40 signed bytes.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeAnimationCurve_CopyKeyDataToBuffer(IntPtr animationCurvePtr,
            [In] [Out] long[] timeMsBuffer,
            [In] [Out] float[] valueBuffer,
            [In] [Out] sbyte[] interpolationBuffer
        );

        /// <summary>
        /// The per-key getters return the time as a long and the value as a float, the same types
        /// the bulk copy writes into its arrays.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern long ExposeAnimationCurveKey_GetTimeInMilliseconds(IntPtr animationCurveKeyPtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern float ExposeAnimationCurveKey_GetValue(IntPtr animationCurveKeyPtr);

        /// <summary>
        /// Here the interpolation code comes back as an int, while the bulk copy gives it as a
        /// signed byte. Codes 2, 4 and 8 of FbxAnimCurveDef_EInterpolationType fit in either width.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeAnimationCurveKey_GetInterpolationMethod(IntPtr animationCurveKeyPtr);

        #endregion

        #region ExposeMesh

        /// <summary>
        /// The three count calls are how the arrays of ExposeMesh_CopyMeshInformationToBuffers get
        /// sized, because that copy takes no lengths.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetNumberOfControlPoints(IntPtr meshPtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetNumberOfPolygons(IntPtr meshPtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetNumberOfPolygonsVertices(IntPtr meshPtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetLayerCount(IntPtr meshPtr);

        /// <summary>
        /// Fills three caller-allocated arrays in place with no lengths passed. Each must be sized
        /// from the counts above before the call, and the number of doubles per control point is
        /// set by the native side.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeMesh_CopyMeshInformationToBuffers(IntPtr meshPtr,
            [In] [Out] double[] controlPointBuffer,
            [In] [Out] int[] polygonSizeBuffer,
            [In] [Out] int[] polygonVertexToControlPointBuffer);

        // Gets the number of normals (not the number of references to the normal array)
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetNumberOfNormals(IntPtr meshPtr);

        /// <summary>
        /// The reference count and the normal count differ in general, so the two arrays of
        /// ExposeMesh_CopyNormalsToBuffer are sized separately.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetNumberOfNormalReferences(IntPtr meshPtr);

        /// <summary>
        /// The mapping and reference modes come back as plain ints. Read through the
        /// FbxLayerElement_ enums, a mapping of 1 is eByControlPoint and a reference of 2 is
        /// eIndexToDirect.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetNormalMappingMode(IntPtr meshPtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetNormalReferenceMode(IntPtr meshPtr);

        /// <summary>
        /// Fills a double array and an int array in place with no lengths passed, so both must
        /// already hold the counts from the two calls above.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeMesh_CopyNormalsToBuffer(IntPtr meshPtr,
            [In] [Out] double[] normalsBuffer,
            [In] [Out] int[] referenceBuffer);

        /// <summary>
        /// Skins and clusters are addressed in two levels. skinIdx selects one of the skin
        /// deformers counted here, and clusterIdx selects one of the clusters counted for that skin
        /// by ExposeMesh_GetNumberOfClusters. Every cluster call below takes both indices.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetNumberOfSkinDerformers(IntPtr meshPtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetNumberOfClusters(IntPtr meshPtr, int skinIdx);

        /// <summary>
        /// Returns a pointer for the cluster's link; the link mode and the two matrices of the same
        /// cluster come from the calls that follow.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeMesh_GetClusterLink(IntPtr meshPtr, int skinIdx, int clusterIdx);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetClusterLinkMode(IntPtr meshPtr, int skinIdx, int clusterIdx);

        /// <summary>
        /// The two cluster matrix calls each write into a pinned [In][Out] double array with no
        /// length passed.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeMesh_GetClusterTransformLinkMatrix(IntPtr meshPtr, int skinIdx, int clusterIdx,
            [In] [Out] double[] matrix);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeMesh_GetClusterTransformMatrix(IntPtr meshPtr, int skinIdx, int clusterIdx,
            [In] [Out] double[] matrix);

        /// <summary>
        /// The weight count sizes both arrays of ExposeMesh_CopyClusterWeights, which receive
        /// control-point indices and weights in parallel without a length argument.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetNumberOfWeights(IntPtr meshPtr, int skinIdx, int clusterIdx);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeMesh_CopyClusterWeights(IntPtr meshPtr, int skinIdx, int clusterIdx,
            int[] controlPoints, double[] weights);

        /// <summary>
        /// Takes the scene pointer together with the mesh pointer.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeMesh_Triangulate(IntPtr meshPtr, IntPtr scenePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeMesh_GenerateNormals(IntPtr meshPtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeMesh_GetLayerAt(IntPtr meshPtr, int index);

        /// <summary>
        /// The material-element pointers chain by type: ExposeMesh_GetElementMaterial gives an
        /// element pointer, and ExposeMesh_GetElementMaterialIndexArray turns that into an
        /// index-array pointer. ExposeMesh_GetElementMaterialIndicesCount and
        /// ExposeMesh_GetElementMaterialIndexAt then take that index-array pointer as
        /// targetElementArrayTemplate.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetElementMaterialCount(IntPtr ptr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetElementMaterialIndicesCount(IntPtr ptr,
            IntPtr targetElementArrayTemplate);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetElementMaterialIndexAt(IntPtr ptr,
            IntPtr targetElementArrayTemplate, int i);

        /// <summary>
        /// The default index = 0 is compiled into every call site that omits it, so the native
        /// function always receives an explicit index.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeMesh_GetElementMaterial(IntPtr ptr, int index = 0);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeMesh_GetElementMaterialIndexArray(IntPtr ptr,
            IntPtr targetGeometryElementMaterial);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetElementMaterialMappingMode(IntPtr ptr,
            IntPtr targetGeometryElementMaterial);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetPolygonVertex(IntPtr ptr, int p, int v);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetPolygonSize(IntPtr ptr, int p);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetPolygonVertexCount(IntPtr ptr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetTextureUVIndex(IntPtr ptr, int i, int j);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetElementPolygonGroupCount(IntPtr ptr);

        /// <summary>
        /// UV sets are addressed by index. The count bounds i for ExposeMesh_GetGeometryElementUV,
        /// whose result is the pointer the ExposeGeometryElementUV_ calls take.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetUvSetCount(IntPtr ptr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeMesh_GetGeometryElementUV(IntPtr ptr, int i);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetControlPoints(IntPtr ptr, int i);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_CreateElement(IntPtr ptr, string name);

        /// <summary>
        /// Returns a new material layer element pointer. ExposeLayer_SetMaterials and the
        /// ExposeElementMaterial_ setters take pointers of this kind.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeMesh_NewLayerElementMaterial(IntPtr ptr, string name);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeMesh_GetExposedGeometryObj(IntPtr ptr);

        /// <summary>
        /// Takes a pointer named blendShapePtr, such as one from ExposeScene_CreateBlendShape, and
        /// returns an int.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_AddDeformer(IntPtr ptr, IntPtr blendShapePtr);

        /// <summary>
        /// Generating smoothing groups takes the scene pointer as well as the mesh. The mapping
        /// getter and the per-polygon getter below return plain ints.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeMesh_GenerateSmoothingGroups(IntPtr ptr, IntPtr scenePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern bool ExposeMesh_HasSmoothingGroups(IntPtr ptr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetSmoothingGroupMapping(IntPtr meshPtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeMesh_GetSmoothingGroupByPolygon(IntPtr meshPtr, int polyIndex);

        #endregion

        #region ExposeSurfaceMaterial

        /// <summary>
        /// The two class checks each take a material pointer. Together they give the kind of
        /// information the isPhong and isLambert flags of the ExposeSurfMat_Set...Texture calls
        /// carry.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern bool ExposeSurfMat_MaterialClassIdIsFbxSurfacePhong(IntPtr ptr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern bool ExposeSurfMat_MaterialClassIdIsFbxSurfaceLambert(IntPtr ptr);

        /// <summary>
        /// The color getters fill a pinned float array with no length passed, so it must be
        /// allocated at the number of components the native side writes.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfMat_GetAmbientColor(IntPtr ptr, float[] color);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfMat_GetDiffuseColor(IntPtr ptr, float[] color);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfMat_GetEmissive(IntPtr ptr, float[] color);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfMat_GetSpecular(IntPtr ptr, float[] color);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfMat_GetReflection(IntPtr ptr, float[] color);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern float ExposeSurfMat_GetTransparencyFactor(IntPtr ptr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern float ExposeSurfMat_GetShininess(IntPtr ptr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern float ExposeSurfMat_GetSpecularFactor(IntPtr ptr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern float ExposeSurfMat_GetReflectionFactor(IntPtr ptr);

        /// <summary>
        /// Properties are addressed by index. The count bounds i for ExposeSurfMat_GetPropertyAt,
        /// whose pointer is what the ExposeFbxProperty_ calls take.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeSurfMat_GetTextureCount(IntPtr ptr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeSurfMat_GetPropertyAt(IntPtr ptr, int i);

        /// <summary>
        /// The buffer comes before its length, and together with
        /// ExposeSurfMat_GetMaterialNameLength this fits WrapperGetName's delegate shapes.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfMat_GetMaterialName(IntPtr ptr, StringBuilder buffer, int bufferLength);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeSurfMat_GetMaterialNameLength(IntPtr ptr);

        /// <summary>
        /// The four texture setters share one shape: material, texture pointer such as one from
        /// ExposeFbxFileTexture_New, and the two material-kind flags, each sent as a single byte.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfMat_SetSpecularTexture(IntPtr ptr, IntPtr texturePtr,
            [MarshalAs(UnmanagedType.I1)] bool isPhong,
            [MarshalAs(UnmanagedType.I1)] bool isLambert);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfMat_SetNormalTexture(IntPtr ptr, IntPtr texturePtr,
            [MarshalAs(UnmanagedType.I1)] bool isPhong,
            [MarshalAs(UnmanagedType.I1)] bool isLambert);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfMat_SetBaseTexture(IntPtr ptr, IntPtr texturePtr,
            [MarshalAs(UnmanagedType.I1)] bool isPhong,
            [MarshalAs(UnmanagedType.I1)] bool isLambert);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfMat_SetEmissiveTexture(IntPtr ptr, IntPtr texturePtr,
            [MarshalAs(UnmanagedType.I1)] bool isPhong,
            [MarshalAs(UnmanagedType.I1)] bool isLambert);

        #endregion

        #region ExposeSurfaceMaterialPhong

        /// <summary>
        /// Creates a Phong material from a scene pointer and a name. The setters that follow take
        /// colors as float arrays with no length and factors as single floats.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeSurfaceMaterialPhong_New(IntPtr scenePtr, string name);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfaceMaterialPhong_SetEmissive(IntPtr materialPtr, float[] color);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfaceMaterialPhong_SetDiffuse(IntPtr materialPtr, float[] color);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfaceMaterialPhong_SetAmbient(IntPtr materialPtr, float[] color);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfaceMaterialPhong_SetSpecular(IntPtr materialPtr, float[] color);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfaceMaterialPhong_SetReflection(IntPtr materialPtr, float[] color);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfaceMaterialPhong_SetShininess(IntPtr materialPtr, float factor);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfaceMaterialPhong_SetSpecularFactor(IntPtr materialPtr,
            float factor);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfaceMaterialPhong_SetReflectionFactor(IntPtr materialPtr,
            float factor);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfaceMaterialPhong_SetTransparencyFactor(IntPtr materialPtr,
            float factor);

        #endregion

        #region ExposeSurfaceMaterialLambert

        /// <summary>
        /// The Lambert setters cover only emissive, diffuse, ambient and transparency; specular,
        /// reflection and shininess setters exist only for the Phong material.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeSurfaceMaterialLambert_New(IntPtr scenePtr, string name);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfaceMaterialLambert_SetEmissive(IntPtr materialPtr, float[] color);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfaceMaterialLambert_SetDiffuse(IntPtr materialPtr, float[] color);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfaceMaterialLambert_SetAmbient(IntPtr materialPtr, float[] color);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeSurfaceMaterialLambert_SetTransparencyFactor(IntPtr materialPtr,
            float factor);

        #endregion

        #region ExposeFbxProperty

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool ExposeFbxProperty_IsValid(IntPtr ptr);

        /// <summary>
        /// Texture sources on a property are addressed by index. The count bounds i for both the
        /// layered and the plain source-object getters.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeFbxProperty_GetTextureSrcObjectCount(IntPtr ptr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeFbxProperty_GetLayeredTextureGetSrcObject(IntPtr ptr, int i);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeFbxProperty_GetTextureGetSrcObject(IntPtr ptr, int i);

        /// <summary>
        /// Returns a character pointer instead of filling a StringBuilder.
        /// FbxSdkWrapper.ExposeFbxProperty_GetTextureTypeMarshalled reads it as ANSI text and turns
        /// a zero pointer into null.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeFbxProperty_GetTextureType(IntPtr ptr);

        /// <summary>
        /// The file-texture check, the conversion and the file-name call take the property pointer
        /// and the texture pointer together. ExposeFbxProperty_GetFileTextureFileNameMarshalled
        /// wraps the last call.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool ExposeFbxProperty_IsFileTexture(IntPtr ptr, IntPtr texture);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeFbxProperty_GetTextureAsTextureFile(IntPtr ptr, IntPtr texture);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeFbxProperty_GetFileTextureFileName(IntPtr ptr, IntPtr fileTexture);

        #endregion

        #region ExposeLayer

        /// <summary>
        /// Filled in place with no length passed. ExposeMesh_GetVertexColors sizes the array from
        /// ExposeLayer_GetNumberOfVertexColorChannels for exactly this reason.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeLayer_GetVertexColorChannels(IntPtr layer, [In] [Out] double[] colors);

        /// <summary>
        /// Two separate counts. The grouping helper above uses only the channel count.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeLayer_GetNumberOfVertexColors(IntPtr layer);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeLayer_GetNumberOfVertexColorChannels(IntPtr layer);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeLayer_GetColorMappingMode(IntPtr layer);

        /// <summary>
        /// The export name is spelled with a double r, and the binding must keep that spelling for
        /// the export to resolve.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeLayer_GetColorRefferenceMode(IntPtr layer);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeLayer_GetLayerIndexAt(IntPtr layer, int i);

        /// <summary>
        /// Writes the color of one vertex into a pinned float array with no length passed.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeLayer_GetVertexColor(IntPtr ptr, int vertexId, float[] color);

        /// <summary>
        /// ExposeLayer_GetUvs and ExposeLayer_GetUVs differ in letter case and parameters. Export
        /// lookup is case-sensitive, so they bind to two distinct exports.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeLayer_GetUvs(IntPtr ptr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeLayer_GetUVs(IntPtr ptr, int i);

        /// <summary>
        /// Takes a material element pointer such as one from ExposeMesh_NewLayerElementMaterial and
        /// returns a pointer.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeLayer_SetMaterials(IntPtr ptr, IntPtr elementMaterialPtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeLayer_GetNormalsElement(IntPtr ptr);

        #endregion

        #region ExposeFbxLayerElementUV

        /// <summary>
        /// The UV getters return plain ints and fill float arrays. The setters further down take
        /// modes as int rather than as the FbxLayerElement_ enums, so enum values must be cast.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeFbxLayerElementUV_GetReferenceMode(IntPtr uvElement);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeFbxLayerElementUV_GetMappingMode(IntPtr uvElement);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeFbxLayerElementUV_GetDirectArrayLength(IntPtr uvElement);

        /// <summary>
        /// The uv array receives one element per call for index i and must be allocated by the
        /// caller, since no length is passed.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeFbxLayerElementUV_GetDirectArrayAt(IntPtr uvElement, int i, float[] uv);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeFbxLayerElementUV_GetIndexArrayAt(IntPtr uvElement, int i);


        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeFbxLayerElementUV_SetReferenceMode(IntPtr uvElement, int mode);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeFbxLayerElementUV_SetMappingMode(IntPtr uvElement, int mode);

        /// <summary>
        /// Takes u and v as int values.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeFbxLayerElementUV_AddToDirectArray(IntPtr uvElement, int u, int v);

        /// <summary>
        /// The count call sets how many entries the index array has, and
        /// ExposeFbxLayerElementUV_SetIndexArrayAt writes by position, so the count is set before
        /// positions 0 through count - 1 are written.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeFbxLayerElementUV_SetIndexArrayCount(IntPtr uvElement, int count);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeFbxLayerElementUV_SetIndexArrayAt(IntPtr uvElement, int position,
            int triangleIndex);

        #endregion

        #region ExposeLayerElementNormal

        /// <summary>
        /// Normal element getters return modes and lengths as plain ints. The two lengths size the
        /// arrays for ExposeLayerElementNormal_CopyToBuffer.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeLayerElementNormal_GetReferenceMode(IntPtr layerElementNormal);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeLayerElementNormal_GetMappingMode(IntPtr layerElementNormal);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeLayerElementNormal_GetDirectArrayLength(IntPtr layerElementNormal);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeLayerElementNormal_GetIndexArrayLength(IntPtr layerElementNormal);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeLayerElementNormal_GetDirectArrayAt(IntPtr layerElementNormal, int i,
            [In] [Out] double[] buffer);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeLayerElementNormal_GetIndexArrayAt(IntPtr layerElementNormal, int i);

        /// <summary>
        /// Copies normals and references out in one call with no lengths, so buffer and references
        /// must match ExposeLayerElementNormal_GetDirectArrayLength and
        /// ExposeLayerElementNormal_GetIndexArrayLength.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeLayerElementNormal_CopyToBuffer(IntPtr layerElementNormal,
            [In] [Out] double[] buffer,
            [In] [Out] int[] references);


        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeLayerElementNormal_SetMappingMode(IntPtr layerElementNormal, int mode);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeLayerElementNormal_SetReferenceMode(IntPtr layerElementNormal, int mode);

        /// <summary>
        /// The add call takes a float array while the getters use double arrays. The whole array is
        /// passed without a length.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeLayerElementNormal_DirectArrayAdd(IntPtr layerElementNormal,
            [In] [Out] float[] buffer);

        /// <summary>
        /// Sets the index-array count before ExposeLayerElementNormal_IndexArraySetAt writes
        /// entries by index.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeLayerElementNormal_IndexArraySetCount(IntPtr layerElementNormal, int count);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeLayerElementNormal_IndexArraySetAt(IntPtr layerElementNormal, int index,
            int value);

        /// <summary>
        /// The inbound copy passes both counts explicitly alongside the arrays, unlike the outbound
        /// copy, so the counts must not exceed the array lengths the caller supplies.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeLayerElementNormal_CopyFromBuffer(IntPtr layerElementNormal,
            int count, [In] [Out] double[] buffer,
            int referenceCount, [In] [Out] int[] references);

        #endregion

        #region ExposeGeometryElementUV

        /// <summary>
        /// The geometry UV element mirrors the normal element: int modes and lengths, a float array
        /// per direct entry, and setters that take modes as int.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeGeometryElementUV_GetReferenceMode(IntPtr gElementUv);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeGeometryElementUV_GetMappingMode(IntPtr gElementUv);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeGeometryElementUV_GetDirectArrayLength(IntPtr gElementUv);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeGeometryElementUV_GetIndexArrayLength(IntPtr gElementUv);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeGeometryElementUV_GetDirectArrayAt(IntPtr gElementUv, int i, float[] uv);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeGeometryElementUV_GetIndexArrayAt(IntPtr gElementUv, int i);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeGeometryElementUV_SetMappingMode(IntPtr gElementUv, int mode);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeGeometryElementUV_SetReferenceMode(IntPtr gElementUv, int mode);

        /// <summary>
        /// Sends one UV entry as a float array with no length.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeGeometryElementUV_DirectArrayAdd(IntPtr gElementUv,
            [In] [Out] float[] uv);

        /// <summary>
        /// The count is set before ExposeGeometryElementUV_IndexArraySetAt writes entries by index.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeGeometryElementUV_IndexArraySetCount(IntPtr gElementUv, int count);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeGeometryElementUV_IndexArraySetAt(IntPtr gElementUv, int index, int value);

        #endregion

        #region ExposeFbxFileTexture

        /// <summary>
        /// Creates a file texture from a scene pointer and a name. The setters that follow
        /// configure it; the texture use, mapping type and material use cross as their enum int
        /// values.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeFbxFileTexture_New(IntPtr scenePtr, string name);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeFbxFileTexture_SetFileName(IntPtr fileTexturePtr, string filename);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeFbxFileTexture_SetTextureUse(IntPtr fileTexturePtr,
            FbxTexture_ETextureUse use);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeFbxFileTexture_SetMappingType(IntPtr fileTexturePtr,
            FbxTexture_EMappingType type);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeFbxFileTexture_SetMaterialUse(IntPtr fileTexturePtr,
            FbxFileTexture_EMaterialUse matUse);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeFbxFileTexture_SetSwapUV(IntPtr fileTexturePtr, bool swap);

        /// <summary>
        /// Translation, scale and rotation each go across as a float array with no length, so the
        /// native side reads a fixed number of values from each.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeFbxFileTexture_SetTranslation(IntPtr fileTexturePtr, float[] values);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeFbxFileTexture_SetScale(IntPtr fileTexturePtr, float[] values);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeFbxFileTexture_SetRotation(IntPtr fileTexturePtr, float[] values);

        #endregion

        #region ExposeElementMaterial

        /// <summary>
        /// The mapping and reference enums are passed by value as ints, for example eByPolygon as 3
        /// and eIndexToDirect as 2.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeElementMaterial_SetMappingMode(IntPtr layerElementMaterialPtr,
            FbxLayerElement_EMappingMode mapping);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeElementMaterial_SetReferenceMode(IntPtr layerElementMaterialPtr,
            FbxLayerElement_EReferenceMode reference);

        /// <summary>
        /// Appends one material index per call.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeElementMaterial_AddToIndexArray(IntPtr layerElementMaterialPtr,
            int materialIndex);

        #endregion

        #region ExposeBlendshape

        /// <summary>
        /// Takes a deformer pointer, such as one from ExposeFbxGeometry_GetBlendshapeDeformer, and
        /// returns a blendshape pointer for the ExposeBlendshape_ calls.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeBlendshape_New(IntPtr deformer);

        /// <summary>
        /// The shape name copy and ExposeBlendshape_GetShapeNameLength fit WrapperGetName's
        /// delegate shapes.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeBlendshape_GetShapeName(IntPtr blendshapePtr, StringBuilder stringBuilder,
            int bufferLength);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeBlendshape_GetShapeNameLength(IntPtr blendshapePtr);

        /// <summary>
        /// Channels are addressed by index. The count bounds channelIndex for
        /// ExposeBlendshape_GetShapeChannel.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeBlendshape_GetShapeChannelCount(IntPtr blendshapePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeBlendshape_GetShapeChannel(IntPtr blendshapePtr, int channelIndex);

        /// <summary>
        /// Returns a single-byte bool reporting the outcome of adding the channel pointer to the
        /// blendshape.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool ExposeBlendshape_AddBlendshapeChannel(IntPtr blendshapePtr, IntPtr channelPtr);

        //ExposeBlendshapeChannel
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeBlendshapeChannel_GetBlendshapeNameLength(IntPtr blendShapeChannelPtr);

        /// <summary>
        /// The channel name copy pairs with ExposeBlendshapeChannel_GetBlendshapeNameLength in the
        /// same length and copy pattern as the other names.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeBlendshapeChannel_GetBlendshapeName(IntPtr blendShapeChannelPtr,
            StringBuilder buffer, int bufferLength);

        /// <summary>
        /// Reads the deform value as a float, while ExposeBlendshapeChannel_SetDeformValue takes a
        /// double, so a value read back has at most float precision.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern float ExposeBlendshapeChannel_GetDeformValue(IntPtr blendShapeChannelPtr);

        /// <summary>
        /// Target shapes are addressed by shapeIndex, bounded by this count. The shape getter and
        /// the absolute-flag check take the same index.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeBlendshapeChannel_GetTargetShapeCount(IntPtr blendShapeChannelPtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeBlendshapeChannel_GetTargetShape(IntPtr blendShapeChannelPtr,
            int shapeIndex);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool ExposeBlendshapeChannel_IsTargetShapeAbsolute(IntPtr blendShapeChannelPtr,
            int shapeIndex);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern float ExposeBlendshapeChannel_GetWeights(IntPtr blendShapeChannelPtr, int index);

        /// <summary>
        /// fullDeformPercent is sent as a double; isAbsolute and the result each cross as one byte.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool ExposeBlendshapeChannel_AddTargetShape(IntPtr blendShapeChannelPtr,
            IntPtr shapePtr, double fullDeformPercent, [MarshalAs(UnmanagedType.I1)] bool isAbsolute);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeBlendshapeChannel_SetDeformValue(IntPtr blendShapeChannelPtr,
            double value);

        /// <summary>
        /// Sets the channel's weight count as an int. ExposeBlendshapeChannel_GetWeights reads a
        /// weight by int index.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeBlendshapeChannel_SetWeightsCount(IntPtr blendShapeChannelPtr,
            int value);

        #endregion

        #region ExposeShape

        /// <summary>
        /// The shape name copy and this length call fit WrapperGetName's delegate shapes.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeShape_GetShapeNameLength(IntPtr shapePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeShape_GetShapeName(IntPtr shapePtr, StringBuilder buffer,
            int bufferLength);

        /// <summary>
        /// The control-point count sizes the double array of ExposeShape_GetControlPointBuffer,
        /// which takes no length.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeShape_GetControlPointsCount(IntPtr shapePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool ExposeShape_GetControlPointAt(IntPtr shapePtr,
            [In] [Out] float[] buffer);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeShape_GetLayerCount(IntPtr shapePtr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeShape_GetLayerAt(IntPtr shapePtr, int index);

        /// <summary>
        /// Fills a double array and an int array in place with no lengths passed, and returns an
        /// int.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeShape_GetNormalsBuffer(IntPtr shapePtr,
            [In] [Out] double[] buffer,
            [In] [Out] int[] indices);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool ExposeShape_GetControlPointBuffer(IntPtr shapePtr,
            [In] [Out] double[] buffer);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeShape_CreateElementNormal(IntPtr shapePtr);

        /// <summary>
        /// Sets one control point from a double array at the given index.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeShape_SetControlPointAt(IntPtr shapePtr,
            [In] [Out] double[] buffer, int index);

        /// <summary>
        /// numberOfIndices is passed separately from the indices array, so the array must hold at
        /// least that many entries; the marshaler does not check it.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeShape_SetControlPointBuffer(IntPtr shapePtr,
            [In] [Out] double[] buffer, int numberOfIndices, int[] indices);

        /// <summary>
        /// count is passed separately from the double buffer, which must hold all the values that
        /// count implies.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeShape_SetNormalsBuffer(IntPtr shapePtr, int count,
            [In] [Out] double[] buffer);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeShape_InitControlPoints(IntPtr shapePtr, int index);

        #endregion

        #region ExposeFbxGeometry

        /// <summary>
        /// Wraps a mesh pointer into a geometry pointer for the ExposeFbxGeometry_ calls;
        /// ExposeMesh_GetExposedGeometryObj also returns one.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeFbxGeometry_New(IntPtr meshPtr);

        /// <summary>
        /// Counts deformers of one kind. Passing eBlendShape (2) gives the range of blendshapeIndex
        /// for ExposeFbxGeometry_GetBlendshapeDeformer.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeFbxGeometry_GetDeformerTypeCount(IntPtr exposeGeometryPtr,
            EDeformerType type);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr ExposeFbxGeometry_GetBlendshapeDeformer(IntPtr exposeGeometryPtr,
            int blendshapeIndex);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeFbxGeometry_GetAttributeType(IntPtr exposeGeometryPtr);

        #endregion

        #region ExposeStatus

        /// <summary>
        /// Size and copy calls for a status message, used in the same order as the other text
        /// pairs: size first, then a StringBuilder with room for the terminator.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int ExposeStatus_GetMessageSize(IntPtr ptr);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void ExposeStatus_GetMessage(IntPtr ptr, StringBuilder buffer, int bufferSize);

        #endregion

        #region CloneAnimator

        /// <summary>
        /// Creates the animator that every other CloneAnimator_ call takes as cl. clipName is
        /// marshaled as ANSI text by default. CloneAnimator_Destroy releases it, as
        /// TestAnimatorClass shows by pairing the two.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr CloneAnimator_New(double fps, double scaleFactor, double mult, string clipName);


        /// <summary>
        /// Returns a ulong node id and takes a parent id of the same type, so a parent's id has to
        /// exist before a child refers to it. entityGuidHash and boneType cross as ints.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern ulong CloneAnimator_SetNode(IntPtr cl, ulong parentId, string nodeName,
            string namespaceName, int entityGuidHash, int boneType);

        /// <summary>
        /// translation, rotationQ and scale go across as double arrays with no lengths, so the
        /// native side reads a fixed count from each.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void CloneAnimator_SetNodeTransform(IntPtr cl, ulong nodeId, double[] translation,
            double[] rotationQ, double[] scale);

        /// <summary>
        /// Takes the rotation order as int rather than FbxEuler_EOrder, plus a double array with no
        /// length.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void CloneAnimator_SetNodeDOF(IntPtr cl, ulong nodeId, int rotationOrder,
            double[] preRotationQ);

        /// <summary>
        /// Takes the node and the translation, rotation and scaling key counts up front.
        /// CloneAnimator_AddKeyEnd takes only the node, so the two bracket the key calls for that
        /// node.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void CloneAnimator_AddKeyBegin(IntPtr cl, ulong nodeId, int numberOfTranslationKeys,
            int numberOfRotationKeys, int numberOfScalingKeys);

        /// <summary>
        /// Every bool crosses as one byte. The three arrays have no lengths, the time is a double,
        /// and the interpolation type is an int.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void CloneAnimator_AddKey(IntPtr cl, ulong nodeId, double timeMS, double[] translation,
            double[] rotationQ, double[] scale,
            int interpolationType,
            [MarshalAs(UnmanagedType.I1)] bool applyTranslation,
            [MarshalAs(UnmanagedType.I1)] bool applyRotation,
            [MarshalAs(UnmanagedType.I1)] bool applyScale,
            [MarshalAs(UnmanagedType.I1)] bool useConstKeyReducer);

        /// <summary>
        /// Writes a key at keyIndex rather than appending one, with the same array and
        /// interpolation arguments as CloneAnimator_AddKey.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void CloneAnimator_SetKey(IntPtr cl, ulong nodeId, int keyIndex, double timeMS,
            double[] translation, double[] rotationQ, double[] scale, int interpolationType);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void CloneAnimator_AddKeyEnd(IntPtr cl, ulong nodeId);

        /// <summary>
        /// With no CharSet given, filename and fileVersion go out as ANSI text. fps is an int here,
        /// while CloneAnimator_New takes a double. embedMedia and the three processing flags each
        /// cross as one byte.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool CloneAnimator_Export(IntPtr cl, int fileFormat, string filename,
            string fileVersion,
            [MarshalAs(UnmanagedType.I1)] bool useUnroll,
            [MarshalAs(UnmanagedType.I1)] bool useKeyReducer,
            [MarshalAs(UnmanagedType.I1)] bool useResampler,
            int fps,
            [MarshalAs(UnmanagedType.I1)] bool embedMedia
        );

        /// <summary>
        /// The same export with the file name as a pointer to zero-terminated UTF-8 bytes, so
        /// non-ASCII paths reach the native side intact.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool CloneAnimator_Export(IntPtr cl, int fileFormat, IntPtr filename,
            string fileVersion,
            [MarshalAs(UnmanagedType.I1)] bool useUnroll,
            [MarshalAs(UnmanagedType.I1)] bool useKeyReducer,
            [MarshalAs(UnmanagedType.I1)] bool useResampler,
            int fps,
            [MarshalAs(UnmanagedType.I1)] bool embedMedia
        );

        /// <summary>
        /// Both strings go out as ANSI text. Frame time, start, end and spaceScale are doubles,
        /// positionLevel is an int, and the result is an int.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CloneAnimator_ExportBVH(IntPtr cl, string nodeName, double frameTime,
            double startTime,
            double endTime, string filename, int positionLevel, double spaceScale);


        /// <summary>
        /// Takes the frame rate as a double and keyReduce as a bool.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void CloneAnimator_ConvertPivotAnimation(IntPtr cl, double frameRate, bool keyReduce);

        /// <summary>
        /// Releases the animator created by CloneAnimator_New. After this call, cl must not be
        /// passed to any other CloneAnimator_ call.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void CloneAnimator_Destroy(IntPtr cl);

        #endregion

        /// <summary>
        /// Returns an int that LibraryExists compares with 1.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SmartLinker_LibraryAvailabilityTest();

        #region TestFunctions

        /// <summary>
        /// Both head-creation calls take source paths as ANSI strings; one places the head under a
        /// node id, the other under a parent name with a node name.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void CloneAnimator_CreateHead(IntPtr cl, string sourcePath, ulong nodeId);

        /// <summary>
        /// Adds one blend value at one time for a node, with blendShapeIndex as int and both time
        /// and value as floats.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void CloneAnimator_AddBlendAnimation(IntPtr cl, ulong nodeId, string blendName,
            int blendShapeIndex, float timeMS, float value);

        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void CloneAnimator_CreateHeadAtNode(IntPtr cl, string sourceFilePath, string parentName,
            string nodeName);

        /// <summary>
        /// The counts are passed separately from the arrays, so controlPoints and
        /// triangleVertexToControlPointMap must hold at least the entries those counts imply.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void CloneAnimator_CreateTriangleMeshAtNode(IntPtr cl, int noControlPoints,
            double[] controlPoints,
            int noTriangles, int[] triangleVertexToControlPointMap, ulong nodeId);

        /// <summary>
        /// The mapping and reference modes cross as their enum ints, and noNormals is passed
        /// alongside the arrays rather than taken from their lengths.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void CloneAnimator_AppendNormalsToMeshAtNode(IntPtr cl, ulong nodeId,
            FbxLayerElement_EMappingMode mappingMode,
            FbxLayerElement_EReferenceMode referenceMode,
            int noNormals, double[] normals, int[] referenceMap);

        /// <summary>
        /// Same pattern as the normals call: enum modes as ints and a separate texture-coordinate
        /// count.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void CloneAnimator_AppendUVToMeshAtNode(IntPtr cl, ulong nodeId,
            FbxLayerElement_EMappingMode mappingMode,
            FbxLayerElement_EReferenceMode referenceMode,
            int noTextureCoords, double[] textureCoords,
            int[] referenceMap);

        /// <summary>
        /// The bone type crosses as its FbxSkeleton_EType int, and the size as a double.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void CloneAnimator_SetSkeletonAtNode(IntPtr cl, ulong nodeId,
            FbxSkeleton_EType boneType,
            double skeletonSize);

        /// <summary>
        /// noClusters is passed separately, and none of the five arrays carries a length, so all of
        /// them must match what the counts imply.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void CloneAnimator_AppendSkinningToMeshAtNode(IntPtr cl, ulong nodeId,
            int noClusters,
            ulong[] boneNames, int[] linkModes, int[] weightCounts, int[] controlPointIndex, double[] weights);

        /// <summary>
        /// noBones is passed alongside the ulong array, which must hold at least that many ids.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void CloneAnimator_CreateBindPoseForMesh(IntPtr cl, ulong meshNodeName,
            int noBones,
            ulong[] boneNodeNames);

        /// <summary>
        /// Returns an int; CloneAnimator_AddPoseTransform addresses a pose by an int poseIndex.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern int CloneAnimator_CreatePose(IntPtr cl, string poseName, bool isBindPose);

        /// <summary>
        /// Sends one node's matrix as a double array with no length.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void CloneAnimator_AddPoseTransform(IntPtr cl, int poseIndex, ulong nodeId,
            double[] matrix);

        /// <summary>
        /// Takes the same single-byte redirectStdHandles flag as the two scene load calls and
        /// returns a pointer.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern IntPtr CloneAnimator_GetExposeScenePtr(IntPtr cl,
            [MarshalAs(UnmanagedType.I1)] bool redirectStdHandles);

        #endregion

        #region Utilities

        /// <summary>
        /// result, input and reference are pinned float arrays with no lengths. result must already
        /// be allocated, because the native side writes into it in place.
        /// </summary>
        [DllImport(LIBRARY_NAME, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        internal static extern void Utility_ContinuesRotation(float[] result, float[] input, float[] reference);

        #endregion
    }
}
