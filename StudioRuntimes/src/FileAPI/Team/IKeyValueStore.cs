/*
 * Stores string values under string keys and reports whether a key exists.
 */
namespace StudioRuntimes.FileAPI.Team
{
    public interface IKeyValueStore
    {
        bool HasKey(string key);
        string LoadString(string key);
        void SaveString(string key, string value);
    }
}
