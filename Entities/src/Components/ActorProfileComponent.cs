/*
 * Turns a set of body measurements, such as heights, widths, arm span and finger lengths, into
 * bone lengths and scales on a humanoid skeleton, and serializes those measurements. Init resets
 * the measurements to defaults when no height is stored, then InitializeBones rebuilds the rest
 * pose, pairs 23 ScalableBone slots with skeleton bones and records their rest lengths.
 * ApplyProfileToSkeleton then runs in order: GetLengthsFromProfile turns the measurements into
 * target lengths through BodyHandle, and SetLengthsOnSkeleton turns those targets into local
 * scales and positions. ScaleableHand and ScaleableFingerBones do the same per finger, starting
 * from the hand bones. The _initializedBones flag gates every step that reads the bone arrays.
 */
using Entities.Components.Reference;
using Entities.Connection;
using Entities.Helper;
using Entities.Persistence;
using Entities.Pipeline;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using Entities.Synchronization;
using EntityMathematics.Extensions;
using EntityTypes.Animation;
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Color = EntityTypes.Color.Color;
using Logger = Entities.Abstractions.Helper.Logger;
using Mathf = EntityMathematics.Mathf;
using Quaternion = System.Numerics.Quaternion;
using Transform = EntityTypes.Transform;
using Vector3 = System.Numerics.Vector3;

namespace Entities.Components
{
/// <summary>
/// Members with a Key attribute are serialized under that string key. IgnoreMember members hold
/// runtime skeleton state, which OnDeserialize rebuilds after loading.
/// </summary>
[MessagePackObject(false)]
public class ActorProfileComponent : EntityComponent, IDeserializerHandler, IHaveActorDimensions, ISynchronizedMemberPathSegment
{
    private static readonly ILogger s_logger = Logger.GetLogger<ActorProfileComponent>();
    /// <summary>
    /// Raised as the last step of ApplyProfileToSkeleton, with the owning entity as its argument,
    /// so listeners run after the new scales are set.
    /// </summary>
    public event EventHandler<Entity> onApplyProfileToSkeleton;
    [IgnoreMember] public override string FriendlyName => "Actor Profile";
    /// <summary>
    /// Sync name tied to SetFromActorProfileData through its Syncable attribute, so the name
    /// follows the method if it is renamed.
    /// </summary>
    public const string SET_FROM_ACTOR_PROFILE_DATA = nameof(SetFromActorProfileData);

    [Key("Color")] [ExposedProperty("Color")] public Color color = new Color(1f, 1f, 1f, 1f);
    #region Old
    /// <summary>
    /// Most derived lengths read these measurements through Math.Abs, so their sign does not change
    /// the skeleton. A totalHeight of zero or less makes Init reset every dimension to defaults.
    /// </summary>
    [Key("TotalHeight")] [ExposedProperty("Total Height")] public float totalHeight;
    [Key("ShoulderHeight")] [ExposedProperty("Shoulder Height")] public float shoulderHeight;
    /// <summary>
    /// BodyHandle reads this thigh-pivot height and hipWidth_thighPivots below, not hipHeight or
    /// hipWidth. Only the thigh-pivot pair changes bone lengths.
    /// </summary>
    [Key("HipHeight")] public float hipHeight_thighPivot;
    [Key("HipHeight2")] [ExposedProperty("Hip Height2")] public float hipHeight;
    [Key("HipWidth")] public float hipWidth_thighPivots;
    [Key("HipWidth2")] [ExposedProperty("Hip Width2")] public float hipWidth;
    [Key("ShoulderWidth")] [ExposedProperty("Shoulder Width")] public float shoulderWidth;
    [Key("ArmSpan")] [ExposedProperty("Arm Span")] public float armSpan;
    [Key("FootLength")] [ExposedProperty("Foot Length")] public float footLength;
    [Key("HeelOffset")] [ExposedProperty("Heel Offset")] public float heelOffset;
    [Key("KneeHeight")] [ExposedProperty("Knee Height")] public float kneeHeight;
    [Key("ManusLength")] [ExposedProperty("Manus Length")] public float manusLength;
    /// <summary>
    /// Has no storage of its own: the HandLength dimension, the Body hand length and the middle
    /// finger length all read and write middleFingerLength.
    /// </summary>
    [IgnoreMember] [ExposedProperty("Hand Length")] public float HandLength { get => middleFingerLength; set => middleFingerLength = value; }
    [Key("HandWidth")] [ExposedProperty("Hand Width")] public float handWidth;
    [Key("ThumbLength")] [ExposedProperty("Thumb Length")] public float thumbLength;
    [Key("IndexFingerLength")] [ExposedProperty("Index Finger Length")] public float indexFingerLength;
    [Key("MiddleFingerLength")] [ExposedProperty("Middle Finger Length")] public float middleFingerLength;
    [Key("RingFingerLength")] [ExposedProperty("Ring Finger Length")] public float ringFingerLength;
    [Key("PinkyFingerLength")] [ExposedProperty("Pinky Finger Length")] public float pinkyFingerLength;

    //Body properties
    [Key("BodyType")] [ExposedProperty("Body Type")] public ActorProfileHelper.BodyType bodyType;
    /// <summary>
    /// AutoSize fills this in when it is zero or less.
    /// </summary>
    [Key("Weight")] [ExposedProperty("Weight")] public float weight;

    //Shoe support
    [Key("HasShoes")] [ExposedProperty("Has Shoes")] public bool hasShoes;

    #endregion
    [IgnoreMember] private bool _isEditProfileModeValue;

    /// <summary>
    /// Turning the mode on while a NewtonComponent exists puts the skeleton into the straight pose
    /// and clears face blendshape weights. Turning it off only stores the flag.
    /// </summary>
    [IgnoreMember]
    public bool IsEditProfileMode
    {
        get => _isEditProfileModeValue;
        set
        {
            _isEditProfileModeValue = value;
            if (_isEditProfileModeValue && newton != null)
            {
                ApplyStraightPose();
                newton.faceMeshComponentReference.component?.ResetBlendshapeWeights();
            }
        }
    }

    #region Properties

