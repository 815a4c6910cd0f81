/*
 * Checks AudioConverterService's single-file, split and split-pair conversions on generated audio.
 * The tests cover which channel ends up in the output, how output names are built from the naming
 * suffix, normalization to a target peak, float and truncated sources, and the refusals.
 */
using MonoMate.Models;
using MonoMate.Services;
using NAudio.Wave;

namespace MonoMate.Tests;

public class AudioConverterServiceTests
{
    /// <summary>
    /// The two channels are different sines, so a test can tell which one was written.
    /// </summary>
    private static readonly short[] Left = TestAudio.Sine(0.5);
    private static readonly short[] Right = TestAudio.Sine(0.25, 1000);
    private readonly AudioConverterService _converter = new();
    private readonly AppSettings _settings = new();

    [Fact]
    public async Task ConvertToMonoWithChannelAsync_WritesTheChosenChannelBitForBit()
    {
        using var audio = new TestAudio();
        var source = audio.Wav("a.wav", Left, Right);
        // With default settings the suffix is _mono and the output is placed beside the source.
        var output = AudioConverterService.GenerateOutputPath(source, _settings);

        await _converter.ConvertToMonoWithChannelAsync(source, output, ChannelSelection.Right);

        Assert.Equal(audio.Path("a_mono.wav"), output);
        Assert.Equal(Right, TestAudio.ReadMonoWav(output));

        // A 32-bit float source keeps its float header over the copied sample bytes.
        var floatSource = audio.Path("f.wav");
        float[] floatLeft = { 0.5f, -0.25f, 0.125f }, floatRight = { -0.75f, 0.375f, 1f };
        // Six interleaved samples, left then right, make three stereo frames.
        using (var writer = new WaveFileWriter(floatSource, WaveFormat.CreateIeeeFloatWaveFormat(44100, 2)))
            writer.WriteSamples(floatLeft.Zip(floatRight).SelectMany(p => new[] { p.First, p.Second }).ToArray(), 0, 6);

        await _converter.ConvertToMonoWithChannelAsync(floatSource, audio.Path("f_mono.wav"), ChannelSelection.Right);

        using (var reader = new WaveFileReader(audio.Path("f_mono.wav")))
        {
            var samples = new float[4];
            Assert.Equal(WaveFormatEncoding.IeeeFloat, reader.WaveFormat.Encoding);
            // Asking for four samples returns three, one for each source frame.
            Assert.Equal(3, reader.ToSampleProvider().Read(samples, 0, 4));
            Assert.Equal(floatRight, samples[..3]);
        }

        // A file cut short of its data chunk's stated length gives the frames it still holds.
        var truncated = audio.Wav("t.wav", Left, Right);
        // Dropping 1000 bytes removes 250 frames of 16-bit stereo, at four bytes per frame, while
        // the header still states the full length.
        using (var file = File.OpenWrite(truncated))
            file.SetLength(file.Length - 1000);
        // The token limits the conversion to ten seconds, so a read that never reaches the stated
        // end fails the test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        await _converter.ConvertToMonoWithChannelAsync(truncated, audio.Path("t_mono.wav"), ChannelSelection.Right, ct: timeout.Token);

        Assert.Equal(Right[..(TestAudio.Frames - 250)], TestAudio.ReadMonoWav(audio.Path("t_mono.wav")));
    }

    [Fact]
    public async Task ConvertToMonoWithChannelAsync_NormalizesThePeakToTheTarget()
    {
        using var audio = new TestAudio();
        var source = audio.Wav("a.wav", Left, Right);

        // A target of -6 dBFS is 10^(-6/20), about 0.501 of full scale.
        await _converter.ConvertToMonoWithChannelAsync(source, audio.Path("out.wav"), ChannelSelection.Right, -6f);

        // The peak is the largest absolute sample divided by 32767, compared to three decimals.
        var peak = TestAudio.ReadMonoWav(audio.Path("out.wav")).Max(s => Math.Abs((int)s)) / 32767.0;
        Assert.Equal(Math.Pow(10, -6 / 20.0), peak, 3);
    }

    [Fact]
    public async Task ConvertToMonoAsync_TurnsAnAiffIntoAWavOfItsLeftChannel()
    {
        using var audio = new TestAudio();
        var source = audio.Aiff("a.aiff", Left, Right);
        var output = AudioConverterService.GenerateOutputPath(source, _settings);

        // No channel is passed here, and the output is expected to hold the left channel.
        await _converter.ConvertToMonoAsync(source, output);

        // The float path reads 16-bit samples over 32768 and writes them over 32767, so a sample may
        // move by one step.
        Assert.Equal(audio.Path("a_mono.wav"), output);
        Assert.All(TestAudio.ReadMonoWav(output).Zip(Left), p => Assert.InRange(p.First - p.Second, -1, 1));
    }

