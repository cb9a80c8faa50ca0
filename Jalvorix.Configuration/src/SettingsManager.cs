using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Jalvorix.Configuration
{
    /// <summary>
    /// The JSON store is shared and built by the static AddFile and AddJson.
    /// </summary>
    public class SettingsManager : ISettings
    {
        /// <summary>
        /// Gets the default SettingsManager.
        /// </summary>
        public static ISettings Current
        {
            get
            {
                return Instance;
            }
        }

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
        public TValue GetValue<TValue>(string key, TValue defaultValue = default(TValue))
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                // Empty or whitespace keys are rejected rather than treated as not found.
                throw new ArgumentNullException(nameof(key));
            }

            return GetValue(_settingsObject, key, defaultValue);
        }

        /// <summary>
        /// Loads the config from the settings file
        /// </summary>
        public static void AddFile(string settingsFilePath, bool optional = true)
        {
            // A missing optional file is skipped silently, but a missing required file throws.
            if (!File.Exists(settingsFilePath))
            {
                if (optional)
                {
                    return;
                }

                throw new FileNotFoundException(settingsFilePath);
            }


            using (var stream = File.OpenRead(settingsFilePath))
            using (var streamReader = new StreamReader(stream))
            {
                AddJson(streamReader.ReadToEnd());
            }
        }

        public static void AddJson(string json)
        {
            // The first source becomes the store, and every later one merges into it in call
            // order.
            if (Instance._settingsObject is null)
            {
                Instance._settingsObject = JObject.Parse(json);
            }
            else
            {
                // Later sources override matching scalar keys, while arrays are unioned, so
                // repeated loads keep one copy of equal elements instead of replacing the list.
                Instance._settingsObject.Merge(JObject.Parse(json), new JsonMergeSettings
                {
                    MergeArrayHandling = MergeArrayHandling.Union
                });
            }
        }

        public void Clear()
        {
            // This resets the shared store, so every caller of Current sees empty settings until
            // more JSON is added.
            Instance._settingsObject = null;
        }

        #region Private

        /// <summary>
        /// All static loaders and Current share this single instance, so settings are process-wide.
        /// </summary>
        private static readonly SettingsManager Instance = new SettingsManager();
        private static readonly char[] ObjectDelimiters = new[] { ':', '.' };
        private JObject _settingsObject;

        private SettingsManager()
        {
        }

        private TValue GetValue<TValue>(JObject jObject, string key, TValue defaultValue = default(TValue))
        {
            // This covers both an empty store before any load and a missing intermediate level.
            if (jObject is null)
            {
                return defaultValue;
            }

            // Either ':' or '.' splits a level, so "site.url" and "site:url" read the same path
            // and a key name cannot itself contain a dot.
            var indexOfFirstDelimiter = key.IndexOfAny(ObjectDelimiters);

            // Is the last item in the chain.
            if (indexOfFirstDelimiter == -1)
            {
                // A key that is present with a null value is converted rather than replaced by the
                // default.
                return jObject.ContainsKey(key)
                    ? jObject.Value<TValue>(key)
                    : defaultValue;
            }

            var currentKey = key.Substring(0, indexOfFirstDelimiter);
            if (jObject.ContainsKey(currentKey))
            {
                // The descent expects an object here. When the intermediate value is null, the
                // next call returns the default.
                var value = jObject.Value<JObject>(currentKey);
                return GetValue(
                    value,
                    key.Substring(indexOfFirstDelimiter + 1),
                    defaultValue);
            }

            return defaultValue;
        }
        #endregion
    };
}
