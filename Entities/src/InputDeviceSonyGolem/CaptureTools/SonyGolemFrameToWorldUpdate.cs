/*
 * Turns incoming skeletal frames into an entity hierarchy under a root entity. The first usable
 * call attaches a live-input component with two frame-holder children. Definition frames, which
 * carry joint ids, parent ids and a rest pose, build or rebuild bone entities and a humanoid
 * mapping. Motion frames are copied into the dynamic frame holder and can drive foot-contact
 * detection. A definition is compared with the last one through a packed id/parent hash plus
 * position and rotation sums, so an unchanged skeleton is not rebuilt. The bone map is static and
 * shared by every instance.
 */
using Entities;
using Entities.Character;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Components.Reference;
using Entities.Pipeline;
using Entities.JalvorixCaptureTools.SensorHub;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.LiveInputFrames;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Mathf = EntityMathematics.Mathf;

namespace InputDeviceSonyGolem.CaptureTools
{
    /// <summary>
    /// Holds no per-skeleton state of its own. Everything about one skeleton lives on the
    /// SkeletalLiveInputComponent attached to its root entity.
    /// </summary>
    public class SonyGolemFrameToWorldUpdate
        : ILiveInputFrameToWorldUpdater<SkeletalLiveInputComponent, SkeletalInputFrame>
    {
        public const string ROOT_NAME = "Sony mocopi";

        /// <summary>
        /// Built lazily on the first UpdateFrameToWorld call from the two id tables below. The same
        /// map is then used by every instance and every root.
        /// </summary>
        static SkeletalBoneMap skeletalBoneMap = null;

        // Defines which GolemJointId corresponds to HumanBodyBone
        public static readonly Dictionary<int, HumanBodyBone> GOLEM_BONE_ID_TO_HUMAN_BONE_NAME = new Dictionary<int, HumanBodyBone>()
        {
            {0, HumanBodyBone.Hips},
            {3, HumanBodyBone.Spine},
            {5, HumanBodyBone.Chest},
            {8, HumanBodyBone.Neck},
            {10, HumanBodyBone.Head},
            {11, HumanBodyBone.LeftShoulder},
            {12, HumanBodyBone.LeftUpperArm},
            {13, HumanBodyBone.LeftLowerArm},
            {14, HumanBodyBone.LeftHand},
            {15, HumanBodyBone.RightShoulder},
            {16, HumanBodyBone.RightUpperArm},
            {17, HumanBodyBone.RightLowerArm},
            {18, HumanBodyBone.RightHand},
            {19, HumanBodyBone.LeftUpperLeg},
            {20, HumanBodyBone.LeftLowerLeg},
            {21, HumanBodyBone.LeftFoot},
            {22, HumanBodyBone.LeftToes},
            {23, HumanBodyBone.RightUpperLeg},
            {24, HumanBodyBone.RightLowerLeg},
            {25, HumanBodyBone.RightFoot},
            {26, HumanBodyBone.RightToes},
        };

        // Defines bones names as defiend in Golem SDK
        public static readonly Dictionary<int, string> GOLEM_BONE_ID_TO_GOLEM_BONE_NAME = new Dictionary<int, string>()
        {
            {0, "root"},
            {1, "torso_1"},
            {2, "torso_2"},
            {3, "torso_3"},
            {4, "torso_4"},
            {5, "torso_5"},
            {6, "torso_6"},
            {7, "torso_7"},
            {8, "neck_1"},
            {9, "neck_2"},
            {10, "head"},
            {11, "l_shoulder"},
            {12, "l_up_arm"},
            {13, "l_low_arm"},
            {14, "l_hand"},
            {15, "r_shoulder"},
            {16, "r_up_arm"},
            {17, "r_low_arm"},
            {18, "r_hand"},
            {19, "l_up_leg"},
            {20, "l_low_leg"},
            {21, "l_foot"},
            {22, "l_toes"},
            {23, "r_up_leg"},
            {24, "r_low_leg"},
            {25, "r_foot"},
            {26, "r_toes"},
        };

        public Entity CreateLiveInputRoot(SkeletalInputFrame frame)
        {
            // The name is ROOT_NAME, a space and the frame's UserProductID. frame must not be null
            // here because it is dereferenced directly.
            return Entities.Pipeline.EntityFactory.CreateAnimatableEntityWithTransform(ConvertDeviceIDToRootName(frame.UserProductID));
        }

        public SkeletalLiveInputComponent UpdateFrameToWorld(Entity rootEntity, SkeletalInputFrame frame, SkeletalInputFrame definitionFrame)
        {
            if (frame == null)
            {
                return null;
            }

            // Initialised once. Later calls reuse the map even if the tables were changed
            // afterwards.
            if (skeletalBoneMap == null)
            {
                skeletalBoneMap = new SkeletalBoneMap(
                    GOLEM_BONE_ID_TO_HUMAN_BONE_NAME,
                    GOLEM_BONE_ID_TO_GOLEM_BONE_NAME
                    );
            }

            var userDeviceID = frame.UserProductID;
            var skeletalLiveComponent = rootEntity.GetComponent<SkeletalLiveInputComponent>();
            // Without an existing component and without a definition frame, the bone hierarchy
            // cannot be built. Nothing is attached and null is returned, so a later call can try
            // again once a definition is buffered.
            if (skeletalLiveComponent == null && definitionFrame == null)
            {
                return null;
            }

            if (skeletalLiveComponent == null)
            {
                skeletalLiveComponent = new SkeletalLiveInputComponent(
                    World.SonyGolemInputPlugin.PLUGIN_ID, userDeviceID);

                skeletalLiveComponent.SetWorldScale(100.0f);
                skeletalLiveComponent.SetBoneMap(skeletalBoneMap);
                // The frame holders must exist before Update runs, because Update writes into
                // definitionFrame.component and dynamicFrame.component.
                CreateSubComponents(skeletalLiveComponent, rootEntity);
                rootEntity.AddComponent(skeletalLiveComponent);
                rootEntity.AddComponent<TrackerComponent>();
                // The definition frame is applied before the live frame, so the bones and humanoid
                // mapping exist by the time the first motion values are written.
                Update(skeletalLiveComponent, definitionFrame, rootEntity);
            }

            if (frame != null && skeletalLiveComponent != null && rootEntity != null)
            {
                skeletalLiveComponent.timeStamp = frame.TimeStamp;
                // If the incoming frame is itself a definition with the same frame number, the
                // inner Update returns early, so it is not applied twice.
                Update(skeletalLiveComponent, frame, rootEntity);
            }
            return skeletalLiveComponent;
        }

        /// <summary>
        /// Routes a frame by its isDefinition flag. Motion frames go to the dynamic holder.
        /// Definition frames go to the definition holder and may rebuild the hierarchy. The result
        /// is always true.
        /// </summary>
        private bool Update(SkeletalLiveInputComponent component, SkeletalInputFrame inputFrame, Entity rootEntity)
        {
            // Routine for reading skeleton bone actual motion frame
            if (!inputFrame.isDefinition)
            {
                Update(component.dynamicFrame.component, inputFrame);

                if (component.doCalculateFootlocks)
                {
                    CalculateFootlocks(component);
                }
            }
            // Routine for creating or rebuilding new skeleton structure
            else
            {
                if (component.definitionFrame.component != null)
                {
                    Update(component.definitionFrame.component, inputFrame);
                    // A rebuild is considered only when the definition's frame number differs from
                    // the one last handled. A repeated definition with the same number does
                    // nothing.
                    if (component.latestDefinitionIndex != component.definitionFrame.component.frameNumber)
                    {
                        component.latestDefinitionIndex = component.definitionFrame.component.frameNumber;

                        // The hierarchy is rebuilt only when the ids, parents or summed pose
                        // differ. A resent identical definition keeps the existing bone entities.
                        if (!IsSameDefinitionFrame(component, component.definitionFrame.component))
                        {
                            RemoveLiveHierarchy(component, rootEntity);
                            CreateLiveHierarchy(component, component.definitionFrame.component, rootEntity);
                        }
                    }
                }

            }

            return true;
        }

        /// <summary>
        /// Requires a humanoid with a hips bone, which exists only after a definition frame has
        /// built the hierarchy. Without one, the contact flags keep their previous values.
        /// </summary>
        internal void CalculateFootlocks(SkeletalLiveInputComponent component)
        {
            //calculate footlock and ground contact
            component.GetFootlocksGenerators(out Entities.Helper.FootlocksGenerator foot_generatorLeft, out Entities.Helper.FootlocksGenerator foot_generatorRight);

            var hipsTransformComponent = component.humanoid.component?.GetBoneEntity(EntityTypes.Animation.HumanBodyBone.Hips)?.transform;
            if (hipsTransformComponent != null)
            {
                // This is hips speed, taking 0.02 s as the time between frames (the 50 fps frame
                // time). Example: the hips moving 0.01 units since the last call gives 0.01 / 0.02
                // = 0.5 units per second.
                var windowHipsVelocity = (hipsTransformComponent.position - component._prevHipsPos).Length() / 0.02f;
                // Stored before the generators run, so the next call measures movement from this
                // frame.
                component._prevHipsPos = hipsTransformComponent.position;

                foot_generatorLeft.CalculateFootstep(component.humanoid.component, windowHipsVelocity, component.groundLevel);
                foot_generatorRight.CalculateFootstep(component.humanoid.component, windowHipsVelocity, component.groundLevel);

                component.left_foot_contact = foot_generatorLeft.isFootLocked;
                component.right_foot_contact = foot_generatorRight.isFootLocked;

            }
        }

        private void Update(SkeletalFrameComponent component, SkeletalInputFrame inputFrame)
        {
            // Golem data is either actual data or ascii data split in two tpyes of frames
            // The frameNumber is the same for those two frame types

            if (inputFrame.frameNumber == component.frameNumber && component.frameNumber > 0)
            {
                // The frame numbers match, so this data was already applied. Frame number 0 is
                // never skipped, so frames numbered 0, such as the receiver's ASCII definitions,
                // are always reapplied.
                return;
            }

            component.frameNumber = inputFrame.frameNumber;

            // The joint count comes from jointIds. Every position and rotation array must be at
            // least this long, or indexing throws.
            int count = inputFrame.jointIds.Length;
            // Parent ids are used only when their array matches the joint count exactly. Otherwise
            // every joint gets parent -1, which later attaches it directly under the root.
            bool hasParents = inputFrame.parentJointIds != null &&
                inputFrame.parentJointIds.Length == count;

            // The joint array is reallocated only when the count changes. A steady stream of
            // same-sized frames updates the existing entries in place.
            if (component.joints == null || component.joints.Length != count)
            {
                component.joints = new SkeletalFrameComponent.JointData[count];

                for (int i = 0; i < count; i++)
                {
                    SkeletalFrameComponent.JointData joint = new SkeletalFrameComponent.JointData
                    {
                        id = inputFrame.jointIds[i],
                        parentId = hasParents ? inputFrame.parentJointIds[i] : -1,
                        position = ConvertPluginDataToVector3(
                            inputFrame.positionsX[i],
                            inputFrame.positionsY[i],
                            inputFrame.positionsZ[i]),
                        rotation = ConvertPluginDataToQuaternion(
                            inputFrame.rotationsX[i],
                            inputFrame.rotationsY[i],
                            inputFrame.rotationsZ[i],
                            inputFrame.rotationsW[i])
                    };

                    component.joints[i] = joint;
                }
            }
            else
            {
                for (int i = 0; i < count; i++)
                {
                    var joint = component.joints[i];
                    joint.id = inputFrame.jointIds[i];
                    joint.parentId = hasParents ? inputFrame.parentJointIds[i] : -1;
                    joint.position = ConvertPluginDataToVector3(
                            inputFrame.positionsX[i],
                            inputFrame.positionsY[i],
                            inputFrame.positionsZ[i]);
                    joint.rotation = ConvertPluginDataToQuaternion(
                            inputFrame.rotationsX[i],
                            inputFrame.rotationsY[i],
                            inputFrame.rotationsZ[i],
                            inputFrame.rotationsW[i]);
                }
            }

        }

        /// <summary>
        /// Creates two child entities of the root, "definitionFrame" and "dynamicFrame". Each has a
        /// SkeletalFrameComponent and a transform, and the live component keeps references to both
        /// holders.
        /// </summary>
        private void CreateSubComponents(SkeletalLiveInputComponent component, Entity rootEntity)
        {
            var definitionFrameEntity = new Entity("definitionFrame");
            var definitionFrameComp = new SkeletalFrameComponent();
            component.definitionFrame.component = definitionFrameComp;
            definitionFrameEntity.AddComponent(definitionFrameComp);
            definitionFrameEntity.AddComponent<TransformComponent>();
            rootEntity.AddChild(definitionFrameEntity);

            var dynamicFrameEntity = new Entity("dynamicFrame");
            var dynamicFrameComp = new SkeletalFrameComponent();
            component.dynamicFrame.component = dynamicFrameComp;
            dynamicFrameEntity.AddComponent(dynamicFrameComp);
            dynamicFrameEntity.AddComponent<TransformComponent>();
            rootEntity.AddChild(dynamicFrameEntity);
        }

        /// <summary>
        /// Builds the bones in two passes. First it makes one entity per named joint, posed with
        /// the definition's local values. Then it links each bone to its parent by id. Finally it
        /// maps humanoid bones, records the reference pose and ground level, and stores the hash
        /// used to detect later changes.
        /// </summary>
        private void CreateLiveHierarchy(SkeletalLiveInputComponent component, SkeletalFrameComponent frame, Entity rootEntity)
        {
            var liveBoneList = new List<SkeletalLiveBone>();

            for (int i = 0; i < frame.joints.Length; i++)
            {
                var boneData = frame.joints[i];
                // A joint whose id has no name in the bone map gets no entity. Any joint naming it
                // as parent then finds no parent bone and is attached to the root.
                if (skeletalBoneMap.GetName(boneData.id, out string boneName))
                {
                    var newBoneEntity = EntityFactory.CreateEntityWithTransform(boneName);

                    newBoneEntity.transform.SetLocalPosition(boneData.position);
                    newBoneEntity.transform.SetLocalRotation(boneData.rotation);

                    var liveBone = new SkeletalLiveBone()
                    {
                        boneName = boneName,

                        id = boneData.id,
                        parentId = boneData.parentId,

                        transform = new ComponentReference<TransformComponent>(newBoneEntity.transform)
                    };
                    liveBoneList.Add(liveBone);
                }
            }

            foreach (var bone in liveBoneList)
            {
                // This is a linear search per bone. With duplicate ids, Find returns the first
                // matching bone.
                var parentBone = liveBoneList.Find((a) =>
                {
                    return a.id == bone.parentId;
                });

                // The local pose is captured before reparenting and written back afterwards, so
                // each bone keeps the definition's values as its local pose under its new parent.
                var storedLocalPosition = bone.transform.component.localPosition;
                var storedLocalRotation = bone.transform.component.localRotation;
                if (parentBone != null)
                {
                    bone.transform.component.entity.SetParent(
                        parentBone.transform.component.entity, false);
                }

                // Bones with parent -1, or with a parent that got no entity, end up directly under
                // the root entity.
                if (bone.transform.component.parent == null)
                {
                    bone.transform.component.entity.SetParent(rootEntity, false);
                }
                bone.transform.component.SetLocalPosition(storedLocalPosition);
                bone.transform.component.SetLocalRotation(storedLocalRotation);
            }

            var humanoidComponent = rootEntity.AddComponentIfNotExist<HumanoidComponent>();
            component.humanoid.component = humanoidComponent;
            foreach (var bone in liveBoneList)
            {
                // Only ids listed in GOLEM_BONE_ID_TO_HUMAN_BONE_NAME become humanoid bones. For
                // example, id 0 maps to Hips and id 3 to Spine, while ids such as 1, 2 and 4 stay
                // plain hierarchy bones.
                if (skeletalBoneMap.GetHumanBodyBone(bone.id, out HumanBodyBone humanBodyBone))
                {
                    humanoidComponent.SetBoneEntityReference(humanBodyBone, bone.transform.component.entity);
                }
            }
            // The reference pose and ground level are taken from the freshly built bones, so they
            // reflect the definition frame's pose.
            humanoidComponent.SetAsReferencePose();
            component.groundLevel = Entities.Helper.FootlocksGenerator.GetGroundLevel(humanoidComponent);

            component.definitionFrameHash = CalculateHierarchyHash(frame);
            // Recording the index here keeps the index check in Update from rebuilding again for
            // this same definition.
            component.latestDefinitionIndex = frame.frameNumber;
        }

        private void RemoveLiveHierarchy(SkeletalLiveInputComponent component, Entity rootEntity)
        {
            // Before the first build there is no humanoid, and so nothing to tear down.
            if (component.humanoid.component == null)
            {
                return;
            }
            component.humanoid.component.ClearEntityReferences(false);

            // The children are copied into an array first, because removing or reparenting them
            // changes the root's children collection while it is being iterated.
            var array = rootEntity.children.ToArray();

            // With a world, every direct child of the root is removed from it. Without one, each
            // child is only detached from the root.
            if (rootEntity.world != null)
            {
                foreach (var entity in array)
                {
                    rootEntity.world.Remove(entity);
                }
            }
            else
            {
                foreach (var medium in array)
                {
                    medium.SetParent(null, false);
                }
            }
        }

        /// <summary>
        /// Treats two definitions as the same when both the position sums and the rotation sums are
        /// within 0.001 and every packed id/parent entry is equal.
        /// </summary>
        private bool IsSameDefinitionFrame(SkeletalLiveInputComponent component, SkeletalFrameComponent frame)
        {
            if (frame == null) { return false; }
            const float EPSILON = 0.001f;

            // No hash is stored before the first build, so the first definition always counts as
            // different.
            if (component.definitionFrameHash == null)
            {
                return false;
            }

            LiveHierarchyHash other = CalculateHierarchyHash(frame);

            if (Mathf.Abs(component.definitionFrameHash.positionSum - other.positionSum) > EPSILON)
            {
                return false;
            }

            if (Mathf.Abs(component.definitionFrameHash.rotationSum - other.rotationSum) > EPSILON)
            {
                return false;
            }

            if (component.definitionFrameHash.joints.Length != other.joints.Length)
                return false;

            for (int i = 0, count = other.joints.Length; i < count; i++)
            {
                if (component.definitionFrameHash.joints[i] != other.joints[i])
                {
                    return false;
                }
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Vector3 ConvertPluginDataToVector3(float x, float y, float z)
        {
            // Negating X mirrors the position across the YZ plane.
            return new Vector3(-x, y, z);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Quaternion ConvertPluginDataToQuaternion(float x, float y, float z, float w)
        {
            // (-x, y, z, -w) is the same rotation as (x, -y, -z, w). That is the rotation mirrored
            // across the same plane as the positions.
            return new Quaternion(-x, y, z, -w);
        }
        private LiveHierarchyHash CalculateHierarchyHash(SkeletalFrameComponent component)
        {
            int boneCount = component.joints.Length;
            // This is the number of pairs, rounded up. Example: 27 joints gives 13 + 1 = 14
            // entries, where slots 0 to 12 hold joint pairs and slot 13 holds joint 26 on its own.
            int roundedHalfBoneCount = boneCount / 2 + boneCount % 2;
            var hash = new LiveHierarchyHash()
            {
                joints = new uint[roundedHalfBoneCount],
                positionSum = 0.0f,
                rotationSum = 0.0f
            };

            for (int i = 0, count = boneCount / 2; i < count; i++)
            {
                uint v = Pack4Indices(
                    component.joints[i * 2].id, component.joints[i * 2].parentId,
                    component.joints[i * 2 + 1].id, component.joints[i * 2 + 1].parentId);

                hash.joints[i] = v;
            }

            // With an odd count, the last joint is packed with zeros in the upper two bytes.
            if (boneCount % 2 > 0)
            {
                // Left over uneven bone, set last entry
                uint v = Pack4Indices(
                    component.joints[boneCount - 1].id, component.joints[boneCount - 1].parentId, 0, 0);

                hash.joints[roundedHalfBoneCount - 1] = v;
            }

            // The sums catch pose changes that the ids miss. Different poses can still sum to the
            // same totals.
            for (int i = 0; i < boneCount; i++)
            {
                var joint = component.joints[i];
                hash.positionSum +=
                    joint.position.X + joint.position.Y + joint.position.Z;
                hash.rotationSum +=
                    joint.rotation.X + joint.rotation.Y + joint.rotation.Z + joint.rotation.W;
            }
            return hash;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private uint Pack4Indices(int a, int b, int c, int d)
        {
            // Packs a, b, c and d into bytes 0 to 3. Example: (1, 0, 2, 1) gives 0x01020001.
            // Values above 255 spill into higher bytes. A negative value such as parent -1 is
            // sign-extended and sets every bit above its own slot.
            int v = (d << 24) | (c << 16) | (b << 8) | (int)(a & 0xFFFFFFFF);
            return (uint)v;
        }

        static string ConvertDeviceIDToRootName(string deviceID) => $"{ROOT_NAME} {deviceID}";
    }

}
