using System.Text.Json;

namespace MonoMate.Models;

/// <summary>
/// The activated licence, kept as license.json beside the settings.
/// </summary>
public sealed class LicenseInfo
{
    private static string LicensePath => Path.Combine(AppSettings.DataFolder, "license.json");

    public string LicenseKey { get; set; } = "";
    public DateTime ActivatedDate { get; set; }

    public void Save()
    {
        Directory.CreateDirectory(AppSettings.DataFolder);
        File.WriteAllText(LicensePath, JsonSerializer.Serialize(this));
    }

    /// <summary>
    /// Null when no licence was saved or the file cannot be read.
    /// </summary>
    public static LicenseInfo? Load()
    {
        try
        {
            return File.Exists(LicensePath)
                ? JsonSerializer.Deserialize<LicenseInfo>(File.ReadAllText(LicensePath))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static void Clear()
    {
        if (File.Exists(LicensePath))
            File.Delete(LicensePath);
    }
}
