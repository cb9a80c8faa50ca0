/*
 * Bundles two sub-commands so that one undo step both applies new actor profile data and renames
 * the entity to that data's Name. The profile component is looked up on the entity once, when the
 * command is built.
 */
using Entities;
using Entities.Components;
using EntitiesUserFunctions.Interfaces;

namespace EntitiesUserFunctions.Commands.ActorProfile;

public class SetActorProfileDataAndNameCommand : BundleCommands
{
    private readonly RenameEntityCommand _renameEntityCommand;
    private readonly SetActorProfileDataCommand _setActorProfileDataCommand;

    public SetActorProfileDataAndNameCommand(Entity actorEntity, ActorProfileData newData)
    {
        _setActorProfileDataCommand =
            new SetActorProfileDataCommand(actorEntity.GetComponent<ActorProfileComponent>(), newData);
        _renameEntityCommand = new RenameEntityCommand(actorEntity, newData.Name);
    }

    protected override void Do()
    {
        // Profile data is applied first, then the rename to newData.Name.
        Do(_setActorProfileDataCommand);
        Do(_renameEntityCommand);
    }
}
