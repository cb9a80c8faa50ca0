using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.ObjectPool;
using Jalvorix.MotionEngine.AnimationPath;
using Jalvorix.MotionEngine.CurveAbstraction;
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.Mathf;
using Jalvorix.MotionEngine.Nodes.AnimationPath;
using Jalvorix.MotionEngine.OneKeyCurves;
using Jalvorix.MotionEngine.SimpleAnimXCurves;
using Jalvorix.MotionEngine.Time;

namespace Jalvorix.MotionEngine.MotionEngine;

/// <summary>
/// Add combines values, Lerp interpolates them and Scale weights one value by a factor.
/// </summary>
public interface IBlendValuePolicy<T>
{
    T Add(T a, T b);
    T Lerp(T a, T b, float t);
    T Scale(T value, float t);
}

public class QuaternionBlendPolicy : IBlendValuePolicy<Quaternion>
{
    public Quaternion Add(Quaternion a, Quaternion b)
    {
        // Adding rotations means composing them, so the order of a and b matters.
        return a * b;
    }

    public Quaternion Lerp(Quaternion a, Quaternion b, float t)
    {
        return Quaternion.Slerp(a, b, t);
    }

    public Quaternion Scale(Quaternion value, float t)
    {
        // Scaling a rotation slerps from identity, so t = 0.5 gives half the angle, and t is not
        // clamped.
        return QuaternionExtensions.SlerpUnclamped(Quaternion.Identity, value, t);
    }
}

public class Vector3BlendPolicy : IBlendValuePolicy<Vector3>
{
    public Vector3 Add(Vector3 a, Vector3 b)
    {
        return a + b;
    }

    public Vector3 Lerp(Vector3 a, Vector3 b, float t)
    {
        return a * (1 - t) + b * t;
    }

    public Vector3 Scale(Vector3 value, float t)
    {
        return value * t;
    }
}

public class FloatBlendPolicy : IBlendValuePolicy<float>
{
    public float Add(float a, float b)
    {
        return a + b;
    }

    public float Lerp(float a, float b, float t)
    {
        return a * (1 - t) + b * t;
    }

    public float Scale(float value, float t)
    {
        return value * t;
    }
}

/// <summary>
/// Base class for buffering animation values organized by animatable paths. Providing different blending policies.
/// </summary>
/// <typeparam name="T">The type of value being buffered and blended.</typeparam>
/// <param name="policy">
/// The <see cref="AnimatedPropertyBuffer{T}"/>'s blending strategy
/// </param>
public class AnimatedPropertyBuffer<T> where T : struct
{
    /// <summary>
    /// Dictionary mapping animatable paths to their cached animation values.
    /// At this stage we are already controlling for duplicates created by differently assigned animatable targets,
    /// since the paths applied as keys retain their origin.
    /// </summary>
    private readonly Dictionary<IAnimationPath, T> _properties;

    /// <summary>
    /// Current blend mode for layer argumentation.
    /// </summary>
    protected BlendMethod.BlendMode _blendMode;

    /// <summary>
    /// Current blend value between 0.0 and 1.0 for specifying whether the values are meant to influence the resulting Output entirely or partially.
    /// </summary>
    protected float _blendValue;

    protected TimeStruct _time;

    protected Func<T, T, T> AddValue;
    protected Func<T, float, T> MultiplyValue;
    protected Func<T, T, float, T> LerpValues;
    protected OneKeyCurve<T> _curve;

    public AnimatedPropertyBuffer(IBlendValuePolicy<T> policy)
    {
        _properties = new Dictionary<IAnimationPath, T>();
        _blendValue = 1f;
        _time = TimeStruct.Zero;

        AddValue = policy.Add;
        MultiplyValue = policy.Scale;
        LerpValues = policy.Lerp;
        _curve = new OneKeyCurve<T>();
    }

    /// <summary>
    /// Clears all cached property values. Should be called typically once per frame.
    /// </summary>
    public void Clear()
    {
        _properties.Clear();
    }

    /// <summary>
    /// Blend function returning the correct blended value
    /// </summary>
    /// <param name="bufferValue">The previous value on the buffer</param>
    /// <param name="newValue">The currently new value provided</param>
    /// <returns>The result of the blending event</returns>
    private T BlendValue(T bufferValue, T newValue)
    {
        // Additive mode lerps toward the new value; AdditiveNoScale lerps toward the sum. Any
        // other mode replaces the value and ignores the blend value.
        return _blendMode switch
        {
            BlendMethod.BlendMode.Additive => LerpValues(bufferValue, newValue, _blendValue),
            BlendMethod.BlendMode.AdditiveNoScale => LerpValues(bufferValue, AddValue(bufferValue, newValue), _blendValue),
            _ => newValue,
        };
    }

    public Dictionary<IAnimationPath, T> GetProperties()
    {
        return _properties;
    }

    /// <summary>
    /// Set properties for how to blend the next stacked values
    /// </summary>
    /// <param name="blendMode">overriding the default replace action</param>
    /// <param name="blendValue">how much should the buffer blended in</param>
    public void SetLayerProperties(BlendMethod.BlendMode blendMode, float blendValue)
    {
        _blendMode = blendMode;
        _blendValue = blendValue;
    }

