/*
 * Keeps three per-bone pose caches for a humanoid and moves pose data between them and the bones'
 * live transform components. The read cache mirrors the live transforms. It is refreshed by
 * ReadTransformsFromTransformComponents, which first flushes pending edits and also seeds the Hi
 * and Lo caches for any bone seen for the first time. Hi edits are written to the components once
 * per change. Lo edits carry a timeout and are rewritten on every
 * ApplyChangesToTransformComponents call until UpdateTransformsTimeout runs that timeout down.
 * Because Lo is applied after Hi, a timed Lo edit overrides a Hi edit on the same bone.
 */
using MessagePack;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Numerics;
using EntityTypes;
using Entities.Components;
using Entities.Components.Reference;
using EntityTypes.Animation;

namespace Entities.Helper
{
    public class HumanoidPoseProcessor
    {
        //Transform source one
        [IgnoreMember]
        private HumanoidComponent            _humanoidComponent;

        //Result transforms - result of applying all post-processor transforms to the body
        [IgnoreMember]
        private readonly ConcurrentDictionary<HumanBodyBone, Transform> _boneTransformsHi = new ConcurrentDictionary<HumanBodyBone, Transform>();

        //Result transforms - result of applying all post-processor transforms to the body
        [IgnoreMember]
        private readonly ConcurrentDictionary<HumanBodyBone, Transform> _boneTransformsLo = new ConcurrentDictionary<HumanBodyBone, Transform>();

        /// <summary>
        /// Set by every Hi edit and cleared at the start of the next Hi flush.
        /// </summary>
        [IgnoreMember]
        private bool _areDirtyTransformsHi = true;
        
        /// <summary>
        /// Stays true across flushes while any Lo entry still has time left.
        /// </summary>
        [IgnoreMember]
        private bool _areDirtyTransformsLo = true;

        //Main bone transforms for read, it'll reflect applying all transforms to the body
        [IgnoreMember]
        private readonly ConcurrentDictionary<HumanBodyBone, Transform> _boneTransformsRead = new ConcurrentDictionary<HumanBodyBone, Transform>();

        public HumanoidPoseProcessor(HumanoidComponent humanoidComponent)
        {
            _humanoidComponent = humanoidComponent;
        }

        /// <summary>
        /// Only a missing bone triggers a refresh. If the bone has no entity, it is still missing
        /// afterwards and the indexer throws KeyNotFoundException.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBone bone)
        {
            if (!_boneTransformsRead.ContainsKey(bone))
                ReadTransformsFromTransformComponents();
            return _boneTransformsRead[bone];
        }

        /// <summary>
        /// Only local position and rotation are copied. Every target bone with an entity must be
        /// readable from source, or GetBoneTransform throws.
        /// </summary>
        public static void CopyTransformsToTransformComponents(HumanoidPoseProcessor source, HumanoidComponent target)
        {
            target.entity.root.transform.FreezeInternalUpdate();
            foreach (var ebone in target.entitybones)
            {
                if (ebone.Value.entity == null)
                    continue;

                //We update the local rotation since it'll propagate to the world space on his own if he deems it necessary.
                var tfm = ebone.Value.entity.transform;
                var fulltfm = source.GetBoneTransform(ebone.Key);

                tfm.localPosition = fulltfm.localPosition;
                tfm.localRotation = fulltfm.localRotation;
            }

            target.entity.root.transform.UnFreezeInternalUpdate();
        }

        /// <summary>
        /// Copies source's read-cache values into existing Hi entries only. Bones without a Hi
        /// entry are skipped, although GetBoneTransform is still called for them.
        /// </summary>
        public void CopyTransformsToHiPose(HumanoidPoseProcessor source)
        {
            foreach (var ebone in _humanoidComponent.entitybones)
            {
                var fulltfm = source.GetBoneTransform(ebone.Key);
                
                if (_boneTransformsHi.TryGetValue(ebone.Key, out var tfm))
                {
                    tfm.SetLocalPosition(fulltfm.localPosition);
                    tfm.SetLocalRotation(fulltfm.localRotation);
                }
            }
            _areDirtyTransformsHi = true;
        }

