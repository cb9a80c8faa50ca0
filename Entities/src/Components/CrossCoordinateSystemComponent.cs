/*
 * Gives a humanoid bone entity a joint coordinate system and turns its orientation relative to a
 * parent segment into three angles, each tagged with a label from a static table keyed by bone.
 * Axi picks two reference axes (I, K) from the parent segment or world axes and two axes (i, k)
 * from this entity, according to the joint type and side. GetRotation measures the angles from
 * those axes after first re-aiming the upper arm or forearm transform. The exposed properties and
 * the gizmo drawing call GetRotation, and the static factory attaches components to the bones of a
 * humanoid and sets joint type, side and bone.
 */
using System;
using System.Collections.Generic;
using EntityTypes.Animation;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Persistence;
using MessagePack;


using Mathf = EntityMathematics.Mathf;
using System.Numerics;


// ReSharper disable once CheckNamespace
namespace Entities.Components
{

    public class CrossCoordinateSystemComponent : EntityComponent, Pipeline.Passes.IGizmoPassHandler
    {
        /// <summary>
        /// Chooses which axes Axi pairs up, which ancestor serves as parent and which angle signs
        /// GetRotation flips.
        /// </summary>
        public enum SegmentType {Thorax, Pelvic, Femoral, Calcaneus, Forearm, Ulnar, Hand, Head, Scapula, KneeTibial, Humerus, Phalanx};

        /// <summary>
        /// Its fields are ignored by MessagePack, so labels are not serialized and always come from
        /// the static table.
        /// </summary>
        public struct BoneLabel {
            [IgnoreMember] public string SegmentName;
            [IgnoreMember] public string JointName;
            [IgnoreMember] public string X, Y, Z;
            
            public BoneLabel(string segmentName, string jointName, string x, string y, string z) {
                SegmentName = segmentName;
                JointName = jointName;
                X = x; Y = y; Z = z;
            }
        } 
	    

        /// <summary>
        /// Serialized, and read again by Axi, GetRotation and the parent lookup on every call.
        /// </summary>
        [Key("_jointType"), ExposedProperty("Joint Type")]
        private SegmentType _jointType;

        /// <summary>
        /// Turns into the sign factor of -1 (left) or 1 (right) that mirrors axes and angles.
        /// </summary>
        [Key("_isLeft"), ExposedProperty("IsLeft")] private bool _isLeft;

        /// <summary>
        /// Key into _allLabels; a bone missing from that table makes GetBoneLabel and the Axis
        /// properties throw.
        /// </summary>
        [Key("_humanbodybone"), ExposedProperty("HumanBodyBone")] private HumanBodyBone _bone;

        /// <summary>
        /// Each read runs GetRotation, which for Humerus and Ulnar joints also writes transform
        /// rotations.
        /// </summary>
        [IgnoreMember, ExposedProperty("Rotation")]
        public Vector3 Rotation => GetRotation();

        /// <summary>
        /// Reads only the cache, so it shows the fallback text until Axi has resolved the parent,
        /// which Pelvic and Thorax joints never do.
        /// </summary>
        [IgnoreMember][ExposedProperty("Parent Bone")]
        public string ParentBone => _cachedParent?.entity.name ?? "Missing parent!";

	    /// <summary>
	    /// Calls GetRotation once here and again in each sibling property, so reading all three
	    /// runs it three times.
	    /// </summary>
	    [IgnoreMember][ExposedProperty("Axis X")] public string axisX => GetBoneLabel().X + " : " + GetRotation().X.ToString("####.##");
	    [IgnoreMember][ExposedProperty("Axis Y")] public string axisY => GetBoneLabel().Y + " : " + GetRotation().Y.ToString("####.##");
	    [IgnoreMember][ExposedProperty("Axis Z")] public string axisZ => GetBoneLabel().Z + " : " + GetRotation().Z.ToString("####.##");
	    #region Magic Numbers
        /// <summary>
        /// Built once when the type initializes, from all three tables; a key repeated across
        /// tables would make Dictionary.Add throw there.
        /// </summary>
        private static Dictionary<HumanBodyBone, BoneLabel> _allLabels { get; set; } = GetLabels(true, true);