    /// <summary>
    /// Stacking new values on top of the previous one using the values properties for the blending method.
    /// This might leave the buffer partially unchanged if the layer is exclusive to one of the node(s) blend method
    ///  while having different blend values and methods on different nodes.
    /// </summary>
    /// <param name="path">animatable node path where the value belong</param>
    /// <param name="value">the new value to affect the path buffer</param>
    public void StackValue(IAnimationPath path, T value)
    {
        if (_properties.TryGetValue(path, out var existingValue))
        {
            _properties[path] = BlendValue(existingValue, value);
        }
        else
        {
            // The first value on a path is weighted by the blend value, since there is nothing to
            // blend with. Replace mode weights it too.
            if (_blendValue < 1f)
            {
                value = MultiplyValue(value, _blendValue);
            }

            _properties.Add(path, value);
        }
    }

    /// <summary>
    /// Writes properties into the target provided.
    /// </summary>
    /// <param name="target">target the property should overtake</param>
    public void ApplyPropertiesTo(IAnimatableTarget target)
    {
        foreach (var property in _properties)
        {
            // One curve instance is reused for every property, so a target must read it during the
            // call.
            _curve.Key = property.Value;
            target.PlayCurveForKeyAtTime(property.Key, _curve, _time);
        }
    }

    /// <summary>
    /// Consumes an animated property buffer and "overwrite" the stored properties with those values, with respect to the given properties.
    /// </summary>
    /// <param name="otherBuffer"></param>
    public void ConsumeAnimatedPropertyBuffer(AnimatedPropertyBuffer<T> otherBuffer)
    {
        // Replace drops entries missing from the other buffer; Additive fades them by 1 - blend
        // value before stacking.
        if (_blendMode == BlendMethod.BlendMode.Replace)
        {
            _properties.Clear();
        }
        else if (_blendMode == BlendMethod.BlendMode.Additive)
        {
            for (var i = 0; i < _properties.Count; i++)
            {
                // ElementAt is linear per call, so this loop is quadratic in the number of
                // entries.
                var keyValue = _properties.ElementAt(i);
                if (!otherBuffer._properties.ContainsKey(keyValue.Key))
                {
                    _properties[keyValue.Key] = MultiplyValue(keyValue.Value, 1f - _blendValue);
                }
            }
        }

        foreach (var pair in otherBuffer._properties)
        {
            StackValue(pair.Key, pair.Value);
        }
    }
}

/// <summary>
/// Pool policy for creating and recycling <see cref="AnimatableTargetPropertyBuffer"/> instances.
/// Ensures buffers are fully cleared before being returned to the pool.
/// </summary>
public class AnimatableTargetPropertyBufferPoolPolicy : IPooledObjectPolicy<AnimatableTargetPropertyBuffer>
{
    /// <summary>
    /// Creates a new property buffer instance.
    /// </summary>
    public AnimatableTargetPropertyBuffer Create()
    {
        return new AnimatableTargetPropertyBuffer();
    }

    /// <summary>
    /// Clears and returns the buffer to the pool for reuse.
    /// </summary>
    public bool Return(AnimatableTargetPropertyBuffer obj)
    {
        // Clearing on return means a pooled buffer carries no values from earlier use.
        obj.Clear();
        return true;
    }
}


/// <summary>
/// Container for temporary property buffers holding evaluated animation values before being applied to targets.
/// Organizes values by type (Quaternion, Vector3, float) and groups them by animatable paths for efficient batch application and access.
/// </summary>
public class AnimatableTargetPropertyBuffer
{
    /// <summary>
    /// Buffer for rotation values (neurons and local rotations).
    /// </summary>
    private readonly AnimatedPropertyBuffer<Quaternion> _quaternions = new(new QuaternionBlendPolicy());

    /// <summary>
    /// Buffer for position values (world position, local position).
    /// </summary>
    private readonly AnimatedPropertyBuffer<Vector3> _vectors = new(new Vector3BlendPolicy());

    /// <summary>
    /// Buffer for scalar values (local scale).
    /// </summary>
    private readonly AnimatedPropertyBuffer<float> _floats = new(new FloatBlendPolicy());

    private TimeStruct _time = TimeStruct.Zero;

    public void SetLayerMode(TimeStruct time, BlendMethod.BlendMode blendMode, float blendValue)
    {
        _time = time;
        _quaternions.SetLayerProperties(blendMode, blendValue);
        _vectors.SetLayerProperties(blendMode, blendValue);
        _floats.SetLayerProperties(blendMode, blendValue);
    }

    /// <summary>
    /// Clears all cached property values from all buffers.
    /// </summary>
    public void Clear()
    {
        _quaternions.Clear();
        _vectors.Clear();
        _floats.Clear();
    }

