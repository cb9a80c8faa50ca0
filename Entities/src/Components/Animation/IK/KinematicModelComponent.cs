/*
 * Drives a humanoid joint chain through an inverse kinematic solver and blends the result with the
 * plain skeleton. Initialize, or the root constructor, builds the joint array and a map from
 * transform to index that every setter uses. Setters then place per-joint targets, Solve runs the
 * solver, and ApplyTransformations writes the result back according to InputControlWeight. That
 * weight encodes the input: an even integer part means control rig, an odd one means skeleton, and
 * a fractional part means a blend between them. DoTransition, ProcessRequestedTransition and
 * UpdateBlend move the weight up by one whole step per switch, and Draw shows the state as a
 * gizmo.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using EntityMathematics.Extensions;
using Entities.Helper;
using Entities.Helper.IK;
using MessagePack;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Pipeline.Passes;

namespace Entities.Components.Animation.IK
{
        [MessagePackObject()]
    public class KinematicModelComponent : EntityComponent, IGizmoPassHandler
    {
        /// <summary>
        /// Tolerance for treating the weight's fractional part as zero or one, and for ending a
        /// blend.
        /// </summary>
        private const float EPS = 1e-05F;
        
        /// <summary>
        /// Maps each joint's transform to its slot in _joints; PrepareRemap fills it and every
        /// per-transform setter reads it.
        /// </summary>
        [IgnoreMember]
        private Dictionary<EntityTypes.ITransform,int> _jointsRemap = new Dictionary<EntityTypes.ITransform,int>();

        [IgnoreMember]
        private KinematicJoint[] _joints;

        [Key("InverseKinematicParameters"), ExposedProperty("Inverse Kinematic Parameters")]
        private readonly KinematicParameters _parameters;

        /// <summary>
        /// Weight reached at the end of the current blend, always set to one above the floor of the
        /// weight when the switch began.
        /// </summary>
        [IgnoreMember]
        private float _inputBlendWeightStart = 0F;
        [IgnoreMember]
        private bool _isTransition = false;
        /// <summary>
        /// Set when a switch to the control rig is asked for; the blend does not start until
        /// ProcessRequestedTransition runs.
        /// </summary>
        [IgnoreMember]
        private bool _isTransitionIKRequested = false;
        [IgnoreMember]
        private float _blendTime = 0F;
        [IgnoreMember]
        private float _blendDuration = 0F;

        [IgnoreMember] public override string FriendlyName => "Kinematic Model";

        [IgnoreMember]
        public bool IsEmpty => _joints == null || _joints.Length == 0;

        /// <summary>
        /// Draw indexes this array by the integer value of KinematicModelInput, so its order has to
        /// follow that enum.
        /// </summary>
        private static readonly string[] s_kinematicModelInputNames =
        {
            "IK",
            "FK",
            "IK => FK",
            "FK => IK"
        };

        /// <summary>
        /// weight of control rig and skeleton 
        /// 1 means skeleton
        /// 0 means control rig
        /// 
        /// 0.5 50-50
        /// </summary>
        [IgnoreMember, ExposedProperty("Input Control Weight")]
        [AnimationTarget("InputControlWeight")]
        public float InputControlWeight { get; private set; }

        /// <summary>
        /// Only the parity of the integer part counts, so weights 0 and 2 both mean control rig and
        /// 1 and 3 mean skeleton.
        /// </summary>
        public bool IsControlRigInput()
        {
            return MathF.Floor(InputControlWeight)%2 == 0;
        }

        public bool IsSkeletonInput()
        {
            return MathF.Floor(InputControlWeight)%2 == 1;
        }

        /// <summary>
        /// A transition counts as running while a request is pending, while a blend is active, or
        /// while the weight has a fractional part above EPS, such as 1.5.
        /// </summary>
        public bool IsTransition()
        {
            return 
                _isTransitionIKRequested ||
                _isTransition ||
                InputControlWeight - MathF.Floor(InputControlWeight) > EPS;
        }

        public bool IsTransitionRequested()
        {
            return _isTransitionIKRequested;
        }

        [IgnoreMember, ExposedProperty("Show Debug")]
        public bool ShowDebug { get; set; } = false;

        public KinematicModelInput ExtractKinematicModelInput(out float fraction)
        {
            return ExtractKinematicModelInput(out fraction, InputControlWeight);
        }

        public KinematicModelInput ExtractKinematicModelInput(out float fraction, float weight)
        {
            int floor = (int) MathF.Floor(weight) % 2;
            fraction = weight - MathF.Floor(weight);
            // A fraction within EPS of one is rounded up. For example, 2.999995 flips to parity 1
            // with fraction 0, so it reads as the base skeleton rather than a blend.
            if (1 - fraction < EPS)
            {
                floor = (floor + 1) % 2;
                fraction = 0;
            }


            // Parity 1 with a fraction, such as 1.3, is a blend from skeleton toward rig. Parity 0
            // with a fraction, such as 0.4, blends from rig toward skeleton. Whole numbers give
            // the plain input.
            KinematicModelInput kinematicModelInput = KinematicModelInput.CONTROL_RIG;
            if (floor == 1 && fraction > EPS)
            {
                kinematicModelInput = KinematicModelInput.TRANSIT_SKEL_TO_RIG;
            }
            else if (floor == 1)
            {
                kinematicModelInput = KinematicModelInput.BASE_SKELETON;
            }
            else if (fraction > EPS)
            {
                kinematicModelInput = KinematicModelInput.TRANSIT_RIG_TO_SKEL;
            }

            return kinematicModelInput;
        }

        public void DoTransition(bool toSkeleton, float blendDuration)
        {
            // Asking for the skeleton while a switch to the rig is only requested, and not yet
            // blending, cancels that request.
            if (!_isTransition && _isTransitionIKRequested && toSkeleton)
            {
                _isTransitionIKRequested = false;
            }

            // Calls made while any transition is running are ignored.
            if (IsTransition()) return;
            if (IsSkeletonInput() != toSkeleton)
            {
                if (toSkeleton)
                {
                    _isTransition = true;
                    // The target is the next integer up, so a blend from weight 0 (rig) ends at 1
                    // (skeleton) and one from 1 ends at 2 (rig).
                    _inputBlendWeightStart = MathF.Floor(InputControlWeight) + 1F;
                    _blendTime = 0F;
                    _blendDuration = blendDuration;
                }
                else
                {
                    // A switch to the rig is only recorded here; ProcessRequestedTransition starts
                    // it later and may lengthen it.
                    _isTransitionIKRequested = true;
                    _inputBlendWeightStart = MathF.Floor(InputControlWeight) + 1F;
                    _blendTime = 0F;
                    _blendDuration = blendDuration;

                }
            }
        }

        public void SetInputControlWeight(float weight)
        {
            InputControlWeight = weight;
        }

        public void SetDebugStep(int debugStep)
        {
            _parameters.DebugBreakStep = debugStep;
        }

        public void SetMaximumFabrikIterations(int count)
        {
            _parameters.MaximumFabrikIterations = count;
        }

        public KinematicModelComponent(EntityTypes.ITransform root)
        {
            // The joint array has to exist before PrepareRemap indexes it.
            _joints = InverseKinematicSolver.BuildJointHierarchy(root);
            PrepareRemap();

            _parameters = new KinematicParameters();
        }

        /// <summary>
        /// Leaves _joints unset, so IsEmpty reports true until joints are built.
        /// </summary>
        [SerializationConstructor]
        private KinematicModelComponent()
        {

        }

        public KinematicModelComponent(NewtonComponent newton)
        {
            _parameters = new KinematicParameters();

            Initialize(newton);
        }

        /// <summary>
        /// Builds the chain from the hip to both feet, both hands and the neck, then sets spine
        /// grouping, clavicle stiffness and joint limits. Every humanoid bone looked up below has
        /// to be inside that chain, because IndexOf returns -1 for a missing one and indexing the
        /// array with -1 throws.
        /// </summary>
        public void Initialize(NewtonComponent newton)
        {
            HumanoidComponent human = newton.humanoidComponent;

            EntityTypes.ITransform hip = human.hip.entity.transform;
            EntityTypes.ITransform[] extremities =
            {
                human.leftfoot.entity.transform,
                human.rightfoot.entity.transform,
                human.lefthand.entity.transform,
                human.righthand.entity.transform,
                human.neck.entity.transform
            };

            _joints = InverseKinematicSolver.BuildJointHierarchy(hip, extremities);
            PrepareRemap();

            int idxhips = IndexOf(human.hip.entity.transform);
            int idxspine = IndexOf(human.spine.entity.transform);
            int idxspine2 = IndexOf(human.spine2.entity.transform);
            int idxspine3 = IndexOf(human.spine3.entity.transform);
            int idxchest = IndexOf(human.chest.entity.transform);
            int idxrightclavicle = IndexOf(human.rightshoulder.entity.transform);
            int idxleftclavicle = IndexOf(human.leftshoulder.entity.transform);

            // The hips and the first two spine joints form group 1, while the upper spine and
            // chest form group 2; the hips keep their rotation unsolved.
            _joints[idxhips].SpineGroup = 1;
            _joints[idxhips].solveRotation = false;
            _joints[idxspine].SpineGroup = 1;
            _joints[idxspine].referenceRotation = EntityMathematics.Extensions.NumericsExtension.Euler(0f, 0f, 180f);
            _joints[idxspine2].SpineGroup = 1;
            _joints[idxspine3].SpineGroup = 2;
            _joints[idxchest].SpineGroup = 2;

            _joints[idxrightclavicle].Stiffness = 0.05F;
            _joints[idxleftclavicle].Stiffness = 0.05F;

            _parameters.MaximumFabrikIterations = 12;
            _parameters.FabrikErrorTolerance = 0F;

            float armMaxX = 60F;
            float armMaxY = 45f;
            float armMinZ = 30F;
            float bodyAngle = 15F;
            // Each spine joint below the chest gets the same symmetric range of 15 on every axis.
            Vector3 spineMin = new Vector3(-bodyAngle, -bodyAngle, -bodyAngle);
            Vector3 spineMax = new Vector3(bodyAngle, bodyAngle, bodyAngle);

            // Clavicle limits
            _joints[idxleftclavicle].RotationLimit = new CharacterJointLimit(
                EntityMathematics.Extensions.NumericsExtension.Euler(0f, 15f, 90f),
                new Vector3(-armMinZ, -5f, 0f),
                new Vector3(armMaxY, armMaxX, 0f),
                AzimuthRotation.RollAxis.X_FORWARD
            );
            // Mirrors the left clavicle: the Y and Z parts of the reference rotation flip sign,
            // and the second axis range of -5..60 becomes -60..5.
            _joints[idxrightclavicle].RotationLimit = new CharacterJointLimit(
                EntityMathematics.Extensions.NumericsExtension.Euler(0f, -15f, -90f),
                new Vector3(-armMinZ, -armMaxX, 0f),
                new Vector3(armMaxY, 5f, 0f),
                AzimuthRotation.RollAxis.X_FORWARD
            );

            // Hips, Spine and Chest
            _joints[idxchest].RotationLimit = new CharacterJointLimit(
                System.Numerics.Quaternion.Identity,
                new Vector3(-5f, -5f, 0f),
                new Vector3(5f, 5f, 0f),
                AzimuthRotation.RollAxis.X_FORWARD
            );

            _joints[idxspine3].RotationLimit = new CharacterJointLimit(
                System.Numerics.Quaternion.Identity,
                spineMin,
                spineMax,
                AzimuthRotation.RollAxis.X_FORWARD
            );

            _joints[idxspine2].RotationLimit = new CharacterJointLimit(
                System.Numerics.Quaternion.Identity,
                spineMin,
                spineMax,
                AzimuthRotation.RollAxis.X_FORWARD
            );

            _joints[idxspine].RotationLimit = new CharacterJointLimit(
                EntityMathematics.Extensions.NumericsExtension.Euler(0f, 0f, 180f),
                spineMin,
                spineMax,
                AzimuthRotation.RollAxis.X_FORWARD
            );

            // Extremities Lower arms and legs
            _joints[IndexOf(human.leftlowerarm.entity.transform)].RotationLimit =
                new HingeJointLimit(Vector3.UnitZ, Vector3.UnitX, false, -165f, 0f);
            // The hinges mirror each other: the left arm allows -165..0 and the right arm 0..165,
            // while the legs take the opposite signs, left 0..165 and right -165..0.
            _joints[IndexOf(human.rightlowerarm.entity.transform)].RotationLimit =
                new HingeJointLimit(Vector3.UnitZ, Vector3.UnitX, false, 0f, 165f);

            _joints[IndexOf(human.leftlowerleg.entity.transform)].RotationLimit =
                new HingeJointLimit(Vector3.UnitZ, Vector3.UnitX, false, 0f, 165f);
            _joints[IndexOf(human.rightlowerleg.entity.transform)].RotationLimit =
                new HingeJointLimit(Vector3.UnitZ, Vector3.UnitX, false, -165f, 0f);
        }

        /// <summary>
        /// A transform outside the chain is silently ignored; solve decides whether the solver
        /// pursues this position.
        /// </summary>
        public void SetTargetPosition(EntityTypes.ITransform transform, Vector3 position, bool solve = true)
        {
            if (TryGetIndexOf(transform, out int index))
            {
                _joints[index].targetPosition = position;
                _joints[index].solvePosition = solve;
            }
        }

        /// <summary>
        /// The target is read from the transform's current world rotation, so the transform has to
        /// be placed before this call.
        /// </summary>
        public void SetTargetRotation(EntityTypes.ITransform transform, bool solve = true)
        {
            if (TryGetIndexOf(transform, out int index))
            {
                _joints[index].targetRotation = transform.GetWorldRotation();
                _joints[index].solveRotation = solve;
            }
        }

        /// <summary>
        /// Does nothing unless doPreAim is set in the parameters.
        /// </summary>
        public void SetPreAimChain(EntityTypes.ITransform transform, Vector3 target, Vector3 localPole)
        {
            if (_parameters.doPreAim)
            {
                InverseKinematicSolver.LimpSolve(_joints, IndexOf(transform), target, localPole);
            }
        }

        public void SetTargetPositionAndRotation(EntityTypes.ITransform transform, Vector3 position,
            System.Numerics.Quaternion rotation, bool solvePosition = true, bool solveRotation = true)
        {
            if (TryGetIndexOf(transform, out int index))
            {
                // Works through a reference to the array slot, so the edits land in _joints
                // itself.
                ref KinematicJoint joint = ref _joints[index];
                joint.targetPosition = position;
                joint.solvePosition = solvePosition;

                joint.targetRotation = rotation;
                joint.solveRotation = solveRotation;
            }
        }

        public void SetStiffness(EntityTypes.ITransform transform, float stiffnessValue)
        {
            if (TryGetIndexOf(transform, out int index))
            {
                _joints[index].Stiffness = stiffnessValue;
            }
        }

        public void SetRotationLimit(EntityTypes.ITransform transform, IRotationLimit rotationLimit)
        {
            if (TryGetIndexOf(transform, out int index))
            {
                _joints[index].RotationLimit = rotationLimit;
            }
        }

        public void SnapRigToSkeleton()
        {
            for (int i = 0; i < _joints.Length; i++)
            {
                _joints[i].ResetTransform();
                _joints[i].ResetPin();
            }
        }

        public void Solve()
        {
            // Turns a false result from the solver into an exception.
            if (!InverseKinematicSolver.TryRunWithParameters(_joints, _parameters))
                throw new Exception("Not enough joints or non at all.");
        }

        /// <summary>
        /// Advances only an active blend; a pending request leaves the weight alone. With a start
        /// of 2 and a duration of 0.5, after 0.25 the weight is 1 + Smooth01(0.5). Once the time
        /// reaches the duration minus EPS, the weight snaps to exactly 2 and the flag clears. A
        /// duration of 0 snaps on the first call, so the division is never reached.
        /// </summary>
        public void UpdateBlend(float dt)
        {
            if (IsTransition() && !_isTransitionIKRequested)
            {
                _blendTime += dt;

                if (_blendTime >= _blendDuration - EPS)
                {
                    InputControlWeight = _inputBlendWeightStart;
                    _isTransition = false;
                }
                else
                {
                    InputControlWeight = _inputBlendWeightStart - 1F + EntityMathematics.Mathf.Smooth01(_blendTime / _blendDuration);
                }
            }
        }

        /// <summary>
        /// Starts a requested switch to the rig. The duration doubles when the first joint lies
        /// more than 0.2 units from estimatedHips, since 0.04 is compared against a squared
        /// distance.
        /// </summary>
        internal void ProcessRequestedTransition(Vector3 estimatedHips)
        {
            if (_isTransitionIKRequested == true)
            {
                _isTransitionIKRequested = false;
                _isTransition = true;
                _blendTime = 0F;

                float estimateDiff =
                    Vector3.DistanceSquared(_joints[0].transform.GetWorldPosition(),
                        estimatedHips);

                _blendDuration = estimateDiff > 0.04f ? 2 * _blendDuration : _blendDuration;
            }
        }

        public void ApplyTransformations()
        {
            KinematicModelInput kinematicModelInput =
                ExtractKinematicModelInput(out float fraction, InputControlWeight);

            // BASE_SKELETON has no case, so the skeleton keeps its own pose; the two blend cases
            // pass the fractional weight to the solver.
            switch (kinematicModelInput)
            {
                case KinematicModelInput.CONTROL_RIG:
                    InverseKinematicSolver.ApplyTransformation(_joints);
                    break;
                case KinematicModelInput.TRANSIT_RIG_TO_SKEL:
                    InverseKinematicSolver.ApplyRelativeTransformation(_joints, fraction);
                    break;
                case KinematicModelInput.TRANSIT_SKEL_TO_RIG:
                    InverseKinematicSolver.ApplyTransformation(_joints, fraction);
                    break;
            }
        }

        /// <summary>
        /// Draws the joint hierarchy and a label one unit above the first joint, giving the input
        /// name, the weight and the blend progress, each to one decimal.
        /// </summary>
        public void Draw(EntityTypes.Color.Color color = default)
        {
            InverseKinematicSolver.DrawHierachy(_joints, color);

            KinematicModelInput kinematicModelInput =
                ExtractKinematicModelInput(out float fraction, InputControlWeight);

            Vector3 position = _joints[0].transform.GetWorldPosition() + 1F * Vector3.UnitY;
            string posename = s_kinematicModelInputNames[(int) kinematicModelInput];

            Persistence.EntitiesGizmo.DrawText("", position, string.Format("{0} [{1:0.0}], blend {2:0.0}/{3:0.0}",
                posename, InputControlWeight, _blendTime, _blendDuration), 1F, 0F);
        }

        public void OnGizmoDraw(bool entityIsSelected)
        {
            if (ShowDebug)
            {
                Draw();
            }
        }

        private void PrepareRemap()
        {
            // The map is rebuilt from scratch, and Dictionary.Add throws if two joints share a
            // transform.
            _jointsRemap.Clear();
            for (int i = 0; i < _joints.Length; i++)
            {
                _jointsRemap.Add(_joints[i].transform, i);
            }
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private int IndexOf(EntityTypes.ITransform transform) 
        {
            // -1 marks a transform outside the chain.
            return _jointsRemap.TryGetValue(transform, out int index) ? index : -1;
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private bool TryGetIndexOf(EntityTypes.ITransform transform, out int index)
        {
            return _jointsRemap.TryGetValue(transform, out index);
        }
    }
}