    //Skeleton properties
    private static World s_defaultNewtonWorld;
    /// <summary>
    /// SetLengthsOnSkeleton maps this vector through bone 4 into world space and uses half its
    /// magnitude as the part of the shoulder length that the shoulder bone does not scale.
    /// </summary>
    [IgnoreMember] private static Vector3 s_shoulderWidthAxis = new Vector3(0.13999999f, -2.1139495e-08f, 1.3411044e-07f);
    /// <summary>
    /// One reference length per bone index, 23 entries, in the same order as _bones.
    /// SetLengthsOnSkeleton skips indexes whose entry is 0, because the scaled length then fails
    /// its greater-than-zero check.
    /// </summary>
    private static readonly float[] s_scalableBonesLengths =
    {
        0.16199902f, 0.4799912f, 0f, 0f, 0.20150363f, 0.26520085f, 0.15419137f, 0.4319998f, 0.43200004f, 0.43300012f, 0.4330003f, 0.25599998f,
        0.25599998f, 0f, 0f, 0.20607771f, 0.20607771f, 0.27102086f, 0.27102092f, 0.28299895f, 0.28299922f, 0.18990241f, 0.18990193f
    };
    /// <summary>
    /// Default lengths for the five finger slots in slot order. They replace the lengths measured
    /// in each ScaleableFingerBones constructor.
    /// </summary>
    private static readonly float[] s_scalableFingerLengths = {0.13951795f, 0.18040532f, 0.18930101f, 0.17548174f, 0.1517458f};
    [IgnoreMember] private NewtonComponent _mNewton;
    [IgnoreMember] private HumanoidComponent _mHumanoid;
    [IgnoreMember] private TransformComponent _mTransform;
    /// <summary>
    /// Two hands, filled by GetAndInitHandAndFingerLengths in the order of the hand bones 21 and
    /// 22.
    /// </summary>
    [IgnoreMember] private ScaleableHand[] _hands;
    /// <summary>
    /// Holds 23 slots indexed by casting the HumanBodyBone value to int. Because ScalableBone is a
    /// struct, updates must go through _bones[i] and not through a local copy.
    /// </summary>
    [IgnoreMember] private ScalableBone[] _bones;
    /// <summary>
    /// Set only as the last step of InitializeBones. Until then, ApplyProfileToSkeleton,
    /// GetLengthsFromProfile and CopyLengthsToNewton return without doing anything.
    /// </summary>
    [IgnoreMember] private bool _initializedBones;

    /// <summary>
    /// Looked up lazily and cached. A null result is not cached, so the lookup is tried again on
    /// the next access.
    /// </summary>
    [IgnoreMember]
    private NewtonComponent newton
    {
        get
        {
            if (_mNewton == null)
            {
                _mNewton = entity.GetComponent<NewtonComponent>();
            }

            return _mNewton;
        }
    }

    /// <summary>
    /// Cached from the NewtonComponent's humanoid on first access that finds one.
    /// </summary>
    [IgnoreMember]
    private HumanoidComponent humanoid
    {
        get
        {
            if (_mHumanoid == null)
            {
                _mHumanoid = newton.humanoidComponent;
            }

            return _mHumanoid;
        }
    }

    /// <summary>
    /// The parent of the pelvis bone. It is the reference frame for the fixed heights and X offsets
    /// used by the neck, head, shoulder and hand endpoints in GetAndInitBodyBoneLengths. It is
    /// cached after the first lookup.
    /// </summary>
    [IgnoreMember]
    private TransformComponent transform
    {
        get
        {
            if (_mTransform == null)
            {
                _mTransform = humanoid.GetBoneEntity(HumanBodyBone.Pelvis).parent.transform;
            }

            return _mTransform;
        }
    }

    /// <summary>
    /// Casts the index straight to HumanBodyBone, so bone indexes here match the enum order.
    /// </summary>
    protected TransformComponent GetBone(int i)
    {
        return humanoid.GetBoneEntity((HumanBodyBone)i).transform;
    }

    #endregion

    /// <summary>
    /// Gets called when deserializing as to init the height information.
    /// </summary>
    public void OnDeserialize()
    {
        // Init must run first, because ApplyProfileToSkeleton does nothing until InitializeBones
        // has set _initializedBones.
        Init();
        ApplyProfileToSkeleton();
    }

    #region Profile And Skeleton Methods

    /// <summary>
    /// Does the required initialization for this component.
    /// </summary>
    [ExposedMethod]
    public void Init()
    {
        // A missing or non-positive height is taken to mean no profile was stored, so defaults are
        // loaded before the bones are measured.
        if (totalHeight <= 0f)
        {
            ActorProfileHelper.ResetDimensionsToDefault(this);
        }

        // Does nothing if no humanoid is found, which leaves the component uninitialized.
        InitializeBones();
    }

    /// <summary>
    /// Sets the attribute values for the rest pose's character height and body scale lengths.
    /// </summary>
    [ExposedMethod]
    public void ApplyProfileToSkeleton()
    {
        // Returns silently before initialization, so measurements set early only reach the
        // skeleton on a later call.
        if (!_initializedBones)
        {
            return;
        }
        // Order matters: GetLengthsFromProfile writes target lengths into _bones, and
        // SetLengthsOnSkeleton reads them back to compute scales.
        GetLengthsFromProfile();
        SetLengthsOnSkeleton();
        onApplyProfileToSkeleton?.Invoke(this, entity);
    }

    /// <summary>
    /// Measurements are applied in order, so if one dimension appears twice the last value wins.
    /// Dimensions that SetDimension does not handle are ignored. The skeleton is rebuilt once at
    /// the end.
    /// </summary>
    [Syncable(SET_FROM_ACTOR_PROFILE_DATA)]
    public void SetFromActorProfileData(ActorProfileData data)
    {
        color = data.Color;
        foreach ((ActorProfileHelper.Dimension dimension, float value) in data.Measurements)
        {
            SetDimension(dimension, value);
        }

        ApplyProfileToSkeleton();
    }


    /// <summary>
    /// Copies the local position and scale of each bone and finger, but not its rotation, onto the
    /// matching bones of another NewtonComponent. Bones that are missing there are logged and
    /// skipped.
    /// </summary>
    public void CopyLengthsToNewton(NewtonComponent customNewton)
    {
        if (!_initializedBones)
        {
            return;
        }

        // If the other component has no humanoid, every bone is logged as undefined and no finger
        // is copied.
        HumanoidComponent customHumanoid = customNewton.humanoidComponent;

        for (int i = 0; i < _bones.Length; i++)
        {
            TransformComponent transform = customHumanoid?.GetBoneEntity((HumanBodyBone)i)?.transform;
            if (transform == null)
            {
                s_logger.Error($"{(HumanBodyBone)i}-custom entity is undefined.");
                continue;
            }

            _bones[i].CopyTo(transform);
        }

        TransformComponent leftHand = customHumanoid?.GetBoneEntity(HumanBodyBone.LeftHand)?.transform;
        TransformComponent rightHand = customHumanoid?.GetBoneEntity(HumanBodyBone.RightHand)?.transform;
        TransformComponent[] handbones = {leftHand, rightHand};

        // ind follows handbones: 0 for the left hand and 1 for the right, matching the order of
        // _hands.
        int ind = 0;
        foreach(TransformComponent handbone in handbones)
        {
            for (int i = 0; handbone != null && i < handbone.childCount; i++)
            {
                TransformComponent finger = handbone.GetChild(i);
                string name = finger.entity.name;
                if (!name.Contains("Finger"))
                {
                    continue;
                }

                // The finger slot is chosen by a digit in the bone name, and slot 0 is copied as a
                // thumb. A name with several of these digits is copied into several slots, and its
                // last match wins.
                if (name.Contains("1"))
                {
                    _hands[ind].fingers[0].CopyTo(finger, true);
                }
                if (name.Contains("2"))
                {
                    _hands[ind].fingers[1].CopyTo(finger, false);
                }
                if (name.Contains("3"))
                {
                    _hands[ind].fingers[2].CopyTo(finger, false);
                }
                if (name.Contains("4"))
                {
                    _hands[ind].fingers[3].CopyTo(finger, false);
                }
                if (name.Contains("5"))
                {
                    _hands[ind].fingers[4].CopyTo(finger, false);
                }
            }

            ind++;
        }
    }

