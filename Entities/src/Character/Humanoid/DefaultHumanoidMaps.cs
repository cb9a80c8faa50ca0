/*
 * Provides ready-made HumanoidCharacterBoneMap presets. Each preset pairs
 * EntityTypes.Animation.HumanBodyBone keys with the transform names that one skeleton naming
 * convention uses for those bones. Every method is a factory with no inputs. It builds a new
 * Dictionary from a collection initializer and passes it, with a NameMatchingPattern value, to the
 * HumanoidCharacterBoneMap constructor. No state is kept between methods or between calls, and no
 * call order is required. Three presets pass Exact and four pass Post. How names are compared
 * under either pattern is decided inside HumanoidCharacterBoneMap. Presets range from 21 body-only
 * entries to 68 entries that include fingers and roll bones.
 */
using EntityTypes.Animation;
using System.Collections.Generic;

namespace Entities.Character.Humanoid
{
    /// <summary>
    /// The class has no fields, so each method's result depends only on the literals written inside
    /// it. Every call returns a brand-new HumanoidCharacterBoneMap built from a brand-new
    /// Dictionary, so no dictionary instance is shared between two calls. To add a preset, add
    /// another method of the same shape. Choose the NameMatchingPattern deliberately, because the
    /// presets here differ in that argument as well as in their names. Keys are written with the
    /// full EntityTypes.Animation prefix throughout, so new entries can follow the same form.
    /// </summary>
    public static class DefaultHumanoidMaps
    {
        /// <summary>
        /// Builds a 60-entry preset with no roll bones and no MiddleChest key. It has six keys from
        /// Hips to Head (UpperChest is the third spine bone), sixteen limb keys, and nineteen
        /// finger keys per hand. Limb names use the Arm/ForeArm/UpLeg/Leg/ToeBase scheme, for
        /// example LeftUpperLeg → "LeftUpLeg" and LeftLowerLeg → "LeftLeg". The next preset repeats
        /// nearly all of these names. If a name changes here, check whether it should change there
        /// too.
        /// </summary>
        public static HumanoidCharacterBoneMap GetMotionLibraryDefaultMap()
        {
            // Passes Exact as the matching pattern. Spine names count from the second spine bone:
            // Spine → "Spine", Chest → "Spine1", UpperChest → "Spine2". For index to pinky, the
            // first segment gets an "In" name and later segments are numbered one lower than the
            // key. For example, LeftHandIndex1 → "LeftInHandIndex" and LeftHandIndex2 →
            // "LeftHandIndex1". Thumb digits match their keys (Thumb1 → "...Thumb1"). The
            // initializer calls Dictionary.Add for each pair, so a repeated key throws
            // ArgumentException when this method runs, not when it compiles.
            return new HumanoidCharacterBoneMap(HumanoidCharacterBoneMap.NameMatchingPattern.Exact,
                new Dictionary<EntityTypes.Animation.HumanBodyBone, string>()
                {
                    { EntityTypes.Animation.HumanBodyBone.Hips, "Hips" },
                    { EntityTypes.Animation.HumanBodyBone.Spine, "Spine" },
                    { EntityTypes.Animation.HumanBodyBone.Chest, "Spine1" },
                    { EntityTypes.Animation.HumanBodyBone.UpperChest, "Spine2" },
                    { EntityTypes.Animation.HumanBodyBone.Neck, "Neck" },
                    { EntityTypes.Animation.HumanBodyBone.Head, "Head" },
                    { EntityTypes.Animation.HumanBodyBone.LeftShoulder, "LeftShoulder" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperArm, "LeftArm" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerArm, "LeftForeArm" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHand, "LeftHand" },
                    { EntityTypes.Animation.HumanBodyBone.RightShoulder, "RightShoulder" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperArm, "RightArm" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerArm, "RightForeArm" },
                    { EntityTypes.Animation.HumanBodyBone.RightHand, "RightHand" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperLeg, "LeftUpLeg" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerLeg, "LeftLeg" },
                    { EntityTypes.Animation.HumanBodyBone.LeftFoot, "LeftFoot" },
                    { EntityTypes.Animation.HumanBodyBone.LeftToes, "LeftToeBase" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperLeg, "RightUpLeg" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerLeg, "RightLeg" },
                    { EntityTypes.Animation.HumanBodyBone.RightFoot, "RightFoot" },
                    { EntityTypes.Animation.HumanBodyBone.RightToes, "RightToeBase" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandThumb1, "LeftHandThumb1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandThumb2, "LeftHandThumb2" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandThumb3, "LeftHandThumb3" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex1, "LeftInHandIndex" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex2, "LeftHandIndex1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex3, "LeftHandIndex2" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex4, "LeftHandIndex3" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle1, "LeftInHandMiddle" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle2, "LeftHandMiddle1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle3, "LeftHandMiddle2" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle4, "LeftHandMiddle3" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing1, "LeftInHandRing" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing2, "LeftHandRing1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing3, "LeftHandRing2" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing4, "LeftHandRing3" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky1, "LeftInHandPinky" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky2, "LeftHandPinky1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky3, "LeftHandPinky2" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky4, "LeftHandPinky3" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandThumb1, "RightHandThumb1" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandThumb2, "RightHandThumb2" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandThumb3, "RightHandThumb3" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex1, "RightInHandIndex" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex2, "RightHandIndex1" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex3, "RightHandIndex2" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex4, "RightHandIndex3" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle1, "RightInHandMiddle" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle2, "RightHandMiddle1" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle3, "RightHandMiddle2" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle4, "RightHandMiddle3" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing1, "RightInHandRing" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing2, "RightHandRing1" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing3, "RightHandRing2" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing4, "RightHandRing3" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky1, "RightInHandPinky" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky2, "RightHandPinky1" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky3, "RightHandPinky2" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky4, "RightHandPinky3" },
                });
        }

        /// <summary>
        /// Builds a 68-entry preset. Its first 60 entries repeat the previous preset's names, with
        /// one key change: "Spine2" is stored under MiddleChest instead of UpperChest, and
        /// UpperChest has no entry here. Eight roll keys are then added, one for each upper and
        /// lower arm and leg. Code that looks up UpperChest in this preset finds no key, while
        /// MiddleChest is present. This is the reverse of the previous preset.
        /// </summary>
        public static HumanoidCharacterBoneMap GetHumanIKDefaultMap()
        {
            // Passes Post as the matching pattern, unlike the Exact pattern of the previous preset
            // that shares most of these names. Each roll name is "Leaf" followed by the name this
            // same dictionary gives the roll bone's parent, plus "Roll1". For example,
            // LeftLowerArm → "LeftForeArm", so LeftLowerArmRoll1 → "LeafLeftForeArmRoll1".
            // LeftUpperLeg → "LeftUpLeg", so LeftUpperLegRoll1 → "LeafLeftUpLegRoll1". When a limb
            // name changes, the matching roll name needs the same change to keep this pattern.
            return new HumanoidCharacterBoneMap(HumanoidCharacterBoneMap.NameMatchingPattern.Post,
                new Dictionary<EntityTypes.Animation.HumanBodyBone, string>()
                {
                    { EntityTypes.Animation.HumanBodyBone.Hips, "Hips" },
                    { EntityTypes.Animation.HumanBodyBone.Spine, "Spine" },
                    { EntityTypes.Animation.HumanBodyBone.Chest, "Spine1" },
                    { EntityTypes.Animation.HumanBodyBone.MiddleChest, "Spine2" },
                    { EntityTypes.Animation.HumanBodyBone.Neck, "Neck" },
                    { EntityTypes.Animation.HumanBodyBone.Head, "Head" },
                    { EntityTypes.Animation.HumanBodyBone.LeftShoulder, "LeftShoulder" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperArm, "LeftArm" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerArm, "LeftForeArm" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHand, "LeftHand" },
                    { EntityTypes.Animation.HumanBodyBone.RightShoulder, "RightShoulder" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperArm, "RightArm" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerArm, "RightForeArm" },
                    { EntityTypes.Animation.HumanBodyBone.RightHand, "RightHand" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperLeg, "LeftUpLeg" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerLeg, "LeftLeg" },
                    { EntityTypes.Animation.HumanBodyBone.LeftFoot, "LeftFoot" },
                    { EntityTypes.Animation.HumanBodyBone.LeftToes, "LeftToeBase" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperLeg, "RightUpLeg" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerLeg, "RightLeg" },
                    { EntityTypes.Animation.HumanBodyBone.RightFoot, "RightFoot" },
                    { EntityTypes.Animation.HumanBodyBone.RightToes, "RightToeBase" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandThumb1, "LeftHandThumb1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandThumb2, "LeftHandThumb2" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandThumb3, "LeftHandThumb3" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex1, "LeftInHandIndex" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex2, "LeftHandIndex1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex3, "LeftHandIndex2" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex4, "LeftHandIndex3" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle1, "LeftInHandMiddle" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle2, "LeftHandMiddle1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle3, "LeftHandMiddle2" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle4, "LeftHandMiddle3" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing1, "LeftInHandRing" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing2, "LeftHandRing1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing3, "LeftHandRing2" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing4, "LeftHandRing3" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky1, "LeftInHandPinky" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky2, "LeftHandPinky1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky3, "LeftHandPinky2" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky4, "LeftHandPinky3" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandThumb1, "RightHandThumb1" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandThumb2, "RightHandThumb2" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandThumb3, "RightHandThumb3" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex1, "RightInHandIndex" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex2, "RightHandIndex1" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex3, "RightHandIndex2" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex4, "RightHandIndex3" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle1, "RightInHandMiddle" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle2, "RightHandMiddle1" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle3, "RightHandMiddle2" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle4, "RightHandMiddle3" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing1, "RightInHandRing" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing2, "RightHandRing1" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing3, "RightHandRing2" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing4, "RightHandRing3" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky1, "RightInHandPinky" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky2, "RightHandPinky1" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky3, "RightHandPinky2" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky4, "RightHandPinky3" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperArmRoll1, "LeafLeftArmRoll1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerArmRoll1, "LeafLeftForeArmRoll1" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperArmRoll1, "LeafRightArmRoll1" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerArmRoll1, "LeafRightForeArmRoll1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperLegRoll1, "LeafLeftUpLegRoll1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerLegRoll1, "LeafLeftLegRoll1" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperLegRoll1, "LeafRightUpLegRoll1" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerLegRoll1, "LeafRightLegRoll1" },
                });
        }

        /// <summary>
        /// Builds a 61-entry preset with no roll bones. It is the only preset here that fills both
        /// MiddleChest and UpperChest, with five spine keys numbered in order: Spine → "Spine1",
        /// Chest → "Spine2", MiddleChest → "Spine3", UpperChest → "Spine4". Legs use anatomical
        /// words rather than Up/Leg names: LeftUpperLeg → "LeftThigh", LeftLowerLeg → "LeftShin",
        /// LeftToes → "LeftToe". Arm names match the first two presets (LeftUpperArm → "LeftArm",
        /// LeftLowerArm → "LeftForeArm").
        /// </summary>
        public static HumanoidCharacterBoneMap GetJalvorixDefaultMap()
        {
            // Passes Exact as the matching pattern. Fingers are named by side, a finger digit from
            // 1 for the thumb to 5 for the pinky, and a segment word. Thumbs have three keys,
            // mapped to Metacarpal, Proximal and Distal with no Medial. Other fingers have four
            // keys, mapped to Metacarpal, Proximal, Medial and Distal. For example, LeftHandThumb2
            // → "LeftFinger1Proximal" and LeftHandThumb3 → "LeftFinger1Distal". LeftHandIndex3 →
            // "LeftFinger2Medial" and RightHandPinky4 → "RightFinger5Distal".
            return new HumanoidCharacterBoneMap(HumanoidCharacterBoneMap.NameMatchingPattern.Exact,
                new Dictionary<EntityTypes.Animation.HumanBodyBone, string>()
                {
                    { EntityTypes.Animation.HumanBodyBone.Hips, "Hips" },
                    { EntityTypes.Animation.HumanBodyBone.Spine, "Spine1" },
                    { EntityTypes.Animation.HumanBodyBone.Chest, "Spine2" },
                    { EntityTypes.Animation.HumanBodyBone.MiddleChest, "Spine3" },
                    { EntityTypes.Animation.HumanBodyBone.UpperChest, "Spine4" },
                    { EntityTypes.Animation.HumanBodyBone.Neck, "Neck" },
                    { EntityTypes.Animation.HumanBodyBone.Head, "Head" },
                    { EntityTypes.Animation.HumanBodyBone.LeftShoulder, "LeftShoulder" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperArm, "LeftArm" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerArm, "LeftForeArm" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHand, "LeftHand" },
                    { EntityTypes.Animation.HumanBodyBone.RightShoulder, "RightShoulder" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperArm, "RightArm" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerArm, "RightForeArm" },
                    { EntityTypes.Animation.HumanBodyBone.RightHand, "RightHand" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperLeg, "LeftThigh" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerLeg, "LeftShin" },
                    { EntityTypes.Animation.HumanBodyBone.LeftFoot, "LeftFoot" },
                    { EntityTypes.Animation.HumanBodyBone.LeftToes, "LeftToe" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperLeg, "RightThigh" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerLeg, "RightShin" },
                    { EntityTypes.Animation.HumanBodyBone.RightFoot, "RightFoot" },
                    { EntityTypes.Animation.HumanBodyBone.RightToes, "RightToe" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandThumb1, "LeftFinger1Metacarpal" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandThumb2, "LeftFinger1Proximal" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandThumb3, "LeftFinger1Distal" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex1, "LeftFinger2Metacarpal" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex2, "LeftFinger2Proximal" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex3, "LeftFinger2Medial" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex4, "LeftFinger2Distal" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle1, "LeftFinger3Metacarpal" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle2, "LeftFinger3Proximal" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle3, "LeftFinger3Medial" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle4, "LeftFinger3Distal" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing1, "LeftFinger4Metacarpal" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing2, "LeftFinger4Proximal" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing3, "LeftFinger4Medial" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing4, "LeftFinger4Distal" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky1, "LeftFinger5Metacarpal" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky2, "LeftFinger5Proximal" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky3, "LeftFinger5Medial" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky4, "LeftFinger5Distal" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandThumb1, "RightFinger1Metacarpal" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandThumb2, "RightFinger1Proximal" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandThumb3, "RightFinger1Distal" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex1, "RightFinger2Metacarpal" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex2, "RightFinger2Proximal" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex3, "RightFinger2Medial" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex4, "RightFinger2Distal" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle1, "RightFinger3Metacarpal" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle2, "RightFinger3Proximal" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle3, "RightFinger3Medial" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle4, "RightFinger3Distal" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing1, "RightFinger4Metacarpal" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing2, "RightFinger4Proximal" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing3, "RightFinger4Medial" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing4, "RightFinger4Distal" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky1, "RightFinger5Metacarpal" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky2, "RightFinger5Proximal" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky3, "RightFinger5Medial" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky4, "RightFinger5Distal" },
                });
        }

        /// <summary>
        /// Builds the smallest preset, with 21 entries and no Chest, MiddleChest, finger or roll
        /// keys. Lookups for those bones find no key in this map. Names describe joints rather than
        /// segments, so each limb key takes the name of the joint at its start. LeftLowerArm →
        /// "LeftElbow", LeftHand → "LeftWrist", LeftLowerLeg → "LeftKnee" and LeftFoot →
        /// "LeftAnkle". As a result, the string "LeftFoot" belongs to the LeftToes key here, while
        /// the other presets that use "LeftFoot" store it under LeftFoot.
        /// </summary>
        public static HumanoidCharacterBoneMap GetKinectDefaultMap()
        {
            // Passes Exact as the matching pattern. Letter case varies between entries and is kept
            // as written. Hips → "Pelvis" and Head → "Head" start upper-case. Spine →
            // "spineNaval", Neck → "neck", LeftShoulder → "leftClavicle" and LeftUpperArm →
            // "leftShoulder" start lower-case. The right-side counterparts "RightClavicle" and
            // "RightShoulder" start upper-case. Whether case matters under Exact is decided inside
            // HumanoidCharacterBoneMap, so copy these strings character for character. Here
            // "Shoulder" names the UpperArm key while the Shoulder key gets "Clavicle".
            return new HumanoidCharacterBoneMap(HumanoidCharacterBoneMap.NameMatchingPattern.Exact,
                new Dictionary<EntityTypes.Animation.HumanBodyBone, string>()
                {
                    { EntityTypes.Animation.HumanBodyBone.Hips, "Pelvis" },
                    { EntityTypes.Animation.HumanBodyBone.Spine, "spineNaval" },
                    { EntityTypes.Animation.HumanBodyBone.UpperChest, "spineChest" },
                    { EntityTypes.Animation.HumanBodyBone.Neck, "neck" },
                    { EntityTypes.Animation.HumanBodyBone.Head, "Head" },
                    { EntityTypes.Animation.HumanBodyBone.LeftShoulder, "leftClavicle" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperArm, "leftShoulder" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerArm, "LeftElbow" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHand, "LeftWrist" },
                    { EntityTypes.Animation.HumanBodyBone.RightShoulder, "RightClavicle" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperArm, "RightShoulder" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerArm, "RightElbow" },
                    { EntityTypes.Animation.HumanBodyBone.RightHand, "RightWrist" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperLeg, "LeftHip" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerLeg, "LeftKnee" },
                    { EntityTypes.Animation.HumanBodyBone.LeftFoot, "LeftAnkle" },
                    { EntityTypes.Animation.HumanBodyBone.LeftToes, "LeftFoot" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperLeg, "RightHip" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerLeg, "RightKnee" },
                    { EntityTypes.Animation.HumanBodyBone.RightFoot, "RightAnkle" },
                    { EntityTypes.Animation.HumanBodyBone.RightToes, "RightFoot" },
                });
        }


        /// <summary>
        /// Builds a 68-entry preset of lower-case snake_case names. The side is given by an "_l" or
        /// "_r" suffix rather than a prefix, for example LeftHand → "hand_l" and RightHand →
        /// "hand_r". Chains are numbered with two digits: Spine → "spine_01" through UpperChest →
        /// "spine_03", and Neck → "neck_01". There is no MiddleChest key. Toes map to "ball_l" and
        /// "ball_r". The eight roll keys map to twist bones, for example LeftUpperArmRoll1 →
        /// "upperarm_twist_01_l" and RightLowerLegRoll1 → "calf_twist_01_r".
        /// </summary>
        public static HumanoidCharacterBoneMap GetUEDefaultMap()
        {
            // Passes Post as the matching pattern. Index to pinky start with a metacarpal name,
            // and the remaining three keys count from 01. For example, LeftHandIndex1 →
            // "index_metacarpal_l", LeftHandIndex2 → "index_01_l" and LeftHandIndex4 →
            // "index_03_l". Thumbs have no metacarpal entry, so their digits equal the key digit:
            // LeftHandThumb1 → "thumb_01_l" and LeftHandThumb3 → "thumb_03_l". The segment digit
            // sits before the side suffix, so a right-hand copy of a left entry changes only the
            // final letter.
            return new HumanoidCharacterBoneMap(HumanoidCharacterBoneMap.NameMatchingPattern.Post,
                new Dictionary<EntityTypes.Animation.HumanBodyBone, string>()
                {
                    { EntityTypes.Animation.HumanBodyBone.Hips, "pelvis" },
                    { EntityTypes.Animation.HumanBodyBone.Spine, "spine_01" },
                    { EntityTypes.Animation.HumanBodyBone.Chest, "spine_02" },
                    { EntityTypes.Animation.HumanBodyBone.UpperChest, "spine_03" },
                    { EntityTypes.Animation.HumanBodyBone.Neck, "neck_01" },
                    { EntityTypes.Animation.HumanBodyBone.Head, "head" },
                    { EntityTypes.Animation.HumanBodyBone.LeftShoulder, "clavicle_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperArm, "upperarm_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerArm, "lowerarm_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHand, "hand_l" },
                    { EntityTypes.Animation.HumanBodyBone.RightShoulder, "clavicle_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperArm, "upperarm_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerArm, "lowerarm_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHand, "hand_r" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperLeg, "thigh_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerLeg, "calf_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftFoot, "foot_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftToes, "ball_l" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperLeg, "thigh_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerLeg, "calf_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightFoot, "foot_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightToes, "ball_r" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandThumb1, "thumb_01_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandThumb2, "thumb_02_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandThumb3, "thumb_03_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex1, "index_metacarpal_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex2, "index_01_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex3, "index_02_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex4, "index_03_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle1, "middle_metacarpal_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle2, "middle_01_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle3, "middle_02_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle4, "middle_03_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing1, "ring_metacarpal_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing2, "ring_01_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing3, "ring_02_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing4, "ring_03_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky1, "pinky_metacarpal_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky2, "pinky_01_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky3, "pinky_02_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky4, "pinky_03_l" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandThumb1, "thumb_01_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandThumb2, "thumb_02_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandThumb3, "thumb_03_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex1, "index_metacarpal_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex2, "index_01_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex3, "index_02_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex4, "index_03_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle1, "middle_metacarpal_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle2, "middle_01_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle3, "middle_02_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle4, "middle_03_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing1, "ring_metacarpal_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing2, "ring_01_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing3, "ring_02_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing4, "ring_03_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky1, "pinky_metacarpal_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky2, "pinky_01_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky3, "pinky_02_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky4, "pinky_03_r" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperArmRoll1, "upperarm_twist_01_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerArmRoll1, "lowerarm_twist_01_l" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperArmRoll1, "upperarm_twist_01_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerArmRoll1, "lowerarm_twist_01_r" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperLegRoll1, "thigh_twist_01_l" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerLegRoll1, "calf_twist_01_l" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperLegRoll1, "thigh_twist_01_r" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerLegRoll1, "calf_twist_01_r" },
                });
        }

        /// <summary>
        /// Builds a 68-entry preset in which every name starts with "CC_", and most put the side as
        /// a single letter after "CC_Base_". For example, LeftHand → "CC_Base_L_Hand" and RightFoot
        /// → "CC_Base_R_Foot". Torso names do not follow the numbering of the other presets. Spine
        /// → "CC_Base_Waist", Chest → "CC_Base_Spine01", UpperChest → "CC_Base_Spine02" and Neck →
        /// "CC_Base_NeckTwist01". There is no MiddleChest key. Roll keys map to "Twist01" names,
        /// for example LeftUpperArmRoll1 → "CC_Base_L_UpperarmTwist01".
        /// </summary>
        public static HumanoidCharacterBoneMap GetAccuRigDefaultMap()
        {
            // Passes Post as the matching pattern. The first segment of index, middle, ring and
            // pinky uses a different prefix and digit 0, while later segments use "CC_Base_" and
            // count from 1. For example, LeftHandMiddle1 → "CC_Unknown_L_Middle0", but
            // LeftHandMiddle2 → "CC_Base_L_Mid1". The finger word also shortens from "Middle" to
            // "Mid" there. Thumbs have no digit-0 entry, so LeftHandThumb1 → "CC_Base_L_Thumb1".
            // Keep both prefixes and both finger words exactly as written when editing.
            return new HumanoidCharacterBoneMap(HumanoidCharacterBoneMap.NameMatchingPattern.Post,
                new Dictionary<EntityTypes.Animation.HumanBodyBone, string>()
                {
                    { EntityTypes.Animation.HumanBodyBone.Hips, "CC_Base_Hip" },
                    { EntityTypes.Animation.HumanBodyBone.Spine, "CC_Base_Waist" },
                    { EntityTypes.Animation.HumanBodyBone.Chest, "CC_Base_Spine01" },
                    { EntityTypes.Animation.HumanBodyBone.UpperChest, "CC_Base_Spine02" },
                    { EntityTypes.Animation.HumanBodyBone.Neck, "CC_Base_NeckTwist01" },
                    { EntityTypes.Animation.HumanBodyBone.Head, "CC_Base_Head" },
                    { EntityTypes.Animation.HumanBodyBone.LeftShoulder, "CC_Base_L_Clavicle" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperArm, "CC_Base_L_Upperarm" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerArm, "CC_Base_L_Forearm" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHand, "CC_Base_L_Hand" },
                    { EntityTypes.Animation.HumanBodyBone.RightShoulder, "CC_Base_R_Clavicle" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperArm, "CC_Base_R_Upperarm" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerArm, "CC_Base_R_Forearm" },
                    { EntityTypes.Animation.HumanBodyBone.RightHand, "CC_Base_R_Hand" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperLeg, "CC_Base_L_Thigh" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerLeg, "CC_Base_L_Calf" },
                    { EntityTypes.Animation.HumanBodyBone.LeftFoot, "CC_Base_L_Foot" },
                    { EntityTypes.Animation.HumanBodyBone.LeftToes, "CC_Base_L_ToeBase" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperLeg, "CC_Base_R_Thigh" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerLeg, "CC_Base_R_Calf" },
                    { EntityTypes.Animation.HumanBodyBone.RightFoot, "CC_Base_R_Foot" },
                    { EntityTypes.Animation.HumanBodyBone.RightToes, "CC_Base_R_ToeBase" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandThumb1, "CC_Base_L_Thumb1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandThumb2, "CC_Base_L_Thumb2" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandThumb3, "CC_Base_L_Thumb3" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex1, "CC_Unknown_L_Index0" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex2, "CC_Base_L_Index1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex3, "CC_Base_L_Index2" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex4, "CC_Base_L_Index3" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle1, "CC_Unknown_L_Middle0" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle2, "CC_Base_L_Mid1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle3, "CC_Base_L_Mid2" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle4, "CC_Base_L_Mid3" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing1, "CC_Unknown_L_Ring0" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing2, "CC_Base_L_Ring1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing3, "CC_Base_L_Ring2" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing4, "CC_Base_L_Ring3" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky1, "CC_Unknown_L_Pinky0" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky2, "CC_Base_L_Pinky1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky3, "CC_Base_L_Pinky2" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky4, "CC_Base_L_Pinky3" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandThumb1, "CC_Base_R_Thumb1" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandThumb2, "CC_Base_R_Thumb2" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandThumb3, "CC_Base_R_Thumb3" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex1, "CC_Unknown_R_Index0" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex2, "CC_Base_R_Index1" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex3, "CC_Base_R_Index2" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex4, "CC_Base_R_Index3" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle1, "CC_Unknown_R_Middle0" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle2, "CC_Base_R_Mid1" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle3, "CC_Base_R_Mid2" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle4, "CC_Base_R_Mid3" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing1, "CC_Unknown_R_Ring0" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing2, "CC_Base_R_Ring1" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing3, "CC_Base_R_Ring2" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing4, "CC_Base_R_Ring3" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky1, "CC_Unknown_R_Pinky0" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky2, "CC_Base_R_Pinky1" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky3, "CC_Base_R_Pinky2" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky4, "CC_Base_R_Pinky3" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperArmRoll1, "CC_Base_L_UpperarmTwist01" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerArmRoll1, "CC_Base_L_ForearmTwist01" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperArmRoll1, "CC_Base_R_UpperarmTwist01" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerArmRoll1, "CC_Base_R_ForearmTwist01" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperLegRoll1, "CC_Base_L_ThighTwist01" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerLegRoll1, "CC_Base_L_CalfTwist01" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperLegRoll1, "CC_Base_R_ThighTwist01" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerLegRoll1, "CC_Base_R_CalfTwist01" },
                });
        }

        /// <summary>
        /// Builds a 68-entry preset in which 17 keys are mapped to an empty string instead of being
        /// left out. These are Chest, the first segment of index, middle, ring and pinky on each
        /// hand, and all eight roll keys. Because they are present, Dictionary lookups such as
        /// ContainsKey report them, unlike the missing keys of the 21-entry preset. What
        /// HumanoidCharacterBoneMap does with an empty name is decided in that class. Removing an
        /// entry or filling it in changes what callers see for that bone.
        /// </summary>
        public static HumanoidCharacterBoneMap GetBipedDefaultMap()
        {
            // Passes Post as the matching pattern. Names are joint-based and shifted, as in the
            // 21-entry preset: LeftShoulder → "LeftCollar", LeftUpperArm → "LeftShoulder",
            // LeftLowerArm → "LeftElbow". The spine skips Chest, so Spine → "Chest" and UpperChest
            // → "Chest2". Finger names append a finger digit from 0 for the thumb to 4 for the
            // pinky, then a segment digit from 1 that is absent on the first named segment. For
            // example, LeftHandThumb1 → "LeftFinger0", LeftHandThumb3 → "LeftFinger02",
            // LeftHandIndex2 → "LeftFinger1" and LeftHandIndex4 → "LeftFinger12".
            return new HumanoidCharacterBoneMap(HumanoidCharacterBoneMap.NameMatchingPattern.Post,
                new Dictionary<EntityTypes.Animation.HumanBodyBone, string>()
                {
                    { EntityTypes.Animation.HumanBodyBone.Hips, "Hips" },
                    { EntityTypes.Animation.HumanBodyBone.Spine, "Chest" },
                    { EntityTypes.Animation.HumanBodyBone.Chest, "" },
                    { EntityTypes.Animation.HumanBodyBone.UpperChest, "Chest2" },
                    { EntityTypes.Animation.HumanBodyBone.Neck, "Neck" },
                    { EntityTypes.Animation.HumanBodyBone.Head, "Head" },
                    { EntityTypes.Animation.HumanBodyBone.LeftShoulder, "LeftCollar" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperArm, "LeftShoulder" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerArm, "LeftElbow" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHand, "LeftWrist" },
                    { EntityTypes.Animation.HumanBodyBone.RightShoulder, "RightCollar" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperArm, "RightShoulder" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerArm, "RightElbow" },
                    { EntityTypes.Animation.HumanBodyBone.RightHand, "RightWrist" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperLeg, "LeftHip" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerLeg, "LeftKnee" },
                    { EntityTypes.Animation.HumanBodyBone.LeftFoot, "LeftAnkle" },
                    { EntityTypes.Animation.HumanBodyBone.LeftToes, "LeftToe" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperLeg, "RightHip" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerLeg, "RightKnee" },
                    { EntityTypes.Animation.HumanBodyBone.RightFoot, "RightAnkle" },
                    { EntityTypes.Animation.HumanBodyBone.RightToes, "RightToe" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandThumb1, "LeftFinger0" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandThumb2, "LeftFinger01" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandThumb3, "LeftFinger02" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex1, "" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex2, "LeftFinger1" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex3, "LeftFinger11" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandIndex4, "LeftFinger12" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle1, "" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle2, "LeftFinger2" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle3, "LeftFinger21" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandMiddle4, "LeftFinger22" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing1, "" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing2, "LeftFinger3" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing3, "LeftFinger31" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandRing4, "LeftFinger32" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky1, "" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky2, "LeftFinger4" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky3, "LeftFinger41" },
                    { EntityTypes.Animation.HumanBodyBone.LeftHandPinky4, "LeftFinger42" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandThumb1, "RightFinger0" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandThumb2, "RightFinger01" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandThumb3, "RightFinger02" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex1, "" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex2, "RightFinger1" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex3, "RightFinger11" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandIndex4, "RightFinger12" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle1, "" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle2, "RightFinger2" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle3, "RightFinger21" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandMiddle4, "RightFinger22" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing1, "" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing2, "RightFinger3" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing3, "RightFinger31" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandRing4, "RightFinger32" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky1, "" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky2, "RightFinger4" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky3, "RightFinger41" },
                    { EntityTypes.Animation.HumanBodyBone.RightHandPinky4, "RightFinger42" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperArmRoll1, "" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerArmRoll1, "" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperArmRoll1, "" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerArmRoll1, "" },
                    { EntityTypes.Animation.HumanBodyBone.LeftUpperLegRoll1, "" },
                    { EntityTypes.Animation.HumanBodyBone.LeftLowerLegRoll1, "" },
                    { EntityTypes.Animation.HumanBodyBone.RightUpperLegRoll1, "" },
                    { EntityTypes.Animation.HumanBodyBone.RightLowerLegRoll1, "" },
                });
        }


    }


}
