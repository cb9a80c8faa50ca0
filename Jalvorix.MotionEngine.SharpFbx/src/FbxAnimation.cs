/*
 * Writes one node's animation keys into the native scene. Each dictionary entry becomes one key:
 * the dictionary key is the key time, and the frame, position and rotation come from the value.
 * All the keys sit between a begin call and an end call on the same node id.
 */
using System.Numerics;
using static EntitiesExporters.FbxSdkWrapper.NativeMethods;
using Guid = System.Guid;

namespace Jalvorix.MotionEngine.SharpFbx;

public class FbxAnimation(FbxScene fbxScene)
{
    public void CreateChannels(FbxNode node, IReadOnlyDictionary<double, AnimationFrame> localTransform)
    {
        // The entry count is passed twice before any key is set. Exactly that many SetKey calls
        // follow, then AddKeyEnd closes the block for the same node id.
        CloneAnimator_AddKeyBegin(fbxScene._modelInstance, node.Id, localTransform.Count, localTransform.Count, 0);
        // Both buffers are allocated once and overwritten in place for every key, not reallocated
        // per entry.
        var positionBuffer = new double[3];
        var rotationBuffer = new double[4];
        
        foreach (var keyValuePair in localTransform)
        {
            positionBuffer[0] = keyValuePair.Value.Position.X;
            positionBuffer[1] = keyValuePair.Value.Position.Y;
            positionBuffer[2] = keyValuePair.Value.Position.Z;
            
            rotationBuffer[0] = keyValuePair.Value.Rotation.X;
            rotationBuffer[1] = keyValuePair.Value.Rotation.Y;
            rotationBuffer[2] = keyValuePair.Value.Rotation.Z;
            rotationBuffer[3] = keyValuePair.Value.Rotation.W;
            
            // Rotation goes in X, Y, Z, W order, and no scale buffer is given (null).
            CloneAnimator_SetKey(fbxScene._modelInstance, node.Id, keyValuePair.Value.Frame, keyValuePair.Key,
                positionBuffer, rotationBuffer, null, 3);
        }
        
        CloneAnimator_AddKeyEnd(fbxScene._modelInstance, node.Id);
    }
    
    public readonly record struct AnimationFrame (int Frame, Vector3 Position, Quaternion Rotation);
}
