/*
 * Builds a bone map for a rig whose entity names follow the HumanIKBone member names, optionally
 * behind a shared prefix, and then copies that map onto a HumanoidComponent. GetNewView finds the
 * hips entity and its prefix and walks the hierarchy from there. It records each non-mesh entity
 * whose name equals the prefix plus a bone name. The view is marked invalid when no hips is found
 * or when a bone name occurs twice. The returned view owns the map; ApplyRepresentation later sets
 * the one-to-one targets in a switch, then derives the spine, chest and neck targets from the
 * numbered spine and neck bones that were found.
 */
using Entities.Components;
using Entities.Enumerators;
using EntityTypes.Animation;
using System;
using System.Collections.Generic;

namespace Entities.Character.Humanoid.CharacterRepresentation
{
    public class HumanIKCharacterRepresentation : ICharacterRepresentation
    {
        /// <summary>
        /// Holds the HumanIKBone values in the order Enum.GetValues returns them, which is by
        /// unsigned magnitude. None (-1) therefore sorts last, and for every other entry index i
        /// equals the bone's own value. GetNewView walks this array in step with Enum.GetNames,
        /// which uses the same order.
        /// </summary>
        private static HumanIKBone[] _enumAsArray = (HumanIKBone[])Enum.GetValues(typeof(HumanIKBone));

        /// <summary>
        /// Explicit interface implementation that forwards to the public overload. Interface
        /// callers get the same view, while direct callers keep the concrete
        /// HumanIKCharacterRepresentationView type.
        /// </summary>
        ICharacterView ICharacterRepresentation.GetNewView(Entity hierarchy)
        {
            return GetNewView(hierarchy);
        }

        /// <summary>
        /// Returns a view in every case except a null argument. The view is marked invalid when no
        /// hips entity is found or when two non-mesh entities resolve to the same bone; in the
        /// duplicate case the map keeps whatever was added before the early return.
        /// </summary>
        public HumanIKCharacterRepresentationView GetNewView(Entity hierarchy)
        {
            if (hierarchy == null)
            {
                throw new ArgumentNullException(nameof(hierarchy));
            }

            //lets lookfirst for the pelvis
            string hipsName = Enum.GetName(typeof(HumanIKBone), HumanIKBone.Hips);
            // Item1 is the hips entity (null when none is found, as checked below), and Item2 is a
            // name prefix that every later comparison puts in front of the bone name.
            var result = BaseDirectCharacterRepresentation.LookForPelvisAndNamespace(hierarchy, hipsName);
            Entity rootHierarchy = result.Item1;
            string prefix = result.Item2;

            // The view stores the hierarchy that was passed in, not the hips entity, because
            // ApplyRepresentation searches upward from it for the HumanoidComponent.
            var humanIKView = new HumanIKCharacterRepresentationView(hierarchy);

            if (rootHierarchy == null)
            {
                // With no hips there is nothing to walk, so an empty, invalid view is returned
                // instead of null or an exception.
                humanIKView.SetIsNotValid();
                return humanIKView;
            }

            //We get all the names in a list
            var enumNames = Enum.GetNames(typeof(HumanIKBone));

            //start by checking if the pelvis has the rig parent reference thats in position 100 of the enum
            if (rootHierarchy.parent != null)
            {
                // Only the direct parent of the hips is checked for the Reference name. Reference
                // is value 100, and GetNames is in value order with None last, so enumNames[100]
                // is "Reference". With prefix "Rig_" the parent must be named exactly
                // "Rig_Reference"; CompareTo is culture-sensitive and case-sensitive, and only a
                // result of 0 counts.
                if (rootHierarchy.parent.name.CompareTo(string.IsNullOrEmpty(prefix) ? enumNames[(int)HumanIKBone.Reference] : prefix + enumNames[(int)HumanIKBone.Reference]) == 0)
                {
                    // Because Reference is added here first, a walked entity that also carries the
                    // Reference name trips the duplicate check below and invalidates the view.
                    humanIKView.map.Add(HumanIKBone.Reference, rootHierarchy.parent);
                }
            }

            // The walk starts from the hips entity rather than the passed hierarchy, so only
            // entities the enumerable yields from there can be mapped; Reference is picked up
            // separately above.
            foreach (var entity in new AllEntitiesInHierarchyEnumerable(rootHierarchy))
            {
                // Entities carrying a MeshComponent are skipped entirely, so a mesh whose name
                // equals a bone name is neither mapped nor counted as a duplicate.
                if (entity.GetComponent<MeshComponent>() == null)
                {
                    // lets go through each one comparing to the possible names to see if there is a match, if is it adding it to the dictionary of the view
                    for (int i = 0; i < _enumAsArray.Length; i++)
                    {
                        // i indexes both _enumAsArray and enumNames. Both come from the same enum
                        // in the same order, so enumNames[i] is this bone's name.
                        var bone = _enumAsArray[i];

                        // None sits at the last index and is never a real bone, so no entity name
                        // is matched against it.
                        if (bone == HumanIKBone.None)
                        {
                            continue;
                        }

                        // Requires an exact whole-name match after prefixing: prefix "Rig_" and
                        // bone LeftForeArm need the name "Rig_LeftForeArm". A null or empty prefix
                        // compares against the bare bone name.
                        if (entity.name.CompareTo(string.IsNullOrEmpty(prefix) ? enumNames[i] : prefix + enumNames[i]) == 0)
                        {
                            //make sure there arent 2 bones that match the same name. This representation only works when there is 1 to 1 correspondence. In case there is multiple, it will be marked as unusable
                            if (humanIKView.map.ContainsKey(bone))
                            {
                                // A second entity resolving to an already mapped bone ends the
                                // walk at once, leaving the map partly filled and the view
                                // invalid.
                                humanIKView.SetIsNotValid();
                                return humanIKView;
                            }

                            humanIKView.map.Add(bone, entity);
                            // Stops at the first matching bone. Enum member names are distinct, so
                            // at most one bone can match a given entity name anyway.
                            break;
                        }
                    }
                }
            }

            // A view that is still valid may map only a few bones or none; GetNumberOfBonesMapped
            // reports how many.
            return humanIKView;
        }

