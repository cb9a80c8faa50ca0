/*
 * Classifies scene elements into a SceneElementType and decides from that type and the scene
 * whether an element may be deleted. The element overload of CanBeDeleted first runs the null,
 * sync and LiveActorClip checks. It then classifies the element through GetSceneElementType, which
 * hands entities to the private entity-type mapping. Last, it defers to the type overload, which
 * checks the scene's active clip before its per-type table. IsGroupAsset separately flags clip
 * players of the group type.
 */
using System;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions.LiveActions;
using Entities.Animation.ClipPlayer;
using Entities.Helper;
using EntityTypes.Enums;

namespace StudioRuntimes
{
    public static class StudioSceneHelper
    {
        /// <summary>
        /// Types not listed map to NONE, which cannot be deleted.
        /// </summary>
        public static SceneElementType GetSceneElementType(this ISceneElement sceneElement)
        {
            // Checks run in order, so an element that is both an Entity and a clip player is
            // classified by its entity type.
            if (sceneElement is Entity entity)
            {
                // Binds to the private Entity overload because Entity is the more specific type,
                // so this is not a recursive call.
                return entity.GetSceneElementType();
            }

            if (sceneElement is IClipPlayer)
            {
                return SceneElementType.CLIP;
            }

            if (sceneElement is StudioFolder)
            {
                return SceneElementType.FOLDER;
            }

            if (sceneElement is BaseLiveAction)
            {
                return SceneElementType.LIVE_INPUT;
            }

            return SceneElementType.NONE;
        }        
        
        private static SceneElementType GetSceneElementType(this Entity entity)
        {
            // Unlisted entity types throw, so new EntityType members need a mapping.
            return entity.GetEntityType() switch
            {
                EntityType.undefined => SceneElementType.NONE,
                EntityType.actor => SceneElementType.ACTOR,
                EntityType.character => SceneElementType.CHARACTER,
                EntityType.object_ => SceneElementType.NONE,
                EntityType.generic => SceneElementType.GENERIC_ENTITY,
                EntityType.coil_pro_dig => SceneElementType.COIL_PRO,
                _ => throw new NotImplementedException()
            };
        }

        /// <summary>
        /// While any clip is active nothing can be deleted, whatever the type.
        /// </summary>
        public static bool CanBeDeleted(this SceneElementType sceneElementType, IStudioScene scene)
        {
            // A null scene skips the active-clip check, leaving the result to the type alone; the
            // out value is discarded because only whether a clip is active matters.
            if (scene!= null && scene.world.TryGetActiveClip(out _))
            {
                return false;
            }
            
            // Unlisted values throw with the value's name as message; for example ACTOR with no
            // active clip returns true, COIL_PRO returns false.
            return sceneElementType switch
            {
                SceneElementType.NONE => false,
                SceneElementType.GENERIC_ENTITY => true,
                SceneElementType.ACTOR => true,
                SceneElementType.CHARACTER => true,
                SceneElementType.CLIP => true,
                SceneElementType.LIVE_INPUT => false,
                SceneElementType.FOLDER => true,
                SceneElementType.COIL_PRO => false,
                _ => throw new NotImplementedException(sceneElementType.ToString())
            };
        }

        /// <summary>
        /// Null or still-syncing items are never deletable, and live actor clips are always
        /// deletable, even during an active clip.
        /// </summary>
        public static bool CanBeDeleted(this ISceneElement sceneElement, IStudioScene scene)
        {
            if (sceneElement == null)
            {
                return false;
            }
            if (!sceneElement.IsSyncingComplete())
            {
                return false;
            }

            if(sceneElement is LiveActorClip)
            {
                return true;
            }
            return CanBeDeleted(sceneElement.GetSceneElementType(), scene);
        }
        
        internal static bool IsGroupAsset<T>(this T sceneElement) where T: ISceneElement
        {
            // Elements that are not clip players return false without clipType being read.
            return sceneElement is IClipPlayer clipPlayer && clipPlayer.clipType == ClipType.CLIP_GROUP;
        }
    }
}
