/*
 * Declares a single bool query that reports, for one human body bone at a time, whether that bone
 * is locked.
 */
using EntityTypes.Animation;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Constraints;
using Entities.Animation.CustomProperties;
using Entities.Animation.Layers.PostProcess;
using Entities.Components.Animation;
using Entities.Components.Animation.IK;
using Entities.Components.Reference;
using Entities.Connection;
using Entities.ExposedDetails;
using Entities.Physics;
using Entities.Reflection;
using Entities.JalvorixCaptureTools;
using EntityMathematics;
using MessagePack;
using Newtonsoft.Json;
using System.Numerics;
using EntityTypes;
using Entities.Animation.PropertyAnimatable;
using EntityTypes.Bones;
using Entities.Connection.SubscriptionTransport;
using EntityTypes.Color;
using EntityTypes.LiveInputFrames;

namespace Entities.Components.Locomotion
{
    public interface ILockProvider
    {
        /// <summary>
        /// The answer is given per bone, so a caller wanting a whole-body picture has to ask once
        /// for each HumanBodyBone it cares about.
        /// </summary>
        bool GetLocked(HumanBodyBone humanBodyBone);
    }
}
