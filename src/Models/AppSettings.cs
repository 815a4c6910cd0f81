using System.Text.Json;

namespace MonoMate.Models;

/// <summary>
/// User settings, kept as JSON in the program's local application data folder.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// The program's folder under local application data, where settings, licence and crash log live.
    /// </summary>
    internal static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MonoMate");

    private static string SettingsPath => Path.Combine(DataFolder, "settings.json");

    public string NamingSuffix { get; set; } = "_mono";
    public bool NormalizationEnabled { get; set; }
    public float NormalizationTargetdBFS { get; set; } = -1f;
    public OriginalFileHandling OriginalFileHandling { get; set; } = OriginalFileHandling.MoveToBackup;

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
        }

        return new AppSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this));
    }
}