        /// <summary>
        /// Result of one GetNewView call: the original hierarchy, the bone-to-entity map and a
        /// validity flag. Its queries and ApplyRepresentation read only that map.
        /// </summary>
        public class HumanIKCharacterRepresentationView : ICharacterView
        {
            private readonly Entity _hierarchy;
            /// <summary>
            /// Filled by GetNewView with at most one entity per bone, because a repeat invalidates
            /// the view instead of being added.
            /// </summary>
            internal readonly Dictionary<HumanIKBone, Entity> map = new Dictionary<HumanIKBone, Entity>();

            /// <summary>
            /// Starts true and can only be cleared, through SetIsNotValid; nothing in this class
            /// sets it back.
            /// </summary>
            private bool _isValid = true;

            public HumanIKCharacterRepresentationView(Entity hierarchy)
            {
                _hierarchy = hierarchy;
            }

            public Entity GetHierarchy()
            {
                return _hierarchy;
            }

            public int GetNumberOfBonesMapped()
            {
                return map.Count;
            }

            internal bool IsBoneMapped(HumanIKBone bone)
            {
                return map.ContainsKey(bone);
            }

            /// <summary>
            /// Picks the highest-numbered spine bone present, checking Spine9 down to Spine1; the
            /// unnumbered Spine is not considered. With Spine, Spine1 and Spine2 mapped it yields
            /// Spine2; with only Spine mapped it yields None and returns false.
            /// </summary>
            internal bool TryGetEndOfSpine(out HumanIKBone bone)
            {
                bone = HumanIKBone.None;

                if (map.ContainsKey(HumanIKBone.Spine9))
                {
                    bone = HumanIKBone.Spine9;
                }
                else if (map.ContainsKey(HumanIKBone.Spine8))
                {
                    bone = HumanIKBone.Spine8;
                }
                else if (map.ContainsKey(HumanIKBone.Spine7))
                {
                    bone = HumanIKBone.Spine7;
                }
                else if (map.ContainsKey(HumanIKBone.Spine6))
                {
                    bone = HumanIKBone.Spine6;
                }
                else if (map.ContainsKey(HumanIKBone.Spine5))
                {
                    bone = HumanIKBone.Spine5;
                }
                else if (map.ContainsKey(HumanIKBone.Spine4))
                {
                    bone = HumanIKBone.Spine4;
                }
                else if (map.ContainsKey(HumanIKBone.Spine3))
                {
                    bone = HumanIKBone.Spine3;
                }
                else if (map.ContainsKey(HumanIKBone.Spine2))
                {
                    bone = HumanIKBone.Spine2;
                }
                else if (map.ContainsKey(HumanIKBone.Spine1))
                {
                    bone = HumanIKBone.Spine1;
                }

                return bone != HumanIKBone.None;
            }

