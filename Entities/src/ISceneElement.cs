/*
 * Combines the Guid and syncing contracts with a name and a completion check.
 */
namespace Entities
{
    public interface ISceneElement : IHaveGuid, IHaveSyncing
    {
        string name { get; }

        bool IsSyncingComplete();
    }
}