        private const string FINGER_X_LABEL = "flexion";
        private const string FINGER_Y_LABEL = "ulnarDeviation";
        private const string FINGER_Z_LABEL = "pronation";
        /// <summary>
        /// X, Y and Z name the three components that GetRotation returns, in that order.
        /// </summary>
        private static Dictionary<HumanBodyBone, BoneLabel> GetBodyLabels() {
            return new Dictionary<HumanBodyBone, BoneLabel>() {
                {HumanBodyBone.Hips,            new BoneLabel("Pelvis",         "Pelvis",       "extension",                   "lateral_flexion_rotation", "axial_rotation")},
                {HumanBodyBone.Chest,           new BoneLabel("Chest",          "Thorax",       "extension",                   "lateral_flexion_rotation", "axial_rotation")},

                {HumanBodyBone.Head,            new BoneLabel("Head",           "Neck",         FINGER_X_LABEL,          "left-ward_tilt",           "right-ward_rotation")},

                {HumanBodyBone.LeftUpperLeg,    new BoneLabel("LeftUpperLeg",   "LeftHip",      FINGER_X_LABEL,          "adduction",                "external_rotation")},
                {HumanBodyBone.LeftLowerLeg,    new BoneLabel("LeftLowerLeg",   "LeftKnee",     FINGER_X_LABEL,          "adduction",                "external_rotation")},
                {HumanBodyBone.LeftFoot,        new BoneLabel("LeftFoot",       "LeftAnkle",    "dorsiflexion",                 "inversion",                "internal_rotation")},
                
                {HumanBodyBone.RightUpperLeg,   new BoneLabel("RightUpperLeg",  "RightHip",     FINGER_X_LABEL,          "adduction",                "external_rotation")},
                {HumanBodyBone.RightLowerLeg,   new BoneLabel("RightLowerLeg",  "RightKnee",    FINGER_X_LABEL,          "adduction",                "external_rotation")},
                {HumanBodyBone.RightFoot,       new BoneLabel("RightFoot",      "RightAnkle",   "dorsiflexion",                 "inversion",                "internal_rotation")},

                {HumanBodyBone.LeftShoulder,    new BoneLabel("LeftShoulder",   "LeftScapula",  "protraction", "medial_rotation",          "posterior_tilt")},
                {HumanBodyBone.LeftUpperArm,    new BoneLabel("LeftUpperArm",   "LeftShoulder", FINGER_X_LABEL,          "abduction",                "external_rotation")},
                {HumanBodyBone.LeftLowerArm,    new BoneLabel("LeftForeArm",    "LeftElbow",    FINGER_X_LABEL,          "abduction",          "pronation")},
                {HumanBodyBone.RightShoulder,   new BoneLabel("RightShoulder",  "RightScapula", "protraction", "medial_rotation",          "posterior_tilt")},
                {HumanBodyBone.RightUpperArm,   new BoneLabel("RightUpperArm",  "RightShoulder", FINGER_X_LABEL,         "abduction",                "external_rotation")},
                {HumanBodyBone.RightLowerArm,   new BoneLabel("RightForeArm",   "RightElbow",   FINGER_X_LABEL,          "abduction",          "pronation")},
	            
            };
        }

        /// <summary>
        /// Kept apart so GetLabels can include the wrists whenever either body or finger labels are
        /// asked for.
        /// </summary>
        private static Dictionary<HumanBodyBone, BoneLabel> GetHandLabels() {
            return new Dictionary<HumanBodyBone, BoneLabel>() {
                {HumanBodyBone.LeftHand,        new BoneLabel("LeftHand",       "LeftWrist",    FINGER_X_LABEL, "adduction",  FINGER_Z_LABEL)},
                {HumanBodyBone.RightHand,       new BoneLabel("RightHand",      "RightWrist",   FINGER_X_LABEL, "adduction",  FINGER_Z_LABEL)},
            };

        }



        private const string LEFT = "Left";
        private const string RIGHT = "Right";
        private const string THUMB = "Digit1";
        private const string INDEX = "Digit2";
        private const string MIDDLE = "Digit3";
        private const string RING = "Digit4";
        private const string PINKY = "Digit5";
        private const string METACARPALBONE = "MetaCarpal";
        private const string METACARPALJOINT = "Carpometacarpal";
        private const string PROXIMALBONE = "ProximalPhalangx";
        private const string PROXIMALJOINT = "Metacarpophalangeal";
        private const string MEDIALBONE = "IntermediatePhalanx";
        private const string MEDIALJOINT = "ProximalInterphalangeal";
        private const string DISTALBONE = "DistalPhalanx";
        private const string DISTALJOINT = "DistalInterphalangeal";
        private const string THUMBJOINT = "Interphalangeal";
    
