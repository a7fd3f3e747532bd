namespace SimpleFriend.Models;

/// <summary>
/// How a translation CSV is laid out.
/// </summary>
public class TranslationConfig
{
    public bool HasHeader { get; set; }
    public int KeyColumn { get; set; }
    public int OriginalColumn { get; set; }
    public int TranslatedColumn { get; set; }
    public string Delimiter { get; set; } = ",";
    public string Encoding { get; set; } = "utf-8";
}
