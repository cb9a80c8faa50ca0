/*
 * Solves skeletal inverse kinematics over a flat array of KinematicJoint structs in which each
 * joint's children sit in one contiguous run starting at childindex. BuildJointHierarchy lays the
 * array out so that every joint comes after its parent, and most passes rely on that order:
 * walking upward uses the descending index order, and walking downward uses the ascending index
 * order. TryRunWithParameters first rebuilds positions from parents. It then runs FABRIK-style
 * iterations, each made of optional spine smoothing, a leaf-to-root forward pass and a
 * root-to-leaf backward pass. After that it can run iterations of the averaging relaxation in
 * DynamicsSolve. The ApplyTransformation variants write the result back to the transforms, and the
 * static SolverStep and SolverBreak counters let a debug step limit halt every pass midway.
 */
using System.Numerics;
using System.Linq;
using System.Collections.Generic;

using EntityTypes;
using EntityMathematics.Extensions;
using Entities.Components.Animation.IK;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityTypes.Color;
using Quaternion = System.Numerics.Quaternion;
using Vector4 = System.Numerics.Vector4;

namespace Entities.Helper.IK
{
    public static class InverseKinematicSolver
    {
        /// <summary>
        /// Number of BreakStep calls since TryRunWithParameters last reset it; it is static, so all
        /// solves in the process share this one counter.
        /// </summary>
        public static int SolverStep = 0;
        /// <summary>
        /// Count after which BreakStep starts returning true; TryRunWithParameters sets it from
        /// DebugBreakStep, or to int.MaxValue when no positive debug limit is given.
        /// </summary>
        public static int SolverBreak = 0;
        /// <summary>
        /// Gates the text label with the hinge limit rotation that DrawHierachy draws next to hinge
        /// arcs.
        /// </summary>
        static bool s_showHingeJointLimitAngleValue = false;

