/*
 * Builds a bone map for characters whose entity hierarchy follows the bone naming in the Bones
 * enum, then copies that map onto a humanoid component. GetNewView finds the pelvis and an
 * optional name prefix, walks the entities from the pelvis, and records each entity whose name
 * equals a prefixed bone name in the view's map. It returns the view marked invalid if no pelvis
 * is found or a bone name appears twice. ApplyRepresentation must be called afterwards on that
 * view; it translates each mapped bone into a HumanBodyBone reference on the nearest
 * HumanoidComponent above the hierarchy. The view's validity flag only ever changes from true to
 * false.
 */
using Entities.Components;
using Entities.Enumerators;
using System;
using System.Collections.Generic;

namespace Entities.Character.Humanoid.CharacterRepresentation
{
    /// <summary>
    /// Holds no instance state; every call to GetNewView builds a fresh view, and the only shared
    /// data is the static array of enum values, which is read-only after type initialisation.
    /// </summary>
    public class UnrealEngineCharacterRepresentation : ICharacterRepresentation
    {
        /// <summary>
        /// This enum maps the bones in the UE5 Mannequin to the bones in the animation system.
        /// It is implicitly used to iterate through all the bones within the unreal engine character;
        /// any deviation from the Mannequin or adding/subtracting bones requires changing this enum.
        /// </summary>
        public enum Bones
        {
            /// <summary>
            /// None is -1 and pelvis is 0, and each later name is one higher in declared order, so
            /// spine_01 to spine_05 have consecutive ascending values. ApplyRepresentation compares
            /// spine values as integers and relies on that order.
            /// </summary>
            None = -1, pelvis, spine_01, spine_02, spine_03, spine_04, spine_05, neck_01, neck_02, head, clavicle_l, upperarm_l, lowerarm_l, hand_l, wrist_inner_l, wrist_outer_l, index_metacarpal_l, index_01_l, index_02_l, index_03_l, middle_metacarpal_l, middle_01_l, middle_02_l, middle_03_l, thumb_01_l, thumb_02_l, thumb_03_l, pinky_metacarpal_l, pinky_01_l, pinky_02_l, pinky_03_l, ring_metacarpal_l, ring_01_l, ring_02_l, ring_03_l, lowerarm_twist_01_l, lowerarm_twist_02_l, upperarm_twist_01_l, upperarm_twistCor_01_l, upperarm_twist_02_l, upperarm_twistCor_02_l, upperarm_tricep_l, upperarm_bicep_l, clavicle_out_l, clavicle_scap_l, clavicle_r, upperarm_r, lowerarm_r, hand_r, wrist_inner_r, wrist_outer_r, index_metacarpal_r, index_01_r, index_02_r, index_03_r, middle_metacarpal_r, middle_01_r, middle_02_r, middle_03_r, thumb_01_r, thumb_02_r, thumb_03_r, pinky_metacarpal_r, pinky_01_r, pinky_02_r, pinky_03_r, ring_metacarpal_r, ring_01_r, ring_02_r, ring_03_r, lowerarm_twist_01_r, lowerarm_twist_02_r, upperarm_twist_01_r, upperarm_twistCor_01_r, upperarm_twist_02_r, upperarm_twistCor_02_r, upperarm_tricep_r, upperarm_bicep_r, clavicle_out_r, clavicle_scap_r, clavicle_pec_r, clavicle_pec_l, spine_04_latissimus_l, spine_04_latissimus_r, thigh_r, calf_r, thigh_twist_01_r, thigh_twistCor_01_r, thigh_twist_02_r, thigh_twistCor_02_r, foot_r, calf_twist_01_r, calf_twist_02_r, calf_twistCor_02_r, ball_r, ankle_fwd_r, ankle_bck_r, thigh_l, calf_l, thigh_twist_01_l, thigh_twistCor_01_l, thigh_twist_02_l, thigh_twistCor_02_l, foot_l, calf_twist_01_l, calf_twist_02_l, calf_twistCor_02_l, ball_l, ankle_fwd_l, ankle_bck_l, ik_foot_root, ik_foot_l, ik_foot_r, ik_hand_root, interaction, center_of_mass
        }