    /// <summary>
    /// Lets ActorProfileHelper fill the dimensions automatically, then sets a weight only when none
    /// is stored.
    /// </summary>
    public void AutoSize()
    {
        ActorProfileHelper.AutoScaleDimensions(this);
        if (weight <= 0)
        {
            // The weight is taken from the absolute height. For a totalHeight of 1.8 it becomes
            // -(22 × 1.8) = -39.6.
            weight = -(22f * Math.Abs(totalHeight));
        }
    }

    /// <summary>
    /// Retrieves the standard minimum and maximum for actor profile dimension values.
    /// </summary>
    /// <param name="dimension">The dimension to retrieve.</param>
    /// <param name="min">The minimum.</param>
    /// <param name="max">The maximum.</param>
    public void GetMinimumMaximum(ActorProfileHelper.Dimension dimension, out float min, out float max)
    {
        ActorProfileHelper.GetDimensionsMinimumMaximum(this, dimension, out min, out max);
    }

    /// <summary>
    /// Retrieves any actor profile dimension.
    /// </summary>
    /// <param name="dimension">The dimension to retrieve.</param>
    /// <returns>The stored dimension value.</returns>
    /// <exception cref="NotImplementedException">The dimension parameter is invalid.</exception>
    public float GetDimensionValue(ActorProfileHelper.Dimension dimension)
    {
        // Weight has no case here, and HandLength returns middleFingerLength.
        switch (dimension)
        {
            case ActorProfileHelper.Dimension.TotalHeight:
                return totalHeight;

            case ActorProfileHelper.Dimension.ShoulderHeight:
                return shoulderHeight;

            case ActorProfileHelper.Dimension.HipHeight:
                return hipHeight;

            case ActorProfileHelper.Dimension.HipWidth:
                return hipWidth;

            case ActorProfileHelper.Dimension.HipHeight_ThighPivot:
                return hipHeight_thighPivot;

            case ActorProfileHelper.Dimension.HipWidth_ThighPivots:
                return hipWidth_thighPivots;

            case ActorProfileHelper.Dimension.ArmSpan:
                return armSpan;

            case ActorProfileHelper.Dimension.ShoulderWidth:
                return shoulderWidth;

            case ActorProfileHelper.Dimension.FootLength:
                return footLength;

            case ActorProfileHelper.Dimension.HeelOffset:
                return heelOffset;

            case ActorProfileHelper.Dimension.KneeHeight:
                return kneeHeight;

            case ActorProfileHelper.Dimension.ManusLength:
                return manusLength;

            case ActorProfileHelper.Dimension.HandLength:
                return middleFingerLength;

            case ActorProfileHelper.Dimension.HandWidth:
                return handWidth;

            case ActorProfileHelper.Dimension.IndexLength:
                return indexFingerLength;

            case ActorProfileHelper.Dimension.RingLength:
                return ringFingerLength;

            case ActorProfileHelper.Dimension.PinkyLength:
                return pinkyFingerLength;

            case ActorProfileHelper.Dimension.ThumbLength:
                return thumbLength;

            // Any dimension not listed above throws NotImplementedException.
            default:
                throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Retrieves any actor profile dimension.
    /// </summary>
    /// <param name="dimension">The dimension to retrieve.</param>
    /// <param name="isAutosetValue">Upon return is true if the retrieved value is autoset; otherwise upon return is false.</param>
    /// <returns>The stored dimension value.</returns>
    /// <exception cref="NotImplementedException">The dimension parameter is invalid.</exception>
    public float GetDimensionValue(ActorProfileHelper.Dimension dimension, out bool isAutosetValue)
    {
        // Asks ActorProfileHelper whether the stored value counts as autoset. The value itself is
        // returned unchanged.
        float value = GetDimensionValue(dimension);
        isAutosetValue = ActorProfileHelper.IsDimensionValueAutoset(value);
        return value;
    }




    public float GetTotalHeight()
    {
        return GetDimensionValue(ActorProfileHelper.Dimension.TotalHeight);
    }

    /// <summary>
    /// Sets the profile dimension.
    /// </summary>
    /// <param name="dimension">The dimension to set.</param>
    /// <param name="value">The value to set.</param>
    public void SetDimension(ActorProfileHelper.Dimension dimension, float value)
    {
        // Unlike GetDimensionValue, an unknown dimension is ignored without an exception. The
        // skeleton is not updated here; ApplyProfileToSkeleton has to run afterwards.
        switch (dimension)
        {
            case ActorProfileHelper.Dimension.TotalHeight:
                totalHeight = value;
                break;

            case ActorProfileHelper.Dimension.ShoulderHeight:
                shoulderHeight = value;
                break;

            case ActorProfileHelper.Dimension.HipHeight:
                hipHeight = value;
                break;

            case ActorProfileHelper.Dimension.HipWidth:
                hipWidth = value;
                break;

            case ActorProfileHelper.Dimension.ArmSpan:
                armSpan = value;
                break;

            case ActorProfileHelper.Dimension.ShoulderWidth:
                shoulderWidth = value;
                break;

            case ActorProfileHelper.Dimension.FootLength:
                footLength = value;
                break;

            case ActorProfileHelper.Dimension.HeelOffset:
                heelOffset = value;
                break;

            case ActorProfileHelper.Dimension.KneeHeight:
                kneeHeight = value;
                break;

            case ActorProfileHelper.Dimension.ManusLength:
                manusLength = value;
                break;

            case ActorProfileHelper.Dimension.HandLength:
                middleFingerLength = value;
                break;

            case ActorProfileHelper.Dimension.HandWidth:
                handWidth = value;
                break;

            case ActorProfileHelper.Dimension.IndexLength:
                indexFingerLength = value;
                break;

            case ActorProfileHelper.Dimension.RingLength:
                ringFingerLength = value;
                break;

            case ActorProfileHelper.Dimension.PinkyLength:
                pinkyFingerLength = value;
                break;

            case ActorProfileHelper.Dimension.ThumbLength:
                thumbLength = value;
                break;

            case ActorProfileHelper.Dimension.HipHeight_ThighPivot:
                hipHeight_thighPivot = value;
                break;

            case ActorProfileHelper.Dimension.HipWidth_ThighPivots:
                hipWidth_thighPivots = value;
                break;
        }
    }

    /// <summary>
    /// Revert transforms of newton to their restpose values. Only checks for locally exisiting transforms depending on the given world. No root or calibration transforms.
    /// </summary>
    /// <param name="newton">The entity to revert.</param>
    public static void RevertNewtonTransforms(NewtonComponent newton)
    {
        // A null component is ignored. The cached world is fetched once and then shared by every
        // instance. The first child of this entity receives the local transforms of the first
        // child of the first root entity in that world.
        if (newton == null)
        {
            return;
        }
        if (s_defaultNewtonWorld == null)
        {
            s_defaultNewtonWorld = EntityFactory.GetCachedNewtonWorld();;
        }
        CopyTransformValuesOfChildren(newton.entity.GetChild(0), ((List<Entity>)s_defaultNewtonWorld.RootEntities)[0].GetChild(0));
    }

    /// <summary>
    /// Copies local position, rotation and scale, then recurses into destination children that have
    /// a source child of the same name. Destination children with no match keep their values, and
    /// extra source children are ignored.
    /// </summary>
    private static void CopyTransformValuesOfChildren(Entity destination, Entity source)
    {
        destination.transform.localPosition = source.transform.localPosition;
        destination.transform.localRotation = source.transform.localRotation;
        destination.transform.localScale = source.transform.localScale;

        for (int i = 0; i < destination.childCount; i++)
        {
            Entity child = destination.GetChild(i);
            Entity relevantSourceChild = source.FindImmediateChild(child.name);
            if (relevantSourceChild == null)
            {
                continue; //Can't copy if it isn't there
            }

            CopyTransformValuesOfChildren(child, relevantSourceChild);
        }
    }

    #endregion

    #region Private Body and Profile methods

    /// <summary>
    /// Order matters: revert to rest values, refresh the calibration transforms, pair each slot
    /// with a bone, reset bone scales, measure rest lengths, fill missing dimensions with AutoSize,
    /// and only then set the flag.
    /// </summary>
    protected void InitializeBones()
    {
        if (humanoid == null)
        {
            return;
        }

        RevertNewtonTransforms(newton);

        // 23 slots, matching the length of s_scalableBonesLengths, which SetLengthsOnSkeleton
        // indexes with the same i.
        _bones = new ScalableBone[23];

        // If the calibration transforms cannot be refreshed, the method stops and
        // _initializedBones stays false.
        if (!newton.UpdateCalibrationBoneTransforms())
        {
            s_logger.Error("Failed to prepare calibration bone transforms");
            return;
        }

        for (int i = 0; i < _bones.Length; i++)
        {
            TransformComponent transform = GetBone(i);
            if (transform == null)
            {
                s_logger.Error($"{(HumanBodyBone)i}-entity is undefined.");
                // A missing bone stops initialization here, so the remaining slots stay unpaired
                // and the flag stays false.
                return;
            }
            _bones[i].SetPairedBone(transform);
        }

        // Every bone except the head goes back to unit scale, so the lengths measured next do not
        // include scales applied earlier.
        foreach (KeyValuePair<HumanBodyBone, EntityReference> pair in humanoid.entitybones)
        {
            if (pair.Key != HumanBodyBone.Head)
            {
                pair.Value.entity?.transform.SetLocalScale(Vector3.One);
            }
        }

        // Must come after the scale reset and the pairing, because it reads calibration positions
        // and the paired bones.
        GetAndInitBodyBoneLengths();

        AutoSize();

        _initializedBones = true;
    }

    private Transform GetCalibBone(HumanBodyBone bone)
    {
        return  newton.GetCalibrationPoseTransform(bone);
    }

    private Transform GetCalibBone(int index)
    {
        return newton.GetCalibrationPoseTransform((HumanBodyBone)index);
    }

    /// <summary>
    /// Example: armSpan 1.8, shoulderWidth 0.4, manusLength 0.45 and shoulderHeight 1.45 give an
    /// effective arm width of (1.8 − 0.4) / 2 − 0.45 = 0.25, so the result is 1.45 − 0.25 = 1.2.
    /// </summary>
    public float GetElbowHeight()
    {
        float absArmSpan = Mathf.Abs(armSpan);
        float absShoulderWidth = Mathf.Abs(shoulderWidth);
        float absManusLength = Mathf.Abs(manusLength);
        float absShoulderHeight = Mathf.Abs(shoulderHeight);

        // Effective width of arm
        float armEffectiveWidth = (absArmSpan - absShoulderWidth) / 2 - absManusLength;

        return absShoulderHeight - armEffectiveWidth;
    }

    /// <summary>
    /// Subtracts the shoulder width and both hand lengths from the span, then halves the rest.
    /// Example: (1.8 − 0.4 − 0.19 − 0.19) / 2 = 0.51.
    /// </summary>
    public float GetArmLength()
    {
        float absArmSpan = Mathf.Abs(armSpan);
        float absShoulderWidth = Mathf.Abs(shoulderWidth);
        float absHandLength = Mathf.Abs(HandLength);
        return (absArmSpan - absShoulderWidth - absHandLength - absHandLength) / 2f;
    }

//Initialize our lengths holders from current (default) values.
    private void GetAndInitHandAndFingerLengths()
    {
        // Finger slots not matched by a child name stay as default structs with no transforms.
        _hands = new ScaleableHand[]
        {
            new ScaleableHand
            {
                fingers = new ScaleableFingerBones[5]
            },
            new ScaleableHand
            {
                fingers = new ScaleableFingerBones[5]
            },
        };

        TransformComponent[] handbones = {GetBone(21), GetBone(22)};

        for (int j = 0; j < 2; j++)
        {
            TransformComponent handbone = handbones[j];
            for (int i = 0; i < handbone.childCount; i++)
            {
                TransformComponent finger = handbone.GetChild(i);
                string name = finger.entity.name;
                if (!name.Contains("Finger"))
                {
                    continue;
                }

                // The slot comes from a digit in the child's name, and only slot 0 is built as a
                // thumb. Children without "Finger" in their name are skipped above.
                if (name.Contains("1")) //Thumb is 1
                {
                    _hands[j].fingers[0] = new ScaleableFingerBones(finger, true);
                }

                if (name.Contains("2"))
                {
                    _hands[j].fingers[1] = new ScaleableFingerBones(finger, false);
                }

                if (name.Contains("3"))
                {
                    _hands[j].fingers[2] = new ScaleableFingerBones(finger, false);
                }

                if (name.Contains("4"))
                {
                    _hands[j].fingers[3] = new ScaleableFingerBones(finger, false);
                }

                if (name.Contains("5")) //Pinky is 5
                {
                    _hands[j].fingers[4] = new ScaleableFingerBones(finger, false);
                }
            }

            // Replaces the length measured in the constructor with the fixed table entry for that
            // slot.
            for (int i = 0; i < 5; i++)
            {
                _hands[j].fingers[i].defaultLength = s_scalableFingerLengths[i];
            }
        }
    }

//Initialize our lengths holders from current (default) values.
    private void GetAndInitBodyBoneLengths()
    {
        // Unpaired slots are skipped and keep a length of zero.
        for (int i = 0; i < _bones.Length; i++)
        {
            if (!_bones[i].IsValid())
            {
                continue;
            }

            // The pelvis endpoint is the full thigh-to-thigh vector in world space. It is found by
            // halving the difference in entity-local space, converting that half as a direction,
            // and doubling it. If either thigh is missing, the whole method returns, so later
            // bones and the hands are not measured.
            if (i == 0) //Pelvis.
            {
                Transform rightThigh = GetCalibBone(HumanBodyBone.RightUpperLeg);
                Transform leftThigh = GetCalibBone(HumanBodyBone.LeftUpperLeg);
                if (rightThigh != null && leftThigh != null)
                {
                    Vector3 leftThighPosition = entity.transform.InverseTransformPoint(leftThigh.position);  // left Thigh local position
                    Vector3 rightThighPosition = entity.transform.InverseTransformPoint(rightThigh.position);  // right Thigh local position
                    Vector3 thighHalfDistance = (leftThighPosition - rightThighPosition) / 2f;
                    Vector3 endPointGlobal = entity.transform.TransformVector(thighHalfDistance);
                    _bones[i].Endpoint = endPointGlobal * 2f;
                }
                else
                {
                    return;
                }

            }
            else if (i == 1) //Upper Body
            {
                // The endpoint keeps only the height of the neck above this bone, in this bone's
                // local space, so the bone is measured straight up.
                Transform upperBody1 = GetCalibBone(i);
                Transform neck = GetCalibBone(HumanBodyBone.Neck);
                Vector3 neckInUB1 = upperBody1.InverseTransformPoint(neck.position);
                _bones[i].Endpoint = new Vector3(0, neckInUB1.Y, 0);
            }
            else if (i == 5) //Neck
            {
                // The endpoint sits at a fixed height of 1.77 in the pelvis-parent frame, keeping
                // the neck's X and Z. It is then expressed in the neck's local space.
                Vector3 neckLocal = transform.InverseTransformPoint(GetCalibBone(i).position);
                Vector3 neckEndpoint = transform.TransformPoint(new Vector3(neckLocal.X, 1.77f, neckLocal.Z));

                _bones[i].Endpoint = GetCalibBone(i).InverseTransformPoint(neckEndpoint);
            }
            else if (i == 4) //Chest
            {
                // The endpoint still reaches its child, so the length is measured, but NeverScale
                // keeps SetLengthsOnSkeleton from scaling this bone.
                _bones[i].NeverScale = true;
                int childOfBone = (int)ChildofBone((HumanBodyBone)i);
                _bones[i].Endpoint = GetCalibBone(i).InverseTransformPoint(GetCalibBone(childOfBone).position);
            }
            else if (i == 16 || i == 15) //Shoulder Bones.
            {
                // The child position is shifted by the shoulder's X offset in the pelvis-parent
                // frame, so the endpoint reaches beyond the child joint along X.
                int childOfBone = (int)ChildofBone((HumanBodyBone)i);
                Vector3 abovebonelocal = transform.InverseTransformPoint(GetCalibBone(i).position);
                Vector3 currentbonelocal = transform.TransformVector(new Vector3(abovebonelocal.X, 0, 0));
                _bones[i].Endpoint  = GetCalibBone(i).InverseTransformPoint(GetCalibBone(childOfBone).position + currentbonelocal);
            }
            else if ((int)ChildofBone((HumanBodyBone)i) != 0) //Add constants
            {
                int childOfBone = (int)ChildofBone((HumanBodyBone)i);
                _bones[i].Endpoint = GetCalibBone(i).InverseTransformPoint(GetCalibBone(childOfBone).position);
            }
            else //ChildofBone(i) returns 0, edge cases which need to be handled as they don't have children
            {
                HumanBodyBone bodyBone = (HumanBodyBone) i;
                switch (bodyBone)
                {
                    case HumanBodyBone.Head: //Head
                        _bones[i].NeverScale = true;
                        Vector3 abovebone = transform.InverseTransformPoint(GetCalibBone(i).position);
                        Vector3 currentbone = transform.TransformPoint(new Vector3(abovebone.X, 1.77f, abovebone.Z));
                        _bones[i].Endpoint = GetCalibBone(i).InverseTransformPoint(currentbone);
                        break;
                    case HumanBodyBone.LeftHand: //Left wrist
                    case HumanBodyBone.RightHand: //Right wrist
                        // The endpoint sits at X = ±0.95 in the pelvis-parent frame, with the side
                        // taken from the hand's current X. A hand at X exactly 0 gets an endpoint
                        // at X 0.
                        Vector3 currentposition = transform.InverseTransformPoint(GetCalibBone(i).position);
                        float signX = Math.Sign(currentposition.X);
                        Vector3 calculatedendpoint = transform.TransformPoint(new Vector3(0.95f*signX, currentposition.Y, currentposition.Z));
                        _bones[i].Endpoint = GetCalibBone(i).InverseTransformPoint(calculatedendpoint);
                        break;
                    case HumanBodyBone.LeftFoot: //Left foot
                    case HumanBodyBone.RightFoot: //Right foot
                        // Both extremes start at 0, so the local origin is always included. For
                        // example, children at Y 0.1 and −0.05 give a span of 0.15 and an endpoint
                        // of (0, −0.15, 0). With exactly one child, the endpoint's Y becomes
                        // −0.256.
                        float maxY = 0;
                        float minY = 0;
                        for (int j = 0; j < _bones[i].GetPairedBone().childCount; j++)
                        {
                            float childHeightY = _bones[i].GetPairedBone().GetChild(j).localPosition.Y;
                            if (childHeightY > maxY)
                            {
                                maxY = childHeightY;
                            }

                            if (childHeightY < minY)
                            {
                                minY = childHeightY;
                            }
                        }
                        _bones[i].Endpoint = -Vector3.UnitY*Math.Abs(maxY - minY);
                        if (_bones[i].GetPairedBone().childCount == 1)
                        {
                            _bones[i].Endpoint.Y = -0.256f;
                        }
                        break;
                }
            }

            // Length is the world-space magnitude of the endpoint, measured through the
            // calibration transform of the same bone.
            _bones[i].Length = GetCalibBone(i).TransformVector(_bones[i].Endpoint).Magnitude();
        }

        //Special cases for hands and fingers (refrain from using newton/anything MS humanoid generally)
        GetAndInitHandAndFingerLengths();
    }

//Until we can trust newton to give us the right information/have components work on newton(like face)
    private void ApplyStraightPose()
    {
        // Pose first, then apply the calibration pose, then refresh the calibration transforms, so
        // that later reads see the straight pose.
        BalancedNewton.SetPose(newton, BalancedNewtonPose.StraightPose);
        newton.ApplyCalibrationPose();
        newton.UpdateCalibrationBoneTransforms();
    }

    /// <summary>
    /// Only the bones listed below get new target lengths. Others, such as Chest and Head, keep
    /// their measured rest lengths. Spine receives the whole torso, and Neck receives neck plus
    /// head.
    /// </summary>
    private void GetLengthsFromProfile()
    {
        if (!_initializedBones)
        {
            return;
        }

        // BodyHandle runs AutoSize on each read, so this call can also change dimensions that are
        // zero or autoset.
        Body body = BodyHandle;
        SetBoneLength(HumanBodyBone.Pelvis, body.HipWidth);

        float torsoLength = body.LowerBack + body.MiddleBack;
        SetBoneLength(HumanBodyBone.Spine, torsoLength);
        SetBoneLength(HumanBodyBone.Neck, body.Neck + body.Head);

        SetBoneLength(HumanBodyBone.LeftShoulder, body.ShoulderBlade);
        SetBoneLength(HumanBodyBone.LeftUpperArm, body.UpperArm);
        SetBoneLength(HumanBodyBone.LeftLowerArm, body.ForeArm);
        SetBoneLength(HumanBodyBone.LeftHand, body.Hand);
        SetBoneLength(HumanBodyBone.RightShoulder, body.ShoulderBlade);
        SetBoneLength(HumanBodyBone.RightUpperArm, body.UpperArm);
        SetBoneLength(HumanBodyBone.RightLowerArm, body.ForeArm);
        SetBoneLength(HumanBodyBone.RightHand, body.Hand);

        SetBoneLength(HumanBodyBone.LeftUpperLeg, body.ThighLength);
        SetBoneLength(HumanBodyBone.LeftLowerLeg, body.LowerLeg);
        SetBoneLength(HumanBodyBone.RightUpperLeg, body.ThighLength);
        SetBoneLength(HumanBodyBone.RightLowerLeg, body.LowerLeg);
        SetBoneLength(HumanBodyBone.LeftFoot, body.FootLength);
        SetBoneLength(HumanBodyBone.RightFoot, body.FootLength);
    }

    private void SetLengthsOnSkeleton()
    {
        //Set skeleton scale for avatar
        Vector3 hipPosition = new Vector3(0f, LegLength(), 0f);
        // The hips are raised to the computed leg length, and the same position is stored in the
        // humanoid's reference pose.
        _bones[0].SetLocalPosition(hipPosition);

        humanoid.referencePose.HipPosition = hipPosition;

        //Set size for body bones
        for (int i = 0; i < _bones.Length; i++)
        {
            // Bones are skipped if they are unpaired, have no target length, or are marked
            // NeverScale.
            if (_bones[i].IsValid() && _bones[i].Length > 0 && _bones[i].NeverScale == false)
            {
                // Unit scale comes first so that the lossy scale read next reflects only the
                // parent chain.
                _bones[i].SetLocalScale(Vector3.One);
                // The reference length is converted to world units. Bones whose reference entry is
                // 0 give 0 here and are left at unit scale.
                float bonelength = Mathf.Abs(_bones[i].GetPairedBone().lossyScale.X*s_scalableBonesLengths[i]);
                if (bonelength < 10000 && bonelength > 0)
                {
                    if (i == 16 || i == 15) //custom shoulder size
                    {
                        // Shoulder scale uses only the part of the target length beyond half the
                        // chest width, with a floor of 0.025. It divides by the reference length
                        // minus half the current shoulder-to-shoulder distance.
                        float scaleHand = _bones[4].TransformVector(s_shoulderWidthAxis).Magnitude() * 0.5f;
                        float defaultShoulderWidth = Vector3.Distance(_bones[15].GetPosition(),_bones[16].GetPosition()) * 0.5f;
                        float scaleShoulder = Mathf.Max(0.025f, _bones[i].Length - scaleHand);
                        _bones[i].SetLocalScale(Vector3.One/(bonelength - defaultShoulderWidth)*scaleShoulder);
                    }
                    else
                    {
                        // Scale is the target divided by the reference. Example: a target of 0.3
                        // over 0.2652 at lossy scale 1 gives about 1.131.
                        _bones[i].SetLocalScale(Vector3.One/bonelength*_bones[i].Length);
                    }
                }
            }
        }

        //Hands and fingers.
        for (int i = 0; i < 2; i++) //Order according to HumanoidComponent
        {
            SmartGlovesNewtonRelations.PoseFingersInHand(humanoid, i == 1);
            // The array runs thumb, index, middle, ring, pinky to match finger slots 0 to 4.
            // ScaleableHand.SetLength leaves slot 2 unchanged.
            _hands[i].SetLength(new[]{thumbLength,indexFingerLength,middleFingerLength,ringFingerLength,pinkyFingerLength}, handWidth);
        }
    }

    /// <summary>
    /// Adds the left thigh and left lower leg lengths to a foot-related term from
    /// ActorProfileHelper.Relate. The right leg is not read.
    /// </summary>
    public float LegLength()
    {
        return _bones[(int)HumanBodyBone.LeftUpperLeg].Length + _bones[(int)HumanBodyBone.LeftLowerLeg].Length + ActorProfileHelper.Relate(footLength, 0.256f, 0.075f);
    }

    private void SetBoneLength(HumanBodyBone bone, float length)
    {
        _bones[(int) bone].Length = length;
    }

    /// <summary>
    /// Returns Pelvis for every bone with no listed child. Callers treat the resulting 0 as meaning
    /// that no child exists.
    /// </summary>
    private HumanBodyBone ChildofBone(HumanBodyBone bone)
    {
        switch (bone)
        {
            case HumanBodyBone.Pelvis:
                return HumanBodyBone.Spine;
            case HumanBodyBone.LeftUpperLeg:
                return HumanBodyBone.LeftLowerLeg;
            case HumanBodyBone.RightUpperLeg:
                return HumanBodyBone.RightLowerLeg;
            case HumanBodyBone.RightLowerLeg:
                return HumanBodyBone.RightFoot;
            case HumanBodyBone.LeftLowerLeg:
                return HumanBodyBone.LeftFoot;
            case HumanBodyBone.Spine:
                return HumanBodyBone.Chest;
            case HumanBodyBone.Chest:
                return HumanBodyBone.Neck;
            case HumanBodyBone.Neck:
                return HumanBodyBone.Head;
            case HumanBodyBone.LeftShoulder:
                return HumanBodyBone.LeftUpperArm;
            case HumanBodyBone.RightShoulder:
                return HumanBodyBone.RightUpperArm;
            case HumanBodyBone.LeftUpperArm:
                return HumanBodyBone.LeftLowerArm;
            case HumanBodyBone.RightUpperArm:
                return HumanBodyBone.RightLowerArm;
            case HumanBodyBone.LeftLowerArm:
                return HumanBodyBone.LeftHand;
            case HumanBodyBone.RightLowerArm:
                return HumanBodyBone.RightHand;
            default:
                return HumanBodyBone.Pelvis;
        }
    }

    /// <summary>
    /// Derives segment lengths from the measurements. Example: thigh pivots 0.2 apart at height
    /// 0.9, shoulderHeight 1.45 and totalHeight 1.8 give hip = 0.1 × 1.0473948 ≈ 0.1047, torso ≈
    /// (1.45 − 0.9 − 0.1047) / 0.922156 ≈ 0.4829, and head plus neck ≈ 1.8 − 0.9 − 0.1047 − 0.4829
    /// ≈ 0.3124.
    /// </summary>
    [IgnoreMember]
    private Body BodyHandle
    {
        get
        {
            AutoSize();

            float hip = Math.Abs(hipWidth_thighPivots) / 2f * 1.0473948f;
            float thighPivotHeight = Math.Abs(hipHeight_thighPivot);
            float torsoLength = (Math.Abs(shoulderHeight) - thighPivotHeight - hip) / 0.922156f;
            float headAndNeckLength = Math.Abs(totalHeight) - thighPivotHeight - hip - torsoLength;
            float manus = Math.Abs(manusLength);
            // Each arm gets half of the span beyond the shoulder width. UpperArm is that length
            // minus manusLength, and ForeArm is manusLength minus the hand length.
            float armLength = (Math.Abs(armSpan) - Math.Abs(shoulderWidth)) * 0.5f;
            float hand = Math.Abs(HandLength);
            float lowerLeg = Math.Abs(kneeHeight) - ActorProfileHelper.Relate(footLength, 0.256f, 0.075f);

            return new Body
            {
                HipWidth = Math.Abs(hipWidth_thighPivots),
                Hip = hip,
                Head = headAndNeckLength * 0.6017089f,
                Neck = headAndNeckLength * 0.39829114f,
                MiddleBack = torsoLength * 0.68541f,
                LowerBack = torsoLength * 0.31458998f,
                ShoulderBlade = Math.Abs(shoulderWidth) * 0.5f,
                UpperArm = armLength - manus,
                ForeArm = manus - hand,
                Hand = hand,
                ThighLength = thighPivotHeight - Math.Abs(kneeHeight),
                LowerLeg = lowerLeg,
                FootLength = Math.Abs(footLength),
                FootWidth = Math.Abs(footLength) * 0.25f,
                HandWidth = handWidth,
                Thumb = thumbLength,
                IndexFinger = indexFingerLength,
                RingFinger = ringFingerLength,
                PinkyFinger = pinkyFingerLength,
                Weight = weight
            };
        }
    }

    #endregion
    #region Subtypes
    /// <summary>
    /// The component's guid is its own path segment, and TotalPath joins it to the owning entity's
    /// path.
    /// </summary>
    [IgnoreMember] public string PathSegment => guid.ToString();

    [IgnoreMember] public string TotalPath => SerializedPropertyChange.BuildPath(entity.TotalPath, PathSegment);

    /// <summary>
    /// Groups one hand's five finger slots, from thumb to pinky, and applies their lengths
    /// together.
    /// </summary>
    private struct ScaleableHand
    {
        private const float DEFAULT_WIDTH = 0.0844909f;
        public ScaleableFingerBones[] fingers;

        public readonly void SetLength(float[] fingerlengths, float width)
        {
            // Width scale compares the requested width with the default width in world units.
            // Example: a width of 0.0844909 at hand lossy scale 1 gives 1.
            float widthScale = Math.Abs(width)/(DEFAULT_WIDTH*fingers[0].GetHandLossyScale()); //get width scale based on the default metacarpal positions and current hand size

            for(int i=0; i<fingers.Length; i++)
            {
                // The middle finger is skipped, so its length and spread stay as they are.
                if(i == 2) //Keep middle finger as is
                {
                    continue;
                }
                fingers[i].SetLength(Math.Abs(fingerlengths[i]), widthScale);
            }
        }
    }

    /// <summary>
    /// Holds the bone chain for one finger and the metacarpal's local pose at setup time, so
    /// SetLength can rescale the finger from those defaults.
    /// </summary>
    private struct ScaleableFingerBones
    {
        private readonly bool _isThumb;

        private readonly TransformComponent _hand;
        private readonly TransformComponent _metacarpal; /* This is our finger bone (most of the length).
        Literally the anatomical definition of the metacarpals also corresponds to where the skin is wrapped closer to the hand and the unique size variations*/
        private readonly TransformComponent _proximalPhalanx;
        private readonly TransformComponent _medialPhalanx; /* missing for the thumb*/
        private readonly TransformComponent _distalPhalanx;
        private readonly TransformComponent _fingerTip;

        public Vector3 defaultPosition; //Local default values
        public Quaternion defaultRotation;
        public float defaultLength;

        public readonly float GetHandLossyScale()
        {
            return _hand.lossyScale.X;
        }

        /// <summary>
        /// Follows first children down from the finger bone: three levels for the thumb, four for
        /// the others. The default length is the sum of the local offsets along that chain.
        /// </summary>
        public ScaleableFingerBones(TransformComponent finger, bool isThumb)
        {
            _isThumb = isThumb;
            _hand = finger.parent;
            _metacarpal = finger;
            defaultPosition = _metacarpal.localPosition; //Assumes Local.
            defaultRotation = _metacarpal.localRotation;
            float calculateLength = 0f;

            if (_isThumb) /* The thumb consists of 4 bones: the metacarpal bone, two anatomical sections of the phalanx bone and the tip*/
            {
                _proximalPhalanx = finger.entity.GetChild(0).transform;
                _distalPhalanx = _proximalPhalanx.entity.GetChild(0).transform;
                _fingerTip = _distalPhalanx.entity.GetChild(0).transform;
                _medialPhalanx = null;
                calculateLength = calculateLength + defaultPosition.Magnitude();
                calculateLength = calculateLength + _proximalPhalanx.localPosition.Magnitude();
                calculateLength = calculateLength + _distalPhalanx.localPosition.Magnitude();
                calculateLength = calculateLength + _fingerTip.localPosition.Magnitude();
            }
            else /* The finger consists of 5 bones: the metacarpal bone, three anatomical sections of the phalanx bone and the tip*/
            {
                _proximalPhalanx = finger.entity.GetChild(0).transform;
                _medialPhalanx = _proximalPhalanx.entity.GetChild(0).transform;
                _distalPhalanx = _medialPhalanx.entity.GetChild(0).transform;
                _fingerTip = _distalPhalanx.entity.GetChild(0).transform;
                //y is the only relevant axis of the metacarpal position
                calculateLength = calculateLength + Math.Abs(defaultPosition.Y);
                calculateLength = calculateLength + _proximalPhalanx.localPosition.Magnitude();
                calculateLength = calculateLength + _medialPhalanx.localPosition.Magnitude();
                calculateLength = calculateLength + _distalPhalanx.localPosition.Magnitude();
                calculateLength = calculateLength + _fingerTip.localPosition.Magnitude();
            }

            // GetAndInitHandAndFingerLengths later replaces this value with the fixed length for
            // the slot.
            defaultLength = calculateLength;
        }

        /// <summary>
        /// Overwrites all transform data of the given finger with the stored finger bones
        /// </summary>
        public void CopyTo(TransformComponent finger, bool isThumb)
        {
            // The hand's transform is copied as well as the finger chain. For a thumb the medial
            // bone is null, and CopyTransform returns without doing anything.
            CopyTransform(finger.parent, _hand);
            CopyTransform(finger, _metacarpal);

            TransformComponent proximal;
            TransformComponent distal;
            TransformComponent fingertip;
            TransformComponent medial;

            if (isThumb)
            {
                proximal = finger.entity.GetChild(0).transform;
                distal = proximal.entity.GetChild(0).transform;
                fingertip = distal.entity.GetChild(0).transform;
                medial = null;
            }
            else
            {
                proximal = finger.entity.GetChild(0).transform;
                medial  = proximal.entity.GetChild(0).transform;
                distal = medial.entity.GetChild(0).transform;
                fingertip = distal.entity.GetChild(0).transform;
            }
            CopyTransform(proximal, _proximalPhalanx);
            CopyTransform(distal, _distalPhalanx);
            CopyTransform(fingertip, _fingerTip);
            CopyTransform(medial, _medialPhalanx);
        }
        /// <summary>
        /// Copies local scale, position and rotation, and does nothing if either side is null.
        /// </summary>
        private readonly void CopyTransform(TransformComponent dst, TransformComponent src)
        {
            if (dst == null || src == null)
            {
                return;
            }

            dst.localScale = src.localScale;
            dst.localPosition = src.localPosition;
            dst.localRotation = src.localRotation;
        }

        public readonly void SetMetacarpalLocalScale(Vector3 localScale)
        {
            _metacarpal.localScale = localScale;
        }

        public readonly void SetMetacarpalLocalRotation(Quaternion localRotation)
        {
            _metacarpal.localRotation = localRotation;
        }

        public readonly void SetProximalPhalanxLocalScale(Vector3 localScale)
        {
            _proximalPhalanx.localScale = localScale;
        }

        public readonly void SetProximalPhalanxRotation(Quaternion rotation)
        {
            _proximalPhalanx.rotation = rotation;
        }

        /// <summary>
        /// Forward is the hand's Y axis in world space. Up is the cross product of the metacarpal's
        /// X axis with that forward axis. The result looks along up with forward as its up
        /// direction.
        /// </summary>
        private readonly Quaternion fingerRotation(Quaternion handRotation, Quaternion metacarpalRotation)
        {
            Vector3 forward = handRotation.MultiplyWithVector(Vector3.UnitY);
            Vector3 up = Vector3.Cross(
                metacarpalRotation.MultiplyWithVector(Vector3.UnitX),
                forward
            );
            return QuaternionExtensions.LookRotation(
                up,
                forward
            );
        }
        /// <summary>
        /// Scale is the new length over the default length in world units. Example: default 0.18,
        /// lossy scale 1 and a new length of 0.2 give about 1.111.
        /// </summary>
        public readonly void SetLength(float newlength, float widthscale)
        {
            float startLength = GetHandLossyScale() * defaultLength; /* compensate for the lossy scale of the hand */
            float scale = 1f/startLength*newlength;
            // The width scale spreads the metacarpal from its default place across the hand; Y,
            // the length axis, is kept.
            _metacarpal.localPosition = new Vector3(defaultPosition.X * widthscale, defaultPosition.Y, defaultPosition.Z * widthscale);
            //Set finger scale to scale by length diff
            SetMetacarpalLocalScale(Vector3.One*scale);
            // The proximal bone goes back to unit scale, so the metacarpal scale is the only one
            // set on the chain here.
            SetProximalPhalanxLocalScale(Vector3.One);
            // Sets a world rotation taken from the hand and the metacarpal.
            SetProximalPhalanxRotation(fingerRotation(_hand.rotation, _metacarpal.rotation));
        }
    }

        /// <summary>
        /// Pairs a skeleton bone with its measured endpoint and target length. As a struct in an
        /// array, it must be changed in place through the array element.
        /// </summary>
        private struct ScalableBone
    {
        public Vector3 Endpoint;
        public float Length;
        public bool NeverScale;
        private TransformComponent _bone;
        public readonly bool IsValid() { return _bone != null; }

        public void SetPairedBone(TransformComponent bone)
        {
            _bone = bone;
        }
        public readonly TransformComponent GetPairedBone() { return _bone; }
        public readonly Vector3 GetPosition() { return _bone.position; }
        public readonly Vector3 TransformPoint(Vector3 point)
        {
            return _bone.TransformPoint(point);
        }
        public readonly Vector3 InverseTransformPoint(Vector3 point)
        {
            return _bone.InverseTransformPoint(point);
        }
        public readonly Vector3 TransformVector(Vector3 v)
        {
            return _bone.TransformVector(v);
        }
        public readonly Vector3 InverseTransformVector(Vector3 v)
        {
            return _bone.InverseTransformVector(v);
        }

        public readonly void SetLocalPosition(Vector3 position)
        {
            _bone.localPosition = position;
        }
        public readonly void SetLocalScale(Vector3 localScale)
        {
            _bone.localScale = localScale;
        }
        /// <summary>
        /// Copies local position and scale but not rotation.
        /// </summary>
        public readonly void CopyTo(TransformComponent otherBone)
        {
            otherBone.localPosition = _bone.localPosition;
            otherBone.localScale = _bone.localScale;
        }
    }

    /// <summary>
    /// A plain container for the segment lengths produced by BodyHandle. MiddleFinger returns the
    /// same value as Hand.
    /// </summary>
    private struct Body
    {
        public float Head;
        public float Neck;
        public float MiddleBack;
        public float ShoulderBlade;
        public float UpperArm;
        public float ForeArm;
        public float Hand;
        public float LowerBack;
        public float Hip;

        public float HipWidth;
        public float ThighLength;
        public float LowerLeg;
        public float FootLength;
        public float FootWidth;

        public float HandWidth;
        public float Thumb;
        public float IndexFinger;
        public float MiddleFinger => Hand;
        public float RingFinger;
        public float PinkyFinger;

        public float Weight;
    }
    #endregion
}
}
