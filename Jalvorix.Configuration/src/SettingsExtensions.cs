using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;

namespace Jalvorix.Configuration
{
    /// <summary>
    /// Provides extension methods for configuring settings.
    /// </summary>
    public static class SettingsExtensions
    {
        /// <summary>
        /// Gets the configuration from the settings.
        /// </summary>
        /// <param name="settings">The settings instance.</param>
        /// <param name="sectionName">The name of the section to get the configuration from.</param>
        /// <returns>The configuration instance.</returns>
        public static IConfiguration GetConfiguration(this ISettings settings, string sectionName)
        {
            // The section is wrapped back under its own name so the built configuration keeps the
            // same key path, e.g. "site:url" still resolves as "site:url".
            var sectionObject = new JObject { { sectionName, settings.GetValue<JToken>(sectionName) } };
            // A missing section becomes a JSON null under that name.
            return new ConfigurationBuilder()
                .AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(sectionObject.ToString())))
                .Build();
        }
    }
}
