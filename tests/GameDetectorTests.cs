/*
 * Lays out a Steam folder and a second library in a temp folder, then checks that DetectGame finds
 * the game through the library list and manifest. It also checks that an app without a manifest,
 * or with a folder lacking the exe, is not found.
 */
using System.IO;
using SimpleFriend.Models;
using SimpleFriend.Services;
using Xunit;

namespace SimpleFriend.Tests;

public class GameDetectorTests
{
    [Fact]
    public void FindsASteamGameInASecondLibrary()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // The Steam root holds only the library file in steamapps, so the game can only come from
        // the second library.
        var steam = Directory.CreateDirectory(Path.Combine(root, "Steam", "steamapps")).Parent!.FullName;
        // A folder name with a backslash, written doubled as Steam writes it.
        var library = Path.Combine(root, @"Hry\Steam");
        var game = Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", "Moje Hra")).FullName;
        File.WriteAllText(Path.Combine(game, "Hra.exe"), "");
        var data = Directory.CreateDirectory(Path.Combine(game, "Hra_Data")).FullName;
        Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", "Jina"));
        // Both libraries are listed, the second with doubled backslashes that FindSteamGame has to
        // undo.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{steam}\"\n\t}}\n" +
            $"\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{library.Replace(@"\", @"\\")}\"\n\t}}\n}}\n");
        File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_4242.acf"),
            "\"AppState\"\n{\n\t\"appid\"\t\t\"4242\"\n\t\"installdir\"\t\t\"Moje Hra\"\n}\n");
        File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_77.acf"),
            "\"AppState\"\n{\n\t\"installdir\"\t\t\"Jina\"\n}\n");
        // Passing the Steam folder keeps the registry out of the test.
        var detector = new GameDetector(steam);

        var result = detector.DetectGame(new GameDetectionConfig { SteamAppId = "4242", ExeName = "Hra.exe", DataFolder = "Hra_Data" });

        Assert.Equal((true, game, "Steam"), (result.Found, result.Path, result.Source));
        Assert.Equal(data, detector.GetDataFolderPath(game, "Hra_Data"));
        Assert.Null(detector.GetDataFolderPath(game, "Jina_Data"));
        // No manifest, and a folder with neither the exe nor the data folder, are not found.
        Assert.False(detector.DetectGame(new GameDetectionConfig { SteamAppId = "999" }).Found);
        // App 77's folder exists but lacks Hra.exe, and no data folder is configured, so
        // IsGameFolder rejects it.
        Assert.False(detector.DetectGame(new GameDetectionConfig { SteamAppId = "77", ExeName = "Hra.exe" }).Found);
    }
}
