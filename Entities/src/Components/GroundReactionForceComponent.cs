/*
 * Estimates ground reaction forces for a body built from segment centre-of-mass entities.
 * InitEntity gathers each descendant whose name contains COM, plus two arrow transforms. Each
 * Handle call differentiates segment positions twice across calls and sums mass times acceleration
 * plus gravity into a total force. It passes that force and the mass-weighted centre of mass to
 * ProcessGroundReactionForces, which splits it between the feet by ground contact, records both
 * shares and places the arrows. The three recorded lists grow by one entry per handled call and
 * are written side by side by WriteForcesToCSV.
 */
using Serilog;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;
using System.Globalization;
using Entities.Enumerators;
using MessagePack;
using System;
using System.Linq;
using EntityMathematics.Extensions;
using Entities.Abstractions.Helper;

namespace Entities.Components
{
    public class GroundReactionForceComponent : EntityComponent
    {
        [IgnoreMember]
        public readonly Dictionary<string, KineticInfo> kineticInfo = new Dictionary<string, KineticInfo>();

        [IgnoreMember]
        private static float totalMass = 80;

        //The bone limb is the end point of the parent, therefore we need to split the bones into their appropriate sections
        [IgnoreMember]
        private Dictionary<string, string[]> boneNames = new Dictionary<string, string[]>
        {
            {"COM_Head", new[]{ "skull", "HeadCoordinateSystem"}},
            {"COM_Thorax", new[]{ "thorax","ThoraxCoordinateSystem" }},
            {"COM_Pelvis", new[]{ "pelvis", "RightPelvicCoordinateSystem" }},
            {"COM_RightArm", new[]{"right_humerus", "RightHumerusCoordinateSystem"}},
            {"COM_RightForeArm", new[]{"right_radius", "RightForearmCoordinateSystem"}},
            {"COM_RightHand", new[]{"right_hand", "RightUlnarCoordinateSystem"}},
            {"COM_RightThigh", new[]{"right_femur", "RightFemoralCoordinateSystem"}},
            {"COM_RightShin", new[]{"right_tibia", "RightTibialfibulaCoordinateSystem"}},
            {"COM_RightFoot", new[]{"right_foot", "RightCalcaneusCoordinateSystem"}},
            {"COM_LeftArm", new[]{"left_humerus", "LeftHumerusCoordinateSystem"}},
            {"COM_LeftForeArm", new[]{"left_radius", "LeftForearmCoordinateSystem"}},
            {"COM_LeftHand", new[]{"left_hand", "LeftUlnarCoordinateSystem"}},
            {"COM_LeftThigh",  new[]{ "left_femur", "LeftFemoralCoordinateSystem"}},
            {"COM_LeftShin", new[]{"left_tibia", "LeftTibialfibulaCoordinateSystem"}},
            {"COM_LeftFoot", new[]{"left_foot", "LeftCalcaneusCoordinateSystem"}}
        };

        //Segment mass percentages come from Zatsiorsky Calibrations
        [IgnoreMember]
        private Dictionary<string, float> segmentMass = new Dictionary<string, float>
        {
            {"COM_Head", 0.11585f * totalMass},
            {"COM_Thorax", 0.3231209f * totalMass},
            {"COM_Pelvis", 0.151914f * totalMass},
            {"COM_RightArm", 0.027144875f * totalMass},
            {"COM_RightForeArm", 0.015511f * totalMass},
            {"COM_RightHand", 0.00581f * totalMass},
            {"COM_RightThigh", 0.096945f * totalMass},
            {"COM_RightShin", 0.04507f * totalMass},
            {"COM_RightFoot", 0.01405f * totalMass},
            {"COM_LeftArm", 0.027144875f * totalMass},
            {"COM_LeftForeArm", 0.015511f * totalMass},
            {"COM_LeftHand", 0.00581f * totalMass},
            {"COM_LeftThigh", 0.096945f * totalMass },
            {"COM_LeftShin", 0.04507f * totalMass},
            {"COM_LeftFoot",0.01405f * totalMass },
        };

        [IgnoreMember]
        private Entity[] Entities;

        /// <summary>
        /// Holds the transforms of the COM entities in the same order, and is the array Handle
        /// iterates.
        /// </summary>
        [IgnoreMember]
        private TransformComponent[] TransformComponents;

