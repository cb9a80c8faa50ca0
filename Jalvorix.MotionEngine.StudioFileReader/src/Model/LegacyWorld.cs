/*
 * Converts a persisted world into the wrapper model. Each top-level entity becomes a LegacyEntity,
 * and Newton head meshes under it are paired with the body mesh. Humanoid components found in its
 * hierarchy become bone maps that point at converted entities. Animation clips of the actor clip
 * type become LegacyActorClip wrappers that are given this world. Two dictionaries link source and
 * converted top-level entities in both directions. Lookups walk the converted hierarchies
 * recursively, and disposing the wrapper disposes the wrapped world.
 */
using EntityTypes.Animation;
using Jalvorix.MotionEngine.StudioModel;
using Serilog;

namespace Jalvorix.MotionEngine.StudioFileReader.Model
{
    [Serializable]
    internal class LegacyWorld : IWorld
    {
        private readonly ILogger _logger;
        internal readonly Entities.Persistence.World _world;

        /// <summary>
        /// Holds only top-level entities, keyed by source entity; _reservedEntityMap is the same
        /// mapping reversed. Dictionary.Add throws on a duplicate key.
        /// </summary>
        internal readonly Dictionary<Entities.Entity, LegacyEntity> _entityMap = new Dictionary<Entities.Entity, LegacyEntity>();
        internal readonly Dictionary<LegacyEntity, Entities.Entity> _reservedEntityMap = new Dictionary<LegacyEntity, Entities.Entity>();

        public LegacyWorld(ILogger logger, Entities.Persistence.World world)
        {
            ArgumentNullException.ThrowIfNull(logger, nameof(logger));
            ArgumentNullException.ThrowIfNull(world, nameof(world));

            _logger = logger;
            _world = world;

            foreach (var entity in world.Entities)
            {
                var convertedEntity = new LegacyEntity(entity);
                this.Entities.Add(convertedEntity);

                // Runs once for each top-level entity, before its humanoid components are scanned.
                TryFixNewtonHeadMeshes(convertedEntity);

                // Bone entities are resolved only inside the current top-level converted
                // hierarchy, never across the whole world.
                foreach (var child in new Entities.Enumerators.AllEntitiesInHierarchyEnumerable(entity))
                {
                    if (child.TryGetComponent<Entities.Components.HumanoidComponent>(out var humanoidComponent))
                    {
                        var humanoidMap = new LegacyHumanoidComponent(convertedEntity, humanoidComponent);
                        foreach (var bodypair in humanoidComponent.entitybones)
                        {
                            // These two enum values are skipped, as are pairs without a bone
                            // record or a bone entity.
                            if (bodypair.Key == HumanBodyBone.NotFound || bodypair.Key == HumanBodyBone.LastBone)
                                continue;
                            if (bodypair.Value is null || bodypair.Value.entity is null)
                                continue;

                            // FindLegacyEntity throws if the bone entity is not under this
                            // top-level entity, and Add throws if the same bone key appears twice.
                            humanoidMap.BodyBones.Add(bodypair.Key, FindLegacyEntity(convertedEntity, bodypair.Value.entity));
                        }

                        // A humanoid with no usable bones is left out of HumanoidMaps.
                        if (humanoidMap.BodyBones.Count > 0)
                            HumanoidMaps.Add(humanoidMap);
                    }
                }

                _entityMap.Add(entity, convertedEntity);
                _reservedEntityMap.Add(convertedEntity, entity);
            }

            foreach (var clip in world.animation.sceneAnimationClips)
            {
                // Only clips of type Entities.Animation.AnimationClip are wrapped; any other clip
                // is skipped.
                if (clip is not Entities.Animation.AnimationClip actorClip)
                    continue;

                // Clips are built only after every entity has been converted and registered, so
                // each wrapper gets a world whose entity lists are complete.
                Clips.Add(new LegacyActorClip(_logger, actorClip, this));
            }
        }

