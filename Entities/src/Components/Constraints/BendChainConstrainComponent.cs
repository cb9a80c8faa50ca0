/*
 * Spreads a rotation along a chain of transforms running from a base transform down to this
 * entity's transform. Initialize walks up the parent chain once, base first, and gives each link a
 * blend weight and a correction rotation. Each later HandleSecondPass blends every link below the
 * base between the base's rotation and the rotation source's, then optionally applies that link's
 * rotation limit. HandleSecondPass does nothing until Initialize has run.
 */
using System.Collections.Generic;
using Entities.Abstractions;
using Entities.Components.Animation.IK;
using Entities.Components.Reference;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using System;
using System.Numerics;
using EntityMathematics.Extensions;

namespace Entities.Components.Constraints
{
    /// <summary>
    /// Bends a pair of transforms towards a given rotation
    /// </summary>
    [System.Obsolete("This is to be replaced by Constraints in LACS")]
    public class BendChainConstrainComponent : EntityComponent
    {
        /// <summary>
        /// One entry per chain transform: weight is the blend factor from the base toward the
        /// target, and offset is multiplied on after blending.
        /// </summary>
        public struct ChainLink
        {
            public TransformComponent transform;
            public float weight;
            public Quaternion offset;
        }

        [Key("basetransform")]
        [ExposedProperty("Base Transform")]
        public ComponentReference<TransformComponent> BaseTransform { get; private set; } = new ComponentReference<TransformComponent>();

        [Key("rotationsource")]
        [ExposedProperty("Rotation Source")]
        public ComponentReference<TransformComponent> RotationSource { get; private set; } = new ComponentReference<TransformComponent>();

        [Key("baseoffset")]
        [ExposedProperty("Base offset")]
        public Quaternion BaseOffset = Quaternion.Identity;

        [Key("rotationoffset")]
        [ExposedProperty("Rotation Offset")]
        public Quaternion RotationOffset = Quaternion.Identity;

        [Key("bias")]
        public float Bias { get; set; } = 0.5f;

        [Key("postapplylimits")]
        public bool PostApplyLimits { get; set; } = true;

        [IgnoreMember]
        private bool _initialized = false;
        
        [IgnoreMember] public override string FriendlyName => "Bend Constrain";

        [IgnoreMember]
        public ChainLink[] links { get; set; }

        /// <summary>
        /// Piecewise-linear remap of 0..1 that keeps 0 and 1 fixed but moves 0.5 to bias. With bias
        /// 0.8, 0.25 becomes 0.4 and 0.5 becomes 0.8; with bias 0.5 values pass through unchanged.
        /// </summary>
        private static float Movebias(float value, float bias)
        {
            if (value < 0.5f)
            {
                return value * 2 * bias;
            }
            else
            {
                return 1 - (1 - value) * 2 * (1f - bias);
            }
        }

        /// <summary>
        /// Initalization function
        /// </summary>
        [ExposedMethod]
        public void Initialize()
        {
            List<TransformComponent> transforms = new List<TransformComponent>();
            
            AddParentTransform(ref transforms, entity.transform);
            // Transforms are collected from this entity upward, so reversing puts the base at
            // index 0 and this entity last.
            transforms.Reverse();
            
            links = new ChainLink[transforms.Count];
            var inverse = Quaternion.Inverse(RotationOffset);

            for (int i = 0; i < links.Length; i++)
            {
                // Position i/(n-1) along the chain, reshaped by Bias: with 3 links and Bias 0.5
                // the weights are 0, 0.5 and 1.
                float w = Movebias(1.0f / (links.Length - 1) * i, Bias);

                links[i] = new ChainLink()
                {
                    transform = transforms[i],
                    weight = w,
                    offset = Quaternion.Lerp(Quaternion.Identity, inverse, w)
                };
            }
            _initialized = true;
        }
        
        private void AddParentTransform(ref List<TransformComponent> inList, TransformComponent component)
        {
            inList.Add(component);
            // The walk ends only here, so BaseTransform must be this transform or one reached
            // through entity.parent.
            if (ReferenceEquals(component, BaseTransform.component))
            {
                return;
            }
            
            AddParentTransform(ref inList, component.entity.parent.transform);
        }

        public void HandleSecondPass(float time)
        {
            if (_initialized)
            {
                var start =  links[0].transform.rotation * BaseOffset;
                var target = RotationSource.component.rotation * RotationOffset;

                // Link 0 is the base: it is not written, and its rotation is where the blend
                // starts.
                for (int i = 1; i < links.Length; i++)
                {
                    // The last link has weight 1 (up to float rounding), so it gets target times
                    // inverse(RotationOffset), which is the source's own rotation.
                    links[i].transform.rotation = Quaternion.Lerp(start, target, links[i].weight) * links[i].offset;

                    //post apply limit
                    if (PostApplyLimits)
                    {
                        var limit = links[i].transform.entity.GetComponentWithInterface<IRotationLimit>();
                        if (limit != null)
                        {
                            limit.ApplyLimitToTransfrom();
                        }
                    }
                }
            }
        }
    }
}