        public void CopyTransformComponentsToHiPose(HumanoidComponent sourceHumanoid, bool skipFingers = true)
        {
            foreach (var ebone in sourceHumanoid.entitybones)
            {
                // With skipFingers set, the loop stops at the first BODY key. BODY and everything
                // entitybones yields after it are left out, so the result depends on the
                // enumeration order.
                if (skipFingers && ebone.Key == HumanBodyBone.BODY)
                    break;

                if (ebone.Value.entity == null)
                    continue;

                var tfm = ebone.Value.entity.transform;

                if (_boneTransformsHi.TryGetValue(ebone.Key, out var t))
                {
                    t.SetLocalPosition(tfm.localPosition);
                    t.SetLocalRotation(tfm.localRotation);
                    // Links an unparented Hi entry to its parent bone's Hi entry when the live
                    // bone has a parent and that entry exists. World position and rotation are
                    // then set after the local ones.
                    if (tfm.parent != null && t.parent == null)
                    {
                        var parentBone = HumanBodyBoneUtils.GetParentBone(ebone.Key);
                        if (_boneTransformsHi.TryGetValue(parentBone, out var p))
                            t.parent = p;
                    }
                    t.SetWorldPosition(tfm.position);
                    t.SetWorldRotation(tfm.rotation);
                }
                else
                {
                    // A new entry gets only local values and no parent. The parent link is added
                    // on a later call, once this bone already has an entry.
                    var trans = new Transform();
                    trans.SetLocalPosition(tfm.localPosition);
                    trans.SetLocalRotation(tfm.localRotation);

                    _boneTransformsHi.TryAdd(ebone.Key, trans);
                }
            }
            _areDirtyTransformsHi = true;
            _humanoidComponent.IsBodyLayerActive = true;
        }

        /// <summary>
        /// Only the local position is set, both for an existing entry and for a new one.
        /// </summary>
        public void CopyTransformComponentToHiPose(HumanBodyBone bone, Vector3 localPosition)
        {
            if (_boneTransformsHi.TryGetValue(bone, out var t))
            {
                t.SetLocalPosition(localPosition);
            }
            else
            {
                var trans = new Transform();
                trans.SetLocalPosition(localPosition);

                _boneTransformsHi.TryAdd(bone, trans);
            }
            _areDirtyTransformsHi = true;
        }

        /// <summary>
        /// Ignored for bones without a Lo entry. The timeout is handed to the Transform and later
        /// counted down by UpdateTransformsTimeout.
        /// </summary>
        public void SetBoneTransformLo(HumanBodyBone bone, Quaternion rotation, bool worldSpace, Time timeout)
        {
            if (_boneTransformsLo.TryGetValue(bone, out var t))
            {
                _areDirtyTransformsLo = true;
                t.SetRotation(rotation, worldSpace, timeout);
            }
        }

        public void SetBoneTransformLo(HumanBodyBone bone, Vector3 position, bool worldSpace, Time timeout)
        {
            if (_boneTransformsLo.TryGetValue(bone, out var t))
            {
                _areDirtyTransformsLo = true;
                t.SetPosition(position, worldSpace, timeout);
            }
        }

        public void ApplyChangesToTransformComponents()
        {
            if (_areDirtyTransformsHi)
            {
                // Cleared before the loop. Each Hi flag is removed as it is written, so a later
                // flush only writes values changed since then.
                _areDirtyTransformsHi = false;

                foreach (var ebone in _humanoidComponent.entitybones)
                {
                    if (ebone.Value.entity == null)
                        continue;

                    var tfm = ebone.Value.entity.transform;
                    if (_boneTransformsHi.TryGetValue(ebone.Key, out var t))
                    {
                        if (t.IsDirty(TransformDirtyState.LocalPosition))
                        {
                            t.RemoveFlag(TransformDirtyState.LocalPosition);
                            tfm.localPosition = t.localPosition;
                        }

                        if (t.IsDirty(TransformDirtyState.LocalRotation))
                        {
                            t.RemoveFlag(TransformDirtyState.LocalRotation);
                            tfm.localRotation = t.localRotation;
                        }
                    }
                }
            }

            if (_areDirtyTransformsLo)
            {
                // Rebuilt from scratch, and stays false unless some Lo entry still has time left.
                var areDirtyTransformsLo = false;
                foreach (var ebone in _humanoidComponent.entitybones)
                {
                    if (ebone.Value.entity == null)
                        continue;

                    var tfm = ebone.Value.entity.transform;
                    if (_boneTransformsLo.TryGetValue(ebone.Key, out var t))
                    {
                        // Local values are written before world values, so a world edit on the
                        // same bone is applied last.
                        if (t.IsDirty(TransformDirtyState.LocalPosition))
                            tfm.localPosition = t.localPosition;

                        if (t.IsDirty(TransformDirtyState.LocalRotation))
                            tfm.localRotation = t.localRotation;

                        if (t.IsDirty(TransformDirtyState.Position))
                            tfm.position = t.position;

                        if (t.IsDirty(TransformDirtyState.Rotation))
                            tfm.rotation = t.rotation;

                        // Flags survive while time remains, so a timed Lo edit is rewritten on
                        // every flush until its timeout reaches zero or below.
                        if (t.timeout <= Time.zero)
                        {
                            t.RemoveFlag(TransformDirtyState.LocalPosition);
                            t.RemoveFlag(TransformDirtyState.LocalRotation);
                            t.RemoveFlag(TransformDirtyState.Position);
                            t.RemoveFlag(TransformDirtyState.Rotation);
                        }
                        else
                        {
                            areDirtyTransformsLo = true;
                        }
                    }
                }
                _areDirtyTransformsLo = areDirtyTransformsLo;
            }
        }