            /// <summary>
            /// Collects the mapped bones from Spine through Spine9 by stepping through the enum
            /// values, so those members must stay contiguous. The list comes out lowest first,
            /// which ApplyRepresentation depends on, and it is non-null even when false is
            /// returned.
            /// </summary>
            internal bool TryGetMappedSpineBones(out List<HumanIKBone> bones)
            {
                bones = new List<HumanIKBone>();

                for (HumanIKBone i = HumanIKBone.Spine; i <= HumanIKBone.Spine9; i++)
                {
                    if (map.ContainsKey(i))
                    {
                        bones.Add(i);
                    }
                }

                return bones.Count > 0;
            }

            /// <summary>
            /// Works like the spine collector for Neck through Neck9 and returns the mapped neck
            /// bones lowest first.
            /// </summary>
            internal bool TryGetMappedNeckBones(out List<HumanIKBone> bones)
            {
                bones = new List<HumanIKBone>();

                for (HumanIKBone i = HumanIKBone.Neck; i <= HumanIKBone.Neck9; i++)
                {
                    if (map.ContainsKey(i))
                    {
                        bones.Add(i);
                    }
                }

                return bones.Count > 0;
            }

            /// <summary>
            /// Uses the dictionary indexer, so asking for an unmapped bone throws
            /// KeyNotFoundException. ApplyRepresentation passes only bones taken from lists built
            /// from the map's own keys.
            /// </summary>
            internal Entity GetEntity(HumanIKBone bone)
            {
                return map[bone];
            }

            public bool IsValid()
            {
                return _isValid;
            }

            /// <summary>
            /// GetNewView uses this as a one-way switch; no member turns the flag back on.
            /// </summary>
            public void SetIsNotValid()
            {
                _isValid = false;
            }

