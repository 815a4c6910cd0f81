/*
 * Wraps a WAV reader to read raw frame bytes, jump to a frame and report the frame count and
 * sizes; seeking works in whole frames through the block alignment.
 */
using System;
using NAudio.Wave;

namespace MonoMate.Services;

/// <summary>
/// Reads raw PCM bytes from a WAV file.
/// </summary>
public sealed class RawWaveReader : IDisposable
{
    private readonly WaveFileReader _reader;

    public WaveFormat Format => _reader.WaveFormat;
    public long TotalFrames { get; }
    public int BytesPerSample => _reader.WaveFormat.BitsPerSample / 8;
    public int BytesPerFrame => _reader.WaveFormat.BlockAlign;

    public RawWaveReader(string filePath)
    {
        _reader = new WaveFileReader(filePath);
        TotalFrames = _reader.SampleCount;
    }

    public void Seek(long framePosition)
    {
        // Frame 100 of 24-bit stereo, BlockAlign 6, lands at byte 600 of the data.
        _reader.Position = framePosition * BytesPerFrame;
    }

    public int ReadBytes(byte[] buffer, int offset, int count)
    {
        return _reader.Read(buffer, offset, count);
    }

    public void Dispose()
    {
        _reader.Dispose();
    }
}