        /// <summary>
        /// Cached once per type. GetNewView pairs index i of this array with index i of
        /// Enum.GetNames, which works because .NET returns names and values in the same order.
        /// </summary>
        private static readonly Bones[] s_enumAsArray = (Bones[])Enum.GetValues(typeof(Bones));

        /// <summary>
        /// The result of one match attempt against one hierarchy: the root entity, the
        /// bone-to-entity map filled by GetNewView, and a validity flag.
        /// </summary>
        public class UnrealEngineV5CharacterRepresentationView : ICharacterView
        {
            /// <summary>
            /// Root entity passed to GetNewView. ApplyRepresentation searches upward from here for
            /// the HumanoidComponent.
            /// </summary>
            private readonly Entity _hierarchy;
            /// <summary>
            /// Filled directly by GetNewView, which adds each bone at most once. Count is the
            /// number of bones found, not the number of bones in the enum.
            /// </summary>
            internal readonly Dictionary<Bones, Entity> map = new Dictionary<Bones, Entity>();
            /// <summary>
            /// Starts true. Only SetIsNotValid changes it, and nothing sets it back.
            /// </summary>
            private bool _isValid = true;

            /// <summary>
            /// Does no null check itself; GetNewView rejects a null hierarchy before constructing.
            /// </summary>
            public UnrealEngineV5CharacterRepresentationView(Entity hierarchy)
            {
                _hierarchy = hierarchy;
            }

            public Entity GetHierarchy()
            {
                return _hierarchy;
            }

            /// <summary>
            /// A valid view can still map only a few bones, so callers that need a full skeleton
            /// should check this count as well as IsValid.
            /// </summary>
            public int GetNumberOfBonesMapped()
            {
                return map.Count;
            }

            internal bool IsBoneMapped(Bones bone)
            {
                return map.ContainsKey(bone);
            }

            /// <summary>
            /// Uses the dictionary indexer, so an unmapped bone throws KeyNotFoundException; check
            /// IsBoneMapped first.
            /// </summary>
            internal Entity GetEntity(Bones bone)
            {
                return map[bone];
            }

            public bool IsValid()
            {
                return _isValid;
            }

            /// <summary>
            /// One-way. GetNewView calls it on a missing pelvis or a duplicate bone name and
            /// returns at once.
            /// </summary>
            public void SetIsNotValid()
            {
                _isValid = false;
            }

            /// <summary>
            /// Returns the highest-numbered mapped spine bone, checking spine_05 down to spine_01.
            /// For example, with spine_01, spine_02 and spine_03 mapped, bone is spine_03 and the
            /// result is true. With no spine bone mapped, bone stays None and the result is false.
            /// </summary>
            internal bool TryGetEndOfSpine(out Bones bone)
            {
                bone = Bones.None;
                if (map.ContainsKey(Bones.spine_05))
                {
                    bone = Bones.spine_05;
                }
                else if (map.ContainsKey(Bones.spine_04))
                {
                    bone = Bones.spine_04;
                }
                else if (map.ContainsKey(Bones.spine_03))
                {
                    bone = Bones.spine_03;
                }
                else if (map.ContainsKey(Bones.spine_02))
                {
                    bone = Bones.spine_02;
                }
                else if (map.ContainsKey(Bones.spine_01))
                {
                    bone = Bones.spine_01;
                }

                return bone != Bones.None;
            }

