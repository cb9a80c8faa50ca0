/*
 * Sets this entity's rotation to a weighted blend of the rotations of a list of source entities,
 * each with its own weight and offset, followed by a fixed Euler offset. HandleSecondPass asks
 * TryGetRotation for the blend in world or local space, according to RotationSpace, writes it to
 * the matching transform rotation, then calls ApplyLimitToTransfrom on the entity's IRotationLimit
 * component if it has one. AddSource fills the first entry with no source entity, or appends a new
 * one, and can renormalize the weights to sum to 1. The Preview, *Preview and *_NEW members let an
 * editor view and edit one entry at a time.
 */
using System;
using Entities.Components.Reference;
using Entities.Abstractions;
using Entities.Abstractions.Generics;
using Entities.Components.Animation.IK;
using EntityTypes.ExposedDetails.Attributes;
using EntityMath = EntityMathematics.Mathf;
using MessagePack;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;

namespace Entities.Components.Constraints
{
    /// <summary>
    /// Computes rotation based off the list of rotation targets
    /// </summary>
    [System.Obsolete("This is to be replaced by Constraints in LACS")]
    public class RotationConstraintListComponent : EntityComponent
    {
        [Key("offset")]
        [ExposedProperty("Position Offset")]
        public Vector3 Offset = Vector3.Zero;

        [IgnoreMember]
        private int _preview;
        
        /// <summary>
        /// Checks Rotation List Count
        /// </summary>
        [IgnoreMember]
        public int SourceCount => RotationSourceList.Count;
        
        /// <summary>
        /// Preview is clamped into the index range when it is set, not again if the list later
        /// shrinks.
        /// </summary>
        [IgnoreMember]
        public EntityReference RotationSource1Preview => RotationSourceList?[Preview]?.RotationSource;

        [IgnoreMember]
        public float Weight1Preview
        {
            get => RotationSourceList[Preview].Weight;
            set => RotationSourceList[Preview].SetWeight(value);
        }

        [IgnoreMember]
        public Vector3 RotationOffset1Preview
        {
            get => RotationSourceList[Preview].Offset.ToEuler();
            set => RotationSourceList[Preview].SetOffset(value.Euler());
        }

        [IgnoreMember]
        public int Preview
        {
            get => _preview;
            // With 3 sources, setting 5 stores 2 and setting -1 stores 0.
            set =>_preview = Mathf.Clamp(value, 0, SourceCount-1);
        }
        
        [IgnoreMember] public override string FriendlyName => "Rotation Constraint List";

        public void AddNewTest()
        {
            // Adds only when a source entity is chosen and the weight is positive; the Euler
            // offset is turned into a quaternion first.
            if (RotationSource_NEW.entity != null && Weight_NEW > 0)
            {
                AddSource(RotationSource_NEW.entity.transform, RotationOffset_NEW.Euler(), Weight_NEW);
            }
        }
           
        /// <summary>
        /// Add Rotation Source to the list
        /// </summary>
        /// <param name="transformComponent"></param>
        /// <param name="offset"></param>
        /// <param name="weight"></param>
        public void AddSource(TransformComponent transformComponent, Quaternion offset, float weight = 1.0f)
        {
            // Reuses the first entry whose source entity is null. Returning from the loop skips
            // the normalization below, which only runs after an append.
            if (RotationSourceList.Count > 0)
            {
                for (int i = 0; i < RotationSourceList.Count; i++)
                {
                    if (RotationSourceList[i].RotationSource?.entity == null)
                    {
                        RotationSourceList[i] =
                            new RotationTarget(transformComponent, weight, offset);
                        return;
                    }
                }
            }

            RotationSourceList.Add(new RotationTarget(transformComponent, weight, offset));
            //signal a list change
            if (NormalizeWeights)
            {
                CalcNormalizeWeights();
            }
        }
        
        /// <summary>
        /// Performs the normalization on the weights in the rotation targets
        /// </summary>
        [ExposedMethod]
        public void CalcNormalizeWeights()
        {
            // Scales every weight by 1/sum so they add up to 1: weights 2 and 6 become 0.25 and
            // 0.75. A sum of exactly 1, or of zero or below, leaves them as they are.
            float weights = 0.0f;
            foreach (var t in RotationSourceList)
            {
                weights += t.Weight;
            }

            if (weights != 1f && weights > 0.0f)
            {
                float normalization = 1.0f / weights;

                foreach (var t in RotationSourceList)
                {
                    t.SetWeight(t.Weight*normalization);
                }
            }
        }
        
        [Key("rotationspace")]
        [ExposedProperty("Rotation Space")]
        public TransformSpace RotationSpace = TransformSpace.World;
        
