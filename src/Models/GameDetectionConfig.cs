namespace SimpleFriend.Models;

/// <summary>
/// What the game detector looks for.
/// </summary>
public class GameDetectionConfig
{
    public string? SteamAppId { get; set; }
    public string? GogGameId { get; set; }
    public string? ExeName { get; set; }
    public string? DataFolder { get; set; }
}
