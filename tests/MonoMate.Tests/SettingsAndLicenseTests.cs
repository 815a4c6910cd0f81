/*
 * Round-trips settings through their JSON file and checks the defaults on a missing or broken
 * file. It also drives licence validation, activation and deactivation through LicenseValidator
 * and LicenseViewModel.
 */
using MonoMate.Models;
using MonoMate.Services;
using MonoMate.ViewModels;

namespace MonoMate.Tests;

/// <summary>
/// Points local application data (XDG_DATA_HOME on Linux) at a temporary folder before any settings
/// or licence file is touched. ScanViewModelTests reads them too, so both share one collection and
/// never change XDG_DATA_HOME at the same time.
/// </summary>
[Collection("Local application data")]
public sealed class SettingsAndLicenseTests : IDisposable
{
    private readonly TestAudio _folder = new();
    /// <summary>
    /// This is where AppSettings.DataFolder resolves on Linux once XDG_DATA_HOME points at the
    /// temporary folder.
    /// </summary>
    private string DataFolder => Path.Combine(_folder.Folder, "MonoMate");

    public SettingsAndLicenseTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder.Folder);
    }

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void Settings_SavedThenLoaded_KeepTheirValues()
    {
        // The fresh folder has no settings file yet, so Load returns the default suffix.
        Assert.Equal("_mono", AppSettings.Load().NamingSuffix);
        new AppSettings
        {
            NamingSuffix = "_m",
            NormalizationEnabled = true,
            NormalizationTargetdBFS = -3f,
            OriginalFileHandling = OriginalFileHandling.Delete
        }.Save();

        // Save creates the MonoMate folder before writing, so this Load reads back the file just
        // written.
        var loaded = AppSettings.Load();

        Assert.True(File.Exists(Path.Combine(DataFolder, "settings.json")));
        Assert.Equal(("_m", true, -3f, OriginalFileHandling.Delete),
            (loaded.NamingSuffix, loaded.NormalizationEnabled, loaded.NormalizationTargetdBFS, loaded.OriginalFileHandling));
    }

    [Fact]
    public void Settings_UnreadableFile_GivesTheDefaults()
    {
        Directory.CreateDirectory(DataFolder);
        // Each default is checked: suffix _mono, normalization off with a -1 dBFS target, and
        // originals moved to backup.
        File.WriteAllText(Path.Combine(DataFolder, "settings.json"), "{ not json");

        var loaded = AppSettings.Load();

        Assert.Equal(("_mono", false, -1f, OriginalFileHandling.MoveToBackup),
            (loaded.NamingSuffix, loaded.NormalizationEnabled, loaded.NormalizationTargetdBFS, loaded.OriginalFileHandling));
    }

    /// <summary>
    /// A blank key gets its own message, while AAAA.BBBB is two Base64 halves whose signature does
    /// not verify.
    /// </summary>
    [Theory]
    [InlineData("   ", "Please enter a license key")]
    [InlineData("AAAA.BBBB", "Invalid license key. Please check and try again.")]
    public void ValidateAndActivate_RejectedKey_ShowsItsMessageAndSavesNothing(string key, string message)
    {
        var viewModel = new LicenseViewModel { LicenseKeyInput = key };

        viewModel.ValidateAndActivateCommand.Execute(null);

        Assert.Equal(message, viewModel.ValidationError);
        Assert.False(viewModel.IsLicensed);
        // Neither rejected key leaves a licence file behind.
        Assert.Null(LicenseInfo.Load());
    }

    /// <summary>
    /// The empty and dotless keys split into one part and a.b.c into three; !!!.### is not Base64,
    /// and the last key is well-formed but its signature does not verify against the public key.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("no-dot-here")]
    [InlineData("a.b.c")]
    [InlineData("!!!.###")]
    [InlineData("bGljZW5zZWQgdG8gYQ==.AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
    public void Validate_MalformedOrWronglySignedKey_IsFalse(string key)
    {
        Assert.False(LicenseValidator.Validate(key));
    }

    [Fact]
    public void Deactivate_ClearsTheSavedLicence()
    {
        new LicenseInfo { LicenseKey = "unchecked", ActivatedDate = DateTime.UtcNow }.Save();
        // The view model reports itself licensed from the saved file alone.
        var viewModel = new LicenseViewModel();
        Assert.True(viewModel.IsLicensed);

        viewModel.DeactivateCommand.Execute(null);

        Assert.False(viewModel.IsLicensed);
        Assert.Null(LicenseInfo.Load());
        // Deactivation deletes license.json itself, not only its contents.
        Assert.False(File.Exists(Path.Combine(DataFolder, "license.json")));
    }
}
