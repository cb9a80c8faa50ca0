/*
 * Builds entity hierarchies and worlds for characters, tracking dots, skeletons and props, and
 * hands out meshes, worlds, materials and poses read from resource byte data. Each asset is
 * deserialized on first request into a static field and reused after that. World loaders and mesh
 * and material getters return a fresh clone or a key-by-key copy, except GetCoilProMeshComponent.
 * The pose loaders and the internal GetCached...World methods return the cached instance itself.
 * The ghost and actor factories start from LoadNewtonWorld, take the clone's first root entity,
 * run one of the NewtonComponent Prepare methods, then attach and cross-link further components.
 * Only the Newton world load and the generic resource dictionary take a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Entities;
using Entities.Character.Humanoid;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Components.Material;
using Entities.Components.Mesh;
using Entities.Components.Physics;
using Entities.Enumerators;
using Entities.Helper;
using Entities.Helper.Enums;
using Entities.Persistence;
using Entities.Persistence.Serializer;
using EntitiesResources;
using EntityTypes.Color;

namespace Entities.Pipeline
{
    /// <summary>
    /// Static factory with no instance state; every cache below is a static field, so one load
    /// serves all callers for as long as the type stays loaded.
    /// </summary>
    public class EntityFactory
    {
        #region Caches

        // Smartsuit & Smartgloves

        private static World s_cachedNewtonWorld = null;

        // Legacy Ghost

        //   Bruno
        private static World s_cachedBrunoWorld = null;

        //   Roemer
        private static World s_cachedRoemerWorld = null;

        //   Stickton3
        private static World s_cachedStickton3World = null;

        //   Stickton4
        private static World s_cachedStickton4World = null;

        /// <summary>
        /// Master Mannequin world. LoadMannequinWorld and GetCachedMannequinWorld share it, and
        /// whichever runs first fills it. LoadMannequinWorld rewrites its ids on every later call.
        /// </summary>
        private static World s_cachedMannequinWorld = null;
        /// <summary>
        /// Filled on the first LoadMannequinAPose call and returned as the same instance from then
        /// on, with no copy.
        /// </summary>
        private static HumanBodyPose s_cachedMannequinAPose = null;
        /// <summary>
        /// Same first-call fill and shared-instance return as the A-pose field, through
        /// LoadMannequinTPose.
        /// </summary>
        private static HumanBodyPose s_cachedMannequinTPose = null;

        /// <summary>
        /// Master Manny world, shared by LoadMannyWorld and GetCachedMannyWorld in the same way as
        /// the Mannequin world.
        /// </summary>
        private static World s_cachedMannyWorld = null;
        /// <summary>
        /// Manny A-pose. It is deserialized once and handed out as the same object.
        /// </summary>
        private static HumanBodyPose s_cachedMannyAPose = null;
        /// <summary>
        /// Manny T-pose, cached and shared like the A-pose.
        /// </summary>
        private static HumanBodyPose s_cachedMannyTPose = null;

        /// <summary>
        /// Relax T-pose cache. It is read from SticktonResource data, not from a resource class of
        /// its own.
        /// </summary>
        private static HumanBodyPose s_cachedRelaxTPose = null;

        /// <summary>
        /// Biped T-pose cache, also read from SticktonResource data.
        /// </summary>
        private static HumanBodyPose s_cachedBipedTPose = null;

        /// <summary>
        /// Metahuman A-pose. There is no Metahuman world or mesh cache beside it, only the two
        /// poses.
        /// </summary>
        private static HumanBodyPose s_cachedMetahumanAPose = null;
        /// <summary>
        /// Metahuman T-pose, filled once and returned as the same object.
        /// </summary>
        private static HumanBodyPose s_cachedMetahumanTPose = null;

        /// <summary>
        /// Master Bruno mesh. GetBrunoMeshComponent never returns it directly, only a new
        /// MeshComponent copied from it.
        /// </summary>
        private static MeshComponent s_cachedBrunoMeshComponent = null;

        //   Roemer
        private static MeshComponent s_cachedRoemerMeshComponent = null;

        //   Stickton
        private static MeshComponent s_cachedSticktonBody3MeshComponent = null;
        /// <summary>
        /// Version 4 body mesh, cached separately from the version 3 one above. Each Stickton field
        /// is filled only by its own getter.
        /// </summary>
        private static MeshComponent s_cachedSticktonBody4MeshComponent = null;
        /// <summary>
        /// Version 3 head mesh master.
        /// </summary>
        private static MeshComponent s_cachedSticktonHead3MeshComponent = null;
        /// <summary>
        /// Version 4 head mesh master.
        /// </summary>
        private static MeshComponent s_cachedSticktonHead4MeshComponent = null;
        /// <summary>
        /// Version 3 head-with-face mesh master.
        /// </summary>
        private static MeshComponent s_cachedSticktonHeadFace3MeshComponent = null;
        /// <summary>
        /// Version 4 head-with-face mesh master.
        /// </summary>
        private static MeshComponent s_cachedSticktonHeadFace4MeshComponent = null;

        // Mannequin
        private static MeshComponent s_cachedMannequinBodyMeshComponent = null;
        /// <summary>
        /// Mannequin head-with-face mesh master, copied out by GetMannequinHeadFaceMeshComponent.
        /// </summary>
        private static MeshComponent s_cachedMannequinHeadFaceMeshComponent = null;
        /// <summary>
        /// Mannequin head mesh master, copied out by GetMannequinHeadMeshComponent.
        /// </summary>
        private static MeshComponent s_cachedMannequinHeadMeshComponent = null;

        // Manny
        private static MeshComponent s_cachedMannyBodyMeshComponent = null;
        /// <summary>
        /// Manny head-with-face mesh master.
        /// </summary>
        private static MeshComponent s_cachedMannyHeadFaceMeshComponent = null;
        /// <summary>
        /// Manny head mesh master.
        /// </summary>
        private static MeshComponent s_cachedMannyHeadMeshComponent = null;
        #region Newton 

        /// <summary>
        /// Master Newton material array, loaded lazily by GetNewtonMaterials. Callers get a new
        /// array of the same length, filled by CopyMessagePackKeyValues.
        /// </summary>
        private static Entities.Components.Material.MaterialComponent[] s_cachedNewtonMaterials = null;

        /// <summary>
        /// Taken by LoadNewtonWorld around the first Newton world load and by
        /// GetCachedResourceObject around the dictionary check, insert and read. No other cache
        /// here uses it.
        /// </summary>
        private static Object s_cacheObjectsLock = new Object();
        /// <summary>
        /// Master objects for GetCachedResourceObject, one per resource key. Each value is stored
        /// as whatever type T the first request for that key used.
        /// </summary>
        private static readonly Dictionary<NewtonResource.Newton, object> s_cachedObjects = new Dictionary<NewtonResource.Newton, object>();
        #endregion

        #region Misc

        /// <summary>
        /// CoilPro mesh cache. GetCoilProMeshComponent returns it without copying.
        /// </summary>
        private static MeshComponent s_cachedCoilProMeshComponent = null;

        #endregion
        #endregion

        /// <summary>
        /// Multiplier for the Z of teeth vertices in the Newton head mesh; a vertex at Z 0.1 ends
        /// at Z 0.095.
        /// </summary>
        const float NEWTON_HEAD_MESH_TEETH_SCALE_Z = 0.95F; // Workaround for face gesture issues, only valid for Head direct from cache!
        /// <summary>
        /// Becomes true after the first GetNewtonHeadMeshComponent call, so the teeth scaling runs
        /// once per process rather than once per call.
        /// </summary>
        static bool s_newtonHeadMeshCacheEditedOnce = false;

        /// <summary>
        /// Returns a world whose only entity is a root with a TransformComponent and a cube mesh of
        /// edge 0.2 centred on the entity's origin.
        /// </summary>
        public static World CreateCubeWorld(string name = "Cube")
        {
            World resultWorld = new World();

            Entity entity = CreateEntityWithTransform(name);

            resultWorld.AddEntityAsRoot(entity);

            // Walks every entity in the new world instead of using entity directly. With one root,
            // AddCubeMeshToEntity runs exactly once.
            foreach (Entity e in new AllEntitiesInWorldEnumerable(resultWorld))
            {
                AddCubeMeshToEntity(e);
            }

            return resultWorld;
        }

        /// <summary>
        /// Creates a root and 33 child entities, one per landmark name, all direct children of the
        /// root, then attaches MediaPipeDotsComponent. The children exist before InitEntity and
        /// SetLandmarks run on the root.
        /// </summary>
        public static World CreateMediaPipeSphereManWorld(string name = "MediaPipeSphereMan")
        {
            string[] names = new string[]
            {
                "nose",
                "left_eye_inner", "left_eye", "left_eye_outer", "right_eye_inner", "right_eye", "right_eye_outer",
                "left_ear", "right_ear", "mouth_left", "mouth_right", "left_shoulder", "right_shoulder", "left_elbow",
                "right_elbow", "left_wrist", "right_wrist", "left_pinky", "right_pinky", "left_index", "right_index",
                "left_thumb", "right_thumb", "left_hip", "right_hip", "left_knee", "right_knee", "left_ankle",
                "right_ankle", "left_heel", "right_heel", "left_foot_index", "right_foot_index"
            };

            World resultWorld = new World();

            Entity entity = CreateEntityWithTransform(name);

            resultWorld.AddEntityAsRoot(entity);

            foreach (string n in names)
            {
                CreateEntityWithTransform(n).SetParent(entity, false);
            }


            // Initialised and given landmarks before its AnimatableComponent exists. The
            // animatable reference is assigned only at the end, so SetLandmarks runs without it
            // having been set by this method.
            MediaPipeDotsComponent visionLandmarksComponent = entity.AddComponent<MediaPipeDotsComponent>();
            visionLandmarksComponent.InitEntity(entity);

            visionLandmarksComponent.SetLandmarks();

            visionLandmarksComponent.animatableComponentReference.component = entity.AddComponent<AnimatableComponent>();

            return resultWorld;
        }        
        
        /// <summary>
        /// Builds a 17-bone skeleton from "parent:child" strings. Each entry is split at ':' and
        /// the new child is parented to the one entity already in the hierarchy with the parent's
        /// name. Parents must therefore appear earlier in the array than their children. The first
        /// entry uses the root's own name as parent, which hangs "hip" under the root.
        /// </summary>
        public static World CreateMediaPipeSkeletonManWorld(string name = "MediaPipeSkeletonMan")
        {
            string[] namesWithHierarchy = new string[]
            {
                name + ":hip",

                "hip:right_hip",
                "right_hip:right_knee",
                "right_knee:right_ankle",
                "right_ankle:right_toe",

                "hip:left_hip",
                "left_hip:left_knee",
                "left_knee:left_ankle",
                "left_ankle:left_toe",

                "hip:chest",
                "chest:head",

                "chest:right_shoulder",
                "right_shoulder:right_elbow",
                "right_elbow:right_wrist",

                "chest:left_shoulder",
                "left_shoulder:left_elbow",
                "left_elbow:left_wrist"
            };

            World resultWorld = new World();

            Entity entity = CreateEntityWithTransform(name);
            resultWorld.AddEntityAsRoot(entity);

            foreach (string n in namesWithHierarchy)
            {
                string[] names = n.Split(':');
                string parent = names[0];
                string thisEntity = names[1];

                // Single throws if zero or several entities match the parent name. With name
                // "hip", both the root and the new "hip" child match while "hip:right_hip" is
                // processed, so it throws. A name containing ':' splits into more parts, so the
                // first entry's parent part no longer equals the root's name, and that also
                // throws. Each lookup walks the whole hierarchy from the root.
                CreateEntityWithTransform(thisEntity).SetParent(new AllEntitiesInHierarchyEnumerable(entity).Single(x => x.name == parent), false);
            }

            // Setup order matters: InitEntity runs first, then the animatable and humanoid
            // references are assigned, then SetBones and SetHumanoidBoneReferences.
            // SetAsReferencePose runs last, so the stored reference pose is taken after the bones
            // are wired.
            MediaPipeSkeletonComponent visionSkeletonComponent = entity.AddComponent<MediaPipeSkeletonComponent>();
            visionSkeletonComponent.InitEntity(entity);

            visionSkeletonComponent.animatableComponentReference.component = entity.AddComponent<AnimatableComponent>();
            visionSkeletonComponent.humanoidComponentReference.component = entity.AddComponent<HumanoidComponent>();
            visionSkeletonComponent.SetBones();

            visionSkeletonComponent.SetHumanoidBoneReferences();

            visionSkeletonComponent.humanoidComponentReference.component.SetAsReferencePose();

            return resultWorld;
        }

        /// <summary>
        /// Same flat 33-child layout as CreateMediaPipeSphereManWorld, with
        /// VisionLandmarksComponent attached instead. Children exist before InitEntity and
        /// SetLandmarks, and the animatable reference is set last.
        /// </summary>
        public static World CreateVisionLandmarksWorld(string name = "VisionLandmarks")
        {
            string[] names = new string[]
            {
                "nose",
                "left_eye_inner", "left_eye", "left_eye_outer", "right_eye_inner", "right_eye", "right_eye_outer",
                "left_ear", "right_ear", "mouth_left", "mouth_right", "left_shoulder", "right_shoulder", "left_elbow",
                "right_elbow", "left_wrist", "right_wrist", "left_pinky", "right_pinky", "left_index", "right_index",
                "left_thumb", "right_thumb", "left_hip", "right_hip", "left_knee", "right_knee", "left_ankle",
                "right_ankle", "left_heel", "right_heel", "left_foot_index", "right_foot_index"
            };

            World resultWorld = new World();

            Entity entity = CreateEntityWithTransform(name);

            resultWorld.AddEntityAsRoot(entity);

            foreach (string n in names)
            {
                CreateEntityWithTransform(n).SetParent(entity, false);
            }


            VisionLandmarksComponent visionLandmarksComponent = entity.AddComponent<VisionLandmarksComponent>();
            visionLandmarksComponent.InitEntity(entity);

            visionLandmarksComponent.SetLandmarks();

            visionLandmarksComponent.animatableComponentReference.component = entity.AddComponent<AnimatableComponent>();

            return resultWorld;
        }

        /// <summary>
        /// Same "parent:child" construction as CreateMediaPipeSkeletonManWorld, but with 20
        /// entries. It adds a neck between chest and head and a clavicle between chest and each
        /// shoulder. The same Single rules on name and ordering apply to each lookup.
        /// </summary>
        public static World CreateVisionSkeletonWorld(string name = "VisionSkeleton")
        {
            string[] namesWithHierarchy = new string[]
            {
                name + ":hip",

                "hip:right_hip",
                "right_hip:right_knee",
                "right_knee:right_ankle",
                "right_ankle:right_toe",

                "hip:left_hip",
                "left_hip:left_knee",
                "left_knee:left_ankle",
                "left_ankle:left_toe",

                "hip:chest",
                "chest:neck",
                "neck:head",

                "chest:right_clavicle",
                "right_clavicle:right_shoulder",
                "right_shoulder:right_elbow",
                "right_elbow:right_wrist",

                "chest:left_clavicle",
                "left_clavicle:left_shoulder",
                "left_shoulder:left_elbow",
                "left_elbow:left_wrist"
            };

            World resultWorld = new World();

            Entity entity = CreateEntityWithTransform(name);
            resultWorld.AddEntityAsRoot(entity);

            foreach (string n in namesWithHierarchy)
            {
                string[] names = n.Split(':');
                string parent = names[0];
                string thisEntity = names[1];

                CreateEntityWithTransform(thisEntity).SetParent(new AllEntitiesInHierarchyEnumerable(entity).Single(x => x.name == parent), false);
            }

            // Follows the same order as the MediaPipe skeleton: references are assigned before
            // SetBones, and SetAsReferencePose comes last.
            VisionSkeletonComponent visionSkeletonComponent = entity.AddComponent<VisionSkeletonComponent>();
            visionSkeletonComponent.InitEntity(entity);

            visionSkeletonComponent.animatableComponentReference.component = entity.AddComponent<AnimatableComponent>();
            visionSkeletonComponent.humanoidComponentReference.component = entity.AddComponent<HumanoidComponent>();
            visionSkeletonComponent.SetBones();

            visionSkeletonComponent.SetHumanoidBoneReferences();

            visionSkeletonComponent.humanoidComponentReference.component.SetAsReferencePose();
            
            return resultWorld;
        }

        /// <summary>
        /// Basic building block used by most factory methods here: a named entity whose only
        /// component is a TransformComponent.
        /// </summary>
        public static Entity CreateEntityWithTransform(string name)
        {
            Entity entity = new Entity(name); 
            entity.AddComponent<TransformComponent>();
            return entity;
        }

        /// <summary>
        /// Builds a full actor entity, renames it and gives it a GhostComponent carrying the suit's
        /// DeviceID. The NewtonComponent's ghost reference is then pointed at that same
        /// GhostComponent, linking both ways.
        /// </summary>
        public static Entity CreateSmartsuitGhost(string name, SmartsuitProComponent smartsuitProComponent,
            EntityVisibilityState initialState = EntityVisibilityState.GHOST)
        {
            Entity entity = CreateEntityWithActorProfile();
            entity.Rename(name);

            GhostComponent ghostComponent = entity.AddComponent<GhostComponent>();
            ghostComponent.UserProductID = smartsuitProComponent.DeviceID;

            NewtonComponent newtonComponent = entity.GetComponent<NewtonComponent>();
            newtonComponent.ghostComponentReference.component = ghostComponent;

            // AddComponentIfNotExist reuses an AnimatableComponent already present on the cloned
            // Newton root, if any, before initialState (GHOST by default) is applied.
            entity.AddComponentIfNotExist<AnimatableComponent>().SetEntityVisibilityState(initialState);

            return entity;
        }

        /// <summary>
        /// Starts from a single-hand Newton entity chosen by IsRight, so no ActorProfileComponent
        /// is added. Unlike the suit ghost, the visibility state is set before the GhostComponent
        /// is added and linked.
        /// </summary>
        public static Entity CreateSmartglovesGhost(string name, SmartglovesComponent smartglovesComponent,
            EntityVisibilityState initialState = EntityVisibilityState.GHOST)
        {
            Entity entity;
            if (smartglovesComponent.IsRight)
            {
                entity = CreateNewtonEntityWithRightHandOnly();
            }
            else
            {
                entity = CreateNewtonEntityWithLeftHandOnly();
            }

            entity.Rename(name);
            entity.AddComponentIfNotExist<AnimatableComponent>().SetEntityVisibilityState(initialState);
            GhostComponent ghostComponent = entity.AddComponent<GhostComponent>();
            ghostComponent.UserProductID = smartglovesComponent.DeviceID;
            NewtonComponent newtonComponent = entity.GetComponent<NewtonComponent>();
            newtonComponent.ghostComponentReference.component = ghostComponent;
            

            return entity;
        }

        /// <summary>
        /// Same setup as the suit ghost, then turns the Newton face on and hides the body mesh,
        /// leaving only the face visible.
        /// </summary>
        public static Entity CreateFaceCaptureGhost(string name, FaceCaptureComponent faceCaptureComponent,
            EntityVisibilityState initialState = EntityVisibilityState.GHOST)
        {
            Entity entity = CreateEntityWithActorProfile();
            entity.Rename(name);

            GhostComponent ghostComponent = entity.AddComponent<GhostComponent>();
            ghostComponent.UserProductID = faceCaptureComponent.DeviceID;

            NewtonComponent newtonComponent = entity.GetComponent<NewtonComponent>();
            newtonComponent.ghostComponentReference.component = ghostComponent;

            entity.AddComponentIfNotExist<AnimatableComponent>().SetEntityVisibilityState(initialState);

            // This is the same NewtonComponent already held in newtonComponent, fetched a second
            // time.
            NewtonComponent newton = entity.GetComponent<NewtonComponent>();
            newton.SetShowNewtonFace(true);
            newton.meshComponent.Visible = false;

            return entity;
        }

        /// <summary>
        /// Same as the suit ghost, with the DeviceID taken from any BaseLiveInputComponent. The
        /// Newton face is switched off and the body mesh visibility is left as the cloned world had
        /// it.
        /// </summary>
        public static Entity CreateBodyCaptureGhost(string name, BaseLiveInputComponent liveInputComponent,
            EntityVisibilityState initialState = EntityVisibilityState.GHOST)
        {
            Entity entity = CreateEntityWithActorProfile();
            entity.Rename(name);

            GhostComponent ghostComponent = entity.AddComponent<GhostComponent>();
            ghostComponent.UserProductID = liveInputComponent.DeviceID;

            NewtonComponent newtonComponent = entity.GetComponent<NewtonComponent>();
            newtonComponent.ghostComponentReference.component = ghostComponent;

            entity.AddComponentIfNotExist<AnimatableComponent>().SetEntityVisibilityState(initialState);

            entity.GetComponent<NewtonComponent>().SetShowNewtonFace(false);

            return entity;
        }

        /// <summary>
        /// CreateEntityWithTransform plus an AnimatableComponent, added after the transform.
        /// </summary>
        public static Entity CreateAnimatableEntityWithTransform(string name)
        {
            Entity entity = new Entity(name); 
            entity.AddComponent<TransformComponent>();
            entity.AddComponent<AnimatableComponent>();
            return entity;
        }

        /// <summary>
        /// Produces exactly what CreateEntityWithTransform produces.
        /// </summary>
        public static Entity CreateRootEntity(string name)
        {
            return CreateEntityWithTransform(name);
        }
        /// <summary>
        /// Returns the first root of a fresh Stickton3 clone. ?. yields null only when RootEntities
        /// itself is null; an empty collection still throws on [0].
        /// </summary>
        public static Entity CreateStickton3Entity()
        {
            return LoadStickton3World().RootEntities?[0];
        }

        /// <summary>
        /// Same as CreateStickton3Entity, using the Stickton4 world.
        /// </summary>
        public static Entity CreateStickton4Entity()
        {
            return LoadStickton4World().RootEntities?[0];
        }

        /// <summary>
        /// Takes the root of a fresh Newton clone and applies PrepareForFullPerformance. It then
        /// adds an ActorProfileComponent, links it into the Newton component and calls Init. Init
        /// runs only after the link is in place.
        /// </summary>
        public static Entity CreateEntityWithActorProfile()
        {
            Entity entity = LoadNewtonWorld().RootEntities[0];
            NewtonComponent newtonComponent = entity.GetComponent<NewtonComponent>();
            newtonComponent.PrepareForFullPerformance();

            ActorProfileComponent actorProfileComponent = entity.AddComponent<ActorProfileComponent>();
            newtonComponent.actorProfileComponentReference.component = actorProfileComponent;
            actorProfileComponent.Init();

            return entity;
        }

        /// <summary>
        /// Root of a fresh Newton clone, set up by PrepareForLeftHandGlove. Nothing is added to it.
        /// </summary>
        public static Entity CreateNewtonEntityWithLeftHandOnly()
        {
            Entity entity = LoadNewtonWorld().RootEntities[0];
            NewtonComponent newtonComponent = entity.GetComponent<NewtonComponent>();
            newtonComponent.PrepareForLeftHandGlove();

            return entity;
        }

        /// <summary>
        /// Root of a fresh Newton clone, set up by PrepareForRightHandGlove. Nothing is added to
        /// it.
        /// </summary>
        public static Entity CreateNewtonEntityWithRightHandOnly()
        {
            Entity entity = LoadNewtonWorld().RootEntities[0];
            NewtonComponent newtonComponent = entity.GetComponent<NewtonComponent>();
            newtonComponent.PrepareForRightHandGlove();

            return entity;
        }

        /// <summary>
        /// Only PrepareForSmartGloves is applied to the root of a fresh Newton clone. This method
        /// adds no component.
        /// </summary>
        public static Entity CreateNewtonEntityWithHandsAndActorProfile()
        {
            Entity entity = LoadNewtonWorld().RootEntities[0];
            NewtonComponent newtonComponent = entity.GetComponent<NewtonComponent>();
            newtonComponent.PrepareForSmartGloves();

            return entity;
        }

        /// <summary>
        /// Examines the whole hierarchy and remove all components that shouldn't be preserved for take meta data.
        /// </summary>
        /// <param name="entityHierarchy">Entity hierarchy.</param>
        public static Entity CloneAndStripHierarchyForTakeMetaData(Entity entityHierarchy)
        {
            // All stripping below acts on this MessagePackWrapper.Clone result, not on
            // entityHierarchy.
            Entity resultEntity = MessagePackWrapper.Clone(entityHierarchy);

            foreach (Entity e in new AllEntitiesInHierarchyEnumerable(resultEntity))
            {
                // OnDeserialize is invoked on each cloned entity before its components are
                // inspected.
                e.OnDeserialize();

                // Removals are collected first and applied in a second loop, so e.components is
                // not changed while the foreach is enumerating it.
                List<EntityComponent> componentsToRemove = new List<EntityComponent>();
                foreach (EntityComponent ec in e.components)
                {
                    // `is` also matches subclasses, so components derived from these three types
                    // are kept as well. Everything else is removed.
                    if (!(ec is TransformComponent) &&
                        !(ec is AnimatableComponent) &&
                        !(ec is HumanoidComponent))
                    {
                        componentsToRemove.Add(ec);
                    }
                }

                for (int i = 0; i < componentsToRemove.Count; i++)
                {
                    e.RemoveComponent(componentsToRemove[i]);
                }
            }

            return resultEntity;
        }

        /// <summary>
        /// The master is loaded once, under s_cacheObjectsLock. Every call returns a clone with
        /// ChangeAllIds applied to the clone, leaving the master untouched. The other Load...World
        /// methods differ here: they apply ChangeAllIds to their master instead.
        /// </summary>
        public static World LoadNewtonWorld(bool inReferencePose = false)
        {
            lock (s_cacheObjectsLock)
            {
                if (s_cachedNewtonWorld == null)
                {
                    s_cachedNewtonWorld = WorldSerializer.LoadWorldResource(NewtonResource.GetNewtonWorld());
                }
            }
            // Cloning happens after the lock is released.
            World resultWorld = WorldSerializer.Clone(s_cachedNewtonWorld);
            resultWorld.ChangeAllIds();

            // When true, the root's humanoid is put back into its reference pose on the clone
            // only.
            if (inReferencePose)
            {
                resultWorld.RootEntities[0].GetComponent<NewtonComponent>().humanoidComponent.RestoreToReferencePose();
            }

            return resultWorld;
        }

        /// <summary>
        /// Returns the master Newton world itself, loading it first if needed. There is no clone,
        /// no id change, and it does not take s_cacheObjectsLock.
        /// </summary>
        internal static World GetCachedNewtonWorld()
        {
            if (s_cachedNewtonWorld == null)
            {
                s_cachedNewtonWorld = WorldSerializer.LoadWorldResource(NewtonResource.GetNewtonWorld());
            }

            return s_cachedNewtonWorld;
        }

        /// <summary>
        /// Returns a copy of the ClassicMesh resource, through the generic cached-object path.
        /// </summary>
        public static MeshComponent GetNewtonMeshComponent()
        {
            return GetCachedResourceMeshComponent(NewtonResource.Newton.ClassicMesh);
        }

        /// <summary>
        /// On the first request for a key, reads the raw bytes, deserializes them as T and stores
        /// the result. Every call then returns a new T filled from that master by
        /// CopyMessagePackKeyValues.
        /// </summary>
        public static T GetCachedResourceObject<T>(NewtonResource.Newton resource) where T : class, new()
        {
            object cachedObject;
            lock (s_cacheObjectsLock)
            {
                if (!s_cachedObjects.ContainsKey(resource))
                {
                    byte[] resourceBytes = NewtonResource.GetResourceBytesDirect(resource);
                    // Null bytes throw with the resource name and store nothing, so a later call
                    // tries the load again.
                    if (resourceBytes == null)
                        throw new Exception("Resource was empty " + resource);
                    s_cachedObjects.Add(resource, WorldSerializer.LoadResource<T>(resourceBytes));
                }
                cachedObject = s_cachedObjects[resource];
            }

            // The new() constraint lets a fresh T be created, and the copy runs outside the lock.
            // The (T) cast throws InvalidCastException if the key was first cached as another
            // type.
            var result = new T();
            return ReflectionHelper.CopyMessagePackKeyValues((T)cachedObject, result);
        }
        public static MeshComponent GetCachedResourceMeshComponent(NewtonResource.Newton meshresource)
        {
            return GetCachedResourceObject<MeshComponent>(meshresource);
        }
        public static World GetCachedResourceWorld(NewtonResource.Newton worldresource)
        {
            return GetCachedResourceObject<World>(worldresource);
        }

        /// <summary>
        /// Returns a copy of the head mesh. Only the first call in the process also scales the
        /// teeth vertices.
        /// </summary>
        public static MeshComponent GetNewtonHeadMeshComponent()
        {
            var mesh = GetCachedResourceMeshComponent(NewtonResource.Newton.HeadMesh);
            if (!s_newtonHeadMeshCacheEditedOnce)
            {
                var vertices = mesh.vertices;
                // Vertices are selected by material indices 0, 2 and 3 and scaled along Z. For
                // example, (0.01, 1.6, 0.1) becomes (0.01, 1.6, 0.095). Vector3 is a struct, so
                // each vertex is read, changed and written back into the array.
                var teeth = mesh.VerticesWithMaterials(new int[] { 0, 2, 3 });
                for (int i = 0; i < teeth.Length; i++)
                {
                    var vertex = vertices[teeth[i]];
                    vertex.Z *= NEWTON_HEAD_MESH_TEETH_SCALE_Z;
                    vertices[teeth[i]] = vertex;
                }
                // The edited array is assigned back through the vertices property.
                mesh.vertices = vertices;

                // Set only after the first pass. Later calls return the copied mesh with no
                // scaling applied here.
                s_newtonHeadMeshCacheEditedOnce = true;
            }
            return mesh;
        }

        /// <summary>
        /// Loads the material array once without a lock, then returns a new array of equal length
        /// copied key by key from it.
        /// </summary>
        public static MaterialComponent[] GetNewtonMaterials()
        {
            if (s_cachedNewtonMaterials == null)
            {
                s_cachedNewtonMaterials = WorldSerializer.LoadResource<MaterialComponent[]>(NewtonResource.GetNewtonMaterials());
            }

            MaterialComponent[] resultMaterials = new MaterialComponent[s_cachedNewtonMaterials.Length];
            return ReflectionHelper.CopyMessagePackKeyValues(s_cachedNewtonMaterials, resultMaterials);
        }

        /// <summary>
        /// Left hand mesh copy, via the generic resource cache.
        /// </summary>
        public static MeshComponent GetNewtonLeftHandMeshComponent()
        {
            return GetCachedResourceMeshComponent(NewtonResource.Newton.LeftHandMesh);
        }

        /// <summary>
        /// Right hand mesh copy, via the generic resource cache.
        /// </summary>
        public static MeshComponent GetNewtonRightHandMeshComponent()
        {
            return GetCachedResourceMeshComponent(NewtonResource.Newton.RightHandMesh);
        }

        /// <summary>
        /// Headless body mesh copy, via the generic resource cache.
        /// </summary>
        public static MeshComponent GetNewtonHeadlessMeshComponent()
        {
            return GetCachedResourceMeshComponent(NewtonResource.Newton.HeadlessMesh);
        }

        /// <summary>
        /// Copy of the HeadFacelessMesh resource.
        /// </summary>
        public static MeshComponent GetNewtonFacelessMeshComponent()
        {
            return GetCachedResourceMeshComponent(NewtonResource.Newton.HeadFacelessMesh);
        }

        /// <summary>
        /// The first call only loads the master. Every later call runs ChangeAllIds on the master
        /// itself before cloning, so the master changes on each call after the first. The first
        /// returned clone comes from a master whose ids this method never changed.
        /// </summary>
        public static World LoadBrunoWorld()
        {
            if (s_cachedBrunoWorld == null)
            {
                s_cachedBrunoWorld = WorldSerializer.LoadWorldResource(BrunoResource.GetWorld());
            }
            else
            {
                s_cachedBrunoWorld.ChangeAllIds();
            }

            return WorldSerializer.Clone(s_cachedBrunoWorld);
        }

        /// <summary>
        /// Deserializes the master once, then returns a new MeshComponent filled from it by
        /// CopyMessagePackKeyValues. All the per-character mesh getters below follow this pattern.
        /// </summary>
        public static MeshComponent GetBrunoMeshComponent()
        {
            if (s_cachedBrunoMeshComponent == null)
            {
                s_cachedBrunoMeshComponent = WorldSerializer.LoadResource<MeshComponent>(BrunoResource.GetMeshEntity());
            }

            MeshComponent resultMeshComponent = new MeshComponent();
            return ReflectionHelper.CopyMessagePackKeyValues(s_cachedBrunoMeshComponent, resultMeshComponent);
        }

        /// <summary>
        /// Loads once, then returns the cached instance itself rather than a copy, so every caller
        /// receives the same MeshComponent object.
        /// </summary>
        public static MeshComponent GetCoilProMeshComponent()
        {
            if (s_cachedCoilProMeshComponent == null)
                s_cachedCoilProMeshComponent =
                    WorldSerializer.LoadResource<MeshComponent>(MiscResource.GetCoilProMesh());

            return s_cachedCoilProMeshComponent;
        }

        /// <summary>
        /// Builds an animatable entity named "Coil Pro" with its mesh, two materials, a box
        /// collider and a CoilProComponent.
        /// </summary>
        public static Entity CreateCoilPro()
        {
            Entity resultEntity = CreateAnimatableEntityWithTransform("Coil Pro");

            resultEntity.AddComponent<CoilProMeshComponent>();
            // OnDeserialize is invoked on the freshly added mesh component right away, before any
            // materials or the collider are added.
            resultEntity.GetComponent<CoilProMeshComponent>().OnDeserialize();

            // Adds two MaterialComponents. The first (i == 0) is dark grey, with diffuse 0.2 and
            // ambient 0.02; the second (i == 1) is white. Both share white specular, shininess 32
            // and specular factor 0.125.
            for (int i = 0; i < 2; i++)
            {
                MaterialComponent materialComponent = resultEntity.AddComponent<MaterialComponent>();
                if (i == 1)
                {
                    materialComponent.diffuseColor = Color.white;
                    materialComponent.ambientColor = Color.white;
                }
                else
                {
                    materialComponent.diffuseColor = new Color(0.2f, 0.2f, 0.2f, 1F);
                    materialComponent.ambientColor = new Color(0.02f, 0.02f, 0.02f, 1F);
                }

                materialComponent.specularColor = Color.white;
                materialComponent.shininess = 32F;
                materialComponent.specularFactor = 0.125F;
            }

            // Added before CoilProComponent, but its Size and Center are set only after the
            // CoilProComponent centre.
            BoxColliderComponent boxCollider = resultEntity.AddComponent<BoxColliderComponent>();

            CoilProComponent coilProComponent = resultEntity.AddComponent<CoilProComponent>();
            // This centre height, 0.12309, is set independently of the collider's 0.113 centre.
            coilProComponent.Center = new Vector3(0, 0.12309F, 0);

            // A 0.211 × 0.227 × 0.211 box centred at y 0.113 spans y from -0.0005 to 0.2265. Its
            // base therefore sits at about the entity's origin.
            boxCollider.Size = new Vector3(0.211F, 0.227F, 0.211F);
            boxCollider.Center = new Vector3(0, 0.113F, 0);

            return resultEntity;
        }

        #region Roemer

        /// <summary>
        /// Same pattern as LoadBrunoWorld: the master is loaded on the first call and has its ids
        /// rewritten in place on each later call, before it is cloned.
        /// </summary>
        public static World LoadRoemerWorld()
        {
            if (s_cachedRoemerWorld == null)
            {
                s_cachedRoemerWorld = WorldSerializer.LoadWorldResource(RoemerResource.GetWorld());
            }
            else
            {
                s_cachedRoemerWorld.ChangeAllIds();
            }

            return WorldSerializer.Clone(s_cachedRoemerWorld);
        }

        /// <summary>
        /// Copies the cached Roemer mesh into a new MeshComponent.
        /// </summary>
        public static MeshComponent GetRoemerMeshComponent()
        {
            if (s_cachedRoemerMeshComponent == null)
            {
                s_cachedRoemerMeshComponent = WorldSerializer.LoadResource<MeshComponent>(RoemerResource.GetMeshEntity());
            }

            MeshComponent resultMeshComponent = new MeshComponent();
            return ReflectionHelper.CopyMessagePackKeyValues(s_cachedRoemerMeshComponent, resultMeshComponent);
        }
        #endregion

        #region Stickton

        /// <summary>
        /// Same in-place ChangeAllIds-then-clone pattern, for the Stickton3 world.
        /// </summary>
        public static World LoadStickton3World()
        {
            if (s_cachedStickton3World == null)
            {
                s_cachedStickton3World = WorldSerializer.LoadWorldResource(SticktonResource.GetStickton3World());
            }
            else
            {
                s_cachedStickton3World.ChangeAllIds();
            }

            return WorldSerializer.Clone(s_cachedStickton3World);
        }

        /// <summary>
        /// Same pattern for the Stickton4 world, which has its own master.
        /// </summary>
        public static World LoadStickton4World()
        {
            if (s_cachedStickton4World == null)
            {
                s_cachedStickton4World = WorldSerializer.LoadWorldResource(SticktonResource.GetStickton4World());
            }
            else
            {
                s_cachedStickton4World.ChangeAllIds();
            }

            return WorldSerializer.Clone(s_cachedStickton4World);
        }
        #endregion

        #region Mannequin

        /// <summary>
        /// Same pattern for the Mannequin world. The master is shared with GetCachedMannequinWorld,
        /// which sees the rewritten ids.
        /// </summary>
        public static World LoadMannequinWorld()
        {
            if (s_cachedMannequinWorld == null)
            {
                s_cachedMannequinWorld = WorldSerializer.LoadWorldResource(MannequinResource.GetWorld());
            }
            else
            {
                s_cachedMannequinWorld.ChangeAllIds();
            }

            return WorldSerializer.Clone(s_cachedMannequinWorld);
        }

        /// <summary>
        /// Deserialized with WorldSerializer.externalSerializer rather than LoadResource. Every
        /// caller gets the same HumanBodyPose instance, so a change made by one caller is seen by
        /// all later ones.
        /// </summary>
        public static HumanBodyPose LoadMannequinAPose()
        {
            if (s_cachedMannequinAPose == null)
            {
                byte[] bytes = MannequinResource.GetAPoseData();
                s_cachedMannequinAPose = WorldSerializer.externalSerializer.Deserialize<HumanBodyPose>(bytes);
            }

            return s_cachedMannequinAPose;
        }

        /// <summary>
        /// Same load-once, shared-instance behaviour as the A-pose.
        /// </summary>
        public static HumanBodyPose LoadMannequinTPose()
        {
            if (s_cachedMannequinTPose == null)
            {
                byte[] bytes = MannequinResource.GetTPoseData();
                s_cachedMannequinTPose = WorldSerializer.externalSerializer.Deserialize<HumanBodyPose>(bytes);
            }

            return s_cachedMannequinTPose;
        }


        #endregion

        #region Manny

        /// <summary>
        /// Same in-place ChangeAllIds-then-clone pattern, for the Manny world.
        /// </summary>
        public static World LoadMannyWorld()
        {
            if (s_cachedMannyWorld == null)
            {
                s_cachedMannyWorld = WorldSerializer.LoadWorldResource(MannyResource.GetWorld());
            }
            else
            {
                s_cachedMannyWorld.ChangeAllIds();
            }

            return WorldSerializer.Clone(s_cachedMannyWorld);
        }

        /// <summary>
        /// Deserialized once through externalSerializer and shared as the same instance.
        /// </summary>
        public static HumanBodyPose LoadMannyAPose()
        {
            if (s_cachedMannyAPose == null)
            {
                byte[] bytes = MannyResource.GetAPoseData();
                s_cachedMannyAPose = WorldSerializer.externalSerializer.Deserialize<HumanBodyPose>(bytes);
            }

            return s_cachedMannyAPose;
        }

        /// <summary>
        /// Same as LoadMannyAPose, with the T-pose data.
        /// </summary>
        public static HumanBodyPose LoadMannyTPose()
        {
            if (s_cachedMannyTPose == null)
            {
                byte[] bytes = MannyResource.GetTPoseData();
                s_cachedMannyTPose = WorldSerializer.externalSerializer.Deserialize<HumanBodyPose>(bytes);
            }

            return s_cachedMannyTPose;
        }

        #endregion

        #region Metahuman


        /// <summary>
        /// Deserialized once through externalSerializer and shared as the same instance.
        /// </summary>
        public static HumanBodyPose LoadMetahumanAPose()
        {
            if (s_cachedMetahumanAPose == null)
            {
                byte[] bytes = MetahumanResource.GetAPoseData();
                s_cachedMetahumanAPose = WorldSerializer.externalSerializer.Deserialize<HumanBodyPose>(bytes);
            }

            return s_cachedMetahumanAPose;
        }

        /// <summary>
        /// Same as LoadMetahumanAPose, with the T-pose data.
        /// </summary>
        public static HumanBodyPose LoadMetahumanTPose()
        {
            if (s_cachedMetahumanTPose == null)
            {
                byte[] bytes = MetahumanResource.GetTPoseData();
                s_cachedMetahumanTPose = WorldSerializer.externalSerializer.Deserialize<HumanBodyPose>(bytes);
            }

            return s_cachedMetahumanTPose;
        }
        #endregion

        /// <summary>
        /// Uses SticktonResource data. It is cached once and shared as the same instance.
        /// </summary>
        public static HumanBodyPose LoadRelaxTPose()
        {
            if (s_cachedRelaxTPose == null)
            {
                byte[] bytes = SticktonResource.GetRelaxTPoseData();
                s_cachedRelaxTPose = WorldSerializer.externalSerializer.Deserialize<HumanBodyPose>(bytes);
            }

            return s_cachedRelaxTPose;
        }

        /// <summary>
        /// Also read from SticktonResource. It is cached once and shared as the same instance.
        /// </summary>
        public static HumanBodyPose LoadBipedTPose()
        {
            if (s_cachedBipedTPose == null)
            {
                byte[] bytes = SticktonResource.GetBipedTPoseData();
                s_cachedBipedTPose = WorldSerializer.externalSerializer.Deserialize<HumanBodyPose>(bytes);
            }

            return s_cachedBipedTPose;
        }

        #region Ghost

        /// <summary>
        /// Returns the Mannequin master itself, with no clone and no id change. Edits made through
        /// it show up in every later LoadMannequinWorld clone.
        /// </summary>
        internal static World GetCachedMannequinWorld()
        {
            if (s_cachedMannequinWorld == null)
            {
                s_cachedMannequinWorld = WorldSerializer.LoadWorldResource(MannequinResource.GetWorld());
            }

            return s_cachedMannequinWorld;
        }

        /// <summary>
        /// Copy of the cached Mannequin body mesh.
        /// </summary>
        public static MeshComponent GetMannequinBodyMeshComponent()
        {
            if (s_cachedMannequinBodyMeshComponent == null)
            {
                s_cachedMannequinBodyMeshComponent =
                    WorldSerializer.LoadResource<MeshComponent>(MannequinResource.GetBodyMeshEntity());
            }

            MeshComponent resultMeshComponent = new MeshComponent();
            return ReflectionHelper.CopyMessagePackKeyValues(s_cachedMannequinBodyMeshComponent, resultMeshComponent);
        }

        /// <summary>
        /// Copy of the cached Mannequin head mesh.
        /// </summary>
        public static MeshComponent GetMannequinHeadMeshComponent()
        {
            if (s_cachedMannequinHeadMeshComponent == null)
            {
                s_cachedMannequinHeadMeshComponent =
                    WorldSerializer.LoadResource<MeshComponent>(MannequinResource.GetHeadMeshEntity());
            }

            MeshComponent resultMeshComponent = new MeshComponent();
            return ReflectionHelper.CopyMessagePackKeyValues(s_cachedMannequinHeadMeshComponent, resultMeshComponent);
        }

        /// <summary>
        /// Copy of the cached Mannequin head-with-face mesh.
        /// </summary>
        public static MeshComponent GetMannequinHeadFaceMeshComponent()
        {
            if (s_cachedMannequinHeadFaceMeshComponent == null)
            {
                s_cachedMannequinHeadFaceMeshComponent =
                    WorldSerializer.LoadResource<MeshComponent>(MannequinResource.GetHeadFaceMeshEntity());
            }

            MeshComponent resultMeshComponent = new MeshComponent();
            return ReflectionHelper.CopyMessagePackKeyValues(s_cachedMannequinHeadFaceMeshComponent, resultMeshComponent);
        }
        /// <summary>
        /// Returns the Manny master itself, shared with LoadMannyWorld, without cloning.
        /// </summary>
        internal static World GetCachedMannyWorld()
        {
            if (s_cachedMannyWorld == null)
            {
                s_cachedMannyWorld = WorldSerializer.LoadWorldResource(MannyResource.GetWorld());
            }

            return s_cachedMannyWorld;
        }

        /// <summary>
        /// Copy of the cached Manny body mesh.
        /// </summary>
        public static MeshComponent GetMannyBodyMeshComponent()
        {
            if (s_cachedMannyBodyMeshComponent == null)
            {
                s_cachedMannyBodyMeshComponent =
                    WorldSerializer.LoadResource<MeshComponent>(MannyResource.GetBodyMeshEntity());
            }

            MeshComponent resultMeshComponent = new MeshComponent();
            return ReflectionHelper.CopyMessagePackKeyValues(s_cachedMannyBodyMeshComponent, resultMeshComponent);
        }

        /// <summary>
        /// Copy of the cached Manny head mesh.
        /// </summary>
        public static MeshComponent GetMannyHeadMeshComponent()
        {
            if (s_cachedMannyHeadMeshComponent == null)
            {
                s_cachedMannyHeadMeshComponent =
                    WorldSerializer.LoadResource<MeshComponent>(MannyResource.GetHeadMeshEntity());
            }

            MeshComponent resultMeshComponent = new MeshComponent();
            return ReflectionHelper.CopyMessagePackKeyValues(s_cachedMannyHeadMeshComponent, resultMeshComponent);
        }

        /// <summary>
        /// Copy of the cached Manny head-with-face mesh.
        /// </summary>
        public static MeshComponent GetMannyHeadFaceMeshComponent()
        {
            if (s_cachedMannyHeadFaceMeshComponent == null)
            {
                s_cachedMannyHeadFaceMeshComponent =
                    WorldSerializer.LoadResource<MeshComponent>(MannyResource.GetHeadFaceMeshEntity());
            }

            MeshComponent resultMeshComponent = new MeshComponent();
            return ReflectionHelper.CopyMessagePackKeyValues(s_cachedMannyHeadFaceMeshComponent, resultMeshComponent);
        }

        /// <summary>
        /// Returns the Stickton3 master shared with LoadStickton3World, without cloning.
        /// </summary>
        internal static World GetCachedStickton3World()
        {
            if (s_cachedStickton3World == null)
            {
                s_cachedStickton3World = WorldSerializer.LoadWorldResource(SticktonResource.GetStickton3World());
            }

            return s_cachedStickton3World;
        }

        /// <summary>
        /// Returns the Stickton4 master shared with LoadStickton4World, without cloning.
        /// </summary>
        internal static World GetCachedStickton4World()
        {
            if (s_cachedStickton4World == null)
            {
                s_cachedStickton4World = WorldSerializer.LoadWorldResource(SticktonResource.GetStickton4World());
            }

            return s_cachedStickton4World;
        }

        /// <summary>
        /// Copy of the version 3 body mesh.
        /// </summary>
        public static MeshComponent GetSticktonBody3MeshComponent()
        {
            if (s_cachedSticktonBody3MeshComponent == null)
            {
                s_cachedSticktonBody3MeshComponent =
                    WorldSerializer.LoadResource<MeshComponent>(SticktonResource.GetSticktonBody3MeshEntity());
            }

            MeshComponent resultMeshComponent = new MeshComponent();
            return ReflectionHelper.CopyMessagePackKeyValues(s_cachedSticktonBody3MeshComponent, resultMeshComponent);
        }

        /// <summary>
        /// Copy of the version 4 body mesh.
        /// </summary>
        public static MeshComponent GetSticktonBody4MeshComponent()
        {
            if (s_cachedSticktonBody4MeshComponent == null)
            {
                s_cachedSticktonBody4MeshComponent =
                    WorldSerializer.LoadResource<MeshComponent>(SticktonResource.GetSticktonBody4MeshEntity());
            }

            MeshComponent resultMeshComponent = new MeshComponent();
            return ReflectionHelper.CopyMessagePackKeyValues(s_cachedSticktonBody4MeshComponent, resultMeshComponent);
        }

        /// <summary>
        /// Copy of the version 3 head mesh.
        /// </summary>
        public static MeshComponent GetSticktonHead3MeshComponent()
        {
            if (s_cachedSticktonHead3MeshComponent == null)
            {
                s_cachedSticktonHead3MeshComponent =
                    WorldSerializer.LoadResource<MeshComponent>(SticktonResource.GetSticktonHead3MeshEntity());
            }

            MeshComponent resultMeshComponent = new MeshComponent();
            return ReflectionHelper.CopyMessagePackKeyValues(s_cachedSticktonHead3MeshComponent, resultMeshComponent);
        }

        /// <summary>
        /// Copy of the version 4 head mesh.
        /// </summary>
        public static MeshComponent GetSticktonHead4MeshComponent()
        {
            if (s_cachedSticktonHead4MeshComponent == null)
            {
                s_cachedSticktonHead4MeshComponent =
                    WorldSerializer.LoadResource<MeshComponent>(SticktonResource.GetSticktonHead4MeshEntity());
            }

            MeshComponent resultMeshComponent = new MeshComponent();
            return ReflectionHelper.CopyMessagePackKeyValues(s_cachedSticktonHead4MeshComponent, resultMeshComponent);
        }

        /// <summary>
        /// Copy of the version 3 head-with-face mesh.
        /// </summary>
        public static MeshComponent GetSticktonHeadFace3MeshComponent()
        {
            if (s_cachedSticktonHeadFace3MeshComponent == null)
            {
                s_cachedSticktonHeadFace3MeshComponent =
                    WorldSerializer.LoadResource<MeshComponent>(SticktonResource.GetSticktonHeadFace3MeshEntity());
            }

            MeshComponent resultMeshComponent = new MeshComponent();
            return ReflectionHelper.CopyMessagePackKeyValues(s_cachedSticktonHeadFace3MeshComponent, resultMeshComponent);
        }

        /// <summary>
        /// Copy of the version 4 head-with-face mesh.
        /// </summary>
        public static MeshComponent GetSticktonHeadFace4MeshComponent()
        {
            if (s_cachedSticktonHeadFace4MeshComponent == null)
            {
                s_cachedSticktonHeadFace4MeshComponent =
                    WorldSerializer.LoadResource<MeshComponent>(SticktonResource.GetSticktonHeadFace4MeshEntity());
            }

            MeshComponent resultMeshComponent = new MeshComponent();
            return ReflectionHelper.CopyMessagePackKeyValues(s_cachedSticktonHeadFace4MeshComponent, resultMeshComponent);
        }
        #endregion

        /// <summary>
        /// Puts a cube with half-extent 0.1 on the entity. It reuses an existing MeshComponent and
        /// replaces that mesh's vertices, triangles, uv and normals.
        /// </summary>
        public static void AddCubeMeshToEntity(Entity entity)
        {
            MeshComponent meshComponent = entity.GetComponent<MeshComponent>();

            if (meshComponent == null)
            {
                meshComponent = entity.AddComponent<MeshComponent>();
            }

            // Each of the six faces has its own four vertices, so corners repeat with different
            // normals. For example, vertex 0 and vertex 13 both sit at (0.1, -0.1, 0.1), but carry
            // normals (0,0,1) and (0,-1,0).
            meshComponent.vertices = new Vector3[]
            {
                new Vector3(0.1f, -0.1f, 0.1f),
                new Vector3(-0.1f, -0.1f, 0.1f),
                new Vector3(0.1f, 0.1f, 0.1f),
                new Vector3(-0.1f, 0.1f, 0.1f),
                new Vector3(0.1f, 0.1f, -0.1f),
                new Vector3(-0.1f, 0.1f, -0.1f),
                new Vector3(0.1f, -0.1f, -0.1f),
                new Vector3(-0.1f, -0.1f, -0.1f),
                new Vector3(0.1f, 0.1f, 0.1f),
                new Vector3(-0.1f, 0.1f, 0.1f),
                new Vector3(0.1f, 0.1f, -0.1f),
                new Vector3(-0.1f, 0.1f, -0.1f),
                new Vector3(0.1f, -0.1f, -0.1f),
                new Vector3(0.1f, -0.1f, 0.1f),
                new Vector3(-0.1f, -0.1f, 0.1f),
                new Vector3(-0.1f, -0.1f, -0.1f),
                new Vector3(-0.1f, -0.1f, 0.1f),
                new Vector3(-0.1f, 0.1f, 0.1f),
                new Vector3(-0.1f, 0.1f, -0.1f),
                new Vector3(-0.1f, -0.1f, -0.1f),
                new Vector3(0.1f, -0.1f, -0.1f),
                new Vector3(0.1f, 0.1f, -0.1f),
                new Vector3(0.1f, 0.1f, 0.1f),
                new Vector3(0.1f, -0.1f, 0.1f)
            };

            // 36 indices make 12 triangles, two per face. For example, 0,2,3 and 0,3,1 cover the z
            // = 0.1 face, and 8,4,5 and 8,5,9 cover the y = 0.1 face.
            meshComponent.triangles = new int[]
            {
                0, 2, 3, 0, 3, 1, 8, 4, 5, 8, 5, 9, 10, 6, 7, 10, 7, 11, 12, 13, 14, 12, 14, 15, 16, 17, 18, 16, 18, 19,
                20, 21, 22, 20, 22, 23
            };

            // One UV per vertex, matched by index to the 24 vertices. Each face's four vertices
            // map to the corners of the unit square.
            meshComponent.uv = new Vector2[]
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(0f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
                new Vector2(1f, 0f),
                new Vector2(0f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
                new Vector2(1f, 0f),
                new Vector2(0f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
                new Vector2(1f, 0f)
            };

            // Matched by index to the vertices. Each vertex's normal points along the axis of the
            // face it belongs to, so all three arrays must stay at 24 entries.
            meshComponent.normals = new Vector3[]
            {
                new Vector3(0f, 0f, 1f),
                new Vector3(0f, 0f, 1f),
                new Vector3(0f, 0f, 1f),
                new Vector3(0f, 0f, 1f),
                new Vector3(0f, 1f, 0f),
                new Vector3(0f, 1f, 0f),
                new Vector3(0f, 0f, -1f),
                new Vector3(0f, 0f, -1f),
                new Vector3(0f, 1f, 0f),
                new Vector3(0f, 1f, 0f),
                new Vector3(0f, 0f, -1f),
                new Vector3(0f, 0f, -1f),
                new Vector3(0f, -1f, 0f),
                new Vector3(0f, -1f, 0f),
                new Vector3(0f, -1f, 0f),
                new Vector3(0f, -1f, 0f),
                new Vector3(-1f, 0f, 0f),
                new Vector3(-1f, 0f, 0f),
                new Vector3(-1f, 0f, 0f),
                new Vector3(-1f, 0f, 0f),
                new Vector3(1f, 0f, 0f),
                new Vector3(1f, 0f, 0f),
                new Vector3(1f, 0f, 0f),
                new Vector3(1f, 0f, 0f)
            };
        }
    }
}