        [IgnoreMember]
        List<Vector3> rightFootForces = new List<Vector3>();

        [IgnoreMember]
        List<Vector3> leftFootForces = new List<Vector3>();

        /// <summary>
        /// Appended once per ProcessGroundReactionForces call, including calls with no contact
        /// where zero vectors are added. This keeps these lists index-aligned with
        /// RecordedFootForces.
        /// </summary>
        [IgnoreMember]
        public readonly List<Vector3> RecordedRightFootForces = new List<Vector3>();

        [IgnoreMember]
        public readonly List<Vector3> RecordedLeftFootForces = new List<Vector3>();

        [IgnoreMember]
        public readonly List<Vector3> RecordedFootForces = new List<Vector3>();

        [IgnoreMember]
        public bool RecordArrowTransforms { get; set; }

        [IgnoreMember]
        TransformComponent RightFootForceArrow;

        [IgnoreMember]
        TransformComponent LeftFootForceArrow;

        [IgnoreMember]
        private bool[] RightFootLocks;

        [IgnoreMember]
        private bool[] LeftFootLocks;

        [IgnoreMember]
        private bool OnlyOnContact = true;

        /// <summary>
        /// Counts handled calls since the last reset. At 0 positions are stored, at 1 velocities
        /// are added, and from 2 on accelerations and forces are computed.
        /// </summary>
        [IgnoreMember]
        private int numberRuns;

        /// <summary>
        /// Previous Handle time in milliseconds, unlike KineticInfo.lastTime, which keeps seconds.
        /// </summary>
        [IgnoreMember]
        float lastTime;

        [IgnoreMember]
        private readonly ILogger _logger;

        //Basic constructor
        public GroundReactionForceComponent()
        {
            _logger = Logger.GetLogger<GroundReactionForceComponent>();
        }

        [IgnoreMember]
        public override string FriendlyName => "Ground Reaction Force";

        //Init the entity
        public override void InitEntity(Entity entity)
        {
            base.InitEntity(entity);
            // Every entity under this one whose name contains COM becomes a force segment. Each
            // such name must also be a key of segmentMass, or the lookup in Handle throws once
            // forces are computed.
            var entities = new AllEntitiesInHierarchyEnumerable(entity);
            Entities = entities.Where(x => x.name.Contains("COM")).ToArray();
            TransformComponents = Entities.Select(x => x.transform).ToArray();
            //Get the visual arrow COMs
            RightFootForceArrow = entities.FirstOrDefault(x => x.name == "Right_GroundReactionForce").transform;
            // Both arrows are found by exact name anywhere in the hierarchy, and
            // ProcessGroundReactionForces moves them on every handled call.
            LeftFootForceArrow = entities.FirstOrDefault(x => x.name == "Left_GroundReactionForce").transform;
        }

        public void Init()
        {
        }

        public void SetFootLocks(bool[] rightFootLocks, bool[] leftFootLocks)
        {
            RightFootLocks = rightFootLocks;
            LeftFootLocks = leftFootLocks;
        }