        /// <summary>
        /// Writes every Hi entry's local values regardless of dirty flags, and leaves those flags
        /// and _areDirtyTransformsHi unchanged. A later normal flush may write the same values
        /// again.
        /// </summary>
        public void ApplyChangesToTransformComponentsForced()
        {
            _humanoidComponent.IsBodyLayerActive = true;

            _humanoidComponent.entity.root.transform.FreezeInternalUpdate();
            foreach (var ebone in _humanoidComponent.entitybones)
            {
                if (ebone.Value.entity == null)
                    continue;

                var tfm = ebone.Value.entity.transform;
                if (_boneTransformsHi.TryGetValue(ebone.Key, out var t))
                {
                    tfm.localPosition = t.localPosition;
                    tfm.localRotation = t.localRotation;
                }
            }
            _humanoidComponent.entity.root.transform.UnFreezeInternalUpdate();
        }

        /// <summary>
        /// Each positive Lo timeout drops by dt. For example, 0.05 with dt 0.02 goes to 0.03, 0.01,
        /// then -0.01. The flag turns false on the first call that finds none positive.
        /// </summary>
        public void UpdateTransformsTimeout(float dt)
        {
            if (_areDirtyTransformsLo)
            {
                var areDirtyTransformsLo = false;

                foreach (var t in _boneTransformsLo)
                {
                    if (t.Value.timeout > Time.zero)
                    {
                        t.Value.timeout -= dt;
                        areDirtyTransformsLo = true;
                    }
                }

                _areDirtyTransformsLo = areDirtyTransformsLo;
            }
        }

        public void ReadTransformsFromTransformComponents()
        {
            // Pending edits are flushed first, so the read cache reflects them.
            if (_areDirtyTransformsHi || _areDirtyTransformsLo)
            {
                ApplyChangesToTransformComponents();
            }

            foreach (var ebone in _humanoidComponent.entitybones)
            {
                var tfm = ebone.Value.entity?.transform;
                if (tfm == null)
                    continue;

                // Known bones are updated in place, so Transform instances already handed out by
                // GetBoneTransform see the new values.
                if (_boneTransformsRead.ContainsKey(ebone.Key))
                {
                    _boneTransformsRead[ebone.Key].Set(
                        tfm.localPosition,
                        tfm.localRotation,
                        tfm.position,
                        tfm.rotation,
                        tfm.lossyScale
                        );
                }
                else
                {
                    // The first sight of a bone creates three separate Transform instances with
                    // the same values, so Hi or Lo edits never change the read cache directly.
                    // TryAdd keeps any Hi entry another method created earlier.
                    var t = new Transform() { bodyPart = (int)ebone.Key };

                    t.Set(
                        tfm.localPosition,
                        tfm.localRotation,
                        tfm.position,
                        tfm.rotation,
                        tfm.lossyScale
                    );

                    _boneTransformsRead.TryAdd(ebone.Key, t);

                    t = new Transform() { bodyPart = (int)ebone.Key };

                    t.Set(
                        tfm.localPosition,
                        tfm.localRotation,
                        tfm.position,
                        tfm.rotation,
                        tfm.lossyScale
                    );

                    _boneTransformsHi.TryAdd(ebone.Key, t);

                    t = new Transform() { bodyPart = (int)ebone.Key };

                    t.Set(
                        tfm.localPosition,
                        tfm.localRotation,
                        tfm.position,
                        tfm.rotation,
                        tfm.lossyScale
                    );

                    _boneTransformsLo.TryAdd(ebone.Key, t);

                }
            }
        }

        /// <summary>
        /// Returns a snapshot copy. Array order follows ConcurrentDictionary enumeration, not bone
        /// order.
        /// </summary>
        public Transform[] GetHiPoseTransforms()
        {
            return _boneTransformsHi.Values.ToArray();
        }
    }
}