        /// <summary>
        /// Relaxation step: each constraint adds weighted position offsets and rotation deltas to
        /// per-body accumulators, and only the last loop applies their averages. Because of that,
        /// the order in which bodies are visited does not change the result within one call.
        /// </summary>
        public static void DynamicsSolve(KinematicJoint[] bodies)
        {
            // Per body, XYZ of forces holds the sum of weighted offsets and W holds the sum of
            // weights, so XYZ divided by W is the average offset; torqueCount counts how many
            // rotation deltas have been blended into rotations.
            Vector4[] forces = new Vector4[bodies.Length];
            Vector4[] torques = new Vector4[bodies.Length];
            int[] torqueCount = new int[bodies.Length];
            Quaternion[] rotations = new Quaternion[bodies.Length];
            for (int i = 0; i < rotations.Length; i++) rotations[i] = Quaternion.Identity;

            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i].solvePosition)
                {
                    // End effector
                    Vector4 offset = ForceValue(bodies[i].targetPosition - bodies[i].position, 1);
                    forces[i] = forces[i] + offset;
                }
            }

            for (int i = 0; i < bodies.Length; i++)
            {
                int p = bodies[i].parentIndex;
                int b = i;
                if (p >= 0)
                {
                    // If the body has a parent
                    Vector3 a = bodies[p].position + (bodies[p].rotation.MultiplyWithVector(bodies[b].localPosition));
                    Vector3 z = bodies[b].position;

                    Vector3 slide = z - a;
                    // With stiffness fixed at 0.5, both branches below run: the parent is pushed
                    // half of slide toward the body, and the body is pulled half of slide back
                    // toward the prediction.
                    float stiffness = 0.5f;
                    float oneMinusStiffness = 1 - stiffness;

                    if (stiffness < 1)
                    {
                        forces[p] = forces[p] + ForceValue(slide, oneMinusStiffness);
                        Vector3 pivot = bodies[p].Pivot;
                        Vector3 vector = a - pivot;
                        Vector3 end = a + slide * oneMinusStiffness - pivot;
                        // The rotation about the parent's pivot that would carry the predicted
                        // point onto its shifted position.
                        Quaternion torque = Vector3Extensions.FromToRotation(vector, end);
                        // Running average: weight 1/1 replaces the identity with the first delta,
                        // and weight 1/2 then blends the second delta halfway, and so on.
                        rotations[p] = Quaternion.Lerp(rotations[p], torque, 1f / ++torqueCount[p]);
                    }
                    if (stiffness > 0)
                    {
                        forces[b] = forces[b] + ForceValue(-slide, stiffness);
                        Vector3 pivot = bodies[b].Pivot;
                        Vector3 vector = z - pivot;
                        Vector3 end = z - slide * stiffness - pivot;
                        Quaternion torque = Vector3Extensions.FromToRotation(vector, end);
                        rotations[b] = Quaternion.Lerp(rotations[b], torque, 1f / ++torqueCount[b]);
                    }
                }
            }

            // Perform joint limiting
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i].RotationLimit == null) continue;
                int p = bodies[i].parentIndex;
                Quaternion deltaTorque = Quaternion.Identity;
                // Rotation of the body relative to its parent, which SolveLimit clamps into the
                // joint's allowed range.
                Quaternion localRotation = Quaternion.Inverse(bodies[p].rotation) * bodies[i].rotation;
                Quaternion limitedLocalRotation = bodies[i].SolveLimit(localRotation);
                // Torque is only added when the clamp actually changed the rotation.
                if (QuaternionExtensions.Angle(localRotation, limitedLocalRotation) > float.Epsilon)
                {
                    // World-space delta that turns the body's current rotation into the limited
                    // one; the body blends it in and the parent blends in its inverse, so the
                    // correction is shared between the two.
                    deltaTorque = Quaternion.Multiply(Quaternion.Multiply(bodies[p].rotation, limitedLocalRotation), Quaternion.Inverse(bodies[i].rotation));
                    if (rotations[i].W == 0) rotations[i] = Quaternion.Identity;
                    rotations[i] = Quaternion.Lerp(rotations[i], deltaTorque, 1f / ++torqueCount[i]);

                    if (rotations[p].W == 0) rotations[p] = Quaternion.Identity;
                    rotations[p] = Quaternion.Lerp(rotations[p], Quaternion.Inverse(deltaTorque), 1f / ++torqueCount[p]);
                }
            }

            for (int i = 0; i < bodies.Length; i++)
            {
                Vector3 forceOffset = Vector3.Zero;
                Vector3 targetPosition = bodies[i].position;
                Vector3 pivotPosition = bodies[i].position + (bodies[i].rotation.MultiplyWithVector(bodies[i].localPivot));
                Quaternion rotationTarget = Quaternion.Identity;
                // W is positive only if at least one constraint contributed. For example,
                // (1,0,0,1) plus (0,2,0,1) gives W 2 and an average offset of (0.5,1,0).
                if (forces[i].W > 0)
                {
                    float w = forces[i].W;
                    forceOffset = new Vector3(forces[i].X, forces[i].Y, forces[i].Z) / w;
                }

                // A NaN in the accumulated offset or rotation resets the body to the origin with
                // identity rotation instead of spreading NaN further.
                if (float.IsNaN(forceOffset.X) || float.IsNaN(rotations[i].X))
                {
                    bodies[i].rotation = Quaternion.Identity;
                    bodies[i].position = Vector3.Zero;
                }
                else
                {
                    bodies[i].position += forceOffset;
                    // The averaged delta is pre-multiplied, so it acts in world space; normalizing
                    // restores unit length after the Lerp averaging.
                    bodies[i].rotation = Quaternion.Normalize(Quaternion.Multiply(rotations[i], bodies[i].rotation));
                }
            }
        }

        /// <summary>
        /// Rebuilds every child position from its parent's position, its parent's rotation and its
        /// own localPosition, leaving rotations untouched. Processing in index order is correct
        /// only because parents precede children, so a parent's position is final before its
        /// children are placed.
        /// </summary>
        public static void SolveHierarchy(KinematicJoint[] bodies)
        {
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i].childcount > 0)
                {
                    for (int j = 0; j < bodies[i].childcount; j++)
                    {
                        int index = bodies[i].childindex + j;
                        bodies[index].position = bodies[i].position + bodies[i].rotation.MultiplyWithVector(bodies[index].localPosition);
                    }
                }
            }
        }

        /// <summary>
        /// Translates every body by the same offset, keeping the shape of the chain.
        /// </summary>
        public static void MoveHierarchy(KinematicJoint[] bodies, Vector3 offset)
        {
            for (int i = 0; i < bodies.Length; i++)
            {
                bodies[i].position += offset;
            }
        }

        /// <summary>
        /// Flattens the transform tree under transformroot into a KinematicJoint array. The root is
        /// at index 0, and every transform listed in ends becomes a leaf whose own transform
        /// children are left out.
        /// </summary>
        public static KinematicJoint[] BuildJointHierarchy(ITransform transformroot, ITransform[] ends = null)
        {
            List<JointContainer> jointHierarchy = new List<JointContainer>();
            JointContainer root = new JointContainer(transformroot, -1);
            jointHierarchy.Add(root);
            AppendJointHierarchy(root, jointHierarchy, ends);

            KinematicJoint[] bodies = new KinematicJoint[jointHierarchy.Count];

            bodies[0].parentIndex = -1;
            for (int i = 0; i < bodies.Length; i++)
            {
                ref KinematicJoint body = ref bodies[i];
                body.Set(jointHierarchy[i]);

                // Children of body i are the contiguous run childindex to childindex + childcount
                // - 1, so this loop is enough to give each of them its parentIndex.
                for (int j = 0; j < body.childcount; j++)
                {
                    int index = body.childindex + j;
                    bodies[index].parentIndex = i;
                }
            }

            return bodies;
        }

        /// <summary>
        /// Adds all children of joint to the list before recursing into any of them. That keeps
        /// each sibling run contiguous and guarantees that a child's index is greater than its
        /// parent's.
        /// </summary>
        static void AppendJointHierarchy(JointContainer joint, List<JointContainer> jointHierarchy, ITransform[] ends = null)
        {
            joint.childindex = jointHierarchy.Count;
            // A joint listed in ends stops the recursion: it gets childcount 0 and childindex -1,
            // even if its transform has children.
            if (ends != null && ends.Contains(joint.transform))
            {
                joint.childcount = 0;
                joint.childindex = -1;
                return;
            }

            List<JointContainer> childs = new List<JointContainer>();
            for (int i = 0; i < joint.transform.childCount; i++)
            {
                JointContainer child = new JointContainer(joint.transform.GetChild(i), jointHierarchy.Count - 1);
                childs.Add(child);
                jointHierarchy.Add(child);
            }

            foreach (JointContainer child in childs) AppendJointHierarchy(child, jointHierarchy, ends);
        }

        /// <summary>
        /// Scales vec by bias times strength squared and sets W to strength squared. With the
        /// default strength 1 this is (vec * bias, 1), for example vec (2,0,0) with bias 0.5 gives
        /// (1,0,0,1).
        /// </summary>
        static Vector4 ForceValue(Vector3 vec, float bias, float strength = 1)
        {
            float w = bias * strength;
            return new Vector4(vec.X * w, vec.Y * w, vec.Z * w, strength) * strength;
        }

        /// <summary>
        /// Writes the solved pose to the transforms. Only the root gets a world position; every
        /// body gets a world rotation. UpdateRelativeTransforms runs first so each body's relative
        /// transform matches the solved array.
        /// </summary>
        public static void ApplyTransformation(KinematicJoint[] bodies)
        {
            UpdateRelativeTransforms(bodies);
            bodies[0].transform.SetWorldPosition(bodies[0].position);

            for (int i = 0; i < bodies.Length; i++)
            {
                // Leaves that have a rotation target take that target directly, not the rotation
                // the passes produced.
                if (bodies[i].childcount == 0)
                {
                    if (bodies[i].solveRotation) bodies[i].transform.SetWorldRotation(bodies[i].targetRotation);
                    else bodies[i].transform.SetWorldRotation(bodies[i].rotation);
                }
                else bodies[i].transform.SetWorldRotation(bodies[i].rotation);
            }
        }

        /// <summary>
        /// Moves the transforms part of the way toward the solved pose: factor 0 keeps the current
        /// pose and factor 1 applies the full solve. Rotations are blended in the parent's local
        /// space and then converted to world space through the transform's parent.
        /// </summary>
        public static void ApplyTransformation(KinematicJoint[] bodies, float factor)
        {
            Vector3 p = Vector3.Lerp(bodies[0].transform.GetWorldPosition(), bodies[0].position, factor);
            bodies[0].transform.SetWorldPosition(p);

            for (int i = 0; i < bodies.Length; i++)
            {
                ref KinematicJoint body = ref bodies[i];
                if (body.parentIndex >= 0)
                {
                    ref KinematicJoint parent = ref bodies[body.parentIndex];
                    // Solved local rotation is the inverse of the parent's solved rotation times
                    // the body's solved rotation. Index order matters here: the parent transform
                    // was already rotated earlier in this loop, so GetWorldRotation below returns
                    // its new value.
                    Quaternion local = Quaternion.Lerp(body.transform.localRotation, Quaternion.Multiply(parent.rotation.Invert(), body.rotation), factor);
                    body.transform.SetWorldRotation(Quaternion.Multiply(body.transform.parent.GetWorldRotation(), local));
                }
                else
                {
                    Quaternion rot = Quaternion.Lerp(body.transform.GetWorldRotation(), body.rotation, factor);
                    body.transform.SetWorldRotation(rot);
                }
            }
        }

        /// <summary>
        /// Blends each body's relative transform by factor, working in the parent's frame for child
        /// bodies and in the global frame for the root.
        /// </summary>
        public static void ApplyRelativeTransformation(KinematicJoint[] bodies, float factor)
        {
            for (int i = 0; i < bodies.Length; i++)
            {
                ref KinematicJoint body = ref bodies[i];
                if (body.parentIndex >= 0)
                {
                    ref KinematicJoint parent = ref bodies[body.parentIndex];
                    body.ApplyRelativeLocalTransform(parent.position, parent.rotation, factor);
                }
                else
                {
                    body.ApplyRelativeGlobalTransform(Vector3.Zero, Quaternion.Identity, factor);
                }
            }
        }

        /// <summary>
        /// Calls ResetTransform on every body, one by one.
        /// </summary>
        public static void UpdateKinematicJoints(KinematicJoint[] bodies)
        {
            for (int i = 0; i < bodies.Length; i++)
            {
                bodies[i].ResetTransform();
            }
        }

        /// <summary>
        /// Stores each body's transform relative to its parent's solved position and rotation, and
        /// stores the root's transform relative to the world origin.
        /// </summary>
        static void UpdateRelativeTransforms(KinematicJoint[] bodies)
        {
            for (int i = 0; i < bodies.Length; i++)
            {
                ref KinematicJoint body = ref bodies[i];
                if (bodies[i].parentIndex >= 0)
                {
                    ref KinematicJoint parent = ref bodies[body.parentIndex];
                    body.CalculateRelativeLocalTransform(parent.position, parent.rotation);
                }
                else
                {
                    body.CalculateRelativeGlobalTransform(Vector3.Zero, Quaternion.Identity);
                }
            }
        }

        /// <summary>
        /// Debug drawing: pinned bodies get a red line to their target, and each bone is drawn from
        /// its parent's solved pose. For leaves cut by ends, the line goes to the remaining
        /// transform children instead. Joints that have a rotation limit also get arcs showing that
        /// limit.
        /// </summary>
        public static void DrawHierachy(KinematicJoint[] bodies, Color color)
        {
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i].solvePosition)
                    Entities.Persistence.EntitiesGizmo.DrawLine("stick", bodies[i].position, bodies[i].targetPosition, Color.red);

                if (bodies[i].childcount > 0)
                {
                    for (int j = 0; j < bodies[i].childcount; j++)
                    {
                        int index = bodies[i].childindex + j;
                        Entities.Persistence.EntitiesGizmo.DrawLine("stick", bodies[i].position, bodies[i].position + (bodies[i].rotation.MultiplyWithVector(bodies[index].localPosition)), color);
                    }
                }
                else if (bodies[i].transform.childCount > 0)
                {
                    // Handles bodies that have no solver children but do have transform children,
                    // which is the case for joints cut off by ends in BuildJointHierarchy; they
                    // are drawn with a separate "stick-2" key.
                    for (int j = 0; j < bodies[i].transform.childCount; j++)
                    {
                        ITransform child = bodies[i].transform.GetChild(j);
                        Entities.Persistence.EntitiesGizmo.DrawLine("stick-2", bodies[i].position, bodies[i].position + (bodies[i].rotation.MultiplyWithVector(child.localPosition)), color);
                    }
                }

                if (bodies[i].HasRotationLimit())
                {
                    // Limits are drawn in the parent's solved frame, because SolveLimit works on
                    // rotation relative to the parent.
                    Quaternion parentSelf = bodies[bodies[i].parentIndex].rotation;
                    Quaternion deltaRotation = Quaternion.Inverse(parentSelf) * bodies[i].rotation;
                    Vector3 pos = bodies[i].position;
                    switch (bodies[i].RotationLimit)
                    {
                        case CharacterJointLimit limit:
                            {
                                Quaternion rot = parentSelf * limit.Rotation;
                                Vector3 x = rot.MultiplyWithVector(Vector3.UnitX);
                                Vector3 y = rot.MultiplyWithVector(Vector3.UnitY);
                                Vector3 z = rot.MultiplyWithVector(Vector3.UnitZ);
                                // Three arcs of radius 0.1 with 16 segments show the X, Y and Z
                                // minimum and maximum in red, green and blue, around axes taken
                                // from the parent rotation times limit.Rotation.
                                EntityGizmoShapes.Arc(string.Empty, pos, -x, -y, 0.1f, limit.Min.X, limit.Max.X, Color.red, 16, true);
                                EntityGizmoShapes.Arc(string.Empty, pos, -z, -y, 0.1f, limit.Min.Y, limit.Max.Y, Color.green, 16, true);
                                EntityGizmoShapes.Arc(string.Empty, pos, -y, -x, 0.1f, limit.Min.Z, limit.Max.Z, Color.blue, 16, true);
                                break;
                            }
                        case HingeJointLimit limit:
                            {
                                Quaternion rot = parentSelf;
                                Vector3 axis = rot.MultiplyWithVector(limit.Axis);
                                Vector3 second = rot.MultiplyWithVector(limit.SecondaryAxis);
                                // A single arc around the hinge axis, starting from the secondary
                                // axis, with the limit's minimum and maximum in degrees shifted by
                                // -90.
                                EntityGizmoShapes.Arc(string.Empty, pos, axis, second, 0.1f, limit.GetMinInDegrees() - 90, limit.GetMaxInDegrees() - 90, Color.red, 16, true);

                                if (s_showHingeJointLimitAngleValue && limit._freeDOF == false)
                                    Entities.Persistence.EntitiesGizmo.DrawText(string.Empty, pos, $"{limit.Rotation}", 1);
                                break;
                            }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the mean solved position of a body's direct children, or Vector3.Zero when it
        /// has none. For example, children at (0,2,0) and (2,0,0) give (1,1,0).
        /// </summary>
        static Vector3 AverageChildrenPosition(KinematicJoint[] bodies, int i)
        {
            Vector3 averagePosition = Vector3.Zero;
            int childCount = bodies[i].childcount;
            if (childCount == 0) return averagePosition;

            int childStart = bodies[i].childindex;
            for (int c = 0; c < bodies[i].childcount; c++)
            {
                // Get the child
                int childIndex = childStart + c;
                averagePosition += bodies[childIndex].position;
            }

            return averagePosition / childCount;
        }

        /// <summary>
        /// Computes the world-space torque that would turn body i from its current rotation to its
        /// limited rotation, returning true when a torque was produced. A body without a limit gets
        /// an identity torque and returns false.
        /// </summary>
        static bool TrySolveRotationLimit(KinematicJoint[] bodies, int i, ref Quaternion torque)
        {
            if (bodies[i].HasRotationLimit() == false)
            {
                torque = Quaternion.Identity;
                return false;
            }

            int p = bodies[i].parentIndex;
            // For a parentless body this returns false without writing torque, so the caller's
            // value is kept.
            if (p < 0) return false;

            Quaternion localRotation = Quaternion.Inverse(bodies[p].rotation) * bodies[i].rotation;
            Quaternion result = bodies[i].SolveLimit(localRotation);

            Quaternion worldRotation = bodies[p].rotation * result;
            if ((Quaternion.Inverse(result) * localRotation).LengthSquared() > float.Epsilon)
            {
                torque = worldRotation * Quaternion.Inverse(bodies[i].rotation);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Enforces body i's rotation limit. A bias of -1 does nothing. A bias of 1 snaps the body
        /// to the limited rotation. Any other bias counter-rotates the parent instead, but only
        /// when that parent has exactly one child.
        /// </summary>
        static void SolveRotationLimitFor(KinematicJoint[] bodies, int i, float bias = 1f)
        {
            if (bodies[i].HasRotationLimit() == false) return;

            int p = bodies[i].parentIndex;
            if (p < 0) return;
            if (bias == -1) return;

            Quaternion localRotation = Quaternion.Inverse(bodies[p].rotation) * bodies[i].rotation;
            Quaternion result = bodies[i].SolveLimit(localRotation);

            Quaternion worldRotation = bodies[p].rotation * result;

            if (bias == 1)
            {
                bodies[i].rotation = worldRotation;
                return;
            }

            if (bodies[p].childcount == 1)
            {
                Quaternion torque = worldRotation * Quaternion.Inverse(bodies[i].rotation);
                // The inverse of the child's correction is applied to the parent; the child keeps
                // its own rotation.
                bodies[p].rotation = Quaternion.Normalize(Quaternion.Inverse(torque) * bodies[p].rotation);
            }

        }

        /// <summary>
        /// Moves and rotates a body with two or more children so that its predicted child positions
        /// move toward where the children actually are. The rotation is the running-average blend
        /// of the per-child rotations, and the translation is the mean offset between each child's
        /// actual and predicted position.
        /// </summary>
        static void ChildPullBody(KinematicJoint[] bodies, int i)
        {
            ref KinematicJoint parent = ref bodies[i];
            int childCount = parent.childcount;
            // The unpinned root uses the pairwise variant below, which aligns child-to-child
            // vectors; all other bodies align parent-to-child vectors.
            bool isFirstInChain = (i == 0 && parent.solvePosition == false);

            if (childCount > 1)
            {
                int childStart = parent.childindex;
                Quaternion deltaCombined = Quaternion.Identity;
                Vector3 deltaApply = Vector3.Zero;

                if (isFirstInChain)
                {
                    for (int c = 0; c < childCount; c++)
                    {
                        Quaternion dq;
                        // Each child is paired with the next one, with the last child wrapping to
                        // the first. With three children the pairs are (0,1), (1,2) and (2,0).
                        int next = c + 1; if (next > childCount - 1) next = 0;
                        ref KinematicJoint start = ref bodies[childStart + c];
                        ref KinematicJoint end = ref bodies[childStart + next];

                        Vector3 boneC = end.localPosition;
                        Vector3 posEnd = end.position;

                        Vector3 origin = parent.position + (parent.rotation.MultiplyWithVector(boneC));

                        Vector3 pullChild = parent.position + (parent.rotation.MultiplyWithVector(start.localPosition));
                        Vector3 initialVec = pullChild - origin;
                        // Predicted and actual vectors between a pair of siblings; the rotation
                        // between them turns the root so the spread of its children matches.
                        Vector3 targetVec = start.position - posEnd;
                        dq = Vector3Extensions.FromToRotation(initialVec, targetVec);
                        Vector3 delta = start.position - pullChild;
                        deltaCombined = Quaternion.Lerp(deltaCombined, dq, 1f / (c + 1));

                        deltaApply = deltaApply + delta;
                    }
                }
                else
                {
                    for (int c = 0; c < childCount; c++)
                    {
                        ref KinematicJoint child = ref bodies[childStart + c];
                        Vector3 pullChild = parent.position + (parent.rotation.MultiplyWithVector(child.localPosition));
                        Vector3 initialVec = pullChild - parent.position;
                        Vector3 targetVec = child.position - parent.position;
                        Quaternion dq = Vector3Extensions.FromToRotation(initialVec, targetVec);
                        Vector3 delta = child.position - pullChild;

                        deltaCombined = Quaternion.Lerp(deltaCombined, dq, 1f / (c + 1));
                        deltaApply = deltaApply + delta;
                    }
                }

                deltaCombined = Quaternion.Normalize(deltaCombined);
                // Averaged translation, for example offsets (0.2,0,0) and (0,0.2,0) move the
                // parent by (0.1,0.1,0).
                deltaApply = deltaApply / childCount;
                parent.rotation = Quaternion.Multiply(deltaCombined, parent.rotation);
                parent.position = deltaApply + parent.position;
            }

        }

        /// <summary>
        /// Like ChildPullBody, but for a whole spine group. Its leaves are the bodies outside the
        /// group whose parent is inside it, and each leaf's predicted position comes from its own
        /// parent rather than the group root. After moving the group root, it rotates every later
        /// member of the group by the same delta.
        /// </summary>
        static void ChildPullGroup(KinematicJoint[] bodies, int i)
        {
            ref KinematicJoint parent = ref bodies[i];
            // If the group has fewer than two leaves, nothing happens.
            int[] childIndicies = GetSpineGroupLeafs(bodies, i);
            int childCount = childIndicies.Length;
            bool isFirstInChain = (i == 0);

            if (childCount > 1)
            {
                Quaternion deltaCombined = Quaternion.Identity;
                Vector3 deltaApply = Vector3.Zero;

                if (isFirstInChain)
                {
                    for (int c = 0; c < childCount; c++)
                    {
                        Quaternion dq;
                        int next = c + 1; if (next > childCount - 1) next = 0;
                        ref KinematicJoint start = ref bodies[childIndicies[c]];
                        ref KinematicJoint end = ref bodies[childIndicies[next]];
                        // Unlike ChildPullBody, predictions use each leaf's own parent, which may
                        // be any joint in the group.
                        ref KinematicJoint pStart = ref bodies[start.parentIndex];
                        ref KinematicJoint pEnd = ref bodies[end.parentIndex];

                        Vector3 boneC = end.localPosition;
                        Vector3 posEnd = end.position;

                        Vector3 origin = pEnd.position + (pEnd.rotation.MultiplyWithVector(boneC));

                        Vector3 pullChild = pStart.position + (pStart.rotation.MultiplyWithVector(start.localPosition));
                        Vector3 initialVec = pullChild - origin;
                        Vector3 targetVec = start.position - posEnd;
                        dq = Vector3Extensions.FromToRotation(initialVec, targetVec);
                        Vector3 delta = start.position - pullChild;
                        deltaCombined = Quaternion.Lerp(deltaCombined, dq, 1f / (c + 1));

                        deltaApply = deltaApply + delta;
                    }

                    deltaCombined = Quaternion.Normalize(deltaCombined);
                    deltaApply = deltaApply / childCount;
                    parent.rotation = Quaternion.Multiply(deltaCombined, parent.rotation);
                    parent.position = deltaApply + parent.position;
                }
                else
                {
                    for (int c = 0; c < childCount; c++)
                    {
                        ref KinematicJoint child = ref bodies[childIndicies[c]];
                        ref KinematicJoint pChild = ref bodies[child.parentIndex];
                        Vector3 pullChild = pChild.position + (pChild.rotation.MultiplyWithVector(child.localPosition));
                        Vector3 initialVec = pullChild - parent.position;
                        Vector3 targetVec = child.position - parent.position;
                        Quaternion dq = Vector3Extensions.FromToRotation(initialVec, targetVec);
                        Vector3 delta = child.position - pullChild;

                        deltaCombined = Quaternion.Lerp(deltaCombined, dq, 1f / (c + 1));
                        deltaApply = deltaApply + delta;
                    }
                    ref KinematicJoint pnt = ref bodies[parent.parentIndex];
                    deltaCombined = Quaternion.Normalize(deltaCombined);
                    deltaApply = deltaApply / childCount;
                    parent.rotation = Quaternion.Multiply(deltaCombined, parent.rotation);
                    parent.position = deltaApply + parent.position;
                }

                byte group = parent.SpineGroup;

                // Later members of the same group take the same rotation delta and are re-placed
                // from their parent. This is correct only because parents come before children in
                // index order, so each parent is already updated when its child is visited.
                for (int c = i + 1; c < bodies.Length; c++)
                {
                    ref KinematicJoint child = ref bodies[c];
                    if (bodies[c].SpineGroup != group) continue;
                    child.rotation = deltaCombined * child.rotation;
                    ref KinematicJoint pChild = ref bodies[child.parentIndex];
                    child.position = pChild.position + (pChild.rotation.MultiplyWithVector(child.localPosition));
                }
            }

        }

        /// <summary>
        /// Collects the spine chain through index. It first walks up through spine joints, stopping
        /// before index 0, then reverses the list so the topmost joint comes first, then appends
        /// spine descendants. The out position is the start joint's slot in the list. For example,
        /// spine ancestors 4 and 5 of spine joint 6 give [4,5,6] with position 2 before any
        /// descendants are added.
        /// </summary>
        static int[] GetSpineIndiciesAndPosition(KinematicJoint[] bodies, int index, out int position)
        {
            List<int> chainIndicies = new List<int>();
            int cursor = index;
            // The walk up stops at the root or at the first joint that is not a spine joint. If
            // index itself is not a spine joint, the upward part stays empty.
            while (cursor > 0 && bodies[cursor].SpineJoint)
            {
                chainIndicies.Add(cursor);
                cursor = bodies[cursor].parentIndex;
            }
            chainIndicies.Reverse();

            position = chainIndicies.Count - 1;

            cursor = index;
            if (bodies[index].childcount > 0)
            {
                bool found = true;
                while (found)
                {
                    found = false;
                    int childIndex = bodies[cursor].childindex;
                    for (int i = 0; i < bodies[cursor].childcount; i++)
                    {
                        // Every spine child of the cursor is appended, but the cursor moves to the
                        // last one found. The walk ends when the cursor has no spine child.
                        if (bodies[childIndex + i].SpineJoint == true)
                        {
                            cursor = childIndex + i;
                            chainIndicies.Add(cursor);
                            found = true;
                        }
                    }
                }
            }

            return chainIndicies.ToArray();
        }

        /// <summary>
        /// Returns the indices of every body that is outside the group of index but whose parent is
        /// in it. The scan covers the whole array, so the result is in index order.
        /// </summary>
        static int[] GetSpineGroupLeafs(KinematicJoint[] bodies, int index)
        {

            byte origin = bodies[index].SpineGroup;
            List<int> children = new List<int>();
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i].SpineGroup != origin && bodies[i].parentIndex >= 0 && bodies[bodies[i].parentIndex].SpineGroup == origin)
                {
                    children.Add(i);
                }
            }

            return children.ToArray();
        }

        /// <summary>
        /// FABRIK forward pass from the highest index down, so children are handled before their
        /// parents. Each non-spine body is placed on the line toward its child at bone length, and
        /// spine groups are handled once, at their group root.
        /// </summary>
        public static void IK_ForwardReaching(KinematicJoint[] bodies, KinematicParameters parameters)
        {
            bool applyRotationLimits = parameters.UseRotationLimits;

            for (int i = bodies.Length - 1; i >= 0; i--)
            {
                // Only the topmost joint of a spine group, meaning one with no parent or with a
                // parent in another group, runs ChildPullGroup. The other members are moved by
                // that call.
                if (bodies[i].SpineJoint)
                {
                    // For the spine, calculate it's mid groups first
                    if (bodies[i].parentIndex < 0 || bodies[bodies[i].parentIndex].SpineGroup != bodies[i].SpineGroup)
                    {
                        ChildPullGroup(bodies, i);
                    }
                }
                else
                {
                    if (bodies[i].solvePosition)
                    {
                        // A pinned body is snapped to its target before it is aimed at its child.
                        bodies[i].position = bodies[i].targetPosition;
                    }

                    if (bodies[i].childcount == 1)
                    {
                        ref KinematicJoint child = ref bodies[bodies[i].childindex];
                        Vector3 childPosition = child.position;
                        Vector3 localVector = bodies[i].rotation.MultiplyWithVector(child.localPosition);
                        Vector3 vec1 = childPosition - bodies[i].position;
                        // Rotates the body so its bone direction, predicted from the current
                        // rotation, points at the child's actual position.
                        Quaternion dq = Quaternion.Normalize(localVector.FromToRotation(vec1) * bodies[i].rotation);

                        // Limits are applied only below index 0 and only when the parent has
                        // exactly one child, so the parent can take the correction without
                        // disturbing siblings.
                        if (applyRotationLimits && bodies[i].parentIndex > 0 && bodies[bodies[i].parentIndex].childcount == 1)
                        {
                            // Perform inverse kinematics with angular constraints
                            ref KinematicJoint body = ref bodies[i];
                            ref KinematicJoint parent = ref bodies[body.parentIndex];
                            Quaternion check = LimitRotation(ref body, ref parent, dq);
                            // The part of the rotation that the limit removed; it is given to the
                            // parent as an inverse rotation, so the parent turns to make up for
                            // the clamped angle.
                            Quaternion parentCorrection = check * Quaternion.Inverse(dq);
                            dq = check;

                            // Apply parent correction
                            parent.rotation = Quaternion.Inverse(parentCorrection) * parent.rotation;
                        }

                        // Pass the joint rotation to the bone rotation
                        bodies[i].rotation = dq;
                        // Places the body at bone length behind its child along the current
                        // direction. For example, a child at (0,2,0), the body at (0,0,0) and a
                        // bone length of 1 move the body to (0,1,0).
                        bodies[i].position = childPosition - Vector3.Normalize(vec1) * child.LocalPositionMagnitude;
                    }
                    else if (bodies[i].childcount > 1)
                    {
                        // Multiple children
                        ChildPullBody(bodies, i);
                    }

                    // Each non-spine body counts as one debug step; when the limit is exceeded the
                    // pass stops where it is.
                    if (BreakStep()) return;
                }
            }
        }

        /// <summary>
        /// Converts newRotation into the parent's frame, clamps it with the body's SolveLimit, then
        /// converts it back to world space and normalizes it.
        /// </summary>
        static Quaternion LimitRotation(ref KinematicJoint body, ref KinematicJoint parent, Quaternion newRotation)
        {
            var temp = parent.rotation.Invert() * newRotation;
            newRotation = body.SolveLimit(temp);

            // Re-assign the rotation based on limit
            newRotation = Quaternion.Normalize(parent.rotation * newRotation);
            return newRotation;
        }

        /// <summary>
        /// FABRIK backward pass in ascending index order, so each parent is final before its
        /// children. Each body is placed at its target or at the spot its parent's pose predicts,
        /// and is then turned to aim at its children.
        /// </summary>
        static void IK_BackwardReaching(KinematicJoint[] bodies, KinematicParameters parameters)
        {
            bool applyRotationLimits = parameters.UseRotationLimits;
            {
                // Root
                ref KinematicJoint root = ref bodies[0];
                // The root is snapped to its targets before its children are placed from it.
                if (root.solvePosition) root.position = root.targetPosition;
                if (root.solveRotation) root.rotation = root.targetRotation;
            }

            for (int i = 1; i < bodies.Length; i++)
            {
                ref KinematicJoint body = ref bodies[i];
                ref KinematicJoint parent = ref bodies[body.parentIndex];
                Vector3 pointTarget;
                if (body.solvePosition)
                {
                    pointTarget = body.targetPosition;
                }
                else
                {
                    // Calculate the child position
                    pointTarget = parent.position + (parent.rotation.MultiplyWithVector(body.localPosition));
                }

                // Leaves take their rotation target, or keep their rest local rotation relative to
                // the parent.
                if (body.childcount == 0)
                {
                    // End effector
                    if (body.solveRotation) body.rotation = body.targetRotation;
                    else body.rotation = parent.rotation * body.localRotation;
                }
                else if (body.SpineJoint == false)
                {
                    Quaternion localRotation = Quaternion.Identity;

                    for (int c = 0; c < body.childcount; c++)
                    {
                        ref KinematicJoint child = ref bodies[body.childindex + c];

                        Vector3 localChildTarget = body.rotation.MultiplyWithVector(child.localPosition);
                        Vector3 localChildPosition = child.position - pointTarget;

                        // The rotation that aims the body's predicted bone toward each child's
                        // current position, measured from the body's new position; these rotations
                        // are averaged with the running 1/(c+1) weight.
                        Quaternion dq = localChildTarget.FromToRotation(localChildPosition) * body.rotation;
                        localRotation = Quaternion.Lerp(localRotation, dq, 1f / (c + 1));

                    }
                    localRotation = Quaternion.Normalize(localRotation);

                    for (int c = 0; c < body.childcount; c++)
                    {
                        // The condition holds only on the first iteration, so the limit is applied
                        // at most once whatever the number of children.
                        if ((body.childcount == 1 || (body.childcount > 1 && c == 0)) && body.HasRotationLimit() && applyRotationLimits)
                        {
                            localRotation = LimitRotation(ref body, ref parent, localRotation);
                        }
                    }

                    // Stiffness blends toward the rest pose, which is parent rotation times
                    // localRotation: 0 keeps the aimed rotation and 1 returns fully to rest.
                    if (body.Stiffness > 0 && parameters.doJointStiffness)
                    {
                        Quaternion targetRotation = parent.rotation * body.localRotation;
                        body.rotation = Quaternion.Lerp(localRotation, targetRotation, body.Stiffness);
                    }
                    else body.rotation = localRotation;
                }

                // Spine joints with children skip the rotation step above and only receive their
                // new position.
                body.position = pointTarget;

                if (BreakStep()) return;
            }
        }

        /// <summary>
        /// Evens out a spine chain. Rotations are interpolated from the start of the chain to its
        /// last joint and positions are rebuilt from parents. The joint above the chain is then
        /// shifted so the middle joint returns to where it was, and SolveHierarchy re-places the
        /// whole skeleton.
        /// </summary>
        static void FABRIK_SpineGroupsSmoothing(KinematicJoint[] bodies, int indexOfLastSpineJoint)
        {
            if (BreakStep()) return;

            int[] indicies = GetSpineIndiciesAndPosition(bodies, indexOfLastSpineJoint, out int position);
            if (indicies.Length == 0) return;

            int mostParentIndex = bodies[indicies[0]].parentIndex;
            int mostChildIndex = indicies[indicies.Length - 1];
            // The middle joint is entry Length/2 - 1, for example entry 1 of a four-joint chain.
            int midChildIndex = indicies[indicies.Length / 2 - 1];
            Quaternion lastRotation = bodies[mostChildIndex].rotation;
            // The starting rotation is the rotation of the joint above the chain with the first
            // joint's referenceRotation removed.
            Quaternion firstRotation = bodies[mostParentIndex].rotation * Quaternion.Inverse(bodies[indicies[0]].referenceRotation);
            Vector3 pos = bodies[midChildIndex].position;

            for (int i = 0; i < indicies.Length; i++)
            {
                ref KinematicJoint joint = ref bodies[indicies[i]];
                if (i < indicies.Length)
                {
                    // The fractions run (i+1)/n, so with four joints the Lerp weights are 0.25,
                    // 0.5, 0.75 and 1, and the last joint keeps its own rotation.
                    float lerp = (1f / indicies.Length) * (i + 1);
                    joint.rotation = Quaternion.Lerp(firstRotation, lastRotation, lerp);
                }

                if (i < indicies.Length)
                {
                    ref KinematicJoint parent = ref bodies[joint.parentIndex];
                    joint.position = parent.position + (parent.rotation.MultiplyWithVector(joint.localPosition));
                }
            }

            Vector3 newPos = bodies[midChildIndex].position;
            // Only the joint above the chain is shifted; SolveHierarchy then carries the shift
            // down to all its descendants.
            bodies[mostParentIndex].position = bodies[mostParentIndex].position + (pos - newPos);
            SolveHierarchy(bodies);

        }

        /// <summary>
        /// For bodies with two or more children, localPivot is the sum of the children's local
        /// positions divided by count plus one, which is the mean that also includes the body's own
        /// origin. For example, children at (1,0,0) and (0,1,0) give (1/3,1/3,0). Other bodies keep
        /// their localPivot.
        /// </summary>
        static void CalculatePivots(KinematicJoint[] bodies)
        {
            for (int i = 0; i < bodies.Length; i++)
            {
                Vector3 pivot = Vector3.Zero;
                int c = bodies[i].childcount;
                for (int j = 0; j < c; j++) pivot += bodies[bodies[i].childindex + j].localPosition;

                if (c > 1)
                {
                    bodies[i].localPivot = pivot / (c + 1f);
                }
                else if (c > 2)
                {
                    bodies[i].localEndPosition = pivot / c;
                }
            }
        }

        /// <summary>
        /// Returns the largest per-body error: the square root of the maximum ErrorSquared, not a
        /// sum. An empty array returns 0.
        /// </summary>
        internal static float TotalError(KinematicJoint[] bodies)
        {
            float maxError = 0f;
            for (int i = 0; i < bodies.Length; i++)
            {
                float e = bodies[i].ErrorSquared();
                if (e > maxError) maxError = e;
            }
            return (float)System.Math.Sqrt(maxError);
        }

        /// <summary>
        /// Main entry point. It returns false for a null or too-small array or null parameters, and
        /// true otherwise. It first makes positions consistent with rotations and computes pivots,
        /// then runs the FABRIK and CCD stages that the parameters enable.
        /// </summary>
        public static bool TryRunWithParameters(KinematicJoint[] bodies, KinematicParameters param)
        {
            if (bodies == null || bodies.Length <= 2 || param == null) return false;
            SolveHierarchy(bodies);
            CalculatePivots(bodies);

            // Skeleton solver
            bool solved = false;
            // Index passed to the spine smoothing as the spine joint whose chain it smooths.
            int lastSpineJoint = 6;
            SolverStep = 0;
            // Resets the shared step counter, so a debug break counts steps from the start of this
            // solve.
            SolverBreak = param.DebugBreakStep > 0 ? param.DebugBreakStep : int.MaxValue;

            if (param.MaximumFabrikIterations > 0)
            {
                if (solved) SolveHierarchy(bodies);

                solved = false;
                // Each iteration runs optional smoothing, then the forward pass, then the backward
                // pass, then rebuilds child positions from parents.
                for (int i = 0; i < param.MaximumFabrikIterations; i++)
                {
                    if (param.SmoothOutSpine)
                    {
                        FABRIK_SpineGroupsSmoothing(bodies, lastSpineJoint);
                    }

                    IK_ForwardReaching(bodies, param);
                    IK_BackwardReaching(bodies, param);
                    float error = TotalError(bodies);

                    SolveHierarchy(bodies);

                    solved = true;

                    // Once the debug limit has been passed, the solve ends at once with the pose
                    // only partly solved.
                    if (BreakStep()) return true;
                }
            }

            if (param.MaximumCCDIterations > 0)
            {
                for (int i = 0; i < param.MaximumCCDIterations; i++)
                {
                    // Relaxation iterations stop early as soon as the largest body error drops
                    // below CCDErrorTolerance.
                    DynamicsSolve(bodies);
                    if (TotalError(bodies) < param.CCDErrorTolerance) break;
                }
                solved = true;
            }


            if (solved) SolveHierarchy(bodies);
            return true;
        }

        /// <summary>
        /// Rotates a whole subtree about an ancestor so the body at index points toward target,
        /// returning false for an index out of range or an ancestor that cannot be found.
        /// </summary>
        public static bool TryPreAimChain(KinematicJoint[] bodies, int index, Vector3 target, int parentDepth = 2)
        {
            if (index < 0 || index >= bodies.Length) return false;

            int p = bodies[index].parentIndex;
            // Walks parentDepth further levels up from the direct parent, stopping at index 0. For
            // example, with parents 5→4→3→2 and depth 2, index 5 pivots about body 2.
            for (int i = 0; i < parentDepth; i++)
            {
                if (p > 0) p = bodies[p].parentIndex;
            }
            if (p < 0) return false;

            Vector3 parentPosition = bodies[p].position;
            // The rotation from the ancestor-to-body direction to the ancestor-to-target
            // direction, applied to the ancestor and all of its descendants.
            Quaternion torque = Vector3Extensions.FromToRotation(bodies[index].position - parentPosition, target - parentPosition);
            RotateChain(bodies, p, torque);

            return true;
        }

        /// <summary>
        /// Two-bone solve for index, its parent and its grandparent. It bends the middle joint
        /// within the plane set by the target and the pole so the chain length fits the target
        /// distance, then aims the chain at the target.
        /// </summary>
        public static void LimpSolve(KinematicJoint[] bodies, int index, Vector3 target, Vector3 pole)
        {
            ref KinematicJoint tip = ref bodies[index];
            if (tip.parentIndex < 0) return;
            ref KinematicJoint parent = ref bodies[tip.parentIndex];
            if (parent.parentIndex < 0) return;
            ref KinematicJoint parent2 = ref bodies[parent.parentIndex];

            // The pole is given in the grandparent's local frame and turned into world space; the
            // bend plane's normal is perpendicular to both the pole and the grandparent-to-target
            // direction.
            pole = parent2.rotation.MultiplyWithVector(pole);
            Vector3 normal = Vector3.Normalize(Vector3.Cross(target - parent2.position, pole));
            Vector3 v1 = (parent.position - parent2.position).ProjectOnPlane(normal);
            Vector3 v2 = (tip.position - parent.position).ProjectOnPlane(normal);

            // The current bend, measured between the two bone vectors after both are projected
            // onto the bend plane.
            float angle180 = 180f - Vector3Extensions.Angle(v1, -v2);

            float la = v1.Magnitude();
            float lb = v2.Magnitude();
            float lc = (target - parent2.position).Magnitude();

            // The desired bend comes from the triangle of the target distance lc and the two
            // projected bone lengths; the difference from the current bend is applied around the
            // plane normal.
            float angleFrom = 180f - KinematicStatic.TrianglesFromLengths(lc, la, lb).X;
            Quaternion torque = (-(angle180 - angleFrom)).AngleAxis(normal);
            parent.rotation = torque * parent.rotation;
            tip.position = parent.position + parent.rotation.MultiplyWithVector(tip.localPosition);

            // After bending, the chain is aimed from the grandparent, which is one level above the
            // direct parent, so the tip points at the target.
            TryPreAimChain(bodies, index, target, 1);
        }

        /// <summary>
        /// Pre-multiplies rotate onto the body at index and recursively onto every descendant. Each
        /// child is re-placed from its already-rotated parent, so the subtree turns rigidly about
        /// that body's position.
        /// </summary>
        public static void RotateChain(KinematicJoint[] bodies, int index, Quaternion rotate)
        {
            bodies[index].rotation = rotate * bodies[index].rotation;
            for (int i = 0; i < bodies[index].childcount; i++)
            {
                int childIndex = bodies[index].childindex + i;
                bodies[childIndex].position = bodies[index].position + (bodies[index].rotation.MultiplyWithVector(bodies[childIndex].localPosition));
                RotateChain(bodies, childIndex, rotate);
            }
        }

        /// <summary>
        /// Advances the shared step counter and reports whether the debug limit has been passed.
        /// With SolverBreak 3, the fourth call returns true, as does every call after it until the
        /// next reset.
        /// </summary>
        static bool BreakStep()
        {
            SolverStep++;
            return (SolverStep > SolverBreak);
        }
    }
}