    [Fact]
    public async Task ConvertToMonoAsync_RefusesAnExistingOutputAndAMonoSource()
    {
        using var audio = new TestAudio();
        var stereo = audio.Wav("a.wav", Left, Right);
        var mono = audio.Wav("m.wav", Left);

        // The output path already exists, so the IOException message names only that file.
        var exists = await Assert.ThrowsAsync<IOException>(() => _converter.ConvertToMonoAsync(stereo, mono));
        // A one-channel source is refused, and out.wav is never created.
        var notStereo = await Assert.ThrowsAsync<InvalidOperationException>(
            () => _converter.ConvertToMonoAsync(mono, audio.Path("out.wav")));

        Assert.Equal("Output file already exists: m.wav", exists.Message);
        Assert.Equal("Source file is not stereo", notStereo.Message);
        Assert.False(File.Exists(audio.Path("out.wav")));
    }

    [Fact]
    public async Task SplitToTwoMonoFilesAsync_WritesBothChannels()
    {
        using var audio = new TestAudio();
        var source = audio.Wav("a.wav", Left, Right);
        // Both names are the source name plus the suffix, with _L or _R added: a_mono_L.wav and
        // a_mono_R.wav.
        var (leftPath, rightPath) = AudioConverterService.GenerateSplitOutputPaths(source, _settings);

        await _converter.SplitToTwoMonoFilesAsync(source, leftPath, rightPath);

        Assert.Equal(Left, TestAudio.ReadMonoWav(audio.Path("a_mono_L.wav")));
        Assert.Equal(Right, TestAudio.ReadMonoWav(audio.Path("a_mono_R.wav")));
    }

    [Fact]
    public async Task ConvertSplitStereoPairAsync_KeepsTheChannelThatIsNotSilent()
    {
        using var audio = new TestAudio();
        // The left file of the pair is silent and the right file holds the sine.
        var result = await new AudioAnalyzerService().AnalyzeSplitStereoPairAsync(
            audio.Aiff("Kick.L.aif", TestAudio.Silence()), audio.Aiff("Kick.R.aif", Right));

        // Left is passed, yet the output holds the right file's samples, the channel that is not
        // silent.
        var output = await _converter.ConvertSplitStereoPairAsync(result, ChannelSelection.Left, _settings);

        // The name drops the .L marker and adds the suffix, and it ends in .wav even though the
        // pair is AIFF.
        Assert.Equal(audio.Path("Kick_mono.wav"), output);
        Assert.Equal(Right, TestAudio.ReadMonoWav(output));
    }

    [Fact]
    public async Task SplitSplitStereoPairAsync_NormalizesOrCopiesEachFileOfThePairAsWav()
    {
        using var audio = new TestAudio();
        var result = await new AudioAnalyzerService().AnalyzeSplitStereoPairAsync(
            audio.Wav("Pad.L.wav", Left), audio.Wav("Pad.R.wav", TestAudio.Negate(Left)));
        // A 0 dBFS target scales each file so its peak reaches full scale, which is 32767 in
        // 16-bit.
        var settings = new AppSettings { NormalizationEnabled = true, NormalizationTargetdBFS = 0f };

        var (leftPath, rightPath) = await _converter.SplitSplitStereoPairAsync(result, settings);

        Assert.Equal(audio.Path("Pad_mono_L.wav"), leftPath);
        Assert.Equal(audio.Path("Pad_mono_R.wav"), rightPath);
        Assert.Equal(32767, TestAudio.ReadMonoWav(leftPath).Max());
        Assert.Equal(32767, TestAudio.ReadMonoWav(rightPath).Max());

        // Without normalization an AIFF pair is copied sample for sample into the WAV files its
        // output names promise.
        var aiffPair = await new AudioAnalyzerService().AnalyzeSplitStereoPairAsync(
            audio.Aiff("Bass.L.aif", Left), audio.Aiff("Bass.R.aif", TestAudio.Negate(Left)));

        // Default settings leave normalization off.
        var (aiffLeft, aiffRight) = await _converter.SplitSplitStereoPairAsync(aiffPair, _settings);

        Assert.Equal(Left, TestAudio.ReadMonoWav(aiffLeft));
        Assert.Equal(TestAudio.Negate(Left), TestAudio.ReadMonoWav(aiffRight));
    }

    [Fact]
    public async Task ConvertFilesAsync_WritesEachFileWithTheNamingSuffix()
    {
        using var audio = new TestAudio();
        var results = await new AudioAnalyzerService().AnalyzeFilesAsync(new[]
        {
            audio.Wav("a.wav", Left, Left), audio.Aiff("b.aif", Right, Right)
        });
        // The custom suffix takes the place of _mono in every output name.
        var settings = new AppSettings { NamingSuffix = "-m" };

        // Both inputs are dual mono, so each output holds their shared channel, and b.aif becomes
        // b-m.wav.
        var outputs = await _converter.ConvertFilesAsync(results, settings);

        // Sorting makes the check independent of the order in which the outputs are returned.
        Assert.Equal(new[] { audio.Path("a-m.wav"), audio.Path("b-m.wav") }, outputs.Order());
        Assert.Equal(Left, TestAudio.ReadMonoWav(audio.Path("a-m.wav")));
        Assert.Equal(Right, TestAudio.ReadMonoWav(audio.Path("b-m.wav")));
    }
}
