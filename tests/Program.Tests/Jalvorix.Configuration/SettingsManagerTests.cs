/*
 * Exercises the SettingsManager store: merging JSON text and files, reading values by path with
 * defaults, and extracting a configuration section.
 */
using System;
using System.IO;
using Jalvorix.Configuration;
using Newtonsoft.Json.Linq;

namespace Program.Tests.Configuration;

// SettingsManager keeps one process-wide store, so these tests run one after another in this class
// and each starts from an empty store.
public class SettingsManagerTests
{
    private readonly ISettings _settings = SettingsManager.Current;

    /// <summary>
    /// xUnit builds a new class instance per test, so this constructor empties the shared store
    /// before every test.
    /// </summary>
    public SettingsManagerTests() => _settings.Clear();

    [Fact]
    public void GetValue_WalksColonOrDotPaths_ElseDefault()
    {
        // The JSON may use unquoted names and single-quoted strings.
        SettingsManager.AddJson("{ site: { url: 'http://x', port: 8080, nested: { on: true } } }");

        Assert.Equal("http://x", _settings.GetValue<string>("site:url"));
        Assert.Equal(8080, _settings.GetValue<int>("site.port"));
        // Colon and dot both separate path segments and can be mixed in one key.
        Assert.True(_settings.GetValue<bool>("site:nested.on"));
        Assert.Equal("fallback", _settings.GetValue("site:missing", "fallback"));
        // A missing key at any depth returns the supplied default, while a blank key throws.
        Assert.Equal(7, _settings.GetValue("nope:deeper", 7));
        Assert.Throws<ArgumentNullException>(() => _settings.GetValue<string>(" "));
    }

    [Fact]
    public void LaterJson_OverridesScalarsAndUnionsArrays_ClearEmpties()
    {
        SettingsManager.AddJson("{ a: 1, list: [1, 2] }");
        SettingsManager.AddJson("{ a: 2, list: [2, 3] }");

        Assert.Equal(2, _settings.GetValue<int>("a"));
        // Scalars take the later value, while arrays merge without the repeated 2: [1,2] then
        // [2,3] give [1,2,3].
        Assert.Equal(new[] { 1, 2, 3 }, _settings.GetValue<JArray>("list").ToObject<int[]>());

        _settings.Clear();
        Assert.Equal(-1, _settings.GetValue("a", -1));
    }

    [Fact]
    public void AddFile_ReadsFile_MissingOptionalIsSkipped_MissingRequiredThrows()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        File.WriteAllText(path, "{ \"fromFile\": \"yes\" }");
        try
        {
            SettingsManager.AddFile(path);
            // A missing file is skipped unless optional: false is passed.
            SettingsManager.AddFile(path + ".missing");

            Assert.Equal("yes", _settings.GetValue<string>("fromFile"));
            Assert.Throws<FileNotFoundException>(() => SettingsManager.AddFile(path + ".missing", optional: false));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void GetConfiguration_KeepsTheSectionPath()
    {
        SettingsManager.AddJson("{ site: { url: 'http://x', ports: [1, 2] }, other: 3 }");

        var configuration = _settings.GetConfiguration("site");

        // Keys keep the full section path, array items are addressed by index and values come back
        // as strings, while keys outside the section are absent.
        Assert.Equal("http://x", configuration["site:url"]);
        Assert.Equal("2", configuration["site:ports:1"]);
        Assert.Null(configuration["other"]);
    }
}
