/*
 * Deserializes unified configs with Newtonsoft.Json and checks what ToInstallConfig,
 * ToTranslationEntries and ToFileEntries build from them, for a single target and for several.
 */
using System.Linq;
using Newtonsoft.Json;
using SimpleFriend.Models;
using Xunit;

namespace SimpleFriend.Tests;

public class ConfigTests
{
    [Fact]
    public void UnifiedSingleFileConfigLoadsAsTheWindowLoadsIt()
    {
        const string json = """
            { "settings": { "name": "Hra", "steam": "4242", "exe": "Hra.exe", "data": "Hra_Data",
                            "target": "resources.assets", "format": "assets", "backup": true },
              "translations": { "Start": "Začít", "Quit": "Konec" } }
            """;

        // Newtonsoft matches the camelCase JSON names to the properties without regard to case.
        var unified = JsonConvert.DeserializeObject<UnifiedConfig>(json)!;
        var config = unified.ToInstallConfig();

        Assert.False(unified.IsMultiFile);
        Assert.Equal(("Hra", "4242", "Hra.exe", "Hra_Data", "resources.assets", "assets", true),
            (config.Game, config.Steam, config.Exe, config.Data, config.Target, config.Format, config.Backup));
        // Each entry uses the original text as both Key and Original.
        Assert.Equal(new[] { "Start|Start|Začít", "Quit|Quit|Konec" },
            unified.ToTranslationEntries().Select(e => $"{e.Key}|{e.Original}|{e.Translated}"));
    }

    [Fact]
    public void MultiFileConfigKeepsFileOrderAndFillsMissingSettingsFromTheFirstFile()
    {
        const string json = """
            { "settings": { "name": "Hra", "data": "Hra_Data", "backup": true },
              "files": [
                { "label": "Menu", "targetFile": "sharedassets0.assets", "dataPath": "Jina_Data", "format": "assets",
                  "translations": { "Start": "Začít" } },
                { "targetFile": "Lang_Czech.xml", "format": "xml", "translations": { "Yes": "Ano", "No": "Ne" } } ] }
            """;

        var unified = JsonConvert.DeserializeObject<UnifiedConfig>(json)!;
        var config = unified.ToInstallConfig();
        var files = unified.ToFileEntries();

        Assert.True(unified.IsMultiFile);
        // 1 translation in the first file plus 2 in the second.
        Assert.Equal(3, unified.TotalTranslationCount);
        // Data comes from the settings because it is set there, while target and format, which the
        // settings lack, come from the first file.
        Assert.Equal(("Hra_Data", "sharedassets0.assets", "assets"), (config.Data, config.Target, config.Format));
        // The first file keeps its own data path; the second falls back to the settings' Hra_Data.
        Assert.Equal(new (string?, string?, string, int)[] { ("Jina_Data", "sharedassets0.assets", "assets", 1), ("Hra_Data", "Lang_Czech.xml", "xml", 2) },
            files.Select(f => (f.Config.Data, f.Config.Target, f.Config.Format, f.Translations.Count)));
        Assert.All(files, f => Assert.True(f.Config.Backup));
        // Relies on the translations keeping their JSON order, so index 1 is No.
        Assert.Equal("Ne", files[1].Translations[1].Translated);
    }
}
