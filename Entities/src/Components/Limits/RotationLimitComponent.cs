/*
 * Clamps a quaternion's rotation per axis using the settings and last-angle memory in its
 * RotationLimitDataContainer. RotationLimit scales the quaternion so W is 1, turns each enabled X,
 * Y or Z component into an angle through Atan and a constant factor, and clamps it between that
 * axis's min and max. It then maps the angle back through Tan and a second constant before
 * normalizing. A per-axis jump check may instead reuse the previous call's angle, so results
 * depend on earlier calls and on state the container keeps between them.
 */
using System;
using Entities.Abstractions;
using Entities.Components.DataContainers;
using MessagePack;
using System.Numerics;
using EntityMathematics;

namespace Entities.Components.Limits
{
    /// <summary>
    /// Component for limiting the rotation of an entity.
    /// </summary>
    public class RotationLimitComponent : EntityComponent
    {
        [Key("rotationLimitDataContainer")]
        [EntityTypes.ExposedDetails.Attributes.ExposedProperty("Limit Info")]
        private RotationLimitDataContainer rotationLimitDataContainer;

        [IgnoreMember] public override string FriendlyName => "Rotation Limit";

        /// <summary>
        /// Gets the data container, that contains this component's serializable data.
        /// </summary>
        [IgnoreMember]
        public RotationLimitDataContainer RotationLimitDataContainer => rotationLimitDataContainer;

        public RotationLimitComponent()
        {
            // The container is given this component, which links the two both ways.
            rotationLimitDataContainer = new RotationLimitDataContainer(this);
        }

        /// <summary>
        /// Limits the Rotation Vector to the set degrees.
        /// </summary>
        /// <param name="value"></param>
        /// <returns>Limited RotationVector</returns>
        public Quaternion RotationLimit(Quaternion value)
        {
            var limited = value;

            // When disabled, the input is only normalized on return.
            if (rotationLimitDataContainer.isRotationLimitEnabled)
            {
                // Dividing by W sets W to 1 and leaves each of X, Y and Z as a ratio that Atan can
                // turn into that axis's angle.
                limited.X /= limited.W;
                limited.Y /= limited.W;
                limited.Z /= limited.W;
                limited.W = 1;

                if (rotationLimitDataContainer.isXRotationLimitEnabled)
                {
                    float currentX = (float)(114.59156036376953 *
                                     System.Math.Atan(limited.X));
                    
                    //Jump Correction
                    if (System.Math.Abs(rotationLimitDataContainer.lastRotationX + currentX) > 0 && System.Math.Abs(rotationLimitDataContainer.lastRotationX + currentX) < 20 
                        && System.Math.Abs(rotationLimitDataContainer.lastRotationX) > 21 && System.Math.Abs(RotationLimitDataContainer.minRotation.X + RotationLimitDataContainer.maxRotation.X) != 0)
                    {
                        // Taken when the new angle nearly cancels the previous one (their sum is
                        // nonzero and under 20 in magnitude), the previous one was beyond 21 in
                        // magnitude, and min plus max is nonzero. The previous angle is then kept.
                        // Example: last 40 and new -35 sum to 5, so with min -10 and max 60, X is
                        // rebuilt from 40 and lastRotationX stays 40.
                        limited.X = (float)System.Math.Tan(0.0087266462599716f * rotationLimitDataContainer.lastRotationX) ;
                    }
                    else
                    {
                        
                        // X is clamped without the +180 shift that the Y and Z branches use.
                        currentX = Mathf.Clamp(currentX, rotationLimitDataContainer.minRotation.X,
                            rotationLimitDataContainer.maxRotation.X);
                        
                        rotationLimitDataContainer.lastRotationX = currentX;
                        
                        limited.X = (float)System.Math.Tan(0.0087266462599716f * currentX) ;    
                        
                        rotationLimitDataContainer.lastRotationX = currentX;
                    }
                }

                if (rotationLimitDataContainer.isYRotationLimitEnabled)
                {
                    float currentY = (float)(114.59156036376953 *
                                     System.Math.Atan(limited.Y));
                    //Jump Correction
                    if (System.Math.Abs(rotationLimitDataContainer.lastRotationY + currentY) > 0 && System.Math.Abs(rotationLimitDataContainer.lastRotationY + currentY) < 20 
                        && System.Math.Abs(rotationLimitDataContainer.lastRotationY) > 21 && System.Math.Abs(RotationLimitDataContainer.minRotation.Y + RotationLimitDataContainer.maxRotation.Y) != 0)
                    {
                        // Same rule as for X, applied to the Y angle; lastRotationY is left as it
                        // was.
                        limited.Y = (float)System.Math.Tan(0.0087266462599716f * rotationLimitDataContainer.lastRotationY) ;

                    }
                    else
                    {
                        // The angle and the limits are both shifted by +180 for the clamp, and then
                        // 180 is taken off. With min -30 and max 30 and an input of 10, the clamp
                        // gives 190 and the result is 10.
                        currentY = Mathf.Clamp(currentY + 180, rotationLimitDataContainer.minRotation.Y + 180,
                            rotationLimitDataContainer.maxRotation.Y + 180);
             
                        currentY -= 180;
                        limited.Y = (float)System.Math.Tan(0.0087266462599716f * currentY) ;    

                        // Stored after clamping, so the next call's jump check compares against
                        // the limited angle, not the raw one.
                        rotationLimitDataContainer.lastRotationY = currentY;    
                    }
                    
                }

                if (rotationLimitDataContainer.isZRotationLimitEnabled)
                {
                    float currentZ = (float)(114.59156036376953 * System.Math.Atan(limited.Z));
                    
                    //Jump Correction
                    if (System.Math.Abs(rotationLimitDataContainer.lastRotationZ + currentZ) > 0 && System.Math.Abs(rotationLimitDataContainer.lastRotationZ + currentZ) < 20 
                        && System.Math.Abs(rotationLimitDataContainer.lastRotationZ) > 21 && System.Math.Abs(RotationLimitDataContainer.minRotation.Z + RotationLimitDataContainer.maxRotation.Z) != 0)
                    {
                        // Same rule applied to the Z angle; lastRotationZ stays as it was.
                        limited.Z = (float)System.Math.Tan(0.0087266462599716f * rotationLimitDataContainer.lastRotationZ) ; 
                    }
                    else
                    {
                        // Same +180 shift as for Y: with min -30, max 30 and an input of 45, the
                        // clamp gives 210 and the result is 30.
                        currentZ = Mathf.Clamp(currentZ + 180, rotationLimitDataContainer.minRotation.Z + 180,
                            rotationLimitDataContainer.maxRotation.Z + 180);
                        currentZ -= 180;
                        
                        limited.Z = (float)System.Math.Tan(0.0087266462599716f * currentZ) ;    
                        rotationLimitDataContainer.lastRotationZ = currentZ;
                    }
                }
            }

            // Normalizing undoes the W = 1 scaling, so the result has unit length whether or not
            // any axis changed.
            return Quaternion.Normalize(limited);
        }
    }
}
