using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using MonoMate.Models;

namespace MonoMate.Services;

/// <summary>
/// Analyzes audio files using streaming reads.
/// Handles both true stereo files and split stereo pairs.
/// </summary>
public sealed class AudioAnalyzerService
{
    private const int ChunkSize = 1_000_000;

    /// <summary>
    /// Analyze a stereo file (true stereo interleaved).
    /// </summary>
    public async Task<ScanResult> AnalyzeAsync(string filePath, CancellationToken ct = default)
    {
        // Timing starts before reading file info, so the reported elapsed time includes header
        // parsing and every detection pass.
        var sw = Stopwatch.StartNew();
        var fileInfo = AudioFileInfo.FromFile(filePath);

        // Non-stereo files skip all channel checks and return a result with every flag cleared and
        // no silent status.
        if (!fileInfo.IsStereo)
        {
            return new ScanResult(fileInfo, false, false, null, null, false, SilentChannelStatus.None, sw.Elapsed);
        }

        using var source = new StereoFileSource(filePath);
        return await AnalyzeChannelsAsync(fileInfo, source, sw, ct);
    }

    /// <summary>
    /// Analyze a split stereo pair (separate left and right mono files).
    /// </summary>
    public async Task<ScanResult> AnalyzeSplitStereoPairAsync(string leftPath, string rightPath, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        var fileInfo = AudioFileInfo.FromSplitStereoPair(leftPath, rightPath);

        using var source = new SplitMonoSource(leftPath, rightPath);
        return await AnalyzeChannelsAsync(fileInfo, source, sw, ct);
    }

    /// <summary>
    /// Core analysis logic shared by both file types.
    /// </summary>
    private async Task<ScanResult> AnalyzeChannelsAsync(AudioFileInfo fileInfo, IAudioSource source, Stopwatch sw, CancellationToken ct)
    {
        // Check for silent channels first
        var silentStatus = await Task.Run(() => DetectSilentChannels(source, ct), ct);
        // Detection runs in a fixed order and stops at the first match, so a silent channel is
        // never also reported as dual mono or panned.
        if (silentStatus != SilentChannelStatus.None)
        {
            return new ScanResult(fileInfo, false, false, null, null, false, silentStatus, sw.Elapsed);
        }

        // Try dual mono detection
        source.Seek(0);
        if (await Task.Run(() => DetectDualMono(source, ct), ct))
        {
            return new ScanResult(fileInfo, true, false, null, null, false, SilentChannelStatus.None, sw.Elapsed);
        }

        // Try panned mono detection
        source.Seek(0);
        var (isPannedMono, pannedSide, panningAmount) = await Task.Run(() => DetectPannedMono(source, ct), ct);
        if (isPannedMono)
        {
            return new ScanResult(fileInfo, false, true, pannedSide, panningAmount, false, SilentChannelStatus.None, sw.Elapsed);
        }

        // Try phase-inverted detection
        source.Seek(0);
        var isPhaseInverted = await Task.Run(() => DetectPhaseInversion(source, ct), ct);

        return new ScanResult(fileInfo, false, false, null, null, isPhaseInverted, SilentChannelStatus.None, sw.Elapsed);
    }

    /// <summary>
    /// Detect if either channel contains only silence.
    /// A channel is considered silent if all samples are exactly zero.
    /// </summary>
    private SilentChannelStatus DetectSilentChannels(IAudioSource source, CancellationToken ct)
    {
        var bufferL = new float[ChunkSize];
        var bufferR = new float[ChunkSize];
        bool leftHasAudio = false;
        bool rightHasAudio = false;
        long totalFrames = source.TotalFrames;
        long framesProcessed = 0;

        // A source reporting zero frames skips the loop and is classified as silent on both sides.
        while (totalFrames > 0)
        {
            ct.ThrowIfCancellationRequested();

            // Early exit if both channels are known to be non-silent
            if (leftHasAudio && rightHasAudio) return SilentChannelStatus.None;

            int framesToRead = (int)Math.Min(ChunkSize, totalFrames);
            source.Seek(framesProcessed);
            int read = source.ReadFrames(bufferL, bufferR, framesToRead);

            // A short read ends the scan early, and whatever has not been seen by then counts as
            // silent.
            if (read == 0) break;

            // Check left channel if not already known non-silent
            if (!leftHasAudio && !IsChannelSilent(bufferL.AsSpan(0, read)))
            {
                leftHasAudio = true;
            }

            // Check right channel if not already known non-silent
            if (!rightHasAudio && !IsChannelSilent(bufferR.AsSpan(0, read)))
            {
                rightHasAudio = true;
            }

            framesProcessed += read;
            totalFrames -= read;
        }

        // Determine result based on what we found
        if (!leftHasAudio && !rightHasAudio) return SilentChannelStatus.Both;
        if (!rightHasAudio) return SilentChannelStatus.Right;
        if (!leftHasAudio) return SilentChannelStatus.Left;
        return SilentChannelStatus.None;
    }