        /// <summary>
        /// Keys come from offsets added to LeftHand, with sideIndex adding 0 or 1, so this relies
        /// on each left/right pair of bones sitting next to each other in the enum. Worked example:
        /// the right middle finger has digitIndex 2 and sideIndex 1, so index = 1*8 + 1 = 9 and its
        /// four bones get LeftHand+17, +19, +21 and +23.
        /// </summary>
        private static Dictionary<HumanBodyBone, BoneLabel> FingerLabels() {
            string[] sides = {LEFT, RIGHT};
            string[] digits = {THUMB, INDEX, MIDDLE, RING, PINKY};
            
            var fingerLabels = new Dictionary<HumanBodyBone, BoneLabel>();

            for (int sideIndex = 0; sideIndex < 2; sideIndex++) {
                for (int digitIndex = 0; digitIndex < digits.Length; digitIndex++) {
                    var side = sides[sideIndex];
                    var digit = digits[digitIndex];

                    // The thumb has no intermediate bone, so it gets three entries at
                    // LeftHand+2..+7, and its last joint uses the interphalangeal name.
                    if (digit == THUMB) {
                        fingerLabels.Add(HumanBodyBone.LeftHand + 2 + sideIndex,   new BoneLabel(side + digit + METACARPALBONE,     side + digit + METACARPALJOINT,     FINGER_X_LABEL, FINGER_Y_LABEL, FINGER_Z_LABEL));
                        fingerLabels.Add(HumanBodyBone.LeftHand + 4 + sideIndex,   new BoneLabel(side + digit + PROXIMALBONE,       side + digit + PROXIMALJOINT,       FINGER_X_LABEL, FINGER_Y_LABEL, FINGER_Z_LABEL));
                        fingerLabels.Add(HumanBodyBone.LeftHand + 6 + sideIndex,   new BoneLabel(side + digit + DISTALBONE,         side + digit + THUMBJOINT,          FINGER_X_LABEL, FINGER_Y_LABEL, FINGER_Z_LABEL));        
                    } else {
                        // Each further digit takes a block of eight keys, four bones times two
                        // sides, starting at LeftHand+8 for the index finger.
                        var index = (digitIndex - 1) * 8 + sideIndex;
                        fingerLabels.Add(HumanBodyBone.LeftHand + 8    + index, new BoneLabel(side + digit + METACARPALBONE,     side + digit + METACARPALJOINT,     FINGER_X_LABEL, FINGER_Y_LABEL, FINGER_Z_LABEL));
                        fingerLabels.Add(HumanBodyBone.LeftHand + 10   + index, new BoneLabel(side + digit + PROXIMALBONE,       side + digit + PROXIMALJOINT,       FINGER_X_LABEL, FINGER_Y_LABEL, FINGER_Z_LABEL));
                        fingerLabels.Add(HumanBodyBone.LeftHand + 12   + index, new BoneLabel(side + digit + MEDIALBONE,         side + digit + MEDIALJOINT,         FINGER_X_LABEL, FINGER_Y_LABEL, FINGER_Z_LABEL));
                        fingerLabels.Add(HumanBodyBone.LeftHand + 14   + index, new BoneLabel(side + digit + DISTALBONE,         side + digit + DISTALJOINT,         FINGER_X_LABEL, FINGER_Y_LABEL, FINGER_Z_LABEL));
                    }
                }
            }

            return fingerLabels;
            
        }

	    /// <summary>
	    /// With both flags false the result is empty; entries are added with Add, so overlapping
	    /// keys throw.
	    /// </summary>
	    public static Dictionary<HumanBodyBone, BoneLabel> GetLabels(bool body, bool fingers) {
		    var labels = new Dictionary<HumanBodyBone, BoneLabel>();

		    if (body) {
			    foreach (var i in GetBodyLabels()) 
				    labels.Add(i.Key, i.Value);
		    }

		    // Hand entries belong to both sets, so they go in once if either flag is set.
		    if (body || fingers) {
			    foreach (var i in GetHandLabels()) 
				    labels.Add(i.Key, i.Value);
		    }

		    if (fingers) {
			    foreach (var i in FingerLabels()) 
				    labels.Add(i.Key, i.Value);
		    }
		    return labels;
	    }
        #endregion