            /// <summary>
            /// Writes the mapped entities onto the HumanoidComponent found from the stored
            /// hierarchy upward, and throws HumanoidComponentNotFoundException if there is none.
            /// The switch handles the one-to-one targets; the spine, chest and neck targets are
            /// derived after the loop from the collected lists.
            /// </summary>
            public void ApplyRepresentation()
            {
                //lets see if we have a humanoid at the top
                HumanoidComponent humanoidComponent = _hierarchy.GetComponentInParent<HumanoidComponent>();

                if (humanoidComponent == null)
                {
                    throw new HumanoidComponentNotFoundException();
                }

                //lets go bone by bone and map them according to the name, if we find matches
                foreach (var bonePair in map)
                {
                    // Each HumanBodyBone target appears in at most one case, so the dictionary's
                    // iteration order does not change the result. Cases that only break are bones
                    // with no direct target. Spine bones, the unnumbered Neck and the finger bases
                    // have no case and fall to default; the spine and neck are handled after the
                    // loop.
                    switch (bonePair.Key)
                    {
                        case HumanIKBone.None:
                            break;
                        case HumanIKBone.Hips:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.Pelvis, bonePair.Value);
                            break;
                        // Numbered neck bones set nothing directly; the neck target comes from the
                        // lowest mapped neck bone after the loop.
                        case HumanIKBone.Neck1:
                            break;
                        case HumanIKBone.Neck2:
                            break;
                        case HumanIKBone.Neck3:
                            break;
                        case HumanIKBone.Neck4:
                            break;
                        case HumanIKBone.Neck5:
                            break;
                        case HumanIKBone.Neck6:
                            break;
                        case HumanIKBone.Neck7:
                            break;
                        case HumanIKBone.Neck8:
                            break;
                        case HumanIKBone.Neck9:
                            break;
                        case HumanIKBone.Head:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.Head, bonePair.Value);
                            break;
                        case HumanIKBone.LeftShoulder:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftClavicle, bonePair.Value);
                            break;
                        // Extra shoulder bones have no humanoid target and are left unused.
                        case HumanIKBone.LeftShoulderExtra:
                            break;
                        case HumanIKBone.LeftArm:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftUpperArm, bonePair.Value);
                            break;
                        case HumanIKBone.LeftForeArm:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftLowerArm, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHand:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftHand, bonePair.Value);
                            break;
                        case HumanIKBone.RightShoulder:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightClavicle, bonePair.Value);
                            break;
                        case HumanIKBone.RightShoulderExtra:
                            break;
                        case HumanIKBone.RightArm:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightUpperArm, bonePair.Value);
                            break;
                        case HumanIKBone.RightForeArm:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightLowerArm, bonePair.Value);
                            break;
                        case HumanIKBone.RightHand:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightHand, bonePair.Value);
                            break;
                        case HumanIKBone.LeftUpLeg:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftUpperLeg, bonePair.Value);
                            break;
                        case HumanIKBone.LeftLeg:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftLowerLeg, bonePair.Value);
                            break;
                        case HumanIKBone.LeftFoot:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftFoot, bonePair.Value);
                            break;
                        case HumanIKBone.LeftToeBase:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftToes, bonePair.Value);
                            break;
                        case HumanIKBone.RightUpLeg:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightUpperLeg, bonePair.Value);
                            break;
                        case HumanIKBone.RightLeg:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightLowerLeg, bonePair.Value);
                            break;
                        case HumanIKBone.RightFoot:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightFoot, bonePair.Value);
                            break;
                        case HumanIKBone.RightToeBase:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightToes, bonePair.Value);
                            break;
                        // The thumb is offset from the other fingers. InHandThumb has no target,
                        // and Thumb1 to Thumb3 become First to Third. For the other fingers,
                        // InHand becomes Proximal and 1 to 3 become Intermediate, Distal and Tip.
                        case HumanIKBone.LeftInHandThumb:
                            break;
                        case HumanIKBone.LeftHandThumb1:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftThumbFirst, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHandThumb2:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftThumbSecond, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHandThumb3:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftThumbThird, bonePair.Value);
                            break;
                        // The trailing 4 bone of each finger has no target.
                        case HumanIKBone.LeftHandThumb4:
                            break;
                        case HumanIKBone.LeftInHandIndex:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftIndexProximal, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHandIndex1:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftIndexIntermediate, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHandIndex2:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftIndexDistal, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHandIndex3:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftIndexTip, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHandIndex4:
                            break;
                        case HumanIKBone.LeftInHandMiddle:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftMiddleProximal, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHandMiddle1:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftMiddleIntermediate, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHandMiddle2:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftMiddleDistal, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHandMiddle3:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftMiddleTip, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHandMiddle4:
                            break;
                        case HumanIKBone.LeftInHandRing:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftRingProximal, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHandRing1:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftRingIntermediate, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHandRing2:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftRingDistal, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHandRing3:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftRingTip, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHandRing4:
                            break;
                        case HumanIKBone.LeftInHandPinky:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftLittleProximal, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHandPinky1:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftLittleIntermediate, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHandPinky2:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftLittleDistal, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHandPinky3:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftLittleTip, bonePair.Value);
                            break;
                        case HumanIKBone.LeftHandPinky4:
                            break;
                        // The right hand uses the same offsets as the left: the thumb's InHand
                        // bone and each finger's 4 bone are skipped.
                        case HumanIKBone.RightInHandThumb:
                            break;
                        case HumanIKBone.RightHandThumb1:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightThumbFirst, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandThumb2:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightThumbSecond, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandThumb3:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightThumbThird, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandThumb4:
                            break;
                        case HumanIKBone.RightInHandIndex:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightIndexProximal, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandIndex1:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightIndexIntermediate, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandIndex2:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightIndexDistal, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandIndex3:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightIndexTip, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandIndex4:
                            break;
                        case HumanIKBone.RightInHandMiddle:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightMiddleProximal, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandMiddle1:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightMiddleIntermediate, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandMiddle2:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightMiddleDistal, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandMiddle3:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightMiddleTip, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandMiddle4:
                            break;
                        case HumanIKBone.RightInHandRing:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightRingProximal, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandRing1:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightRingIntermediate, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandRing2:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightRingDistal, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandRing3:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightRingTip, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandRing4:
                            break;
                        case HumanIKBone.RightInHandPinky:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightLittleProximal, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandPinky1:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightLittleIntermediate, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandPinky2:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightLittleDistal, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandPinky3:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightLittleTip, bonePair.Value);
                            break;
                        case HumanIKBone.RightHandPinky4:
                            break;
                        // Only the first roll bone of each limb segment exists in the enum, and
                        // each becomes that segment's twist target.
                        case HumanIKBone.LeafLeftArmRoll1:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftUpperArmTwist, bonePair.Value);
                            break;
                        case HumanIKBone.LeafLeftForeArmRoll1:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftLowerArmTwist, bonePair.Value);
                            break;
                        case HumanIKBone.LeafRightArmRoll1:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightUpperArmTwist, bonePair.Value);
                            break;
                        case HumanIKBone.LeafRightForeArmRoll1:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightLowerArmTwist, bonePair.Value);
                            break;
                        case HumanIKBone.LeafLeftUpLegRoll1:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftUpperLegTwist, bonePair.Value);
                            break;
                        case HumanIKBone.LeafLeftLegRoll1:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.LeftLowerLegTwist, bonePair.Value);
                            break;
                        case HumanIKBone.LeafRightUpLegRoll1:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightUpperLegTwist, bonePair.Value);
                            break;
                        case HumanIKBone.LeafRightLegRoll1:
                            humanoidComponent.SetBoneEntityReference(HumanBodyBone.RightLowerLegTwist, bonePair.Value);
                            break;
                        // Reference and HipsTranslation stay in the map but set nothing on the
                        // humanoid.
                        case HumanIKBone.Reference:
                            break;
                        case HumanIKBone.HipsTranslation:
                            break;
                        default:
                            break;
                    }
                }

                //special spines
                if (TryGetMappedSpineBones(out List<HumanIKBone> boneList))
                {
                    // Chest always takes the highest mapped spine bone. With the list lowest
                    // first: [Spine1] alone sets only Chest; [Spine, Spine1] sets Chest=Spine1 and
                    // Spine=Spine; [Spine, Spine1, Spine2] adds SpineNaval=Spine1; [Spine..Spine3]
                    // sets Chest=Spine3, UpperChest=Spine2, SpineNaval=Spine1 and Spine=Spine.
                    humanoidComponent.SetBoneEntityReference(HumanBodyBone.Chest, GetEntity(boneList[boneList.Count - 1]));

                    if (boneList.Count > 1)
                    {
                        humanoidComponent.SetBoneEntityReference(HumanBodyBone.Spine, GetEntity(boneList[0]));
                    }

                    // With more than four bones the middle ones are skipped. For [Spine..Spine4]
                    // the result is Spine=Spine, SpineNaval=Spine2, UpperChest=Spine3 and
                    // Chest=Spine4, leaving Spine1 unassigned.
                    if (boneList.Count > 3)
                    {
                        humanoidComponent.SetBoneEntityReference(HumanBodyBone.UpperChest, GetEntity(boneList[boneList.Count - 2]));
                        humanoidComponent.SetBoneEntityReference(HumanBodyBone.SpineNaval, GetEntity(boneList[boneList.Count - 3]));
                    }
                    else if (boneList.Count > 2)
                    {
                        humanoidComponent.SetBoneEntityReference(HumanBodyBone.SpineNaval, GetEntity(boneList[boneList.Count - 2]));
                    }
                }

                //special neck
                if(TryGetMappedNeckBones(out List<HumanIKBone> neckList))
                {
                    // Only the lowest mapped neck bone is used: with Neck and Neck1 mapped, the
                    // Neck target is Neck, and higher neck bones set nothing.
                    humanoidComponent.SetBoneEntityReference(HumanBodyBone.Neck, GetEntity(neckList[0]));
                }
            }
        }

        /// <summary>
        /// Each member name is the exact entity name matched after the prefix, so renaming a member
        /// changes which entities map. Values are implicit from Hips = 0, which makes Reference
        /// 100. Spine..Spine9 and Neck..Neck9 must stay contiguous and in order for the range
        /// loops, and any insertion shifts every later value.
        /// </summary>
        public enum HumanIKBone
        {
            /// <summary>
            /// Marks the absence of a bone: TryGetEndOfSpine returns it when nothing is found, and
            /// GetNewView skips it.
            /// </summary>
            None = -1,
            Hips,//0
            Spine,
            Spine1,
            Spine2,
            Spine3,
            Spine4,
            Spine5,
            Spine6,
            Spine7,
            Spine8,
            Spine9,
            Neck,
            Neck1,
            Neck2,
            Neck3,
            Neck4,
            Neck5,
            Neck6,
            Neck7,
            Neck8,
            Neck9,
            Head,
            LeftShoulder,
            LeftShoulderExtra,
            LeftArm,
            LeftForeArm,
            LeftHand,
            LeftFingerBase,
            RightShoulder,
            RightShoulderExtra,
            RightArm,
            RightForeArm,
            RightHand,
            RightFingerBase,
            LeftUpLeg,
            LeftLeg,
            LeftFoot,
            LeftToeBase,
            RightUpLeg,
            RightLeg,
            RightFoot,
            RightToeBase,
            LeftInHandThumb,
            LeftHandThumb1,
            LeftHandThumb2,
            LeftHandThumb3,
            LeftHandThumb4,
            LeftInHandIndex,
            LeftHandIndex1,
            LeftHandIndex2,
            LeftHandIndex3,
            LeftHandIndex4,
            LeftInHandMiddle,
            LeftHandMiddle1,
            LeftHandMiddle2,
            LeftHandMiddle3,
            LeftHandMiddle4,
            LeftInHandRing,
            LeftHandRing1,
            LeftHandRing2,
            LeftHandRing3,
            LeftHandRing4,
            LeftInHandPinky,
            LeftHandPinky1,
            LeftHandPinky2,
            LeftHandPinky3,
            LeftHandPinky4,
            RightInHandThumb,
            RightHandThumb1,
            RightHandThumb2,
            RightHandThumb3,
            RightHandThumb4,
            RightInHandIndex,
            RightHandIndex1,
            RightHandIndex2,
            RightHandIndex3,
            RightHandIndex4,
            RightInHandMiddle,
            RightHandMiddle1,
            RightHandMiddle2,
            RightHandMiddle3,
            RightHandMiddle4,
            RightInHandRing,
            RightHandRing1,
            RightHandRing2,
            RightHandRing3,
            RightHandRing4,
            RightInHandPinky,
            RightHandPinky1,
            RightHandPinky2,
            RightHandPinky3,
            RightHandPinky4,
            LeafLeftArmRoll1,
            LeafLeftForeArmRoll1,
            LeafRightArmRoll1,
            LeafRightForeArmRoll1,
            LeafLeftUpLegRoll1,
            LeafLeftLegRoll1,
            LeafRightUpLegRoll1,
            LeafRightLegRoll1,
            Reference,
            HipsTranslation,
        }
    }
}