    /// <summary>
    /// Check if a channel buffer is completely silent (all zeros).
    /// </summary>
    private static bool IsChannelSilent(ReadOnlySpan<float> samples)
    {
        // The vector width depends on the hardware, so the scalar loop below handles the tail of
        // each chunk.
        int vectorSize = Vector<float>.Count;
        int i = 0;

        // Check vectorized portion
        for (; i + vectorSize <= samples.Length; i += vectorSize)
        {
            var vec = new Vector<float>(samples.Slice(i, vectorSize));
            // Negative zero compares equal to zero here, so it counts as silence, unlike the byte
            // comparison used for dual mono.
            if (vec != Vector<float>.Zero)
                return false;
        }

        // Check scalar remainder
        for (; i < samples.Length; i++)
        {
            if (samples[i] != 0f)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Detect if left and right channels are identical (dual mono).
    /// </summary>
    private bool DetectDualMono(IAudioSource source, CancellationToken ct)
    {
        var bufferL = new float[ChunkSize];
        var bufferR = new float[ChunkSize];
        long totalFrames = source.TotalFrames;
        long framesProcessed = 0;

        while (totalFrames > 0)
        {
            ct.ThrowIfCancellationRequested();

            int framesToRead = (int)Math.Min(ChunkSize, totalFrames);
            source.Seek(framesProcessed);
            int read = source.ReadFrames(bufferL, bufferR, framesToRead);

            if (read == 0) break;

            // Comparing raw bytes needs bit-identical samples: 0.0 and -0.0 differ, and matching
            // NaN payloads compare equal.
            var bytesL = MemoryMarshal.AsBytes(bufferL.AsSpan(0, read));
            var bytesR = MemoryMarshal.AsBytes(bufferR.AsSpan(0, read));
            if (!bytesL.SequenceEqual(bytesR))
                return false;

            framesProcessed += read;
            totalFrames -= read;
        }

        return true;
    }

    /// <summary>
    /// Detect if both channels carry the same signal at different levels (panned mono).
    /// </summary>
    private (bool isPannedMono, ChannelSelection? side, int? panningAmount) DetectPannedMono(
        IAudioSource source, CancellationToken ct, float threshold = 0.99f)
    {
        // Sources with fewer than 1000 frames are never reported as panned.
        if (source.TotalFrames < 1000) // Need reasonable amount of samples
            return (false, null, null);

        // Sums are kept in double because the float samples of long files would lose precision in
        // the running totals.
        double sumL = 0, sumR = 0, sumLL = 0, sumRR = 0, sumLR = 0;
        long count = 0;
        var bufferL = new float[ChunkSize];
        var bufferR = new float[ChunkSize];
        long totalFrames = source.TotalFrames;
        long framesProcessed = 0;

        while (totalFrames > 0)
        {
            ct.ThrowIfCancellationRequested();

            int framesToRead = (int)Math.Min(ChunkSize, totalFrames);
            source.Seek(framesProcessed);
            int read = source.ReadFrames(bufferL, bufferR, framesToRead);

            if (read == 0) break;

            for (int i = 0; i < read; i++)
            {
                double l = bufferL[i];
                double r = bufferR[i];
                sumL += l;
                sumR += r;
                sumLL += l * l;
                sumRR += r * r;
                sumLR += l * r;
            }

            count += read;
            framesProcessed += read;
            totalFrames -= read;
        }

        if (count == 0)
            return (false, null, null);

        // Calculate Pearson correlation coefficient
        double meanL = sumL / count;
        double meanR = sumR / count;
        // Population variance is taken as E[x²] minus the squared mean, which is why only the five
        // sums are needed.
        double varL = sumLL / count - meanL * meanL;
        double varR = sumRR / count - meanR * meanR;
        double covLR = sumLR / count - meanL * meanR;

        // Avoid division by zero if one channel is constant
        double denominator = Math.Sqrt(varL * varR);

        // When a channel's variance is near zero the correlation cannot be defined, so panning is
        // not reported.
        if (denominator <= 1e-10) // One or both channels are essentially silent
        {
            // Can't determine correlation if one channel is silent
            // Let other checks (silent channel) handle this case
            return (false, null, null);
        }

        double correlation = covLR / denominator;

        // If channels are highly correlated (same signal at different levels)
        if ((float)correlation >= threshold)
        {
            double sqrtVarL = Math.Sqrt(varL);
            double sqrtVarR = Math.Sqrt(varR);
            // The louder channel is taken as the side the signal is panned towards, and Left wins
            // a tie.
            var side = sqrtVarL >= sqrtVarR ? ChannelSelection.Left : ChannelSelection.Right;

            // Calculate panning amount: 100% - (other channel amplitude / source channel amplitude * 100%)
            double maxSqrtVar = Math.Max(sqrtVarL, sqrtVarR);
            double minSqrtVar = Math.Min(sqrtVarL, sqrtVarR);
            // Example: standard deviations 0.5 and 0.2 give round((1 - 0.4) × 100) = 60; the floor
            // of 1 keeps a match from ever reporting 0.
            int panningAmount = maxSqrtVar > 1e-10
                ? Math.Max(1, (int)Math.Round((1.0 - (minSqrtVar / maxSqrtVar)) * 100))
                : 1;

            return (true, side, panningAmount);
        }

        return (false, null, null);
    }

    /// <summary>
    /// Detect if left and right channels are phase-inverted (L = -R).
    /// </summary>
    private bool DetectPhaseInversion(IAudioSource source, CancellationToken ct)
    {
        var bufferL = new float[ChunkSize];
        var bufferR = new float[ChunkSize];
        long totalFrames = source.TotalFrames;
        long framesProcessed = 0;

        while (totalFrames > 0)
        {
            ct.ThrowIfCancellationRequested();

            int framesToRead = (int)Math.Min(ChunkSize, totalFrames);
            source.Seek(framesProcessed);
            int read = source.ReadFrames(bufferL, bufferR, framesToRead);

            if (read == 0) break;

            // Vectorized check: does L + R == 0 for every sample?
            int vectorSize = Vector<float>.Count;
            int i = 0;

            for (; i + vectorSize <= read; i += vectorSize)
            {
                // This Vector constructor reads vectorSize floats starting at index i, and the
                // loop bound keeps that inside the read count.
                var vl = new Vector<float>(bufferL, i);
                var vr = new Vector<float>(bufferR, i);
                var sum = vl + vr;

                // Not phase inverted - found non-zero sum
                if (sum != Vector<float>.Zero)
                    return false;
            }

            // Scalar remainder
            for (; i < read; i++)
            {
                // Exact float equality is used, so any dither or rounding difference between the
                // channels counts as not inverted.
                if (bufferL[i] + bufferR[i] != 0f)
                    return false;
            }

            framesProcessed += read;
            totalFrames -= read;
        }

        return true;
    }

    /// <summary>
    /// Analyze multiple files with parallel processing.
    /// </summary>
    public async Task<List<ScanResult>> AnalyzeFilesAsync(
        IReadOnlyList<string> filePaths,
        int maxConcurrent = 4,
        IProgress<(int completed, int total, string currentFile)>? progress = null,
        CancellationToken ct = default)
    {
        // Results are added as tasks finish, so their order follows completion, not the input
        // list.
        var results = new List<ScanResult>();
        var semaphore = new SemaphoreSlim(maxConcurrent);
        int completed = 0;
        int total = filePaths.Count;
        object lockObj = new();

        var tasks = filePaths.Select(async path =>
        {
            // Cancellation while waiting here throws before the try, so Release in finally never
            // runs for a slot that was not taken.
            await semaphore.WaitAsync(ct);
            try
            {
                ct.ThrowIfCancellationRequested();
                var result = await AnalyzeAsync(path, ct);

                // The lock makes adding and reporting atomic, so the completed value reported
                // always matches the result just added.
                lock (lockObj)
                {
                    results.Add(result);
                    Interlocked.Increment(ref completed);
                    progress?.Report((completed, total, result.FileInfo.Filename));
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation must escape the catch-all below so that WhenAll ends faulted as
                // cancelled.
                throw; // Re-throw cancellation
            }
            catch
            {
                // Skip unreadable files silently, but still count them
                Interlocked.Increment(ref completed);
            }
            finally
            {
                semaphore.Release();
            }
        });

        await Task.WhenAll(tasks);
        return results;
    }

    /// <summary>
    /// Analyze multiple split stereo pairs with parallel processing.
    /// </summary>
    public async Task<List<ScanResult>> AnalyzeSplitStereoPairsAsync(
        IReadOnlyList<(string leftPath, string rightPath)> pairs,
        int maxConcurrent = 4,
        IProgress<(int completed, int total, string currentFile)>? progress = null,
        CancellationToken ct = default)
    {
        var results = new List<ScanResult>();
        var semaphore = new SemaphoreSlim(maxConcurrent);
        int completed = 0;
        int total = pairs.Count;
        object lockObj = new();

        var tasks = pairs.Select(async pair =>
        {
            // As with single files, cancellation while waiting skips the Release below.
            await semaphore.WaitAsync(ct);
            try
            {
                ct.ThrowIfCancellationRequested();
                var result = await AnalyzeSplitStereoPairAsync(pair.leftPath, pair.rightPath, ct);

                lock (lockObj)
                {
                    results.Add(result);
                    Interlocked.Increment(ref completed);
                    progress?.Report((completed, total, result.FileInfo.Filename));
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // A failed pair is counted but produces neither a result nor a progress report.
                Interlocked.Increment(ref completed);
            }
            finally
            {
                semaphore.Release();
            }
        });

        await Task.WhenAll(tasks);
        return results;
    }
}