        #region Functionality
        [IgnoreMember]
        private TransformComponent _updateOrientation => this.entity.transform;

        /// <summary>
        /// Walks up from the direct parent and returns the first ancestor whose component has the
        /// given joint type; the walk stops at the first ancestor whose root is null, without
        /// checking that one. Requires a parent.
        /// </summary>
        private TransformComponent parentofType(SegmentType parentType) {            
            for (var currentParent = this.entity.parent; currentParent.root != null; currentParent = currentParent.parent) {
                var ccs = currentParent.GetComponent<CrossCoordinateSystemComponent>();
                if (ccs != null && ccs._jointType == parentType)
                    return currentParent.transform;
            }
            // With no matching ancestor, the direct parent is used.
            return this.entity.parent.transform; 
        }

        /// <summary>
        /// Set by the first read of _parentUpdateOrientation and reused on every later read.
        /// </summary>
        [IgnoreMember] private TransformComponent _cachedParent;
        [IgnoreMember]
        private TransformComponent _parentUpdateOrientation {
            get {

                if(_cachedParent != null)
                    return _cachedParent;

                // Thorax is measured against the nearest Pelvic ancestor, Head and Scapula against
                // the nearest Thorax, and every other type against the direct parent.
                switch (_jointType) {
                    case (SegmentType.Thorax):
                        _cachedParent = parentofType(SegmentType.Pelvic);
                        break;
                    case (SegmentType.Head):
                    case (SegmentType.Scapula):
                        _cachedParent = parentofType(SegmentType.Thorax);
                        break;
                    default:
                        _cachedParent = entity.parent?.transform;
                        break;
                }

                // Only the default branch can yield null here; parentofType itself fails first on
                // an entity with no parent.
                if (_cachedParent == null) {
                    throw new Exception("Parentless entities not allowed with CrossCoordinateSystemComponent");
                }

                return _cachedParent;
            }
        }

        /// <summary>
        /// Returns the joint type of this <see cref="CrossCoordinateSystemComponent"/>. <br/>
        /// A Joint Type is also called Segment Type...
        /// </summary>
        [IgnoreMember]
        public SegmentType JointType {
            get => _jointType;
            set => _jointType = value;
        }

        [IgnoreMember]
        public HumanBodyBone humanBodyBone {
            get => _bone;
            set => _bone = value;
        }

        [IgnoreMember]
        public bool IsLeft {
            get => _isLeft;
            set => _isLeft = value;
        }
        
        [IgnoreMember]
        public override string FriendlyName => "Cross Coordinate System";

        /// <summary>
        /// Used as the origin of the gizmo rays and text.
        /// </summary>
        public Vector3 GetPosition()
        {
            if(entity == null)
                throw new Exception("Entity not set for CrossCoordinateSystemComponent");
                
		    return entity.transform.position;   
		}
	    