        [Key("normalizeweights")]
        [ExposedProperty("Normalize Weights")]
        public bool NormalizeWeights = true;

        /// <summary>
        /// The field is readonly, so the list instance stays the same; edits go through its entries
        /// or its own methods.
        /// </summary>
        [Key("rotationsourcelist")]
        [ExposedProperty("RotationSources")]
        public readonly EventList<RotationTarget> RotationSourceList = new EventList<RotationTarget>();
        
        [IgnoreMember]
        public EntityReference RotationSource_NEW { get; private set; } = new EntityReference();

        [IgnoreMember]
        public float Weight_NEW { get; private set; } = 1f;

        [IgnoreMember]
        public Vector3 RotationOffset_NEW { get; private set; } = Vector3.Zero;

        /// <summary>
        /// Does Second Pass Rotation calculations
        /// </summary>
        /// <param name="time"></param>
        public void HandleSecondPass(float time)
        {
            // Self makes both the source reads and this entity's write use local rotations; every
            // other space uses world rotations.
            bool localRotation = RotationSpace == TransformSpace.Self;
            if (TryGetRotation(out var outputRotation, localRotation))
            {
                if (localRotation)
                {
                    entity.transform.localRotation = outputRotation;
                }
                else
                {
                    entity.transform.rotation = outputRotation;
                }

                // Runs after the write so the limit acts on the new rotation; entities without a
                // limit are skipped.
                entity.GetComponentWithInterface<IRotationLimit>()?.ApplyLimitToTransfrom();
            }
        }

        /// <summary>
        /// Lerps Between two quaternions with weights from 0 - 1, outputs rotation based off weights.
        /// </summary>
        /// <param name="quaternion"></param>
        /// <param name="local"> if local, calculates using local space of the entity</param>
        /// <returns></returns>
        internal bool TryGetRotation(out Quaternion quaternion, bool local)
        {
            quaternion = Quaternion.Identity;
            if (RotationSourceList != null && RotationSourceList.Count > 0)
            {
                // t accumulates the positive weights seen so far, so the first positive source
                // replaces the identity entirely; each later source is blended in with its weight
                // over that running sum.
                float t = 0.0f;

                // Example: weights 0.25 then 0.75 give blend factors 1 and then 0.75/1, so the
                // result sits three quarters of the way from the first source to the second.
                foreach (var s in RotationSourceList)
                {
                    // Weights of 0 or below are skipped. If all are, the blend stays identity, yet
                    // Offset is still applied and true is returned.
                    if (s.Weight > 0)
                    {
                        // The blend factor stays between 0 and 1 for every positive source.
                        t += s.Weight;
                        quaternion = Quaternion.Lerp(quaternion, s.GetRotation(local), s.Weight / t);
                    }
                }

                // Offset is multiplied on the right, so it rotates within the blended rotation's
                // own frame.
                quaternion = quaternion * Offset.Euler();
                return true;
            }

            // Only an empty or null list gets here, and HandleSecondPass then leaves the transform
            // alone.
            return false;
        }

        public void Init()
        {
        }

        /// <summary>
        /// Called when OnDeserialize
        /// </summary>
        internal void OnDeserialize()
        {
            // Each source reference is given this entity's world to deserialize against.
            foreach (var rotation in RotationSourceList)
            {
                rotation.RotationSource.Deserialize(entity.world);
            }
        }
    }

    /// <summary>
    /// Rotation Target used by Rotation Constraint List
    /// </summary>
    [MessagePackObject(false)]
    public class RotationTarget
    {
        
        [Key("weight")]
        public float Weight { get; set; }
        
        [Key("rotationsource")]
        public EntityReference RotationSource { get; private set; } = new EntityReference();
        
        [Key("offset")]
        public Quaternion Offset { get; set; } = Quaternion.Identity;

        public RotationTarget() { }
        
        /// <summary>
        /// Only the transform's entity is kept; GetRotation reads that entity's transform afresh on
        /// each call.
        /// </summary>
        public RotationTarget(TransformComponent transform, float weight, Quaternion offset)
        {
            if (RotationSource == null)
            {
                RotationSource = new EntityReference();
            }

            RotationSource.entity = transform.entity;
            Weight = weight;
            Offset = offset;
        }
        
        public void SetWeight(float w)
        {
            Weight = w;
        }

        public void SetOffset(Quaternion off)
        {
            Offset = off;
        }

        /// <summary>
        /// Source rotation with Offset multiplied on the right, in local or world space;
        /// RotationSource.entity must be set.
        /// </summary>
        public Quaternion GetRotation(bool local = false)
        {
            if (local)
                return RotationSource.entity.transform.localRotation * Offset;
            return RotationSource.entity.transform.rotation * Offset;
        }
    }
}
