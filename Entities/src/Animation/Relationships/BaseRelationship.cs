/*
 * Drives an action from the value of another property. Each relationship resolves a path on the
 * target component, reads that property's current value, and plays the action's curves and
 * constraints at that value as their time. A blend curve evaluated at the same value, scaled by
 * Enforcement, sets the blend weight passed to the action. The three concrete relationships fix
 * the value type to Time, Vector3 or Quaternion and pair it with matching curve, constraint and
 * action types. The abstract base is serialized as a MessagePack union over them.
 */
using System;
using Entities.Animation.CustomProperties;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System.Numerics;
using Entities.Animation.Constraints;
using Entities.Animation.Curves;
using Entities.Animation.Curves.RotationalCurves;
using Entities.Animation.Curves.SpatialCurves;
using Entities.Animation.Curves.TimeCurves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Actions;
using Entities.Animation.Constraints.Collection;
using Entities.Animation.Curves.RotationalCurves.NearestPointCurve;
using Entities.Animation.Curves.SpatialCurves.NearestPointCurve;

namespace Entities.Animation.Relationships {
    /// <summary>
    /// The union keys 0 to 2 are written into serialized data to pick the subclass, so changing
    /// them breaks existing data.
    /// </summary>
    [Union(0, typeof(FloatRelationship))]
    [Union(1, typeof(SpatialRelationship))]
    [Union(2, typeof(RotationalRelationship))]
    [MessagePackObject(false)]
    public abstract class BaseRelationship {
        [Key("path")]
        [ExposedProperty("Path")]
        public string relationshipPath;

        /// <summary>
        /// Multiplies the evaluated blend ratio in GetBlend; the default of 1 leaves the ratio
        /// unchanged.
        /// </summary>
        [Key("enforcement")]
        [ExposedProperty("Enforcement")]
        public FloatCustomProperty Enforcement { get; set; } = new FloatCustomProperty {name = "enforcement", value = 1f};

        [Key("blendmode")]
        [ExposedProperty("Blend mode")]
        public BlendMode blendmode = BlendMode.Additive;
        /// <summary>
        /// Checks that the path resolves to a property whose value type this relationship can use.
        /// </summary>
        public abstract bool RelationshipPathIsValid(AnimatableComponent component);
        internal abstract void PlayAnimationPass(BaseAnimatableReference animatable);
        internal abstract void PlayConstraints(BaseAnimatableReference animatable);
        internal abstract void ResetClipPass(BaseAnimatableReference component);
    }

    [MessagePackObject(false)]
    public class FloatRelationship : TypedRelationship<Time, TimeCurve, TimeCurveCollection, TimeConstraintContainer, TimeConstraintCollection, TimeAction> {
        [Key("blendratio")]
        public override ICurveTypedEvaluater<Time, float> blend { get; set; } = LinearTimeFloatCurve.One();

        /// <summary>
        /// A float property is wrapped as a Time and a Time passes through; any other value type
        /// yields the default.
        /// </summary>
        internal override Time GetRelationValue(AnimatableComponent component) {
            var value = component.ResolvePath(relationshipPath).targetProperty.GetValue();
            if (value is float fvalue) {
                return new Time(fvalue);
            }
            return value is Time tvalue ? tvalue : default;
        }
    }

    [MessagePackObject(false)]
    public class RotationalRelationship : TypedRelationship<Quaternion, RotationalCurve, RotationalCurveCollection, RotationalConstraintContainer, RotationalConstraintCollection, RotationalAction> {
        [Key("blendratio")]
        public override ICurveTypedEvaluater<Quaternion, float> blend { get; set; } = new NearestPointRotationalFloatCurve();
    }

    [MessagePackObject(false)]
    public class SpatialRelationship : TypedRelationship<Vector3, SpatialCurve, SpatialCurveCollection, SpatialConstraintContainer, SpatialConstraintCollection, SpatialAction> {
        [Key("blendratio")]
        public override ICurveTypedEvaluater<Vector3, float> blend { get; set; } = new NearestPointSpatialFloatCurve();
    }