        /// <summary>
        /// Looks for a Newton_Headless entity that has a mesh, which is used as the body mesh.
        /// Newton_HeadFaceless and Newton_HeadFace, when present with a mesh, each get a
        /// NewtonHeadMesh that pairs their own mesh with the body mesh. That mesh replaces the Mesh
        /// of their converted entity. If any entity or mesh is missing, that step is skipped.
        /// </summary>
        private void TryFixNewtonHeadMeshes(LegacyEntity legacyEntity)
        {
            if (legacyEntity._entity.TryFindEntityInHierarchy("Newton_Headless", out var newtonHeadLessEntity))
            {
                var newtonHeadLessMesh = newtonHeadLessEntity.GetComponentWithInterface<Entities.Components.MeshBaseComponent>();
                if (newtonHeadLessMesh is not null)
                {
                    if (legacyEntity._entity.TryFindEntityInHierarchy("Newton_HeadFaceless", out var newtonHeadFacelessEntity))
                    {
                        var newtonHeadFacelessMesh = newtonHeadFacelessEntity.GetComponentWithInterface<Entities.Components.MeshBaseComponent>();
                        if (newtonHeadFacelessMesh is not null)
                        {
                            var mesh = new NewtonHeadMesh(newtonHeadFacelessMesh, newtonHeadLessMesh);
                            var head = FindLegacyEntity(legacyEntity, newtonHeadFacelessEntity);
                            head.Mesh = mesh;
                        }
                    }
                    if (legacyEntity._entity.TryFindEntityInHierarchy("Newton_HeadFace", out var newtonHeadFaceEntity))
                    {
                        var newtonHeadFaceMesh = newtonHeadFaceEntity.GetComponentWithInterface<Entities.Components.MeshBaseComponent>();
                        if (newtonHeadFaceMesh is not null)
                        {
                            var mesh = new NewtonHeadMesh(newtonHeadFaceMesh, newtonHeadLessMesh);
                            var head = FindLegacyEntity(legacyEntity, newtonHeadFaceEntity);
                            head.Mesh = mesh;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Throws a plain Exception when the target is not in the converted hierarchy.
        /// </summary>
        private static LegacyEntity FindLegacyEntity(LegacyEntity legacyRoot, Entities.Entity target)
        {
            if (TryFindLegacyEntity(legacyRoot, target, out var legacyEntity))
            {
                return legacyEntity;
            }
            throw new Exception("Cannot find target in given hierarchy");
        }

        /// <summary>
        /// Searches depth first, comparing source entities with ==, and returns the first match.
        /// When it returns false, result is null.
        /// </summary>
        private static bool TryFindLegacyEntity(LegacyEntity legacyEntity, Entities.Entity target, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out LegacyEntity? result)
        {
            result = null;
            if (legacyEntity._entity == target)
            {
                result = legacyEntity;
                return true;
            }
            foreach (var child in legacyEntity.Children)
            {
                if (TryFindLegacyEntity(child, target, out result))
                    return true;
            }
            return false;
        }

        public List<LegacyEntity> Entities { get; } = new List<LegacyEntity>();

        public List<LegacyActorClip> Clips { get; } = new List<LegacyActorClip>();

        public List<LegacyHumanoidComponent> HumanoidMaps { get; } = new List<LegacyHumanoidComponent>();

        /// <summary>
        /// Each of these interface views builds a new list on every access, so adding to the
        /// returned list does not change the world.
        /// </summary>
        List<IEntity> IWorld.Entities => Entities.Cast<IEntity>().ToList();

        List<IActorClip> IWorld.Clips => Clips.Cast<IActorClip>().ToList();

        List<IHumanoidComponent> IWorld.HumanoidComponents => HumanoidMaps.Cast<IHumanoidComponent>().ToList();

        public IEntity GetEntity(Guid guid)
        {
            // First throws if no entity in the world has the guid; the match is then searched for
            // in each converted top-level hierarchy.
            var target = new Entities.Enumerators.AllEntitiesInWorldEnumerable(_world).First(e => e.guid == guid);
            foreach (var legacyEntity in Entities)
            {
                if (TryFindLegacyEntity(legacyEntity, target, out var result))
                    return result;
            }
            throw new Exception("Cannot find target in given hierarchy");
        }

        /// <summary>
        /// Disposes the wrapped Studio world.
        /// </summary>
        public void Dispose()
        {
            _world.Dispose();
        }
    }
}
