using System;
using System.IO;
using NAudio.Wave;

namespace MonoMate.Services;

/// <summary>
/// Reads two separate mono WAV/AIFF files (split stereo pair) as separate left/right float arrays.
/// Provides seek, ReadFrames, TotalFrames, and Format — matching the IAudioSource contract.
/// </summary>
public sealed class SplitMonoSource : IAudioSource, IDisposable
{
    private readonly WaveStream _leftReader;
    private readonly WaveStream _rightReader;
    private readonly ISampleProvider _leftProvider;
    private readonly ISampleProvider _rightProvider;

    public WaveFormat Format => _leftReader.WaveFormat;
    public long TotalFrames { get; }
    public int BitsPerSample { get; }

    /// <summary>
    /// Both files are opened without checking that formats, rates or lengths match.
    /// </summary>
    public SplitMonoSource(string leftPath, string rightPath)
    {
        var leftExt = Path.GetExtension(leftPath).ToLowerInvariant();
        var rightExt = Path.GetExtension(rightPath).ToLowerInvariant();

        _leftReader = leftExt is ".aiff" or ".aif"
            ? new AiffFileReader(leftPath)
            : new WaveFileReader(leftPath);

        try
        {
            _rightReader = rightExt is ".aiff" or ".aif"
                ? new AiffFileReader(rightPath)
                : new WaveFileReader(rightPath);

            BitsPerSample = _leftReader.WaveFormat.BitsPerSample;
            // Frame count comes from the left file only; the right file may be longer or shorter.
            TotalFrames = _leftReader.Length / (_leftReader.WaveFormat.BitsPerSample / 8 * _leftReader.WaveFormat.Channels);
            _leftProvider = _leftReader.ToSampleProvider();
            _rightProvider = _rightReader.ToSampleProvider();
        }
        catch
        {
            // The left file is already open, and nothing else will close it.
            _leftReader.Dispose();
            _rightReader?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Each reader seeks by its own BlockAlign, so differing bit depths still land on the same
    /// frame.
    /// </summary>
    public void Seek(long framePosition)
    {
        _leftReader.Position = framePosition * _leftReader.WaveFormat.BlockAlign;
        _rightReader.Position = framePosition * _rightReader.WaveFormat.BlockAlign;
    }

    /// <summary>
    /// Reads up to <paramref name="frameCount"/> frames from both files.
    /// Returns actual frames read (the shorter of the two reads).
    /// </summary>
    public int ReadFrames(float[] left, float[] right, int frameCount)
    {
        var leftRead = _leftProvider.Read(left, 0, frameCount);
        var rightRead = _rightProvider.Read(right, 0, frameCount);
        // Returns the shorter count, so the longer file's extra samples in its array are ignored.
        return Math.Min(leftRead, rightRead);
    }

    public void Dispose()
    {
        _leftReader.Dispose();
        _rightReader.Dispose();
    }
}
