/*
 * Binds a constraint to animation curves and runs it each evaluation. Evaluate writes every AnimX
 * curve's value at options.time into the constraint, then executes it. The legacy typed curves
 * stay exposed through baseCurves. Curve keys are member paths on the constraint, resolved through
 * cached deep accessors.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Entities.Animation.AnimXCurves.Collections;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Components.Reference;
using Entities.Abstractions.Helper;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Newtonsoft.Json;
using Jalvorix.Configuration;
using Entities.Reflection;
using System.Reflection;
#pragma warning disable CS0618

namespace Entities.Animation.Constraints
{
    [MessagePackObject(false)]
    public abstract class TypedConstraintContainer<TimeType, CurveType, CurveCollectionType> : ConstraintContainer
        where CurveType : CurveWithTimeDimension<TimeType>
        where CurveCollectionType : TypedCurveCollection<TimeType, CurveType>, new()
    {
        [Obsolete]
        [Key("Curves")]
        [ExposedProperty("Curves", false, false)]
        public CurveCollectionType curves { get; set; } = new CurveCollectionType();

        [IgnoreMember]
        [Obsolete]
        public override CurveCollection baseCurves => curves;

        [Key("xCurves")]
        [ExposedProperty("AnimX Curves", false, false)]
        public AnimXCurveCollection xCurves { get; set; } = new AnimXCurveCollection();

        [IgnoreMember]
        public override AnimationCurveCollection baseXCurves => xCurves;

        /// <summary>
        /// Falls back to a placeholder text when no constraint is assigned.
        /// </summary>
        public virtual string GetFriendlyName() => constraint?.GetType().Name ?? "No constraint..";

        [IgnoreMember]
        private Dictionary<string, IDeepAccessor> deepAccessors = new Dictionary<string, IDeepAccessor>();

        public void Evaluate(ReadOnlySpan<BaseAnimatableReference> animatables, BaseConstraint.ExecutionOptions options)
        {
            if (!constraint.isConstraintActive)
                return;

            // Properties are reset before the curve values are written, so curves can override the
            // reset state for this evaluation.
            constraint.InternalResetProperties();

            // options must not be null here, although Execute itself accepts null.
            var time = options.time;
            foreach (var curve in xCurves.pathedCurves)
            {
                var val = curve.Value.Evaluate(time);

                // optimization. note: hacky
                if (curve.Key == "enforcement")
                {
                    constraint.enforcement = (float) val;
                }
                else
                {
                    if (!deepAccessors.TryGetValue(curve.Key, out var accessor))
                    {
                        accessor = DeepAccessorFactory.Create(constraint, curve.Key, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        accessor.SetValue(val);
                        deepAccessors.Add(curve.Key, accessor);
                    }
                    else
                    {
                        accessor.SetValue(val);
                    }
                }
            }

            // Execute runs after all curve values are applied, so it sees this frame's values.
            constraint.Execute(animatables, options);
        }
    }
}
