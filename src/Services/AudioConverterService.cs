/*
 * Turns stereo WAV or AIFF audio into mono WAV output: one chosen channel, both channels as two
 * files, or one or both files of a split stereo pair that arrives as two mono files. Public entry
 * points refuse existing outputs, pick the source and channel, and run the heavy work on the
 * thread pool. A WAV with no gain is copied byte by byte for its channel. AIFF sources and
 * normalized output go through floats, with a peak scan before the write. Progress runs from 0 to
 * 1, and nested calls rescale it into halves or per-file shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MonoMate.Models;
using NAudio.Wave;

namespace MonoMate.Services;

public sealed class AudioConverterService
{
    /// <summary>
    /// Frames handled per read-write pass; every working buffer is sized from it, so a larger value
    /// means fewer passes but more memory.
    /// </summary>
    private const int ChunkSize = 1_000_000; // 1M frames ≈ 4 MB per buffer

    /// <summary>
    /// Keeps the left channel; callers that need the right one call ConvertToMonoWithChannelAsync
    /// directly.
    /// </summary>
    public Task<string> ConvertToMonoAsync(
        string sourcePath,
        string outputPath,
        float? normalizationTargetdBFS = null,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        return ConvertToMonoWithChannelAsync(sourcePath, outputPath, ChannelSelection.Left,
            normalizationTargetdBFS, progress, ct);
    }

    public async Task<string> ConvertToMonoWithChannelAsync(
        string sourcePath,
        string outputPath,
        ChannelSelection channel,
        float? normalizationTargetdBFS = null,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // Refusing here also keeps the cleanup in the catch below from deleting a file that was
        // there before the call.
        if (File.Exists(outputPath))
            throw new IOException($"Output file already exists: {Path.GetFileName(outputPath)}");

        // The lower-cased extension later decides between the byte path and the float path, so
        // '.WAV' counts as WAV.
        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();

        // Validate source is stereo and get properties
        int bitsPerSample;
        int sampleRate;
        long totalFrames;

        // Opened only to read the format and length, and closed before either conversion reopens
        // the file.
        using (var reader = OpenReader(sourcePath))
        {
            if (reader.WaveFormat.Channels != 2)
                throw new InvalidOperationException("Source file is not stereo");

            bitsPerSample = reader.WaveFormat.BitsPerSample;
            sampleRate = reader.WaveFormat.SampleRate;
            // A frame is one left-right pair: a 6,000,000-byte 24-bit stereo data chunk with
            // BlockAlign 6 gives 1,000,000 frames.
            totalFrames = reader.Length / reader.WaveFormat.BlockAlign;
        }

        // A header reporting zero bits falls back to 24, and both conversion paths receive that
        // value.
        if (bitsPerSample == 0)
            bitsPerSample = 24;

        // Find normalization gain scalar
        float? gainScalar = null;
        if (normalizationTargetdBFS.HasValue)
        {
            // The peak scan reads the whole file once before the conversion reads it again, and it
            // takes the first half of progress.
            var peak = await Task.Run(() => FindChannelPeak(sourcePath, channel, ct), ct);
            // ComputeGain returns null for a near-silent channel, so a WAV source then takes the
            // byte path even though normalization was requested.
            gainScalar = ComputeGain(peak, normalizationTargetdBFS.Value);
            progress?.Report(0.5);
        }

        // Choose conversion path
        try
        {
            // Only a WAV with no gain takes the byte path; AIFF always goes through floats. The
            // float path is told whether normalization was requested so its progress starts after
            // the 0.5 already reported.
            if (!gainScalar.HasValue && ext == ".wav")
            {
                // Bit-perfect path for WAV without normalization
                await Task.Run(() =>
                    ConvertBitPerfect(sourcePath, outputPath, channel, bitsPerSample, sampleRate, totalFrames, progress, ct), ct);
            }
            else
            {
                // Float path for AIFF or normalization
                await Task.Run(() =>
                    ConvertWithFloat(sourcePath, outputPath, channel, bitsPerSample, sampleRate, totalFrames,
                        gainScalar, normalizationTargetdBFS.HasValue, progress, ct), ct);
            }
        }
        catch
        {
            // A cancelled or failed conversion leaves no partial output to block a retry.
            File.Delete(outputPath);
            // A bare throw rethrows the same exception, so a cancellation still reaches the caller
            // as OperationCanceledException.
            throw;
        }

        // The worker has returned and disposed its writer by now, so 1.0 is reported only once the
        // file is complete.
        progress?.Report(1.0);
        return outputPath;
    }

    /// <summary>
    /// The source is converted twice, once per channel, so it is read in full twice, or four times
    /// with normalization, and each channel is normalized against its own peak.
    /// </summary>
    public async Task<(string leftOutputPath, string rightOutputPath)> SplitToTwoMonoFilesAsync(
        string sourcePath,
        string leftOutputPath,
        string rightOutputPath,
        float? normalizationTargetdBFS = null,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // Both names are checked before either conversion starts, so a clash on the right name
        // leaves no finished left file behind.
        if (File.Exists(leftOutputPath))
            throw new IOException($"Output file already exists: {Path.GetFileName(leftOutputPath)}");
        if (File.Exists(rightOutputPath))
            throw new IOException($"Output file already exists: {Path.GetFileName(rightOutputPath)}");

        // Split mode: write both L and R outputs
        var leftProgress = progress != null
            ? new Progress<double>(p => progress.Report(p * 0.5))
            : null;

        // The left conversion's own 0-to-1 progress maps onto 0 to 0.5, so its closing 1.0 shows
        // as 0.5.
        await ConvertToMonoWithChannelAsync(sourcePath, leftOutputPath, ChannelSelection.Left,
            normalizationTargetdBFS, leftProgress, ct);

        // The right half adds 0.5: a right-side report of 0.4 appears as 0.7.
        var rightProgress = progress != null
            ? new Progress<double>(p => progress.Report(0.5 + p * 0.5))
            : null;

        // If this second conversion fails, only its own output is removed; the finished left file
        // stays.
        await ConvertToMonoWithChannelAsync(sourcePath, rightOutputPath, ChannelSelection.Right,
            normalizationTargetdBFS, rightProgress, ct);

        return (leftOutputPath, rightOutputPath);
    }

    /// <summary>
    /// Produces one mono WAV from a split stereo pair by choosing one of its two files and copying
    /// or normalizing it.
    /// </summary>
    public async Task<string> ConvertSplitStereoPairAsync(
        ScanResult result,
        ChannelSelection? channel,
        AppSettings settings,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // Determine which file to convert and output path
        var leftPath = result.FileInfo.FilePath;
        // A missing paired path means the result is not a split pair, and it is rejected before
        // anything is written.
        var rightPath = result.FileInfo.PairedFilePath
            ?? throw new InvalidOperationException("Not a split stereo pair");

        // Generate output path once
        var outputPath = GenerateSplitStereoOutputPath(result, settings);
        if (File.Exists(outputPath))
            throw new IOException($"Output file already exists: {Path.GetFileName(outputPath)}");

        string sourcePath;
        // A silent side decides first: a silent left uses the right file and a silent right uses
        // the left. For any other status the requested channel applies, or the left file if none
        // was given.
        if (result.SilentChannel == SilentChannelStatus.Left)
        {
            sourcePath = rightPath;
        }
        else if (result.SilentChannel == SilentChannelStatus.Right)
        {
            sourcePath = leftPath;
        }
        else if (channel.HasValue)
        {
            sourcePath = channel == ChannelSelection.Left ? leftPath : rightPath;
        }
        else
        {
            sourcePath = leftPath; // default to LEFT
        }

        // Convert/copy the selected file
        var normTarget = settings.NormalizationEnabled ? settings.NormalizationTargetdBFS : (float?)null;
        if (normTarget.HasValue)
        {
            // NormalizeMonoFile reports 0 to 0.5 for its peak scan and 0.5 to 1 for its write.
            await Task.Run(() => NormalizeMonoFile(sourcePath, outputPath, normTarget.Value, progress, ct), ct);
        }
        else
        {
            // Without normalization the chosen mono file is copied: a WAV byte for byte, an AIFF
            // sample for sample into the WAV its output name promises.
            CopyAsWav(sourcePath, outputPath);
        }

        progress?.Report(1.0);
        return outputPath;
    }

    /// <summary>
    /// Writes both files of a split pair as separate _L and _R outputs, normalizing each against
    /// its own peak when enabled.
    /// </summary>
    public async Task<(string leftPath, string rightPath)> SplitSplitStereoPairAsync(
        ScanResult result,
        AppSettings settings,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        var leftPath = result.FileInfo.FilePath;
        var rightPath = result.FileInfo.PairedFilePath
            ?? throw new InvalidOperationException("Not a split stereo pair");

        var (leftOutput, rightOutput) = GenerateSplitStereoSplitOutputPaths(result, settings);

        // Both names are checked before either output is written.
        if (File.Exists(leftOutput))
            throw new IOException($"Output file already exists: {Path.GetFileName(leftOutput)}");
        if (File.Exists(rightOutput))
            throw new IOException($"Output file already exists: {Path.GetFileName(rightOutput)}");

        var normTarget = settings.NormalizationEnabled ? settings.NormalizationTargetdBFS : (float?)null;
        
        if (normTarget.HasValue)
        {
            // Normalize both files
            await Task.Run(() => NormalizeMonoFile(leftPath, leftOutput, normTarget.Value, 
                progress != null ? new Progress<double>(p => progress.Report(p * 0.5)) : null, ct), ct);
            // The right file starts only after the left one has finished; a failure here keeps the
            // finished left output.
            await Task.Run(() => NormalizeMonoFile(rightPath, rightOutput, normTarget.Value, 
                progress != null ? new Progress<double>(p => progress.Report(0.5 + p * 0.5)) : null, ct), ct);
        }
        else
        {
            // Just copy both files
            CopyAsWav(leftPath, leftOutput);
            // Copying gives no progress of its own, so the halfway mark is reported between the
            // two copies.
            progress?.Report(0.5);
            CopyAsWav(rightPath, rightOutput);
        }

        progress?.Report(1.0);
        return (leftOutput, rightOutput);
    }

    /// <summary>
    /// Converts the scanned files one at a time, in order, and returns their output paths in the
    /// same order.
    /// </summary>
    public async Task<List<string>> ConvertFilesAsync(
        IReadOnlyList<ScanResult> scanResults,
        AppSettings settings,
        IProgress<(int current, int total, string filename, double percent)>? progress = null,
        CancellationToken ct = default)
    {
        var normTarget = settings.NormalizationEnabled ? settings.NormalizationTargetdBFS : (float?)null;
        var outputPaths = new List<string>();
        var total = scanResults.Count;

        for (int i = 0; i < scanResults.Count; i++)
        {
            // Checked between files so a cancellation stops the batch before the next file starts;
            // the conversion itself also checks once per chunk.
            ct.ThrowIfCancellationRequested();

            var result = scanResults[i];
            var outputPath = GenerateOutputPath(result.FileInfo.FilePath, settings);

            // A for loop shares one index variable across iterations, so each progress callback
            // captures its own copy of the file's position.
            var idx = i;
            var fileProgress = progress != null
                ? new Progress<double>(p =>
                {
                    // With 4 files and the second (idx 1) halfway done, (1 + 0.5) / 4 = 0.375, and
                    // current is reported 1-based as 2.
                    var overallPercent = (idx + p) / total;
                    progress.Report((idx + 1, total, result.FileInfo.Filename, overallPercent));
                })
                : null;

            // ConvertToMonoAsync keeps the left channel, so each file here yields its left side;
            // an exception ends the batch, and outputs already written stay on disk.
            await ConvertToMonoAsync(result.FileInfo.FilePath, outputPath, normTarget, fileProgress, ct);
            outputPaths.Add(outputPath);
        }

        return outputPaths;
    }

    /// <summary>
    /// Builds the name next to the source: with suffix '_mono', 'take.aif' becomes 'take_mono.wav',
    /// while 'take.WAV' becomes 'take_mono.WAV' because other extensions are kept as they are.
    /// </summary>
    public static string GenerateOutputPath(string sourcePath, AppSettings settings)
    {
        var dir = Path.GetDirectoryName(sourcePath) ?? ".";
        var name = Path.GetFileNameWithoutExtension(sourcePath);
        var ext = Path.GetExtension(sourcePath);

        // Always output WAV; redirect AIFF/AIF to .wav
        if (ext.Equals(".aiff", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".aif", StringComparison.OrdinalIgnoreCase))
            ext = ".wav";

        return Path.Combine(dir, name + settings.NamingSuffix + ext);
    }

    /// <summary>
    /// Same naming with '_L' and '_R' after the suffix: 'take.aiff' with suffix '_mono' gives
    /// 'take_mono_L.wav' and 'take_mono_R.wav'.
    /// </summary>
    public static (string leftPath, string rightPath) GenerateSplitOutputPaths(string sourcePath, AppSettings settings)
    {
        var dir = Path.GetDirectoryName(sourcePath) ?? ".";
        var name = Path.GetFileNameWithoutExtension(sourcePath);
        var ext = Path.GetExtension(sourcePath);

        if (ext.Equals(".aiff", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".aif", StringComparison.OrdinalIgnoreCase))
            ext = ".wav";

        var leftPath = Path.Combine(dir, name + settings.NamingSuffix + "_L" + ext);
        var rightPath = Path.Combine(dir, name + settings.NamingSuffix + "_R" + ext);
        return (leftPath, rightPath);
    }

    /// <summary>
    /// Directory and extension come from FilePath, but the base name comes from Filename with its
    /// extension stripped.
    /// </summary>
    public static string GenerateSplitStereoOutputPath(ScanResult result, AppSettings settings)
    {
        var sourcePath = result.FileInfo.FilePath;
        var dir = Path.GetDirectoryName(sourcePath) ?? ".";
        var ext = Path.GetExtension(sourcePath);
        var name = Path.GetFileNameWithoutExtension(result.FileInfo.Filename);

        if (ext.Equals(".aiff", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".aif", StringComparison.OrdinalIgnoreCase))
            ext = ".wav";

        return Path.Combine(dir, name + settings.NamingSuffix + ext);
    }

    /// <summary>
    /// Split-pair naming with '_L' and '_R', taking the base name from Filename as
    /// GenerateSplitStereoOutputPath does.
    /// </summary>
    public static (string leftPath, string rightPath) GenerateSplitStereoSplitOutputPaths(ScanResult result, AppSettings settings)
    {
        var sourcePath = result.FileInfo.FilePath;
        var dir = Path.GetDirectoryName(sourcePath) ?? ".";
        var ext = Path.GetExtension(sourcePath);
        var name = Path.GetFileNameWithoutExtension(result.FileInfo.Filename);

        if (ext.Equals(".aiff", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".aif", StringComparison.OrdinalIgnoreCase))
            ext = ".wav";

        var leftPath = Path.Combine(dir, name + settings.NamingSuffix + "_L" + ext);
        var rightPath = Path.Combine(dir, name + settings.NamingSuffix + "_R" + ext);
        return (leftPath, rightPath);
    }

    // ── Private methods ──────────────────────────────────────────────

    /// <summary>
    /// Bit-perfect path: read raw bytes, extract channel bytes, write directly.
    /// No float conversion — preserves every bit of the original audio.
    /// </summary>
    private void ConvertBitPerfect(
        string sourcePath,
        string outputPath,
        ChannelSelection channel,
        int bitsPerSample,
        int sampleRate,
        long totalFrames,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        // Sizes in bytes: 24-bit audio gives 3 per sample and 6 per stereo frame, and 16-bit gives
        // 2 and 4.
        int bytesPerSample = bitsPerSample / 8;
        int bytesPerStereoFrame = bytesPerSample * 2;

        var monoFormat = new WaveFormat(sampleRate, bitsPerSample, 1);

        using var reader = new WaveFileReader(sourcePath);
        // Float sample bytes are copied as they are, so they keep a float header.
        if (reader.WaveFormat.Encoding == WaveFormatEncoding.IeeeFloat)
            monoFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
        using var writer = new WaveFileWriter(outputPath, monoFormat);

        // Buffers hold one chunk but never more than the whole file, so a short file gets small
        // buffers.
        var readBuffer = new byte[Math.Min(ChunkSize, (int)totalFrames) * bytesPerStereoFrame];
        var writeBuffer = new byte[Math.Min(ChunkSize, (int)totalFrames) * bytesPerSample];

        long framesProcessed = 0;
        // In each interleaved frame the left sample comes first, and the right one starts one
        // sample in, at byte 3 for 24-bit audio.
        int channelOffset = channel == ChannelSelection.Left ? 0 : bytesPerSample;

        while (framesProcessed < totalFrames)
        {
            ct.ThrowIfCancellationRequested();

            int framesToRead = (int)Math.Min(ChunkSize, totalFrames - framesProcessed);
            int bytesToRead = framesToRead * bytesPerStereoFrame;
            // Dividing the byte count by the stereo frame size counts whole frames only.
            int bytesRead = reader.Read(readBuffer, 0, bytesToRead);
            int framesRead = bytesRead / bytesPerStereoFrame;

            // Stops early if the file ends before the header's data length.
            if (framesRead == 0)
                break;

            for (int i = 0; i < framesRead; i++)
            {
                // For the right channel at 24 bits, frame 2 copies source bytes 15 to 17 into
                // output bytes 6 to 8.
                Buffer.BlockCopy(readBuffer, i * bytesPerStereoFrame + channelOffset,
                                 writeBuffer, i * bytesPerSample, bytesPerSample);
            }

            writer.Write(writeBuffer, 0, framesRead * bytesPerSample);

            framesProcessed += framesRead;
            // A fraction of the frame count taken from the header, from 0 up to 1.
            progress?.Report((double)framesProcessed / totalFrames);
        }
    }

    /// <summary>
    /// Float path: read as float, select channel, optionally apply gain, write as original bit depth.
    /// Used for AIFF and normalization.
    /// </summary>
    private void ConvertWithFloat(
        string sourcePath,
        string outputPath,
        ChannelSelection channel,
        int bitsPerSample,
        int sampleRate,
        long totalFrames,
        float? gainScalar,
        bool hasNormalization,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        // The output keeps the source's rate and bit depth as integer PCM, whatever the source
        // encoding was.
        var monoFormat = new WaveFormat(sampleRate, bitsPerSample, 1);

        using var source = new StereoFileSource(sourcePath);

        using var writer = new WaveFileWriter(outputPath, monoFormat);

        int bytesPerSample = bitsPerSample / 8;
        // A zero bit depth is sized as three bytes, matching the 24-bit branch that WriteSamples
        // uses for it.
        if (bytesPerSample == 0) bytesPerSample = 3;

        var leftBuffer = new float[ChunkSize];
        var rightBuffer = new float[ChunkSize];
        var outputBuffer = new byte[ChunkSize * bytesPerSample];

        long framesProcessed = 0;

        while (framesProcessed < totalFrames)
        {
            ct.ThrowIfCancellationRequested();

            int framesToRead = (int)Math.Min(ChunkSize, totalFrames - framesProcessed);
            int framesRead = source.ReadFrames(leftBuffer, rightBuffer, framesToRead);

            if (framesRead == 0)
                break;

            // Gain scales the selected array in place, and the next read overwrites it.
            var selected = channel == ChannelSelection.Left ? leftBuffer : rightBuffer;

            if (gainScalar != null)
            {
                float gain = gainScalar.Value;
                for (int i = 0; i < framesRead; i++)
                    selected[i] *= gain;
            }

            WriteSamples(writer, selected, framesRead, bitsPerSample, outputBuffer);

            framesProcessed += framesRead;

            // With normalization the peak scan took the first half, so halfway through the write
            // reports 0.5 + 0.25 = 0.75; without it, halfway reports 0.5.
            double scanWeight = hasNormalization ? 0.5 : 0.0;
            double writeWeight = hasNormalization ? 0.5 : 1.0;
            var writeProgress = (double)framesProcessed / totalFrames * writeWeight;
            progress?.Report(scanWeight + writeProgress);
        }
    }

    /// <summary>
    /// Encodes floats as little-endian signed integers at the given depth into the reused buffer,
    /// then writes them in one call.
    /// </summary>
    private static void WriteSamples(WaveFileWriter writer, float[] samples, int count, int bitsPerSample, byte[] buffer)
    {
        int pos = 0;
        for (int i = 0; i < count; i++)
        {
            // Clamping first stops boosted samples from wrapping around: 1.3 is written as full
            // scale.
            float sample = Math.Clamp(samples[i], -1.0f, 1.0f);

            // 16 and 32 bits have their own branches; every other depth, including 24, takes the
            // three-byte branch.
            switch (bitsPerSample)
            {
                case 16:
                    // Scaled by 32767, so -1.0 becomes -32767 and 1.0 becomes 32767.
                    var s16 = (short)Math.Round(sample * 32767f);
                    buffer[pos++] = (byte)(s16 & 0xFF);
                    buffer[pos++] = (byte)((s16 >> 8) & 0xFF);
                    break;

                case 24:
                default:
                    // -1.0 becomes -8388607, whose low three bytes 0x01, 0x00, 0x80 are written
                    // least significant first.
                    var s24 = (int)Math.Round(sample * 8388607f);
                    s24 = Math.Clamp(s24, -8388608, 8388607);

                    buffer[pos++] = (byte)(s24 & 0xFF);
                    buffer[pos++] = (byte)((s24 >> 8) & 0xFF);
                    buffer[pos++] = (byte)((s24 >> 16) & 0xFF);
                    break;

                case 32:
                    // Worked in double because 2147483647 has no exact float value.
                    var i32 = (int)Math.Clamp(
                        Math.Round(sample * 2147483647.0),
                        int.MinValue, int.MaxValue);

                    buffer[pos++] = (byte)(i32 & 0xFF);
                    buffer[pos++] = (byte)((i32 >> 8) & 0xFF);
                    buffer[pos++] = (byte)((i32 >> 16) & 0xFF);
                    buffer[pos++] = (byte)((i32 >> 24) & 0xFF);
                    break;
            }
        }

        writer.Write(buffer, 0, pos);
    }

    /// <summary>
    /// Returns the largest absolute sample of one channel, where 1.0 is full scale; an empty file
    /// gives 0.
    /// </summary>
    private float FindChannelPeak(string sourcePath, ChannelSelection channel, CancellationToken ct)
    {
        using var source = new StereoFileSource(sourcePath);

        var leftBuffer = new float[ChunkSize];
        var rightBuffer = new float[ChunkSize];
        float peak = 0f;

        long remaining = source.TotalFrames;
        while (remaining > 0)
        {
            ct.ThrowIfCancellationRequested();

            int toRead = (int)Math.Min(ChunkSize, remaining);
            int read = source.ReadFrames(leftBuffer, rightBuffer, toRead);
            if (read == 0) break;

            var buf = channel == ChannelSelection.Left ? leftBuffer : rightBuffer;
            for (int i = 0; i < read; i++)
            {
                float abs = Math.Abs(buf[i]);
                if (abs > peak) peak = abs;
            }

            remaining -= read;
        }

        return peak;
    }

    /// <summary>
    /// Normalizes a single file into a new WAV by opening it three times: once for its format, once
    /// to scan its peak and once to write.
    /// </summary>
    private void NormalizeMonoFile(
        string sourcePath,
        string outputPath,
        float targetdBFS,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        // Get properties
        int bitsPerSample, sampleRate;
        long totalFrames;

        using (var reader = OpenReader(sourcePath))
        {
            bitsPerSample = reader.WaveFormat.BitsPerSample;
            sampleRate = reader.WaveFormat.SampleRate;
            totalFrames = reader.Length / reader.WaveFormat.BlockAlign;
        }

        // Find peak using sample provider
        float peak = 0f;
        using (var reader = OpenReader(sourcePath))
        {
            var sampleProvider = reader.ToSampleProvider();
            var buffer = new float[ChunkSize];
            long framesProcessed = 0;

            while (framesProcessed < totalFrames)
            {
                ct.ThrowIfCancellationRequested();

                int toRead = (int)Math.Min(ChunkSize, totalFrames - framesProcessed);
                // Each float is one sample, so for a mono source the count read equals the frames
                // read.
                int read = sampleProvider.Read(buffer, 0, toRead);
                if (read == 0) break;

                for (int i = 0; i < read; i++)
                {
                    float abs = Math.Abs(buffer[i]);
                    if (abs > peak) peak = abs;
                }

                framesProcessed += read;
            }
        }

        progress?.Report(0.5);

        // A peak at or below 0.001 gives no gain, so the samples are only re-encoded.
        var gainScalar = ComputeGain(peak, targetdBFS);
        var monoFormat = new WaveFormat(sampleRate, bitsPerSample, 1);

        try
        {
            using (var reader = OpenReader(sourcePath))
            {
                var sampleProvider = reader.ToSampleProvider();
                using var writer = new WaveFileWriter(outputPath, monoFormat);

                int bytesPerSample = bitsPerSample / 8;
                if (bytesPerSample == 0) bytesPerSample = 3;

                var buffer = new float[ChunkSize];
                var outputBuffer = new byte[ChunkSize * bytesPerSample];
                long framesProcessed = 0;

                while (framesProcessed < totalFrames)
                {
                    ct.ThrowIfCancellationRequested();

                    int toRead = (int)Math.Min(ChunkSize, totalFrames - framesProcessed);
                    int read = sampleProvider.Read(buffer, 0, toRead);
                    if (read == 0) break;

                    if (gainScalar != null)
                    {
                        float gain = gainScalar.Value;
                        for (int i = 0; i < read; i++)
                            buffer[i] *= gain;
                    }

                    WriteSamples(writer, buffer, read, bitsPerSample, outputBuffer);
                    framesProcessed += read;
                    progress?.Report(0.5 + (double)framesProcessed / totalFrames * 0.5);
                }
            }
        }
        catch
        {
            // A cancelled or failed write leaves no partial output to block a retry.
            File.Delete(outputPath);
            throw;
        }
    }

    /// <summary>
    /// Turns a dBFS target into a linear gain: -1 dBFS is 10^(-1/20) ≈ 0.891, so a peak of 0.5
    /// needs about 1.78. Peaks at or below 0.001, about -60 dBFS, return null so near-silence is
    /// not amplified.
    /// </summary>
    private static float? ComputeGain(float peak, float targetdBFS)
    {
        if (peak <= 0.001f)
            return null;

        var targetLinear = MathF.Pow(10f, targetdBFS / 20f);
        return targetLinear / peak;
    }

    /// <summary>
    /// Outputs are always WAV, so an AIFF source is rewritten as WAV with the same samples.
    /// </summary>
    private static void CopyAsWav(string sourcePath, string outputPath)
    {
        // A source that is not AIFF by extension is copied as it is; File.Copy without an
        // overwrite flag throws if the destination already exists.
        var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (ext is not (".aiff" or ".aif"))
        {
            File.Copy(sourcePath, outputPath);
            return;
        }

        using var reader = OpenReader(sourcePath);
        // Whatever the AIFF reader decodes is written into a WAV container.
        WaveFileWriter.CreateWaveFile(outputPath, reader);
    }

    /// <summary>
    /// The reader is chosen by extension alone; any extension other than .aiff or .aif is opened as
    /// WAV.
    /// </summary>
    private static WaveStream OpenReader(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext is ".aiff" or ".aif"
            ? new AiffFileReader(filePath)
            : new WaveFileReader(filePath);
    }
}