            /// <summary>
            /// Assigns the mapped bone entities to the bone references of the humanoid component above the hierarchy.
            /// </summary>
            public void ApplyRepresentation()
            {
                // Throws if no HumanoidComponent is found, so the hierarchy must sit under an
                // entity carrying one before this is called.
                HumanoidComponent humanoidComponent = _hierarchy.GetComponentInParent<HumanoidComponent>();
                if (humanoidComponent is null)
                {
                    throw new HumanoidComponentNotFoundException();
                }

                // Dictionary order does not matter here because each case writes a different
                // HumanBodyBone. Bones without a case, such as neck_02, the twistCor and _02 twist
                // bones, ik bones, interaction and center_of_mass, fall through the switch and are
                // ignored.
                foreach (var entry in map)
                {
                    switch (entry.Key)
                    {
                        // The pelvis is the only bone that becomes Hips.
                        case Bones.pelvis:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.Hips, entry.Value);
                            break;
                        // Only spine_01 is handled in the loop. Chest, Spine02 and Spine03 are
                        // assigned after the loop, from whichever spine bones are present.
                        case Bones.spine_01:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.Spine, entry.Value);
                            break;
                        case Bones.neck_01:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.Neck, entry.Value);
                            break;
                        case Bones.head:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.Head, entry.Value);
                            break;
                        case Bones.clavicle_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftShoulder, entry.Value);
                            break;
                        case Bones.upperarm_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftUpperArm, entry.Value);
                            break;
                        case Bones.lowerarm_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftLowerArm, entry.Value);
                            break;
                        case Bones.hand_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftHand, entry.Value);
                            break;
                        case Bones.clavicle_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightShoulder, entry.Value);
                            break;
                        case Bones.upperarm_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightUpperArm, entry.Value);
                            break;
                        case Bones.lowerarm_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightLowerArm, entry.Value);
                            break;
                        case Bones.hand_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightHand, entry.Value);
                            break;
                        case Bones.thigh_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftUpperLeg, entry.Value);
                            break;
                        case Bones.calf_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftLowerLeg, entry.Value);
                            break;
                        case Bones.foot_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftFoot, entry.Value);
                            break;
                        // The ball bone is the one mapped to Toes; no separate toe bone exists in
                        // Bones.
                        case Bones.ball_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftToes, entry.Value);
                            break;
                        case Bones.thigh_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightUpperLeg, entry.Value);
                            break;
                        case Bones.calf_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightLowerLeg, entry.Value);
                            break;
                        case Bones.foot_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightFoot, entry.Value);
                            break;
                        case Bones.ball_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightToes, entry.Value);
                            break;
                        case Bones.thumb_01_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftThumbProximal, entry.Value);
                            break;
                        case Bones.thumb_02_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftThumbIntermediate, entry.Value);
                            break;
                        case Bones.thumb_03_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftThumbDistal, entry.Value);
                            break;
                        // Each finger gets four references, metacarpal then _01, _02, _03 as
                        // proximal, intermediate and distal. The thumb has no metacarpal, so it
                        // gets three.
                        case Bones.index_metacarpal_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftIndexMetacarpal, entry.Value);
                            break;
                        case Bones.index_01_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftIndexProximal, entry.Value);
                            break;
                        case Bones.index_02_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftIndexIntermediate, entry.Value);
                            break;
                        case Bones.index_03_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftIndexDistal, entry.Value);
                            break;
                        case Bones.middle_metacarpal_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftMiddleMetacarpal, entry.Value);
                            break;
                        case Bones.middle_01_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftMiddleProximal, entry.Value);
                            break;
                        case Bones.middle_02_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftMiddleIntermediate, entry.Value);
                            break;
                        case Bones.middle_03_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftMiddleDistal, entry.Value);
                            break;
                        case Bones.ring_metacarpal_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftRingMetacarpal, entry.Value);
                            break;
                        case Bones.ring_01_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftRingProximal, entry.Value);
                            break;
                        case Bones.ring_02_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftRingIntermediate, entry.Value);
                            break;
                        case Bones.ring_03_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftRingDistal, entry.Value);
                            break;
                        case Bones.pinky_metacarpal_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftLittleMetacarpal, entry.Value);
                            break;
                        case Bones.pinky_01_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftLittleProximal, entry.Value);
                            break;
                        case Bones.pinky_02_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftLittleIntermediate, entry.Value);
                            break;
                        case Bones.pinky_03_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftLittleDistal, entry.Value);
                            break;
                        case Bones.thumb_01_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightThumbProximal, entry.Value);
                            break;
                        case Bones.thumb_02_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightThumbIntermediate, entry.Value);
                            break;
                        case Bones.thumb_03_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightThumbDistal, entry.Value);
                            break;
                        case Bones.index_metacarpal_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightIndexMetacarpal, entry.Value);
                            break;
                        case Bones.index_01_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightIndexProximal, entry.Value);
                            break;
                        case Bones.index_02_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightIndexIntermediate, entry.Value);
                            break;
                        case Bones.index_03_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightIndexDistal, entry.Value);
                            break;
                        case Bones.middle_metacarpal_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightMiddleMetacarpal, entry.Value);
                            break;
                        case Bones.middle_01_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightMiddleProximal, entry.Value);
                            break;
                        case Bones.middle_02_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightMiddleIntermediate, entry.Value);
                            break;
                        case Bones.middle_03_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightMiddleDistal, entry.Value);
                            break;
                        case Bones.ring_metacarpal_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightRingMetacarpal, entry.Value);
                            break;
                        case Bones.ring_01_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightRingProximal, entry.Value);
                            break;
                        case Bones.ring_02_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightRingIntermediate, entry.Value);
                            break;
                        case Bones.ring_03_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightRingDistal, entry.Value);
                            break;
                        case Bones.pinky_metacarpal_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightLittleMetacarpal, entry.Value);
                            break;
                        case Bones.pinky_01_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightLittleProximal, entry.Value);
                            break;
                        case Bones.pinky_02_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightLittleIntermediate, entry.Value);
                            break;
                        case Bones.pinky_03_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightLittleDistal, entry.Value);
                            break;
                        // Only the _01 twist bones of each limb are forwarded. The _02 twists and
                        // the twistCor bones stay in the map but are never assigned.
                        case Bones.upperarm_twist_01_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftUpperArmTwist, entry.Value);
                            break;
                        case Bones.lowerarm_twist_01_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftLowerArmTwist, entry.Value);
                            break;
                        case Bones.upperarm_twist_01_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightUpperArmTwist, entry.Value);
                            break;
                        case Bones.lowerarm_twist_01_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightLowerArmTwist, entry.Value);
                            break;
                        case Bones.thigh_twist_01_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftUpperLegTwist, entry.Value);
                            break;
                        case Bones.calf_twist_01_l:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.LeftLowerLegTwist, entry.Value);
                            break;
                        case Bones.thigh_twist_01_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightUpperLegTwist, entry.Value);
                            break;
                        case Bones.calf_twist_01_r:
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.RightLowerLegTwist, entry.Value);
                            break;
                    }
                }

                //Not every hierarchy has all spine bones; the highest spine bone found is used as the chest.
                if (TryGetEndOfSpine(out Bones bone))
                {
                    // GetEntity cannot throw here because TryGetEndOfSpine only returns a bone it
                    // found in the map. If spine_01 is the only spine bone, it is both Spine (from
                    // the loop) and Chest.
                    humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.Chest, GetEntity(bone));
                    // Bones is ordered spine_01 < ... < spine_05, so this holds for spine_03,
                    // spine_04 and spine_05. For example, with spine_01 to spine_05 mapped, Chest
                    // = spine_05, Spine02 = spine_02 and Spine03 = spine_03. With only spine_01
                    // and spine_02, Chest = spine_02 and neither Spine02 nor Spine03 is set.
                    // Spine02 and Spine03 are each set only if spine_02 or spine_03 is in the map.
                    if ((int)bone >= (int)Bones.spine_03)
                    {
                        if (IsBoneMapped(Bones.spine_02))
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.Spine02, GetEntity(Bones.spine_02));
                        if (IsBoneMapped(Bones.spine_03))
                            humanoidComponent.SetBoneEntityReference(EntityTypes.Animation.HumanBodyBone.Spine03, GetEntity(Bones.spine_03));
                    }
                }
            }
        }

        //Implementing interface .GetNewView() so we can return a typed reference as the underlying object, in this case UnrealEngineV5CharacterRepresentationView instead of ICharacterView
        ICharacterView ICharacterRepresentation.GetNewView(Entity hierarchy)
        {
            // Explicit interface implementation that forwards to the public overload, so callers
            // using the concrete type get the typed view and interface callers still get an
            // ICharacterView.
            return GetNewView(hierarchy);
        }

        /// <summary>
        /// Throws ArgumentNullException for a null hierarchy. Otherwise it always returns a view,
        /// valid or not, rather than null.
        /// </summary>
        public UnrealEngineV5CharacterRepresentationView GetNewView(Entity hierarchy) //this function generates a new instance of the most specific View to this this entity's hierarchy
        {
            if (hierarchy is null)
            {
                throw new ArgumentNullException(nameof(hierarchy));
            }

            // Yields the string "pelvis", the enum member name, which the pelvis lookup receives
            // as the name to search for.
            string pelvisName = Enum.GetName(typeof(Bones), Bones.pelvis);
            (var pelvisEntity, string predicate) = BaseDirectCharacterRepresentation.LookForPelvisAndNamespace(hierarchy, pelvisName);

            // Created before any matching so that even a failed match returns an object that still
            // holds the hierarchy.
            var unrealEngineRepresentationView = new UnrealEngineV5CharacterRepresentationView(hierarchy);
            if (pelvisEntity is null) //Look, it's not like you're not valid. It's not you, it's not us. You just don't have the right bones, that's all!
            {
                // The returned view has an empty map and IsValid false.
                unrealEngineRepresentationView.SetIsNotValid();
                return unrealEngineRepresentationView;
            }

            // Same order as s_enumAsArray, so bones[i] is the name of s_enumAsArray[i].
            string[] bones = Enum.GetNames(typeof(Bones)); //this call just returns a string[] of the names
            //look through all entities in the collected hierarchy and see if the character representation matches any of it's bone names. If that is the case, store the bone in the map
            foreach (Entity entity in new AllEntitiesInHierarchyEnumerable(pelvisEntity))
            {
                // The walk starts from the pelvis entity found above, not from the hierarchy root.
                // Entities carrying a MeshComponent are never matched, even if their name equals a
                // bone name.
                if (entity.GetComponent<MeshComponent>() is null)
                {
                    // Each entity is compared against every enum value, so the work is the number
                    // of entities times the number of bones.
                    for (int i = 0; i < s_enumAsArray.Length; i++)
                    {
                        Bones bone = s_enumAsArray[i];
                        // None is skipped wherever it falls in the array. Any entity whose name
                        // starts with "ik_" is never matched, so the ik_foot and ik_hand bones
                        // never enter the map.
                        if (bone != Bones.None && !entity.name.StartsWith("ik_"))
                        {
                            string entityName = entity.name;
                            // The prefix returned with the pelvis is put in front of every bone
                            // name, so all bones must share the pelvis's prefix to match. A null
                            // or empty prefix leaves the bare enum name.
                            string boneString = string.IsNullOrEmpty(predicate) ? bones[i] : predicate + bones[i];
                            // String.CompareTo uses culture-sensitive comparison, not ordinal
                            // equality. A result of 0 counts as a match.
                            if (entityName.CompareTo(boneString) == 0) //compare strings
                            {
                                // A second entity with the same bone name makes the whole view
                                // invalid. The early return leaves whatever bones were already
                                // added in the map.
                                if (unrealEngineRepresentationView.map.ContainsKey(bone)) //is there already a representation for this bone? if so, set the tentative representation to invalid
                                {
                                    unrealEngineRepresentationView.SetIsNotValid();
                                    return unrealEngineRepresentationView;
                                }
                                else
                                {
                                    unrealEngineRepresentationView.map.Add(bone, entity); //all is kosher; add this to the dictionary
                                    // An entity name can equal at most one bone name, so scanning
                                    // the rest of the enum for this entity would find nothing
                                    // further.
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // Valid here means the pelvis was found and no bone name repeated. It does not mean
            // every bone in the enum was found.
            return unrealEngineRepresentationView;
        }
    }
}