    /// <summary>
    /// Evaluates all curves in a curve collection at the specified time for the specified layer and buffers the resulting values.
    /// Automatically routes values to type-specific buffers based on the value type.
    /// </summary>
    /// <param name="curveCollection">
    /// Dictionary of animatable paths mapped to animation curves. Must not be null.
    /// </param>
    /// <param name="time">
    /// The time at which to evaluate all curves.
    /// </param>
    /// <param name="blendMode">
    /// The blend mode
    /// The blendValue should be set for e.g. both lists and cleared between layers before consuming this.
    /// </param>
    /// <param name="blendValue">
    /// Should be between 0 and 1, while 1 will override the buffer regardless of blend mode and 0 will not affect it.
    /// </param>
    public void ConsumeCurveCollectionAtTime(Dictionary<IAnimationPath, ICurve> curveCollection, TimeStruct time, BlendMethod.BlendMode blendMode, float blendValue = 1.0f)
    {
        ArgumentNullException.ThrowIfNull(curveCollection, nameof(curveCollection));

        SetLayerMode(time, blendMode, blendValue);

        foreach (var curve in curveCollection)
        {
            EvaluateCurveForCurrentLayer(curve.Key, curve.Value);
        }
    }

    public void EvaluateCurveForCurrentLayer(IAnimationPath path, ICurve curve, TimeStruct time, BlendMethod.BlendMode blendMode = BlendMethod.BlendMode.Replace, float blendValue = 1)
    {
        // Sets time and mode for all three type buffers; these persist for later calls that do not
        // set them.
        SetLayerMode(time, blendMode, blendValue);
        EvaluateCurveForCurrentLayer(path, curve);
    }

    /// <summary>
    /// The buffered rotations by path; constraints change them after the layers are evaluated.
    /// </summary>
    public Dictionary<IAnimationPath, Quaternion> GetRotations() => _quaternions.GetProperties();

    /// <summary>
    /// The buffered positions and scales by path; constraints change them after the layers are
    /// evaluated.
    /// </summary>
    public Dictionary<IAnimationPath, Vector3> GetVectors() => _vectors.GetProperties();

    public void SetValueForPath(IAnimationPath path, Quaternion value)
    {
        _quaternions.StackValue(path, value);
    }

    public void SetValueForPath(IAnimationPath path, Vector3 value)
    {
        _vectors.StackValue(path, value);
    }

    public void SetValueForPath(IAnimationPath path, float value)
    {
        _floats.StackValue(path, value);
    }

    /// <summary>
    /// Evaluates a curve at the specified time as it applies to the current layer and buffers the result.
    /// Handles type conversion from curve evaluation to property values.
    /// Different curves have different behaviours with quaternions.
    /// The type conversion is performed once 
    /// </summary>
    /// <param name="path">Animatable path</param>
    /// <param name="curve">Curve to evaluate</param>
    private void EvaluateCurveForCurrentLayer(IAnimationPath path, ICurve curve)
    {
        //Quaternions
        switch (curve)
        {
            case ICurve<Quaternion> quatCurve:
                _quaternions.StackValue(path, quatCurve.Evaluate(_time));
                break;
            // Vector3 curves on local-rotation paths hold Euler angles and go into the quaternion
            // buffer.
            case ICurve<Vector3> vecCurve when path is NodeAnimationPath { PropertySegment: LocalRotationSegment }:
                {
                    if (vecCurve is SimpleVector3Curve simpleVec3Curve)
                    {
                        _quaternions.StackValue(path, simpleVec3Curve.EvaluateAsQuaternion(_time));
                        break;
                    }

                    // Other curve types convert with ZXY order, which can differ from what
                    // SimpleVector3Curve evaluates to.
                    var adaptedQuaternion = vecCurve.Evaluate(_time).ToQuaternionZXY();
                    _quaternions.StackValue(path, adaptedQuaternion);
                    break;
                }
            case ICurve<Vector3> vecCurve:
                _vectors.StackValue(path, vecCurve.Evaluate(_time));
                break;
            case ICurve<float> floatCurve:
                _floats.StackValue(path, floatCurve.Evaluate(_time));
                break;
            default:
                throw new NotSupportedException($"Curve of type {curve.GetType()} is not supported.");
        }
    }

    /// <summary>
    /// Applies all buffered evaluated properties to the specified target.
    /// </summary>
    /// <param name="target">The animatable target to apply properties to. Must not be null.</param>
    public void ApplyPropertiesTo(IAnimatableTarget target)
    {
        _quaternions.ApplyPropertiesTo(target);
        _vectors.ApplyPropertiesTo(target);
        _floats.ApplyPropertiesTo(target);
    }

    public void ConsumeEvaluatedBuffer(AnimatableTargetPropertyBuffer otherBuffer, BlendMethod.BlendMode blendMode = BlendMethod.BlendMode.Replace, float blendValue = 1.0f)
    {
        // Keeps this buffer's last time, changing only the blend settings.
        SetLayerMode(_time, blendMode, blendValue);
        _quaternions.ConsumeAnimatedPropertyBuffer(otherBuffer._quaternions);
        _vectors.ConsumeAnimatedPropertyBuffer(otherBuffer._vectors);
        _floats.ConsumeAnimatedPropertyBuffer(otherBuffer._floats);
    }
}