        //Write the forces to a csv file but keep the object
        public void WriteForcesToCSV(string fileName = "GroundReactionForces")
        {
            // Builds one header row with three cells per series, then one row per recorded sample
            // holding X, Y and Z for the right, left and combined forces.
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("Right_GroundReactionForce").Append(",,,");
            stringBuilder.Append("Left_GroundReactionForce").Append(",,,");
            stringBuilder.Append("GroundReactionForce").Append(",,,");
            stringBuilder.Append("\n");
            //Do for recorded forces
            for (int i = 0; i < RecordedRightFootForces.Count; ++ i)
            {
                // The loop bound comes from the right list. The three lists are appended together
                // per call, so one index reads the same time step from each.
                var rightFootForce = RecordedRightFootForces[i];
                var leftFootForce = RecordedLeftFootForces[i];
                var combinedFootForce = RecordedFootForces[i];
                // Invariant culture keeps the decimal separator a period, so no value carries a
                // comma that would split a CSV cell; each row ends with a trailing comma.
                stringBuilder.Append(rightFootForce.X.ToString(CultureInfo.InvariantCulture)).Append(",").Append(rightFootForce.Y.ToString(CultureInfo.InvariantCulture)).Append(",").Append(rightFootForce.Z.ToString(CultureInfo.InvariantCulture)).Append(",");
                stringBuilder.Append(leftFootForce.X.ToString(CultureInfo.InvariantCulture)).Append(",").Append(leftFootForce.Y.ToString(CultureInfo.InvariantCulture)).Append(",").Append(leftFootForce.Z.ToString(CultureInfo.InvariantCulture)).Append(",");
                stringBuilder.Append(combinedFootForce.X.ToString(CultureInfo.InvariantCulture)).Append(",").Append(combinedFootForce.Y.ToString(CultureInfo.InvariantCulture)).Append(",").Append(combinedFootForce.Z.ToString(CultureInfo.InvariantCulture)).Append(",");
                stringBuilder.Append("\n");
            }
            try
            {
                // Writes fileName plus .csv relative to the working directory, replacing any
                // existing file and leaving the recorded lists intact.
                File.WriteAllText(fileName + ".csv", stringBuilder.ToString());
            }
            catch (Exception e)
            {
                // A failed write is only logged at information level, and the method returns
                // without rethrowing.
                _logger.Information(e.Message);
                return;
            }
        }

        //Set the mass of the character, and recompute masses for COMs
        public void SetMass(float mass)
        {
            // Updating the static total also changes the divisor used for the centre of mass in
            // every instance.
            totalMass = mass;
            // Rebuilds the table with the same fractions scaled to the new mass, plus two clavicle
            // entries at 0.000001 of it. A mass of 70 gives a thorax of 0.3231209 × 70 ≈ 22.6.
            segmentMass = new Dictionary<string, float>
            {
                {"COM_Head", 0.11585f * totalMass},
                {"COM_Thorax", 0.3231209f * totalMass},
                {"COM_Pelvis", 0.151914f * totalMass},
                {"COM_RightArm", 0.027144875f * totalMass},
                {"COM_RightForeArm", 0.015511f * totalMass},
                {"COM_RightHand", 0.00581f * totalMass},
                {"COM_RightThigh", 0.096945f * totalMass},
                {"COM_RightShin", 0.04507f * totalMass},
                {"COM_RightFoot", 0.01405f * totalMass},
                {"COM_LeftArm", 0.027144875f * totalMass},
                {"COM_LeftForeArm", 0.015511f * totalMass},
                {"COM_LeftHand", 0.00581f * totalMass},
                {"COM_LeftThigh", 0.096945f * totalMass },
                {"COM_LeftShin", 0.04507f * totalMass},
                {"COM_LeftFoot",0.01405f * totalMass },
                {"COM_RightClavicleSC", 0.000001f * totalMass },
                {"COM_LeftClavicleSC", 0.000001f * totalMass },
               
            };

        }


