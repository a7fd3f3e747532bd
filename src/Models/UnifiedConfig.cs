using System.Collections.Generic;
using System.Linq;
using SimpleFriend.Services;

namespace SimpleFriend.Models;

/// <summary>
/// A config that carries its translations: either one target with Translations, or several
/// targets in Files, each with its own translations.
/// </summary>
public class UnifiedConfig
{
    public UnifiedSettings? Settings { get; set; }
    /// <summary>Original text -> Czech text.</summary>
    public Dictionary<string, string>? Translations { get; set; }
    public List<UnifiedFileEntry>? Files { get; set; }

    public bool IsMultiFile => Files is { Count: > 0 };

    public int TotalTranslationCount => IsMultiFile
        ? Files!.Sum(f => f.Translations?.Count ?? 0)
        : Translations?.Count ?? 0;

    public List<CsvReader.TranslationEntry> ToTranslationEntries() => ToEntries(Translations);

    /// <summary>
    /// One install config per file, in the order of Files: the window pairs them by index.
    /// </summary>
    public List<(InstallConfig Config, List<CsvReader.TranslationEntry> Translations)> ToFileEntries()
    {
        var settings = Settings ?? new UnifiedSettings();
        return (Files ?? new List<UnifiedFileEntry>())
            .Select(f => (new InstallConfig
            {
                Data = f.DataPath ?? settings.Data,
                Target = f.TargetFile,
                Format = f.Format,
                Backup = settings.Backup,
                Bundle = f.Bundle
            }, ToEntries(f.Translations)))
            .ToList();
    }

    /// <summary>
    /// The settings as an install config. A multi-file config whose settings lack target, format
    /// or data takes them from its first file, because browsing checks them for every config.
    /// </summary>
    public InstallConfig ToInstallConfig()
    {
        var settings = Settings ?? new UnifiedSettings();
        var first = IsMultiFile ? Files![0] : null;
        return new InstallConfig
        {
            Game = settings.Name,
            Steam = settings.Steam,
            Gog = settings.Gog,
            Exe = settings.Exe,
            Data = settings.Data ?? first?.DataPath,
            Target = settings.Target ?? first?.TargetFile,
            Format = settings.Format ?? first?.Format ?? "",
            Backup = settings.Backup,
            Bundle = settings.Bundle
        };
    }

    private static List<CsvReader.TranslationEntry> ToEntries(Dictionary<string, string>? translations) =>
        (translations ?? new Dictionary<string, string>())
            .Select(t => new CsvReader.TranslationEntry { Key = t.Key, Original = t.Key, Translated = t.Value })
            .ToList();
}

public class UnifiedSettings
{
    public string? Name { get; set; }
    public string? Steam { get; set; }
    public string? Gog { get; set; }
    public string? Exe { get; set; }
    public string? Data { get; set; }
    public string? Target { get; set; }
    public string? Format { get; set; }
    public bool Backup { get; set; }
    public string? Bundle { get; set; }
}

public class UnifiedFileEntry
{
    public string? Label { get; set; }
    public string TargetFile { get; set; } = "";
    /// <summary>Overrides the settings' data folder for this file.</summary>
    public string? DataPath { get; set; }
    public string Format { get; set; } = "";
    public Dictionary<string, string>? Translations { get; set; }
    public string? Bundle { get; set; }
}
