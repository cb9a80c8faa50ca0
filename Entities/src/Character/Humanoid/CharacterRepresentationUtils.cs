/*
 * Prepares an imported hierarchy for humanoid use in three steps that a caller chains together.
 * FindBestCharacterView picks a bone-mapping view from the root's children.
 * RemoveUnrelatedEntities detaches the children whose skinned mesh is not driven by the chosen
 * skeleton. Characterize applies the view's mapping to a HumanoidComponent and straightens its
 * reference pose. Characterize accepts the null that FindBestCharacterView returns when nothing
 * matches and reports it as a failure through its status text, and each step logs its progress at
 * debug level.
 */
using System.Collections.Generic;
using Serilog;
using Entities.Abstractions.Helper;
using Entities.Components;
using Entities.Character.Humanoid;

namespace Entities.Character.Humanoid
{
    public static class CharacterRepresentationUtils
    {
        private static readonly ILogger _logger = Logger
            .GetLogger()
            .ForContext(typeof(CharacterRepresentationUtils));

        /// <summary>
        /// Returns the view that maps the most bones for the first child that yields any view
        /// passing both checks, and inspects no later children. Ties keep the earlier
        /// representation because replacement needs a strictly higher count, so counts of 20, 25
        /// and 25 select the second. Returns null when no child yields a usable view.
        /// </summary>
        public static ICharacterView FindBestCharacterView(Entity rootEntity, IEnumerable<ICharacterRepresentation> boneMaps)
        {
            ICharacterView best_match = null;
            int best_match_count = 0;

            for (int i = 0; i < rootEntity.childCount; i++)
            {
                // Stops as soon as an earlier child produced a match, so views are only ever
                // compared within a single child.
                if (best_match is not null)
                {
                    break;
                }

                Entity entity = rootEntity.GetChild(i);
                _logger.Debug("[ImportCustomCharacter] inspecting child entity {entity}", entity);

                foreach (ICharacterRepresentation representation in boneMaps)
                {
                    ICharacterView view = representation.GetNewView(entity);

                    // Views that are invalid or lack a required bone are skipped, however many
                    // bones they map.
                    if (!view.IsValid() || !view.AreRequiredBonesMapped())
                    {
                        continue;
                    }

                    int cnt = view.GetNumberOfBonesMapped();
                    if (best_match is null || best_match_count < cnt)
                    {
                        _logger.Debug("[ImportCustomCharacter] found new best view {view}", view);
                        best_match = view;
                        best_match_count = cnt;
                    }
                }
            }

            return best_match;
        }

        /// <summary>
        /// Removes other skinned meshes except target under given root e.g. a skeleton left in by factories etc.
        /// </summary>
        public static void RemoveUnrelatedEntities(Entity root, Entity target)
        {
            for (int i = 0; i < root.childCount; i++)
            {
                Entity entity = root.GetChild(i);

                if (object.ReferenceEquals(entity, target))
                {
                    continue;
                }

                // A child stays only if a mesh inside it is skinned and its root bone is the
                // target itself or lies under the target's transform. A child with no mesh, an
                // unskinned mesh or no root bone is detached.
                if (!entity.TryGetComponentInChildren(out MeshComponent meshComponent)
                    || !meshComponent.IsSkinnedMesh
                    || meshComponent.rootBone is null
                    || (!ReferenceEquals(meshComponent.rootBone.entity, target)
                        && !meshComponent.rootBone.IsChildOf(target.transform)))
                {
                    _logger.Debug("[ImportCustomCharacter] stripping away {entity}", entity);
                    entity.SetParent(null, false);
                    // Detaching shrinks the child list, so the index steps back to visit the child
                    // that moved into this slot.
                    i--;
                }
            }
        }

        /// <summary>
        /// Takes the current best view, maps the bones and transforms the A-Pose to T-Pose if possible.
        /// </summary>
        /// <returns> true if the bonemapping succeeded or false if no mapping or initialization failed.</returns>
        public static bool Characterize(HumanoidComponent humanoidComponent, ICharacterView characterView,
            out string statusText)
        {
            if (characterView is null)
            {
                statusText = "No valid character was found";
                return false;
            }

            // The mapping has to be applied first, because the status check inspects the resulting
            // bone mapping.
            characterView.ApplyRepresentation();

            humanoidComponent.CheckBoneMappingStatus();
            if (humanoidComponent.status == HumanoidComponent.Status.ERROR)
            {
                statusText = "Failed to characterize the imported hierarchy!";
                return false;
            }

            // Stores the current pose so that each trial transform below can be undone with
            // RestoreToReferencePose.
            humanoidComponent.SetAsReferencePose();
            // A hierarchy already in T-pose is accepted as it is; otherwise both variants of the
            // back transform are tried and their errors measured.
            if (!humanoidComponent.IsTPose(out _, false))
            {
                humanoidComponent.BackTransformFromAPoseToTPose(false);

                // 1) T-Pose - T-Pose
                bool case_1 = humanoidComponent.IsTPose(out float err_1, false);
                humanoidComponent.RestoreToReferencePose();

                // 2) A-Pose - T-Pose
                humanoidComponent.BackTransformFromAPoseToTPose(true);

                bool case_2 = humanoidComponent.IsTPose(out float err_2, false);
                humanoidComponent.RestoreToReferencePose();

                if (!case_1 && !case_2)
                {
                    humanoidComponent.RestoreToReferencePose();
                    statusText = "The reference pose is not recognized!";
                    return false;
                }

                // Passes true when only case_2 passes, or when both pass and err_2 is not larger
                // than err_1. For example, err_1 0.3 and err_2 0.2 select true, equal errors also
                // select true, and only case_1 passing selects false.
                humanoidComponent.BackTransformFromAPoseToTPose(case_2 && (!case_1 || !(err_1 < err_2)));
                // The corrected pose replaces the stored reference pose.
                humanoidComponent.SetAsReferencePose();
            }

            statusText = $"Bone map {characterView}";
            return true;
        }
    }
}