        public void Handle(float time)
        {

            // Converts the seconds argument to milliseconds for comparison with lastTime, while
            // the per-segment history below keeps seconds.
            float curTime = time * 1000.0f;
            var isRightFootInContact = false;
            var isLeftFootInContact = false;
            //Catch crazy results from resets or small rouding errors
            if (Math.Abs(curTime - lastTime) < 0.001f)
            {
                // A step under 0.001 ms records nothing and leaves all lists and history
                // unchanged.
                return;
            }

            // A time earlier than the last one restarts differentiation, so a rewind stores fresh
            // positions instead of producing a huge acceleration across the jump.
            if (curTime - lastTime < 0)
            {
                numberRuns = 0;
            }

            // The force and position accumulators stay zero on the first two runs after a reset,
            // which still record a zero total force.
            Vector3 globalCOMPosition = Vector3.Zero;
            Vector3 foot_force = Vector3.Zero;
            Vector3 rightfootPos = default;
            Vector3 leftfootPos = default;
            foreach (var com in TransformComponents)
            {
                var accel = Vector3.Zero;
                //Nothing on the first run
                if (numberRuns == 0)
                {
                    // The first run only seeds position and time, because velocity is not known
                    // yet; nothing is accumulated.
                    kineticInfo[com.entity.name] = new KineticInfo { lastPosition = com.position, lastVelocity = Vector3.Zero, lastTime = time };
                }
                else if (numberRuns == 1)
                {
                    var data = kineticInfo[com.entity.name];
                    // The second run gives a first velocity by finite difference: moving 0.02 on Y
                    // in 0.01 s gives 2 per second.
                    data.lastVelocity = (com.position - data.lastPosition) / (time - data.lastTime);
                    data.lastPosition = com.position;
                    data.lastTime = time;
                }
                //Can do all three, fractional change across differentials to get acceleration
                else
                {
                    var data = kineticInfo[com.entity.name];
                    // From the third run on, each new velocity is differenced against the stored
                    // one: velocities 2 then 3 over 0.01 s give an acceleration of 100.
                    var velocity = (com.position - data.lastPosition) / (time - data.lastTime);
                    accel = (velocity - data.lastVelocity) / (time - data.lastTime);
                    data.lastVelocity = velocity;
                    data.lastPosition = com.position;
                    data.lastTime = time;

                    //Sum of the entire COM forces, f = m*a
                    foot_force += segmentMass[com.entity.name] * (accel + new Vector3(0, 9.81f, 0));
                    // The force line above adds 9.81 on Y, so a segment at rest contributes its
                    // weight; a 9.27 kg head adds about 90.9 upward. This position sum is later
                    // divided by totalMass to give the centre of mass.
                    globalCOMPosition += segmentMass[com.entity.name] * com.position;

                    //If this is a foot we may want to record
                    if (com.entity.name.Equals("COM_RightFoot"))
                    {
                        // Foot positions are captured only from the third run on; before that they
                        // stay at the origin and contact stays false.
                        rightfootPos = com.position;

                        //Don't do every foot, just check if any are in contact with the ground
                        if (rightfootPos.Y < 0.1f)
                        {
                            // Contact is a height test: a foot COM below 0.1 on Y counts as
                            // touching the ground.
                            isRightFootInContact = true;
                        }
                    }
                    else if (com.entity.name.Equals("COM_LeftFoot"))
                    {
                        leftfootPos = com.position;
                        if (leftfootPos.Y < 0.1f)
                        {
                            isLeftFootInContact = true;
                        }
                    }
                }
            }
            // Appended on every handled call, so the first two entries after a reset are zero.
            RecordedFootForces.Add(foot_force);
            lastTime = curTime;
            _logger.Information($"{foot_force}");

            //Get the COM position by dividing by the total mass
            var COMPosition = globalCOMPosition / totalMass;
            // Incremented before processing so the next call moves on to the next differentiation
            // stage.
            numberRuns++;
            // Also runs on the first two calls, where the force is zero and no foot is in contact,
            // so zero shares are recorded and the arrows shrink to nothing.
            ProcessGroundReactionForces(foot_force, COMPosition, isRightFootInContact, rightfootPos, isLeftFootInContact, leftfootPos);

            lastTime = curTime;
        }

