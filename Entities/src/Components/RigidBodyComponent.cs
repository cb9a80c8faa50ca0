/*
 * Simulates a simple rigid body on the entity's transform, stepped by calls to Handle. Each step
 * reads the transform and moves it by Velocity. It checks a collider's lowest point against the
 * plane Y = 0 and queues a bounce force and a contact there. SolveIntersections then turns queued
 * contacts into position and velocity corrections, and SumForces turns queued forces and torques
 * into velocity changes. Damping and gravity are applied last, so they shape the next step's
 * motion. AddForce, AddTorque and Intersection only queue input, which takes effect on the next
 * Handle call.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using EntityMathematics;
using EntityMathematics.Extensions;
using Entities.Physics;
using Entities;

namespace Entities.Components
{
    public class RigidBodyComponent : EntityComponent
    {
        [Key("mass")]
        [ExposedProperty("Mass")]
        public float Mass = 1f;

        [Key("bounce")]
        [ExposedProperty("Bounce")]
        public float Bounce = 0.5f;

        [Key("position")]
        [ExposedProperty("Position")]
        public Vector3 Position;

        [Key("rotation")]
        [ExposedProperty("Rotation")]
        public Quaternion Rotation;

        [Key("velocity")]
        [ExposedProperty("Velocity")]
        public Vector3 Velocity;

        [Key("angularvelocity")]
        [ExposedProperty("Angular Velocity")]
        public Vector3 AngularVelocity;

        [Key("lineardamp")]
        [ExposedProperty("Linear Damping")]
        public float LinearDamp = 0.01f;

        [Key("angulardamp")]
        [ExposedProperty("Angular Damping")]
        public float AngularDamp = 0.02f;

        /// <summary>
        /// Last step time; Handle resets it when time jumps ahead by more than 1.
        /// </summary>
        [IgnoreMember]
        private float previoustime;

        [IgnoreMember]
        public const float G = -9.89f;

        /// <summary>
        /// Centre of mass is read live from the entity position, so it needs an attached entity.
        /// </summary>
        [IgnoreMember]
        private Vector3 COM => entity.transform.position;

        [IgnoreMember]
        private float deltaTime = 0.0166f;

        /// <summary>
        /// Contacts queued by Intersection; SolveIntersections empties it on every step.
        /// </summary>
        [IgnoreMember]
        List<Ray> intersections = new List<Ray>();

        /// <summary>
        /// XYZ sums the force strengths and W sums their biases. SumForces divides XYZ by W, so
        /// forces (0,2,0) and (0,4,0) at bias 1 give (0,3,0).
        /// </summary>
        [IgnoreMember]
        Vector4 forceSum;

        [IgnoreMember]
        Vector4 torqueSum;

        [IgnoreMember] public override string FriendlyName => "RigidBody";

        public struct Force
        {
            public float friction;
            public Vector3 point;
            public Vector3 strength;

            public Force(Vector3 point, Vector3 strength, float friction = 0.5f)
            {
                this.friction = friction;
                this.point = point;
                this.strength = strength;
            }
        }

        public void AddForce(Vector3 strength, float bias = 1f)
        {
            Vector4 force = new Vector4(strength.X, strength.Y, strength.Z, bias);
            forceSum += force;
        }

        public void AddTorque(Vector3 strength, float bias = 1f)
        {
            Vector4 torque = new Vector4(strength.X, strength.Y, strength.Z, bias);

            torqueSum += torque;
        }

        /// <summary>
        /// Queues a contact. Position is the touching point and direction is the offset that moves
        /// it onto the surface.
        /// </summary>
        public void Intersection(Vector3 position, Vector3 direction, float friction = 0.5f)
        {
            intersections.Add(new Ray(position, direction));
        }

        /// <summary>
        /// For each contact it finds where the centre must sit so the contact lands on the surface.
        /// With com (0,1,0), contact (0,-0.5,0) and direction (0,0.5,0), surface is (0,0,0) and rd
        /// is (0,1.5,0), lifting the body by the depth of 0.5. These targets are averaged into
        /// Position, and the jump over deltaTime is added to Velocity.
        /// </summary>
        private void SolveIntersections()
        {

            Vector3 com = COM;
            Vector4 averageContactPoint = Vector4.Zero;

            Quaternion rotationSum = Quaternion.Identity;
            int rotationCounter = 0;

            foreach (Ray r in intersections)
            {
                Vector3 vel = r.position - com;
                Vector3 surface = (r.position + r.direction);
                Vector3 dir = surface - com;

                float diff = vel.Length();

                Vector3 rd = surface - (Vector3.Normalize(dir) * diff);

                averageContactPoint += new Vector4(rd.X, rd.Y, rd.Z, 1.0f);

                if (Vector3Extensions.Angle(vel, dir) > float.Epsilon)
                {
                    Vector3 axis = Vector3.Normalize(Vector3.Cross(vel, dir));

                    Quaternion rot = Vector3Extensions.FromToRotation(vel, dir);

                    // Running average of rotations: weight 1/n makes the first one replace
                    // identity, halves the second one in, and so on.
                    rotationSum = Quaternion.Lerp(rotationSum, rot, 1f / (++rotationCounter));
                }
            }

            if (averageContactPoint.W > 0)
            {
                Vector3 pos = new Vector3(averageContactPoint.X, averageContactPoint.Y, averageContactPoint.Z) / averageContactPoint.W;
                Velocity += (pos - com) / deltaTime;
                Position = pos;
            }

            // Only the XYZ part of the averaged rotation, divided by deltaTime, is added as spin.
            // Identity has zero XYZ, so a step with no angled contacts adds nothing.
            if (rotationSum.W > 0)
            {
                Vector3 rotation = new Vector3(rotationSum.X, rotationSum.Y, rotationSum.Z) / deltaTime;
                AngularVelocity += rotation;

            }

            intersections.Clear();
        }

        /// <summary>
        /// Applies the weighted averages from the accumulators, then zeroes them, so each queued
        /// force counts for one step only.
        /// </summary>
        private void SumForces()
        {
            Vector3 forceAverage = forceSum.W > 0 ? new Vector3(forceSum.X, forceSum.Y, forceSum.Z) / forceSum.W : Vector3.Zero;

            Vector3 torqueAverage = torqueSum.W > 0 ? new Vector3(torqueSum.X, torqueSum.Y, torqueSum.Z) / torqueSum.W : Vector3.Zero;

            Velocity += forceAverage;
            AngularVelocity += torqueAverage;

            forceSum = Vector4.Zero;
            torqueSum = Vector4.Zero;
        }

        /// <summary>
        /// Order matters: sync from the transform, move by Velocity, check the ground, resolve
        /// contacts, apply forces, rotate, write back, then damp and add gravity. The step length
        /// ends fixed at 1/60 whatever time is passed.
        /// </summary>
        public void Handle(float time)
        {
            Position = entity.transform.position;
            Rotation = entity.transform.rotation;

            if (previoustime + 1 < time)
            {
                previoustime = time - 0.01f;
            }

            deltaTime = time - previoustime;
            deltaTime = 1f / 60f;

            Position += Velocity * deltaTime;

            entity.transform.position = Position;
            entity.transform.rotation = Rotation;

            ICollider collider = entity.GetComponentWithInterface<ICollider>();

            if (collider != null)
            {
                Vector3 low = collider.LowestPoint();

                if (low.Y <= 0)
                {
                    // The upward push is |Velocity.Y| * (1 + Bounce). For Velocity.Y = -3 and
                    // Bounce 0.5, that is 4.5.
                    AddForce(new Vector3(0, Math.Abs(Velocity.Y) * (1 + Bounce), 0));

                    // The contact offset -low.Y lifts the lowest point back up to Y = 0.
                    Intersection(low, new Vector3(0, -low.Y, 0));
                }
            }

            SolveIntersections();
            SumForces();

            Vector3 ang = AngularVelocity * deltaTime;

            if (AngularVelocity.Length() > 0)
            {
                // Builds a small-angle rotation from the spin over this step, with XYZ set to ang
                // and W set to 1, then normalized.
                Quaternion m = Quaternion.Normalize(new Quaternion(ang.X, ang.Y, ang.Z, 1));

                Rotation = m * Rotation;
            }

            entity.transform.position = Position;
            entity.transform.rotation = Rotation;

            // Damping
            Velocity *= (1f - LinearDamp);
            // Damping scales Velocity by 0.99 per step at the default LinearDamp, and gravity then
            // adds G / 60, about -0.165, to Velocity.Y.
            Velocity.Y += G * deltaTime;

            AngularVelocity *= (1f - AngularDamp);

        }
    }
}
