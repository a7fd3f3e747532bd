namespace SimpleFriend.Models;

/// <summary>
/// The legacy config file (JSON next to the executable that names a CSV), and the settings that
/// every install step is given.
/// </summary>
public class InstallConfig
{
    public string? Game { get; set; }
    public string? Version { get; set; }
    public string? Author { get; set; }
    public string? Steam { get; set; }
    public string? Gog { get; set; }
    public string? Exe { get; set; }
    /// <summary>The data folder inside the game folder; detection may replace it.</summary>
    public string? Data { get; set; }
    public string? Target { get; set; }
    public string Format { get; set; } = "";
    public string Csv { get; set; } = "";
    public bool Backup { get; set; }
    /// <summary>Base64 content that replaces the target for the bundle formats.</summary>
    public string? Bundle { get; set; }
}
