/*
 * Runtime data that adds a public hip position and hip velocity vector to BaseRuntimeData.
 */
using System.Numerics;
using EntityTypes;
using System;
using Entities.Animation.Layers.PostProcess;
using Action = System.Action;

namespace Entities.Animation.Layers
{
    public class FootKinematicRuntimeData : BaseRuntimeData
    {
        public Vector3 hipPosition;
        public Vector3 hipVelocity;
        public FootKinematicRuntimeData() : base()
        {
        }
    }
}
