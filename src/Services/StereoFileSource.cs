using System;
using System.IO;
using NAudio.Wave;

namespace MonoMate.Services;

/// <summary>
/// Reads a stereo WAV/AIFF file frame-by-frame as separate left/right float arrays.
/// Provides seek, ReadFrames, TotalFrames, and Format — matching the IAudioSource contract.
/// </summary>
public sealed class StereoFileSource : IAudioSource, IDisposable
{
    private readonly WaveStream _reader;
    private readonly ISampleProvider _sampleProvider;
    private readonly float[] _interleavedBuffer;

    public WaveFormat Format => _reader.WaveFormat;
    public long TotalFrames { get; }
    public int BitsPerSample { get; }

    public StereoFileSource(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        _reader = ext is ".aiff" or ".aif"
            ? new AiffFileReader(filePath)
            : new WaveFileReader(filePath);

        // Rejects mono or multichannel files so ReadFrames can assume two interleaved samples per
        // frame.
        if (_reader.WaveFormat.Channels != 2)
        {
            _reader.Dispose();
            throw new InvalidOperationException("File is not stereo");
        }

        BitsPerSample = _reader.WaveFormat.BitsPerSample;
        // Computed from bit depth rather than BlockAlign; 16-bit with 400 bytes gives 100 frames.
        TotalFrames = _reader.Length / (_reader.WaveFormat.BitsPerSample / 8 * 2);
        _sampleProvider = _reader.ToSampleProvider();
        // Sized for one million stereo frames, matching the converter's chunk size so normal reads
        // reuse it.
        _interleavedBuffer = new float[1_000_000 * 2]; // shared interleaved buffer
    }

    public void Seek(long framePosition)
    {
        _reader.Position = framePosition * _reader.WaveFormat.BlockAlign;
    }

    /// <summary>
    /// Reads up to <paramref name="frameCount"/> frames into left/right arrays.
    /// Returns actual frames read.
    /// </summary>
    public int ReadFrames(float[] left, float[] right, int frameCount)
    {
        int samplesToRead = frameCount * 2;
        // Larger requests allocate a fresh buffer for that call only.
        var buffer = samplesToRead <= _interleavedBuffer.Length
            ? _interleavedBuffer
            : new float[samplesToRead];
        // The sample count is halved to frames; an odd trailing sample is dropped.
        int samplesRead = _sampleProvider.Read(buffer, 0, samplesToRead) / 2;

        // The left and right arrays must each hold at least the frames returned.
        for (int i = 0; i < samplesRead; i++)
        {
            left[i] = buffer[i * 2];
            right[i] = buffer[i * 2 + 1];
        }

        return samplesRead;
    }

    public void Dispose()
    {
        _reader.Dispose();
    }
}
