/*
 * Locates a game's install folder. DetectGame tries Steam first: it takes the Steam folder from
 * the constructor or the registry, then reads the library list and the app's manifest. If that
 * yields no usable folder and the config has a GOG id, it reads the GOG install path from the
 * registry on Windows. Each candidate must pass IsGameFolder before it is returned, and
 * GetDataFolderPath then resolves the data folder under the found path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SimpleFriend.Models;

namespace SimpleFriend.Services;

/// <summary>
/// Finds an installed game through Steam or GOG.
/// </summary>
public class GameDetector
{
    /// <summary>
    /// A failed detection is the default instance: Found is false, and Path and Source are null.
    /// </summary>
    public class DetectionResult
    {
        public bool Found { get; set; }
        public string? Path { get; set; }
        public string? Source { get; set; }
    }

    private readonly string? _steamPath;

    /// <param name="steamPath">Steam's folder; when null it is read from the Windows registry.</param>
    public GameDetector(string? steamPath = null)
    {
        _steamPath = steamPath;
    }

    public DetectionResult DetectGame(GameDetectionConfig config)
    {
        if (!string.IsNullOrEmpty(config.SteamAppId))
        {
            var path = FindSteamGame(config.SteamAppId);
            // A Steam folder that fails the exe or data check does not end the search; GOG is
            // still tried.
            if (path != null && IsGameFolder(path, config))
                return new DetectionResult { Found = true, Path = path, Source = "Steam" };
        }

        // The registry is only read on Windows, so elsewhere only Steam can find a game.
        if (!string.IsNullOrEmpty(config.GogGameId) && OperatingSystem.IsWindows())
        {
            var path = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\GOG.com\Games\" + config.GogGameId, "path", null) as string;
            if (path != null && IsGameFolder(path, config))
                return new DetectionResult { Found = true, Path = path, Source = "GOG" };
        }

        return new DetectionResult();
    }

    /// <summary>
    /// The full path of the data folder inside the game folder, or null when it does not exist.
    /// </summary>
    public string? GetDataFolderPath(string gamePath, string dataFolder)
    {
        // Path.Combine returns dataFolder alone when it is rooted, so an absolute data folder is
        // checked as it stands.
        var path = Path.GetFullPath(Path.Combine(gamePath, dataFolder));
        return Directory.Exists(path) ? path : null;
    }

    private string? FindSteamGame(string appId)
    {
        // The constructor's path wins. The registry's SteamPath is read only when that path is
        // null, and only on Windows.
        var steamPath = _steamPath;
        if (steamPath == null && OperatingSystem.IsWindows())
            steamPath = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
        if (steamPath == null || !Directory.Exists(steamPath))
            return null;

        // The Steam folder itself is searched first, then each library listed in
        // libraryfolders.vdf; a folder listed twice is simply checked twice.
        var libraries = new List<string> { steamPath };
        var libraryFile = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
        if (File.Exists(libraryFile))
        {
            // The vdf writes each backslash doubled, so Hry\\Steam becomes Hry\Steam before use.
            libraries.AddRange(Regex.Matches(File.ReadAllText(libraryFile), "\"path\"\\s+\"([^\"]*)\"")
                .Select(m => m.Groups[1].Value.Replace(@"\\", @"\")));
        }

        foreach (var library in libraries)
        {
            var manifest = Path.Combine(library, "steamapps", "appmanifest_" + appId + ".acf");
            if (!File.Exists(manifest))
                continue;
            // The first library holding this app's manifest decides. If that manifest has no
            // installdir, the next library is tried. A found installdir is returned without
            // checking that the folder exists; IsGameFolder checks this afterwards.
            var installDir = Regex.Match(File.ReadAllText(manifest), "\"installdir\"\\s+\"([^\"]*)\"");
            if (installDir.Success)
                return Path.Combine(library, "steamapps", "common", installDir.Groups[1].Value);
        }
        return null;
    }

    /// <summary>
    /// A found folder counts when it holds the exe or the data folder; when the config names
    /// neither, when it exists.
    /// </summary>
    private static bool IsGameFolder(string path, GameDetectionConfig config)
    {
        if (!Directory.Exists(path))
            return false;
        bool hasExe = !string.IsNullOrEmpty(config.ExeName);
        bool hasData = !string.IsNullOrEmpty(config.DataFolder);
        // When neither an exe nor a data folder is configured, any existing folder is accepted.
        if (!hasExe && !hasData)
            return true;
        return (hasExe && File.Exists(Path.Combine(path, config.ExeName!)))
            || (hasData && Directory.Exists(Path.Combine(path, config.DataFolder!)));
    }
}
