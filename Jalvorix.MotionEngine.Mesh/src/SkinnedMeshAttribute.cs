using Jalvorix.MotionEngine.Abstraction.NodeAttribute;
using System.Numerics;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Nodes;
using Jalvorix.MotionEngine.Nodes.AnimationPath;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.Mesh;

/// <summary>
/// Blend-shape weights live here, not on the mesh, so one mesh can be shared by several nodes.
/// </summary>
public class SkinnedMeshAttribute : NodeAttribute, IAnimatedPropertySegments
{
    private readonly Dictionary<string, float> _deformValues = new();
    
    /// <summary>
    /// Reference mesh used for rendering.
    /// </summary>
    public MeshAsset? Mesh { get; set; }
    
    /// <summary>
    /// Does not need to be a child node of skinning mesh.
    /// </summary>
    public Node? RootBone { get; set; }
    
    /// <summary>
    /// Each bone is a node in the node hierarchy.
    /// </summary>
    public Node[]? Bones { get; set; }
    
    /// <summary>
    /// Transformation matrices to move vertex from mesh space into respective bone space using <see cref="RootBone"/> as a reference.
    /// </summary>
    public Matrix4x4[]? BindPoses { get; set; }
    
    /// <summary>
    /// Each vertex is influenced by a set of up to four bones, each with a corresponding weight as a <see cref="BoneWeight"/>.
    /// </summary>
    public BoneWeight[]? BoneWeights { get; set; }
    
    public string Name => "skinnedMesh";
    public void SetBlendShapeWeight(string blendshapeName, float weight)
    {
        // This is the only way to add a name; curves can update it only after that.
        _deformValues[blendshapeName] = weight;
    }

    public float GetBlendShapeWeightOrDefault(string blendshapeName)
    {
        // Returns 0 for names never set.
        return _deformValues.GetValueOrDefault(blendshapeName);
    }
    
    public void EvaluateCurveAndApplyToPropertySegment(INodeAttributePropertySegment propertySegment, ICurve curve, TimeStruct time)
    {
        ArgumentNullException.ThrowIfNull(propertySegment);
        ArgumentNullException.ThrowIfNull(curve);

        // Rejects any other segment type, as well as a segment whose name is null.
        if (propertySegment is not BlendshapeWeightSegment { Name: not null } blendshapeWeightSegment)
            throw new ArgumentException(
                $"{propertySegment} is not of expected {nameof(BlendshapeWeightSegment)} type or the name is null",
                nameof(propertySegment));

        // Curves for names not yet set are ignored without error, so a weight must be set once
        // before animation can drive it.
        if (_deformValues.ContainsKey(blendshapeWeightSegment.Name))
        {
            // The type is checked only for names that are present, so a wrong curve on an unknown
            // name does not throw.
            if (curve is not ICurve<float> typedCurve)
                throw new InvalidCurveException(curve, "Curve is not of expected ICurve type");

            _deformValues[blendshapeWeightSegment.Name] = typedCurve.Evaluate(time);
        }
    }

}
