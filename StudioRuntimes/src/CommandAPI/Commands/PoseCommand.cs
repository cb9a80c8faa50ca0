/*
 * Answers a pose request by finding a humanoid actor in the world and returning its skeleton in
 * one of three forms: bone names (Definition), current bone rotations (Motion), or the reference
 * pose with local bone positions (WithReferenceUpdate). Each humanoid gets a cached pair of
 * subscription manager and pose buffer, keyed by its guid. The pair is created on its first
 * request, started on every request and disposed by Dispose. All three generators put Hip in the
 * first slot, then walk the remaining bones in enum order and keep only bones with a named entity,
 * so the bone order matches across modes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Entities;
using Entities.Character.Humanoid;
using Entities.Components;
using Entities.Helper;
using Entities.Persistence;
using EntityMathematics.Extensions;
using EntityTypes.Animation;
using EntityTypes.CommandApiTypes;

namespace StudioRuntimes.CommandAPI.Commands
{
    public class PoseCommand : CommandAPIGenericCommand
    {
        public const string COMMAND_NAME = "pose";

        private readonly StudioScene _scene;

        /// <summary>
        /// Cache of subscription manager and reusable pose buffer per humanoid guid; Motion writes
        /// the swapped buffer back here after each call.
        /// </summary>
        private readonly Dictionary<Guid, (PoseSubscriptionManager, HumanBodyPose)> _poseSubscriptions = new();

        public PoseCommand(StudioScene scene)
        {
            _scene = scene;
        }

        public PoseCommand(World world)
        {
            testWorld = world;
        }

        public override Task<ResponseMessage> ExecuteCommand(string message)
        {
            ResponseMessage response;

            // Check if parameters are valid
            if (ConvertMessageToInput(out CommandAPIPoseInput input, message) != CommandApiResponseCodes.OK)
            {
                // A failed input conversion still answers with OK and the text "No Pose Input",
                // with no parameters.
                response = ResponseMessage.Create(CommandApiResponseCodes.OK, "No Pose Input");
                return Task.FromResult(response);
            }

            // Find actor
            World world = _scene?.world ?? testWorld;
            if (world == null)
            {
                response = ResponseMessage.Create(CommandApiResponseCodes.NoLocalWorldReference);
                return Task.FromResult(response);
            }

            // A blank or missing name takes the first visible actor or character; otherwise the
            // first one matching the name.
            Entity entity = string.IsNullOrWhiteSpace(input?.Name)
                ? world.GetVisibleActorsAndCharacters().FirstOrDefault()
                : world.GetVisibleActorsAndCharacters(input.Name).FirstOrDefault();

            // Check if actor exists
            if (entity == null)
            {
                response = ResponseMessage.Create(CommandApiResponseCodes.NoActorFound);
                return Task.FromResult(response);
            }

            // Check if entity is a humanoid
            HumanoidComponent humanoid = entity.GetComponent<HumanoidComponent>();

            if (humanoid == null)
            {
                // Person found is not compatible with the humanoid skeleton
                response = ResponseMessage.Create(CommandApiResponseCodes.NotHumanoid);
                return Task.FromResult(response);
            }

            // The tuple is a value copy, so a new pair is filled in and added here; later changes
            // to its buffer must be stored back explicitly.
            if (!_poseSubscriptions.TryGetValue(humanoid.guid, out (PoseSubscriptionManager, HumanBodyPose) pair))
            {
                pair.Item1 = new PoseSubscriptionManager(world, humanoid);
                pair.Item2 = new HumanBodyPose();
                _poseSubscriptions.Add(humanoid.guid, pair);
            }

            pair.Item1.Start();

            // Motion needs at least one update from the subscription; until then the reply is
            // PoseNotUpToDate with no parameters.
            if (input.Mode == PoseInputMode.Motion && !pair.Item1.HasAnyUpdate)
            {
                response = ResponseMessage.Create(CommandApiResponseCodes.PoseNotUpToDate);
            }
            else
            {
                // The reply text names the requested mode, not input.CoordSpace.
                string coordSpace = input.Mode switch
                {
                    PoseInputMode.Definition => "definition",
                    PoseInputMode.Motion => "motion",
                    PoseInputMode.WithReferenceUpdate => "reference",
                    _ => throw new ArgumentOutOfRangeException(nameof(input.Mode))
                };
                response = ResponseMessage.Create(CommandApiResponseCodes.OK, coordSpace);

                response.parameters = input.Mode switch
                {
                    PoseInputMode.Definition => GenerateDefinitionResponseParameters(humanoid),
                    PoseInputMode.Motion => GenerateMotionResponseParameters(pair.Item1, pair.Item2, input.CoordSpace),
                    PoseInputMode.WithReferenceUpdate => GenerateReferenceResponseParameters(pair.Item1, pair.Item2, input.CoordSpace),
                    _ => throw new ArgumentOutOfRangeException(nameof(input.Mode))
                };

                if (input.Mode == PoseInputMode.Motion)
                {
                    // Only Motion replies carry a timestamp, in Stopwatch ticks.
                    response.SetStartTime(Stopwatch.GetTimestamp());
                }
            }

            return Task.FromResult(response);
        }

        /// <summary>
        /// Disposes every cached manager and empties the cache, so the next request for a humanoid
        /// builds a new pair.
        /// </summary>
        public override void Dispose()
        {
            foreach ((PoseSubscriptionManager manager, _) in _poseSubscriptions.Values)
            {
                manager.Dispose();
            }
            _poseSubscriptions.Clear();
        }

        #region Response Generation

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool IsBoneUsed(Entity boneEntity)
        {
            // A bone counts only if its entity exists and has a non-empty name; an unnamed entity
            // is left out of every reply.
            return boneEntity is not null && !string.IsNullOrEmpty(boneEntity.name);
        }

        /// <summary>
        /// Hip only has to exist, not be named; the loop then adds each used bone from enum value 1
        /// up to EndBone. Example: a hip and 20 named bones give 21.
        /// </summary>
        private int GetNumberOfJointUsed(HumanoidComponent humanoid)
        {
            if (humanoid.GetBoneEntity(HumanBodyBone.Hip) is null)
            {
                // With no hip entity every generator returns an empty array.
                return 0;
            }

            int result = 1; // Always send the hip
            for (int i = 1, iMax = (int)HumanBodyBone.EndBone; i < iMax; ++i)
            {
                HumanBodyBone bone = (HumanBodyBone)i;
                Entity boneEntity = humanoid.GetBoneEntity(bone);
                if (IsBoneUsed(boneEntity))
                {
                    ++result;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the hip name in slot 0, then each used bone name in enum order, so its length
        /// equals GetNumberOfJointUsed.
        /// </summary>
        private object[] GenerateDefinitionResponseParameters(HumanoidComponent humanoid)
        {
            // Number of joint used
            int jointUsed = GetNumberOfJointUsed(humanoid);
            if (jointUsed == 0)
            {
                return Array.Empty<object>();
            }

            var returnValue = new object[jointUsed];

            Entity boneEntity = humanoid.GetBoneEntity(HumanBodyBone.Hip);

            returnValue[0] = boneEntity.name;

            int idx = 1;
            for (int i = 1, iMax = (int)HumanBodyBone.EndBone; i < iMax; ++i)
            {
                HumanBodyBone bone = (HumanBodyBone)i;
                boneEntity = humanoid.GetBoneEntity(bone);
                if (IsBoneUsed(boneEntity))
                {
                    returnValue[idx] = boneEntity.name;
                    ++idx;
                }
            }

            return returnValue;
        }

        private object[] GenerateMotionResponseParameters(PoseSubscriptionManager poseManager, HumanBodyPose storagePose, PoseCoordSpace coordSpace)
        {
            HumanoidComponent humanoid = poseManager.Humanoid;
            if (humanoid is null)
            {
                return Array.Empty<object>();
            }

            // Number of joint used
            int jointUsed = GetNumberOfJointUsed(humanoid);
            if (jointUsed == 0)
            {
                return Array.Empty<object>();
            }

            // Layout is hip position, hip rotation, then one rotation per used non-hip bone; 21
            // joints give 2 + 20 = 22 slots.
            var returnValue = new object[2 + (jointUsed - 1)];

            // Local rotations are used for every space except World; Relative also works in local
            // space but against the reference pose.
            bool useLocalRotation = coordSpace != PoseCoordSpace.World;
            bool useReference = coordSpace == PoseCoordSpace.Relative;

            Quaternion rotation;

            Entity boneEntity = humanoid.GetBoneEntity(HumanBodyBone.Hip);
            // The hip values come from the live transform in world position, not from the swapped
            // pose buffer.
            returnValue[0] = boneEntity.transform.position;
            rotation = useLocalRotation ? boneEntity.transform.localRotation : boneEntity.transform.rotation;
            returnValue[1] = rotation;

            // SwapPose may replace the buffer reference, so the new one is written back to the
            // cache for the next Motion request to pass in.
            poseManager.SwapPose(ref storagePose);
            _poseSubscriptions[humanoid.guid] = (poseManager, storagePose);

            int idx = 2;
            for (int i = 1, iMax = (int)HumanBodyBone.EndBone; i < iMax; ++i)
            {
                HumanBodyBone bone = (HumanBodyBone)i;
                boneEntity = humanoid.GetBoneEntity(bone);
                if (IsBoneUsed(boneEntity))
                {
                    if (useReference)
                    {
                        // Relative rotation is the inverse of the reference rotation times the
                        // current one; a bone at its reference rotation yields identity.
                        rotation = humanoid.referencePose.GetRotation(bone, useLocalRotation).Invert() * storagePose.GetRotation(bone, useLocalRotation);
                    }
                    else
                    {
                        rotation = storagePose.GetRotation(bone, useLocalRotation);
                    }
                    returnValue[idx] = rotation;
                    ++idx;
                }
            }

            return returnValue;
        }

        private object[] GenerateReferenceResponseParameters(PoseSubscriptionManager poseManager, HumanBodyPose storagePose, PoseCoordSpace coordSpace)
        {
            HumanoidComponent humanoid = poseManager.Humanoid;
            if (humanoid is null)
            {
                return Array.Empty<object>();
            }

            // Number of joint used
            int jointUsed = GetNumberOfJointUsed(humanoid);
            if (jointUsed == 0)
            {
                return Array.Empty<object>();
            }

            // Layout is hip position, hip rotation, then a local position and rotation pair per
            // used non-hip bone; 21 joints give 2 + 20 × 2 = 42 slots.
            var returnValue = new object[2 + (jointUsed - 1) * 2];

            bool useLocalRotation = coordSpace != PoseCoordSpace.World;

            // The hip position comes from the reference pose, while other bone positions come from
            // each bone's live local transform.
            returnValue[0] = humanoid.referencePose.HipPosition;
            returnValue[1] = humanoid.referencePose.GetRotation(HumanBodyBone.Hip, useLocalRotation);

            int idx = 2;
            for (int i = 1, iMax = (int)HumanBodyBone.EndBone; i < iMax; ++i)
            {
                HumanBodyBone bone = (HumanBodyBone)i;
                Entity boneEntity = humanoid.GetBoneEntity(bone);
                if (IsBoneUsed(boneEntity))
                {
                    returnValue[idx] = boneEntity.transform.localPosition;
                    returnValue[idx + 1] = humanoid.referencePose.GetRotation(bone, useLocalRotation);
                    idx += 2;
                }
            }

            return returnValue;
        }
        #endregion
    }
}
