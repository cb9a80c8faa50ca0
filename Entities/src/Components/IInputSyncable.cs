/*
 * Declares an internal contract to copy state from another entity component.
 */
namespace Entities.Components
{
    internal interface IInputSyncable
    {
        void Copy(EntityComponent otherComponent);
    }
}
