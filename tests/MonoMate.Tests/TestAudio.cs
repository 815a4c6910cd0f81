/*
 * Builds small 16-bit, 44.1 kHz audio fixtures for tests and reads mono WAV output back as
 * samples. Sine, Negate and Silence make sample arrays of Frames length, and Wav and Aiff
 * interleave them and write a mono or stereo file under Folder, returning its path. Folder is
 * created with the instance and deleted with all its contents on Dispose.
 */
using NAudio.Wave;

namespace MonoMate.Tests;

/// <summary>
/// Writes small 16-bit, 44.1 kHz test files into a temporary folder of each test's own.
/// </summary>
public sealed class TestAudio : IDisposable
{
    public const int Frames = 2000;

    public string Folder { get; } = Directory.CreateTempSubdirectory("monomate-tests-").FullName;

    public string Path(string name) => System.IO.Path.Combine(Folder, name);

    /// <summary>
    /// Level scales full scale 32767, so level 0.5 gives samples of at most 16384 in size.
    /// </summary>
    public static short[] Sine(double level, double frequency = 440) =>
        Enumerable.Range(0, Frames)
            .Select(i => (short)Math.Round(level * 32767 * Math.Sin(2 * Math.PI * frequency * i / 44100)))
            .ToArray();

    public static short[] Negate(short[] samples) => samples.Select(s => (short)-s).ToArray();

    public static short[] Silence() => new short[Frames];

    /// <summary>
    /// A mono file when <paramref name="right"/> is null, else a stereo file.
    /// </summary>
    public string Wav(string name, short[] left, short[]? right = null)
    {
        var path = Path(name);
        using var writer = new WaveFileWriter(path, new WaveFormat(44100, 16, right == null ? 1 : 2));
        // Two bytes per mono frame, four per stereo frame; 2000 stereo frames write 8000 bytes.
        writer.Write(Interleave(left, right), 0, left.Length * (right == null ? 2 : 4));
        return path;
    }

    public string Aiff(string name, short[] left, short[]? right = null)
    {
        var path = Path(name);
        using var writer = new AiffFileWriter(path, new WaveFormat(44100, 16, right == null ? 1 : 2));
        writer.Write(Interleave(left, right), 0, left.Length * (right == null ? 2 : 4));
        return path;
    }

    /// <summary>
    /// The samples of a 16-bit mono WAV file.
    /// </summary>
    public static short[] ReadMonoWav(string path)
    {
        using var reader = new WaveFileReader(path);
        Assert.Equal(1, reader.WaveFormat.Channels);
        Assert.Equal(16, reader.WaveFormat.BitsPerSample);
        // Length is the data size in bytes, so half of it is the sample count.
        var bytes = new byte[reader.Length];
        reader.ReadExactly(bytes);
        return Enumerable.Range(0, bytes.Length / 2).Select(i => BitConverter.ToInt16(bytes, i * 2)).ToArray();
    }

    private static byte[] Interleave(short[] left, short[]? right)
    {
        // Stereo frames are ordered left then right, and Zip stops at the shorter array.
        var samples = right == null ? left : left.Zip(right).SelectMany(p => new[] { p.First, p.Second }).ToArray();
        var bytes = new byte[samples.Length * 2];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    public void Dispose() => Directory.Delete(Folder, true);
}