        private void ProcessGroundReactionForces(Vector3 force, Vector3 COMPosition, bool rightFootContact,
            Vector3 rightFootPos, bool leftFootContact, Vector3 leftFootPos)
        {
            Vector3 rightForceVector = Vector3.Zero;
            Vector3 leftForceVector = Vector3.Zero;

            // With one foot down, that foot takes the whole total force with its vertical part
            // clamped at zero, and the other foot's share stays zero.
            if (rightFootContact && !leftFootContact)
            {
                rightForceVector = Ypos(force);
                if (OnlyOnContact)
                {
                    leftFootForces.Clear();
                }
            }
            else if (!rightFootContact && leftFootContact)
            {
                leftForceVector = Ypos(force);
                if (OnlyOnContact)
                {
                    rightFootForces.Clear();
                }
            }
            else if (rightFootContact && leftFootContact)
            {
                //Take the cross vector from the rightFoot to the COM in the direction of Fzatsi
                var rightToCross = Vector3.Cross(COMPosition - rightFootPos, force);

                //Denominator of all three
                var footMagnitude = (leftFootPos - rightFootPos).Magnitude();
                //Unit directional vector of the line between the feet
                var X = (leftFootPos - rightFootPos) / footMagnitude;

                // X is the unit vector from the right foot to the left and Y is world up; Z from
                // the next line completes a frame for splitting the moment the total force makes
                // about the right foot.
                var Y = new Vector3(0, 1, 0);

                //Need to guess Z by crossing a known direction with the line, otherwise choose back and forth arbitrarily
                var Z = Vector3.Normalize(Vector3.Cross(Y, X));

                // Frame components: the moment about up divided by the foot spacing, the moment
                // about minus Z divided by the spacing, and half the force along the foot line.
                // With the right foot at the origin, the left at (1,0,0), COM (0.5,1,0) and force
                // (0,800,0), the moment is (0,0,400) and Z is (0,0,-1), giving (0,400,0).
                var forceMoments = new Vector3(Vector3.Dot(Y, rightToCross) / footMagnitude, Vector3.Dot(-Z, rightToCross) / footMagnitude, Vector3.Dot(X, force) / 2.0f);
                // These three rows form a matrix whose columns are Z, Y and X, so the product
                // below maps the frame components back to world axes as Z·m.x + Y·m.y + X·m.z.
                var half_ground_transform = new Vector3(Z.X, Y.X, X.X);
                var half_ground_transform_2 = new Vector3(Z.Y, Y.Y, X.Y);
                var half_ground_transform_3 = new Vector3(Z.Z, Y.Z, X.Z);

                Vector3 rightForceMoments = new Vector3(Vector3.Dot(half_ground_transform, forceMoments), Vector3.Dot(half_ground_transform_2, forceMoments), Vector3.Dot(half_ground_transform_3, forceMoments));

                //Final vectors, some juggling required
                leftForceVector = Ypos(rightForceMoments);
                // The left share comes from the moment balance, and the right foot gets what
                // remains of the total, both clamped to non-negative Y. In the example each foot
                // receives (0,400,0), an even split for a centre of mass midway between the feet.
                rightForceVector = Ypos(force - leftForceVector);
            }
            //Otherwise no contact and we want not to record these
            else if (OnlyOnContact)
            {
                leftFootForces = new Vector3[] { }.ToList();
                rightFootForces = new Vector3[] { }.ToList();
            }

            //Always record for charts
            RecordedRightFootForces.Add(rightForceVector);
            // Both shares are added on every call, as zero when no foot touches down, which keeps
            // the two lists aligned with RecordedFootForces.
            RecordedLeftFootForces.Add(leftForceVector);
            //Same with apply force
            ApplyForceToArrows(rightFootPos, rightForceVector, RightFootForceArrow);
            // Each arrow sits at its foot position and is scaled by the force magnitude divided by
            // 1200 and by 3.5, so 400 gives a uniform scale of about 0.095. It turns toward the
            // force only when that magnitude is positive, so a zero share leaves a zero-sized
            // arrow with its previous rotation.
            ApplyForceToArrows(leftFootPos, leftForceVector, LeftFootForceArrow);
        }

        //Apply the force to the passed in component and arrow
        //The COM is the root position, and the force is the vector that we want it to face
        private void ApplyForceToArrows(Vector3 footPosition, Vector3 forceVector, TransformComponent footArrow)
        {
            //Scale down the force to a more useable number
            var finalForce = forceVector / 1200.0f;
            //And scale down depending on how much it is
            footArrow.localScale = Vector3.One / 3.5f * finalForce.Magnitude();
            //Do this on the force, the renderer will handle whether we see it or not
            footArrow.position = footPosition;
            //if this is 0 will crash
            if (finalForce.Magnitude() > 0f)
                footArrow.LookAt(footArrow.position + finalForce);
        }

        //Y must be positive, certainly not less than 0 for the GRFs
        private Vector3 Ypos(Vector3 force)
        {
            // Only the vertical component is clamped, so a foot never shows a downward pull; X and
            // Z pass through, and (10,-5,2) becomes (10,0,2).
            return new Vector3(force.X, Math.Max(0, force.Y), force.Z);
        }

        /// <summary>
        /// A reference type, so Handle mutates kineticInfo entries in place through the fetched
        /// local without storing them back; lastTime here is in seconds.
        /// </summary>
        public class KineticInfo
        {
            public float lastTime { get; set; }

            public Vector3 lastPosition { get; set; }

            public Vector3 lastVelocity { get; set; }
        }
    }
}
