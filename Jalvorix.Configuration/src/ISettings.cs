namespace Jalvorix.Configuration
{
    /// <summary>
    /// Defines the contract for reading a jSON settings file.
    /// Settings are read as JObjects keyed by a ":" separator.
    /// e.g Constructing a settings key:
    /// "appSettings:debug" maps to { appSettings: { debug: "false" } }
    /// This infers a json file such as:
    /// { appSettings: { debug: "false" } }
    /// </summary>
    public interface ISettings
    {
        /// <summary>
        /// Gets the value associated with the specified key.
        /// </summary>
        /// <remarks>If you need to get a property from a different JObject, then use the syntax:
        /// JTokenExtensions.Value{T}(source, key);
        /// </remarks>
        /// <typeparam name="TValue">Value type e.g. string, double, XObject</typeparam>
        /// <param name="key">Key for the value e.g. "site:url"</param>
        /// <param name="defaultValue">"None" If defined, this value is returned if the key is not found</param>
        /// <returns>Value from the jOSN as the TValue or null if key not found or value is null</returns>
        TValue GetValue<TValue>(string key, TValue defaultValue = default);

        /// <summary>
        /// This empties the store shared by every instance.
        /// </summary>
        void Clear();
    }
}