        public void Axi(out Vector3 I, out Vector3 K, out Vector3 i, out Vector3 k, out float sign) {
            I = Vector3.Zero;
            K = Vector3.Zero;
            i = Vector3.Zero;
            k = Vector3.Zero;
            // The left side mirrors axes that would otherwise point the other way, so both sides
            // yield angles with the same meaning.
            sign = _isLeft ? -1f : 1f;

		    switch (_jointType) {
			    // Pelvic and Thorax compare against world X and Y, so they never touch the parent
			    // cache.
			    case SegmentType.Pelvic:
                    I = Vector3.UnitX;
                    K = Vector3.UnitY;
                    i = _updateOrientation.right;
                    k = _updateOrientation.up;
                    break;
			    case SegmentType.Thorax:
                    I = Vector3.UnitX;
                    K = Vector3.UnitY;
                    i = -_updateOrientation.right;
                    k = -_updateOrientation.up;
                    break;
			    case SegmentType.Scapula:
                    I = -_parentUpdateOrientation.up;
                    K = _parentUpdateOrientation.right;
                    i = _updateOrientation.right * sign;
                    k = _updateOrientation.up * sign;
                    break;
			    case SegmentType.Humerus:
                    I = -_parentUpdateOrientation.up * sign;
                    K = _parentUpdateOrientation.forward;
                    i =-_updateOrientation.forward * sign;
                    k = _updateOrientation.right * sign;
                    break;
			    case SegmentType.Ulnar:
                    I = -_parentUpdateOrientation.forward * sign;
                    K = -_parentUpdateOrientation.up;
                    i = -_updateOrientation.forward * sign;
                    k = -_updateOrientation.up;
                    break;
			    case SegmentType.Hand:
                case SegmentType.Forearm:
                    I = _parentUpdateOrientation.right;
                    K = _parentUpdateOrientation.up;
                    i = _updateOrientation.right;
                    k = _updateOrientation.up;
                    break;
			    case SegmentType.Femoral:
                    I = _parentUpdateOrientation.right;
                    K = _parentUpdateOrientation.up;
                    i = -_updateOrientation.forward * sign;
                    k = _updateOrientation.up;
                    break;
			    case SegmentType.KneeTibial:
                    I = _parentUpdateOrientation.forward * sign;
                    K = -_parentUpdateOrientation.up;
                    i = _updateOrientation.forward * sign;
                    k = -_updateOrientation.up;
                    break;
			    case SegmentType.Calcaneus:
                    I = -_parentUpdateOrientation.forward * sign;
                    K = _parentUpdateOrientation.up;
                    i = -_updateOrientation.right;
                    k = -_updateOrientation.forward;
                    break;
                case SegmentType.Head:
                    I = _parentUpdateOrientation.right;
                    K = _parentUpdateOrientation.up;
                    i = _updateOrientation.right;
                    k = _updateOrientation.up;
                    break;
                case SegmentType.Phalanx:
                    I = _parentUpdateOrientation.right;
                    K = _parentUpdateOrientation.up;
                    i = _updateOrientation.right;
                    k = _updateOrientation.up;
                    break;
                // All twelve enum values have a case, so this is reached only by a value outside
                // the enum, for instance one cast from an integer.
                default:
				    throw new Exception("Unhandle JointType SegmentType:" + _jointType.ToString());
		    }
	    }

