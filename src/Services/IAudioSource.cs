using NAudio.Wave;

namespace MonoMate.Services;

/// <summary>
/// A stereo source read frame by frame as separate left and right float arrays.
/// </summary>
public interface IAudioSource
{
    WaveFormat Format { get; }
    long TotalFrames { get; }
    void Seek(long framePosition);

    /// <summary>
    /// Reads up to <paramref name="frameCount"/> frames and returns the frames read.
    /// </summary>
    int ReadFrames(float[] left, float[] right, int frameCount);
}