    [MessagePackObject(false)]
	public abstract class TypedRelationship<TimeType, CurveType, CollectionType, ConstraintContainerType, ConstaintCollectionType, ActionType> : BaseRelationship 
	    where CurveType : CurveWithTimeDimension<TimeType>
	    where CollectionType : TypedCurveCollection<TimeType, CurveType>, new()
	    where ConstraintContainerType : TypedConstraintContainer<TimeType, CurveType, CollectionType>, new()
	    where ConstaintCollectionType : TypedConstraintCollection<TimeType, CurveType, CollectionType, ConstraintContainerType>, new()
		where ActionType : TimeTypedAction<TimeType, CurveType, CollectionType, ConstraintContainerType, ConstaintCollectionType>, new() {

		[Key("action")]
	    [ExposedProperty("Action")]
	    public ActionType action { get; set; } = new ActionType();

        /// <summary>
        /// Ignored on the base; each concrete subclass overrides it with its own "blendratio" key
        /// and default curve.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Blend Ratio")]
        public abstract ICurveTypedEvaluater<TimeType, float> blend { get; set; }
        /// <summary>
        /// Base reading of the path's value; returns the default when the value is not of TimeType.
        /// </summary>
        internal virtual TimeType GetRelationValue(AnimatableComponent component) {
            var value = component.ResolvePath(relationshipPath).targetProperty.GetValue();
			if (value is TimeType timeval) { //temporary fix for paralysed change system
				return timeval;
			}
            return default;
        }

        /// <summary>
        /// When TimeType is Time, both float and Time values are accepted, matching the conversion
        /// in FloatRelationship.GetRelationValue.
        /// </summary>
        public override bool RelationshipPathIsValid(AnimatableComponent component) {
			//Generic support for what you can animate
            var value = component.ResolvePath(relationshipPath).targetProperty.GetValue(); 
            if (value is TimeType) { return true; }
            if (default(TimeType) is Time) { //Handle additional support for relating floats to Time type curves
                if (value is Time || value is float) { return true; }
            }
            return false;
        }

        /// <summary>
        /// The blend curve is indexed by the relation value, not by clip time.
        /// </summary>
        internal float GetEvaluatedBlendValue(TimeType time) {
	        return blend.Evaluate(time);
        }

        /// <summary>
        /// For example, Enforcement 0.5 and a blend curve value of 0.8 give a weight of 0.4 for the
        /// chosen blend mode.
        /// </summary>
        internal BlendMethod GetBlend(float blendvalue) {
	        return BlendMethod.Get(blendmode, Enforcement.value * blendvalue);
        }
        
        /// <summary>
        /// The relation value is read once and used both to weigh the blend and as the time at
        /// which the action's curves play.
        /// </summary>
        internal override void PlayAnimationPass(BaseAnimatableReference animatable) {
	        var relationvalue = GetRelationValue(animatable.target.component);
			var blendMethod = GetBlend(GetEvaluatedBlendValue(relationvalue));
			action.PlayCurvesPass(relationvalue, blendMethod, animatable);
        }
        
        /// <summary>
        /// Uses the same weighting as the animation pass, but evaluates the action's base
        /// constraints for just this one animatable.
        /// </summary>
        internal override void PlayConstraints(BaseAnimatableReference animatable) {
            var relationvalue = GetRelationValue(animatable.target.component);
			var blendMethod = GetBlend(GetEvaluatedBlendValue(relationvalue));
			action.baseConstraints.Evaluate(new BaseAnimatableReference[] {animatable}, relationvalue, blendMethod);
        }

        /// <summary>
        /// Resetting is handed entirely to the action; no relation value is read.
        /// </summary>
        internal override void ResetClipPass(BaseAnimatableReference animatable) {
			action.ResetClipPass(animatable);
        }
    }
}
