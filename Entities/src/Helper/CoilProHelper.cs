/*
 * Extension methods that decide whether a CoilPro device is attached to, or connected for, an
 * actor's NewtonComponent, and that grade a smartglove's coil signal. Each actor query first asks
 * the world for an active clip player; if one exists, the answer comes from the clips' layers
 * (playback), otherwise from the actor's live glove and coil pairing. "Connected" needs both hand
 * gloves to report the coil available, while "attached" only needs a coil device, found through
 * pairing or through a layer using SmartglovesCoilProConstraint. GetCoilProAttachedActors runs
 * these per-actor checks over a snapshot of the world's entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Persistence;
using EntityTypes.Enums;

namespace Entities.Helper
{
    public static class CoilProHelper
    {
        /// <summary>
        /// Checks if the <see cref="CoilProComponent"/> that is used by the Coil of the paired
        /// smartglove is connected to the Newton.
        /// </summary>
        /// <param name="newton"></param>
        /// <param name="coilProComponent">The <see cref="CoilProComponent"/> that the Gloves used for this cejt</param>
        /// <returns></returns>
        public static bool IsCoilProConnected(this NewtonComponent newton, out CoilProComponent coilProComponent)
        {
            // While a clip is active, live pairing is ignored completely; the clip overload
            // narrows the search to clips whose main target has this newton's guid.
            if (newton.entity.world.TryGetActiveClip(out IClipPlayer clipPlayer)) //Use clip state if Pud is in playmode
                return clipPlayer.IsCoilProConnected(out coilProComponent, newton);
            else
                return newton.IsCoilProAttached(out coilProComponent) && newton.IsCoilProConnected();
        }

        /// <summary>
        /// With newton null, the first actor clip that passes both checks wins; otherwise that
        /// clip's main target must match the newton by guid.
        /// </summary>
        public static bool IsCoilProConnected(this IClipPlayer clipPlayer, out CoilProComponent coilProComponent,  NewtonComponent newton = null)
        {
            // Only ActorClip instances are considered; other clip types are skipped.
            foreach (ActorClip actorClip in clipPlayer.GetClips().Where(clip => clip is ActorClip).Select(clip => clip as ActorClip))
            {
                // The connection check runs first, so the attach check (which assigns the out
                // value) is reached only for clips whose gloves are both coil-available.
                if (actorClip.IsCoilProConnected() && actorClip.IsCoilProAttached(out coilProComponent))
                {
                    if (newton == null)
                        return true;

                    if (actorClip.TryGetMainTargetEntityComponent(out NewtonComponent newtonComponent) && newtonComponent.guid == newton.guid)
                        return true;
                }
            }

            // Reached when no clip matched; the out parameter must be definitely assigned before
            // returning.
            coilProComponent = null;
            return false;
        }

        private static bool IsCoilProConnected(this NewtonComponent newton)
        {
            // When a side has no paired glove, ?.device yields null, and the two-glove check then
            // returns false.
            return IsCoilProConnected(
                newton.GetPairedSmartgloveLeft(true)?.device,
                newton.GetPairedSmartgloveRight(true)?.device);
        }

        private static bool IsCoilProConnected(this ActorClip actorClip)
        {
            // In playback the gloves come from the clip's left and right hand layer entities
            // rather than from live pairing.
            return IsCoilProConnected(
                actorClip.GetLeftHandLayerEntity()?.GetComponent<SmartglovesComponent>(),
                actorClip.GetRightHandLayerEntity()?.GetComponent<SmartglovesComponent>());
        }

        private static bool IsCoilProConnected(SmartglovesComponent sgLeft, SmartglovesComponent sgRight)
        {
            // Both gloves are required, so an actor with only one glove never counts as connected.
            if (sgLeft == null | sgRight == null)
                return false;

            return sgLeft.IsCoilProAvailable() && sgRight.IsCoilProAvailable();
        }

        /// <summary>
        /// Checks if the <see cref="CoilProComponent"/> that is used by the Coil of the paired
        /// smartglove is attached to the Newton.
        /// </summary>
        /// <param name="newton"></param>
        /// <param name="coilProComponent">The <see cref="CoilProComponent"/> that the Gloves used for this cejt</param>
        /// <returns></returns>
        public static bool IsCoilProAttached(this NewtonComponent newton, out CoilProComponent coilProComponent)
        {
            if (newton.entity.world.TryGetActiveClip(out IClipPlayer clipPlayer)) //Use clip state if Pud is in playmode
                return clipPlayer.IsCoilProAttached(out coilProComponent, newton);
            else if (newton.TryGetPairedCoilPro(out var pairedCoil))
            {
                coilProComponent = pairedCoil.device;
                
                return true;
            }

            coilProComponent = null;
            return false;
        }

        /// <summary>
        /// Unlike the connection overload, this scans every clip type, looking for the first layer
        /// constrained by SmartglovesCoilProConstraint.
        /// </summary>
        public static bool IsCoilProAttached(this IClipPlayer clipPlayer, out CoilProComponent coilProComponent, NewtonComponent newton = default)
        {
            coilProComponent = null; //We need to initialize it in case we don't find a coilProComponent

            foreach (AnimationClip clip in clipPlayer.GetClips())
            {
                if (clip.TryGetFirstLayerUsingConstraint<SmartglovesCoilProConstraint>(out BaseLayer coilProAttachLayer))
                {
                    // A coil-constrained layer without a CoilPro live input component throws
                    // instead of returning false.
                    if (!coilProAttachLayer.TryGetFirstLayerLiveInputComponent(out coilProComponent))
                        throw new InvalidOperationException(
                            $"Could not find {typeof(CoilProComponent)} in the coil layer");

                    // With no newton filter, the first coil layer found is enough; otherwise the
                    // loop moves on until a clip's main target matches by guid.
                    if (newton == default)
                        return true;
                    else if (clip.TryGetMainTargetEntityComponent<NewtonComponent>(out var newtonComp)
                             && newtonComp.guid == newton.guid)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets all actors that have the given coil attached
        /// </summary>
        /// <param name="coil"></param>
        /// <param name="ignoreDisconnected">Hack for live inpt mode</param>
        /// <returns></returns>
        public static List<NewtonComponent> GetCoilProAttachedActors(this CoilProComponent coil, bool ignoreDisconnected = false)
        {
            List<NewtonComponent> actors = new List<NewtonComponent>();

            List<Entity> entities;
            // The entity list is copied under the world's playback lock, so the scan below runs
            // without holding the lock and over a collection that cannot change mid-enumeration.
            lock ((coil.entity.world as Persistence.World).playbacklock)
            {
                entities = coil.entity.world.Entities.ToList(); //Create a copy to avoid threading issues
            }

            foreach (Entity entity in entities)
            {
                if (entity.GetEntityType() == EntityType.Newton)
                {
                    NewtonComponent newton = entity.GetComponent<NewtonComponent>();

                    // ignoreDisconnected selects the stricter connected check, which also requires
                    // both gloves to be coil-available; otherwise attachment alone is enough.
                    // Coils are matched by guid, not by reference.
                    if (ignoreDisconnected ? newton.IsCoilProConnected(out CoilProComponent comp) : newton.IsCoilProAttached(out comp))
                        if (comp.guid == coil.guid)
                            actors.Add(newton);
                }
            }

            return actors;
        }

        /// <summary>
        /// Gets all Coil Connected CoilProComponents IF "world" is IWorldFromApp
        /// </summary>
        public static List<SmartglovesComponent> GetCoilConnectedSmartgloves(this IWorld.IWorldOfEntities world, NewtonComponent pairedNewton = default,
            bool onlyCoilConnectedDevices = true, bool ignorePairedDevices = false, bool ignoreUnpairedDevices = false, bool ignoreDisconnected = true)
        {
            // Both ignore flags together would skip every newton at the filters below, so this is
            // rejected up front.
            if (ignorePairedDevices & ignoreUnpairedDevices) throw new InvalidOperationException("Either ignorePairedDevices or ignoreUnpairedDevices need to be false, or everything will be filtered out");
            // A specific newton combined with ignorePairedDevices is rejected in the same way.
            if (pairedNewton != null & ignorePairedDevices) throw new InvalidOperationException("Filtering both paired devices and devices paired to a specific NewtonComponent will yield no results");

            List<SmartglovesComponent> ret = new List<SmartglovesComponent>();

            foreach (var newton in world.GetAllEntitiesWithComponent<NewtonComponent>())
            {
                if (pairedNewton != null && newton.guid != pairedNewton.guid) continue; //We only look at the newton the caller was asking for
                // The three filters run in order; a newton must pass all of them before its gloves
                // are looked at.
                if (ignorePairedDevices && !newton.IsUnpairedLiveInputGhost()) continue; //We only look at unpaired live input ghosts
                if (ignoreUnpairedDevices && newton.IsUnpairedLiveInputGhost()) continue; //We only look at paired devices

                IWorld.PairedSensorhubDevice<SmartglovesComponent> left;
                IWorld.PairedSensorhubDevice<SmartglovesComponent> right;
                if (newton.TryGetPairedSmartgloveLeft(out left, ignoreDisconnected))
                    if (onlyCoilConnectedDevices ? left.device.IsCoilProAvailable() : left.device.TryGetAssignedCoilPro(out CoilProComponent _)) ret.Add(left.device);

                if (newton.TryGetPairedSmartgloveRight(out right, ignoreDisconnected))
                    if (onlyCoilConnectedDevices ? right.device.IsCoilProAvailable() : right.device.TryGetAssignedCoilPro(out CoilProComponent _)) ret.Add(right.device);

                // Only the matching newton gets past the guid filter above, so the remaining
                // entities need not be scanned.
                if (pairedNewton != null) break; //If we filtered for a specific newton, we can return as soon as we hit it
            }

            return ret;
        }

        public static bool TryGetCoilProComponent(this Animation.Actions.LiveActions.BaseLiveAction liveAction, out CoilProComponent coilProComponent)
        {
            coilProComponent = null;

            // Only a smartglove live input can carry a coil; any other input type leaves the out
            // value null and returns false.
            if (liveAction.GetLiveInputComponent<BaseLiveInputComponent>() is SmartglovesComponent gloveComp)
                gloveComp.TryGetAssignedCoilPro(out coilProComponent);

            return coilProComponent != null;
        }

        public static CoilResidualQuality GetCoilSignalQuality(this SmartglovesComponent smartglovesComponent)
        {
            float emfResidual = smartglovesComponent.GetCoilProSensorEmfResidual();
            // A lower residual is better. Thresholds are exclusive: 5.9 gives GOOD, 6 gives GOOD,
            // 8 gives MEDIUM, 12 gives MEDIUM, 25 gives BAD and 25.1 gives INVALID.
            if (emfResidual > 25f)
                return CoilResidualQuality.INVALID;
            if (emfResidual > 12f)
                return CoilResidualQuality.BAD;
            if (emfResidual > 6f)
                return CoilResidualQuality.MEDIUM;
            return CoilResidualQuality.GOOD;
        }

        public static CoilSignalStatus GetCoilSignalStatus(this SmartglovesComponent smartglovesComponent)
        {
#pragma warning disable 618 // IsCoilProSensorEmfCloseZero is only obsolete to let us know where else to use it, ignoring the warning is reasonable.
#pragma warning disable 612
            // The order sets precedence: a missing coil reports NO_SIGNAL before saturation is
            // checked, and saturation is reported ahead of an undecided flip.
            if (!smartglovesComponent.IsCoilProAvailable())
                return CoilSignalStatus.NO_SIGNAL;
            if (smartglovesComponent.IsCoilProSensorEmfSaturated())
                return CoilSignalStatus.SATURATED;
            if(!smartglovesComponent.IsCoilProSensorEmfFlipDecided())
                return CoilSignalStatus.FLIP_UNDECIDED;
            return CoilSignalStatus.NORMAL;
#pragma warning restore 618 // Restore warning
#pragma warning restore 612
        }
    }
}
