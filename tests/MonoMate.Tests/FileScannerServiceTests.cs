/*
 * Checks that scanning lists only a folder's own WAV and AIFF files while reporting a running
 * count. It also checks that split stereo pairing matches names within one folder regardless of
 * case.
 */
using MonoMate.Services;

namespace MonoMate.Tests;

public class FileScannerServiceTests
{
    [Fact]
    public async Task ScanDirectoryAsync_FindsTheFolderOwnWavAndAiffFiles()
    {
        using var audio = new TestAudio();
        var wav = audio.Wav("a.wav", TestAudio.Silence());
        // An upper-case .AIF extension still counts.
        var aif = audio.Aiff("b.AIF", TestAudio.Silence());
        var aiff = audio.Aiff("c.aiff", TestAudio.Silence());
        File.WriteAllText(audio.Path("notes.txt"), "");
        Directory.CreateDirectory(audio.Path("sub"));
        // A file in a subfolder must not be listed.
        audio.Wav("sub/d.wav", TestAudio.Silence());
        var counts = new List<int>();

        var files = await new FileScannerService().ScanDirectoryAsync(
            audio.Folder, new SynchronousProgress<(int count, string currentFile)>(p => counts.Add(p.count)));

        Assert.Equal(new[] { wav, aif, aiff }.Order(), files.Order());
        // There is one report per accepted file, carrying the count so far.
        Assert.Equal(new[] { 1, 2, 3 }, counts);
    }

    [Fact]
    public void PairSplitStereoFiles_PairsLeftAndRightOfOneNameInOneFolder()
    {
        var files = new[]
        {
            "/s/Kick.L.wav", "/s/Snare.wav", "/s/kick.r.WAV", "/s/Hat.L.wav", "/s/Hat.R.aif", "/t/Tom.L.wav", "/s/Tom.R.wav"
        };

        var (unpaired, pairs) = FileScannerService.PairSplitStereoFiles(files);

        // Kick pairs despite the case difference; Hat does not pair because its extensions differ,
        // and Tom does not because its halves sit in different folders.
        Assert.Equal(new[] { ("/s/Kick.L.wav", "/s/kick.r.WAV") }, pairs);
        // Unpaired files keep their input order.
        Assert.Equal(new[] { "/s/Snare.wav", "/s/Hat.L.wav", "/s/Hat.R.aif", "/t/Tom.L.wav", "/s/Tom.R.wav" }, unpaired);
    }
}

/// <summary>
/// Reports on the calling thread, so the values are all in once the call returns.
/// </summary>
public sealed class SynchronousProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