        /// <summary>
        /// Requires the entity to be set; Humerus needs a parent and Humerus and Ulnar a first
        /// child. The frame from Axi gives three angles, some negated or swapped per joint type,
        /// then each is wrapped into -180..180.
        /// </summary>
        public Vector3 GetRotation() {
            if (entity == null)
                throw new Exception("Entity not set for CrossCoordinateSystemComponent");

            if (_jointType == SegmentType.Humerus) {
                
                var child = entity;
                var parent = entity.parent;
                var grandChild = entity.GetChild(0);

                var grandChildRotationMemory = grandChild.transform.rotation;
                
                // The arm's own -Y direction in world space, the direction the bone runs.
                var upwards = child.transform.rotation.MultiplyWithVector(-Vector3.UnitY);
                var parentDown = parent.transform.rotation.MultiplyWithVector(-Vector3.UnitY);
                
                Vector3 outwards = parent.transform.rotation.MultiplyWithVector(_isLeft ? Vector3.UnitX : -Vector3.UnitX);
                
                var grandChildDown = grandChild.transform.rotation.MultiplyWithVector(-Vector3.UnitY);
                // Normal of the plane spanned by upper arm and forearm, flipped on the left; it is
                // degenerate when both directions are parallel.
                var perpendicular = Vector3.Normalize(Vector3.Cross(upwards, grandChildDown) * ( _isLeft ? -1f : 1f));

                // Carries the parent's sideways axis along by the swing from the parent's -Y to
                // the arm's direction.
                var rotation2 = Vector3Extensions.FromToRotation(parentDown, upwards).MultiplyWithVector(outwards);
                
                // The realignment applies only while the bend-plane normal points to the same side
                // as that carried axis.
                var shouldOverwrite = Vector3.Dot(perpendicular, rotation2) > 0f;
                var shouldOverwriteLerpAmount = upwards.Angle(grandChildDown);

                var low = 2;
                var high = 5;
                
                 // Maps the bend angle so 2 gives 0 and 5 gives 1; e.g. 3.5 gives 0.5. Angles up
                 // to 2 give at most 0 and skip the blend, which keeps a near-degenerate normal
                 // out.
                 var newLowSn = Mathf.InverseLerp(low, high, shouldOverwriteLerpAmount);
                 if (shouldOverwrite && newLowSn > 0f) {
                     var thisrotation = perpendicular.LookRotation(-upwards);
                     child.transform.rotation = Quaternion.Lerp(child.transform.rotation, thisrotation, newLowSn);
                     // Re-applies the forearm's saved world rotation so turning the upper arm does
                     // not also turn the forearm.
                     grandChild.transform.rotation = grandChildRotationMemory;
                 }
            }
            else if (_jointType == SegmentType.Ulnar) {
	            // Points the forearm's -Y at its first child (the hand) while keeping the hand's
	            // twist about that line, then restores the hand's saved world rotation.
	            var child = entity;
	            var grandChild = entity.GetChild(0);
		    
	            var grandChildRotationMemory = grandChild.transform.rotation;
	            
	            Vector3 dir = Vector3.Normalize(grandChild.transform.position - child.transform.position);
	            
	            var staticbone = grandChildRotationMemory.MultiplyWithVector(-Vector3.UnitY);
	            
	            // Shortest rotation carrying the hand's -Y onto the forearm-to-hand direction;
	            // applied before the hand rotation it yields the forearm's new rotation.
	            var fromTo = staticbone.FromToRotation(dir);
	            
	            var newrotation = fromTo * grandChildRotationMemory;
	            
	            child.transform.rotation = newrotation;
	            grandChild.transform.rotation = grandChildRotationMemory;
            }
            
            Axi(out var I, out var K, out var i, out var k, out var sign);

            var I1 = I;
            var k1 = k;
            var I2 = Vector3.Normalize(Vector3.Cross(I1, k1));

            // convert these local vertical transformed 1s into local horizontal 1s - note the angle is never going to be exactly 0
            var Itransformed = NumericsExtension.AngleAxis(-90f, I).MultiplyWithVector(I2);
            // Turns that perpendicular a quarter turn about each axis so it lies in a plane to
            // compare with K and with i.
            var ktransformed = NumericsExtension.AngleAxis(-90f, k).MultiplyWithVector(I2);

            var angle1 = NumericsExtension.SignedAngle(Itransformed, K, I);
            // Second angle: turn about the segment's k, mirrored on the left side, measured
            // against i.
            var angle2 = NumericsExtension.SignedAngle(-ktransformed, i, k * sign);

            var angle3 = (float) (Mathf.Rad2Deg * (Math.Acos(Vector3.Dot(I1, k1)) - Math.PI / 2d) * sign);

            // Joint types not listed keep the raw signs.
            switch (_jointType) {
                case SegmentType.Humerus :
                    // For Humerus the result becomes (angle1, raw angle2, -raw angle3), so the
                    // turn about k lands in Y and the perpendicularity angle, negated, in Z.
                    var temp = angle2; angle2 = angle3; angle3 = temp;
                    angle2 *= -1f;
                    break;
                case SegmentType.Ulnar :
                    angle3 *= -1f;
                    break;
                case SegmentType.Calcaneus:
                case SegmentType.Forearm:
                case SegmentType.Hand:
                case SegmentType.Phalanx:
                    angle2 *= -1f;
                    angle3 *= -1f;
                    break;
                case SegmentType.Head:
                case SegmentType.KneeTibial:
                    angle2 *= -1f;
                    break;
            }

            // The left scapula also negates its first two angles, on top of the mirroring through
            // sign.
            if (sign == -1f && _jointType == SegmentType.Scapula) {
                angle1 *= -1f;
                angle2 *= -1f;
            }

            var rot = new Vector3(angle1, angle3, angle2); // X,Y,Z (flexion, deviation, pronation)

            return sanitizeAngles(rot);
        }

        private Vector3 sanitizeAngles(Vector3 rot) {
            return new Vector3(sanitizeAngle(rot.X), sanitizeAngle(rot.Y), sanitizeAngle(rot.Z));
        }

        /// <summary>
        /// Shifts by at most one full turn: 190 gives -170 and -200 gives 160, but anything beyond
        /// ±540 stays outside the range.
        /// </summary>
        private float sanitizeAngle(float a) {
            if (a > 180f) {
                return a - 360f;
            }
            else if (a < -180f) {
                return a + 360f;
            }
            else {
                return a;
            }
        }

