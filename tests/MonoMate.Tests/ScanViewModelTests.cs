/*
 * Drives ScanViewModel from dropped paths or a chosen folder through scanning, selection,
 * licensing, conversion and reset. Each test checks the view model's public state and the files
 * left on disk.
 */
using MonoMate.Models;
using MonoMate.ViewModels;

namespace MonoMate.Tests;

/// <summary>
/// The jobs that ScanViewModel runs, through its public commands and methods. Its constructor loads
/// the settings, so local application data points at the test's temporary folder, which the scans
/// pass over as a subfolder.
/// </summary>
[Collection("Local application data")]
public sealed class ScanViewModelTests : IDisposable
{
    private static readonly short[] Sine = TestAudio.Sine(0.5);
    private readonly TestAudio _audio = new();

    public ScanViewModelTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _audio.Folder);
    }

    public void Dispose() => _audio.Dispose();

    [Fact]
    public async Task HandleDroppedPathsAsync_RefusesADropWithoutAudioAndScansFoldersAndFilesTogether()
    {
        var text = _audio.Path("notes.txt");
        File.WriteAllText(text, "not audio");
        var viewModel = new ScanViewModel();

        // A drop holding no WAV or AIFF file sets the error and leaves the scan state at Idle.
        await viewModel.HandleDroppedPathsAsync(new[] { text });

        Assert.Equal("No supported audio files found. MonoMate supports WAV and AIFF files.", viewModel.ErrorMessage);
        Assert.Equal(ScanStateKind.Idle, viewModel.ScanStateKind);

        var folder = Directory.CreateDirectory(_audio.Path("dropped")).FullName;
        // The folder is dropped as a path, so its file is scanned even though it is a subfolder of
        // the test folder.
        _audio.Wav(Path.Combine("dropped", "dual.wav"), Sine, Sine);
        var looseFile = _audio.Wav("loose.wav", Sine);

        await viewModel.HandleDroppedPathsAsync(new[] { folder, looseFile });

        // For a two-item drop the view model describes the count and sets no folder path, and the
        // earlier error is cleared.
        Assert.Equal("2 items dropped", viewModel.SourceDescription);
        Assert.Null(viewModel.SelectedFolderPath);
        Assert.Null(viewModel.ErrorMessage);
        // The folder's file and the loose file are both scanned in one run.
        Assert.Equal(new[] { "dual.wav", "loose.wav" }, viewModel.ScanResults.Select(r => r.FileInfo.Filename).Order());
    }

    [Fact]
    public async Task StartScan_SelectsTheConvertibleResults_AndSelectionFollowsTheUser()
    {
        _audio.Wav("dual.wav", Sine, Sine);
        _audio.Wav("stereo.wav", Sine, TestAudio.Sine(0.5, 1000));

        var viewModel = await ScannedViewModel();

        var dualMono = Assert.Single(viewModel.DualMonoResults);
        var trueStereo = Assert.Single(viewModel.TrueStereoResults);
        // After the scan, only the convertible result is selected.
        Assert.Equal(new[] { dualMono.Id }, viewModel.SelectedResultIDs);
        Assert.True(viewModel.CanConvert);

        // The true stereo result cannot be converted, and toggling it still leaves it out of the
        // selection.
        viewModel.ToggleSelection(trueStereo);
        Assert.DoesNotContain(trueStereo.Id, viewModel.SelectedResultIDs);

        viewModel.DeselectAllCommand.Execute(null);
        Assert.False(viewModel.CanConvert);
    }

    [Fact]
    public async Task StartConversion_WithoutALicence_AsksForOneAndWritesNothing()
    {
        _audio.Wav("dual.wav", Sine, Sine);
        var viewModel = await ScannedViewModel();

        // The fresh data folder holds no licence file, so the command asks for one.
        await viewModel.StartConversionCommand.ExecuteAsync(null);

        Assert.True(viewModel.ShowLicenseRequired);
        // The folder's files are unchanged, so no mono output was written beside the source.
        Assert.Equal(new[] { "dual.wav" }, Directory.GetFiles(_audio.Folder).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData(OriginalFileHandling.MoveToBackup)]
    [InlineData(OriginalFileHandling.Delete)]
    [InlineData(OriginalFileHandling.LeaveInPlace)]
    public async Task StartConversion_WritesTheMonoFile_ThenHandlesTheOriginalAsTheSettingsSay(OriginalFileHandling handling)
    {
        var original = _audio.Wav("dual.wav", Sine, Sine);
        // A licence file is saved before the view model is built, which lets the conversion run.
        new LicenseInfo { LicenseKey = "unchecked", ActivatedDate = DateTime.UtcNow }.Save();
        var viewModel = await ScannedViewModel();
        viewModel.Settings.OriginalFileHandling = handling;

        await viewModel.StartConversionCommand.ExecuteAsync(null);

        Assert.Null(viewModel.ErrorMessage);
        // The dual mono source gives a mono file of its shared channel under the default suffix.
        Assert.Equal(Sine, TestAudio.ReadMonoWav(_audio.Path("dual_mono.wav")));
        Assert.Equal(handling == OriginalFileHandling.LeaveInPlace, File.Exists(original));
        // Backup folders are looked for beside the source, and only MoveToBackup creates one.
        var backups = Directory.GetDirectories(_audio.Folder, "MonoMate Backup *");
        if (handling == OriginalFileHandling.MoveToBackup)
        {
            var backup = Assert.Single(backups);
            // The folder name ends with digit groups in the shape 4-2-2_4.
            Assert.Matches(@"MonoMate Backup \d{4}-\d{2}-\d{2}_\d{4}$", backup);
            Assert.True(File.Exists(Path.Combine(backup, "dual.wav")));
        }
        else
        {
            Assert.Empty(backups);
        }
        // The written file is added to the results and described as Mono.
        var output = Assert.Single(viewModel.ScanResults, r => r.FileInfo.Filename == "dual_mono.wav");
        Assert.Equal("Mono", output.StatusDescription);
    }

    [Fact]
    public async Task Reset_AfterAScan_EmptiesTheResultsAndTheSelectionAndForgetsTheFolder()
    {
        _audio.Wav("dual.wav", Sine, Sine);
        var viewModel = await ScannedViewModel();
        // The scan has selected the dual mono result, so clearing the selection can be observed.
        Assert.NotEmpty(viewModel.SelectedResultIDs);

        viewModel.ResetCommand.Execute(null);

        Assert.Empty(viewModel.ScanResults);
        Assert.Empty(viewModel.SelectedResultIDs);
        Assert.Null(viewModel.SelectedFolderPath);
    }

    private async Task<ScanViewModel> ScannedViewModel()
    {
        // Scanning needs a folder path, which is set through the initializer before the scan
        // command runs.
        var viewModel = new ScanViewModel { SelectedFolderPath = _audio.Folder };
        await viewModel.StartScanCommand.ExecuteAsync(null);
        return viewModel;
    }
}
