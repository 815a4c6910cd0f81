/*
 * Runs AudioAnalyzerService on generated WAV and AIFF files and checks the class each one gets. It
 * also checks that a split stereo pair found by FileScannerService is read as one stereo source.
 */
using MonoMate.Models;
using MonoMate.Services;

namespace MonoMate.Tests;

public class AudioAnalyzerServiceTests
{
    [Fact]
    public async Task AnalyzeFilesAsync_ClassifiesEachKindAndSkipsUnreadableFiles()
    {
        using var audio = new TestAudio();
        var sine = TestAudio.Sine(0.5);
        // One file for each class: equal channels, a quieter copy on the right, a negated copy, a
        // silent side, two silent sides, a different sine on the right, and a one-channel file.
        var files = new[]
        {
            audio.Wav("dual.wav", sine, sine),
            audio.Wav("panned.wav", sine, TestAudio.Sine(0.2)),
            audio.Wav("phase.wav", sine, TestAudio.Negate(sine)),
            audio.Aiff("silentLeft.aiff", TestAudio.Silence(), sine),
            audio.Wav("empty.wav", TestAudio.Silence(), TestAudio.Silence()),
            audio.Wav("stereo.wav", sine, TestAudio.Sine(0.5, 1000)),
            audio.Wav("mono.wav", sine),
            audio.Path("broken.wav")
        };
        // The last path holds text instead of audio, so it cannot be read as WAV.
        File.WriteAllText(files[^1], "not audio");

        var results = (await new AudioAnalyzerService().AnalyzeFilesAsync(files))
            .ToDictionary(r => r.FileInfo.Filename);

        // Eight files go in and seven results come out, because the unreadable file gives no
        // result rather than failing the whole batch.
        Assert.Equal(7, results.Count);
        Assert.True(results["dual.wav"].IsDualMono);
        var panned = results["panned.wav"];
        Assert.True(panned.IsPannedMono);
        Assert.Equal(ChannelSelection.Left, panned.PannedMonoLouderChannel);
        // With the left sine at 0.5 and the right at 0.2, the test expects the left to be louder,
        // with a panning amount of 60.
        Assert.Equal(60, panned.PanningAmount);
        Assert.True(results["phase.wav"].IsPhaseInverted);
        Assert.Equal(SilentChannelStatus.Left, results["silentLeft.aiff"].SilentChannel);
        Assert.Equal(SilentChannelStatus.Both, results["empty.wav"].SilentChannel);
        Assert.Equal("True stereo", results["stereo.wav"].StatusDescription);
        Assert.False(results["mono.wav"].FileInfo.IsStereo);
    }

    [Fact]
    public async Task AnalyzeSplitStereoPairsAsync_ReadsAScannedPairAsOneStereoSource()
    {
        using var audio = new TestAudio();
        // Kick.L and Kick.R are each one-channel files, and scanning then pairing turns them into
        // a single pair.
        audio.Wav("Kick.L.wav", TestAudio.Sine(0.2));
        audio.Wav("Kick.R.wav", TestAudio.Sine(0.5));
        var (_, pairs) = FileScannerService.PairSplitStereoFiles(
            await new FileScannerService().ScanDirectoryAsync(audio.Folder));

        var result = Assert.Single(await new AudioAnalyzerService().AnalyzeSplitStereoPairsAsync(pairs));

        Assert.Equal("Kick.wav", result.FileInfo.Filename);
        Assert.True(result.IsSplitStereoPair);
        Assert.True(result.IsPannedMono);
        // The right file holds the 0.5 sine, so here the right side is the louder one.
        Assert.Equal(ChannelSelection.Right, result.PannedMonoLouderChannel);
    }
}