        /// <summary>
        /// Draws the four axes from Axi and their common perpendicular J; the angle text is drawn
        /// only for the selected entity.
        /// </summary>
        public void OnGizmoDraw(bool entityIsSelected)
	    {
            var pos = GetPosition();
            
            Axi(out var I, out var K, out var i, out var k, out var sign);
            var J = Vector3.Normalize(Vector3.Cross(I, k));
            // Finger bones get shorter rays so neighbouring bones stay apart.
            var size = _jointType == SegmentType.Phalanx ? 0.02f : 0.05f;
		    EntitiesGizmo.DrawRay(id: "I", position: pos, direction: I * size, color: new Vector4(0.8f, 0.0f, 0.8f, 1.0f));
            EntitiesGizmo.DrawRay(id: "i", position: pos, direction: i * size, color: new Vector4(1.0f, 0.5f, 1.0f, 1.0f));
            EntitiesGizmo.DrawRay(id: "K", position: pos, direction: K * size, color: new Vector4(1.0f, 1.0f, 0.0f, 1.0f));
            EntitiesGizmo.DrawRay(id: "k", position: pos, direction: k * size, color: new Vector4(0.8f, 0.8f, 0.5f, 1.0f));
            EntitiesGizmo.DrawRay(id: "k", position: pos, direction: J * size, color: new Vector4(0.0f, 0.5f, 0.0f, 1.0f));

            if (entityIsSelected) {
                // Computing the label angles here also runs the Humerus and Ulnar transform
                // rewrites.
                var rot = GetRotation();
                var labels = GetBoneLabel();
                EntitiesGizmo.DrawText("label", pos + Vector3.UnitY * size * 2f, "   " + labels.X + ": " + rot.X.ToString("#.#") + "\n   "
                                                           + labels.Y + ": " + rot.Y.ToString("#.#") + "\n   "
                                                           + labels.Z + ": " + rot.Z.ToString("#.#") + "\n", 1f);
            }
        }

	    /// <summary>
	    /// Indexer lookup, so a bone that has no entry throws KeyNotFoundException.
	    /// </summary>
	    public BoneLabel GetBoneLabel() => _allLabels[_bone];
	    #endregion
	    #region Static Methods
	    
	    /// <summary>
	    /// Creates and adds a new component to the entity of each bone that exists. Missing bones
	    /// are skipped without advancing the counter, so the unused slots of the returned array
	    /// stay null at its end.
	    /// </summary>
	    public static CrossCoordinateSystemComponent[] AddOrExtractCrossCoordinateSystemComponentsFromNewton(NewtonComponent newton, HumanBodyBone[] bones) {
		    var out_crosses = new CrossCoordinateSystemComponent[bones.Length];
		    var out_ctr = 0;
		    
		    foreach (var bone in bones) {
			    var baseBone = bone;
			    var bone_entity = newton.humanoidComponent.GetBoneEntity(bone);
			    if (bone_entity == null) continue;
			    
			    
			    var crossCoordinateSystem = new CrossCoordinateSystemComponent();
			    bone_entity.AddComponent(crossCoordinateSystem);
			    crossCoordinateSystem.InitEntity(bone_entity);

			    // Bones above Head count as sided: odd enum values are left, and an even value
			    // moves down one to its left counterpart, so one switch arm covers both sides.
			    if (bone > HumanBodyBone.Head) {
				    // sides
				   var left =  (int)bone % 2 == 1;
					crossCoordinateSystem.IsLeft = left;
				    baseBone = left ? bone : bone - 1;
			    } 
			    
			    // Any base bone not listed, the fingers included, becomes a Phalanx.
			    crossCoordinateSystem.JointType = baseBone switch {
				    HumanBodyBone.Hips               => SegmentType.Pelvic,
				    HumanBodyBone.LeftUpperLeg       => SegmentType.Femoral,
				    HumanBodyBone.LeftLowerLeg       => SegmentType.KneeTibial,
				    HumanBodyBone.LeftFoot           => SegmentType.Calcaneus,
				    HumanBodyBone.Chest              => SegmentType.Thorax,
				    HumanBodyBone.LeftShoulder       => SegmentType.Scapula,
				    HumanBodyBone.LeftUpperArm       => SegmentType.Humerus,
				    HumanBodyBone.LeftLowerArm       => SegmentType.Ulnar,
				    HumanBodyBone.LeftHand           => SegmentType.Hand,
				    HumanBodyBone.Head               => SegmentType.Head,
				    _ => SegmentType.Phalanx
			    };
			    // Stores the original bone, not the left base, so label lookup still tells the
			    // sides apart.
			    crossCoordinateSystem.humanBodyBone = bone;
			    
			    out_crosses[out_ctr++] = crossCoordinateSystem;
		    }
		    return out_crosses;
	    }
	    
	    
	    #endregion
    }
}
