/*
 * Keeps a one-to-one mapping between humanoid bones and nodes of a single model's hierarchy, with
 * a reference pose that defaults to Pose.DefaultNewton. Two dictionaries hold the mapping in both
 * directions, and every change updates both, so lookups by bone or by node stay consistent. The
 * mapping can be built from a name-based HumanoidMap and turned back into one.
 */
using Jalvorix.MotionEngine.HumanoidBones;

namespace Jalvorix.MotionEngine.MotionEngine;
using Jalvorix.MotionEngine.Nodes;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// A workbench definition of how to map bones in a rig to humanoid bones.
/// See: <see cref="HumanBone"/>, <see cref="HumanoidMap"/>.
/// </summary>
public class HumanoidDefinition
{
    public readonly AnimationModel Model;
    public readonly Pose ReferencePose;
    
    /// <summary>
    /// Bone to node; _reserveLookup holds the exact inverse, node to bone.
    /// </summary>
    private readonly Dictionary<HumanBone, Node> _definition = new();
    private readonly Dictionary<Node, HumanBone> _reserveLookup = new();

    public HumanoidDefinition(AnimationModel model, Pose? referencePose = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        
        Model = model;
        ReferencePose = referencePose ?? Pose.DefaultNewton;
    }

    public void SetBoneDefinition(HumanBone bone, Node node)
    {
        ArgumentNullException.ThrowIfNull(node);

        if (bone == HumanBone.Unknown || bone == HumanBone.LastBone)
            throw new ArgumentException("Bone type is not supported.");

        if (!ReferenceEquals(node.GetRootNode(), Model.Root))
            throw new ArgumentException("Given node does not belong to the bound hierarchy.", nameof(node));
        
        // Clearing both sides first keeps the mapping one-to-one: if the node was already another
        // bone, or the bone already had another node, those old pairs are removed before the new
        // pair is stored.
        ClearDefinitionFor(node);
        ClearDefinitionFor(bone);
        
        _definition[bone] = node;
        _reserveLookup[node] = bone;
    }

    public bool ClearDefinitionFor(HumanBone bone)
    {
        if (_definition.TryGetValue(bone, out var node))
        {
            _definition.Remove(bone);
            _reserveLookup.Remove(node);
            return true;
        }

        return false;
    }

    public bool ClearDefinitionFor(Node node)
    {
        if(_reserveLookup.TryGetValue(node, out var boneType))
        {
            _reserveLookup.Remove(node);
            _definition.Remove(boneType);
            return true;
        }

        return false;
    }
    
    public bool IsEmpty => _definition.Count == 0;

    public bool TryGetNode(HumanBone bone, [MaybeNullWhen(false)] out Node node)
    {
        return _definition.TryGetValue(bone, out node);
    }

    public bool TryGetBone(Node node, out HumanBone bone)
    {
        return _reserveLookup.TryGetValue(node, out bone);
    }

    #region Static API
    
    public static HumanoidDefinition BuildFromMap(AnimationModel model, HumanoidMap map, Pose? referencePose = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(map);

        var definition = new HumanoidDefinition(model, referencePose);

        // Matches by node name across the whole tree; if several nodes share a name, each one in
        // turn replaces the last, so the one visited last stays mapped.
        foreach (var mapping in map.Map)
        {
            foreach (var node in new NodeTreeIterator(model.Root))
            {
                if (node.Name == mapping.Value)
                {
                    definition.SetBoneDefinition(mapping.Key, node);
                }
            }
        }

        return definition;
    }

    public static HumanoidMap BuildToMap(HumanoidDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        var map = new HumanoidMap();
        
        // Writes node names rather than nodes, so the result can be matched against another model
        // with the same names through BuildFromMap.
        foreach (var kvp in definition._definition)
        {
            map.Map.Add(kvp.Key, kvp.Value.Name);
        }
        
        return map;
    }

    #endregion

    public IEnumerable<KeyValuePair<HumanBone, Node>> GetMappedBones()
    {
        return _definition;
    }
}
