using NAudio.Wave;

namespace MonoMate.Models;

/// <summary>
/// Header facts of one scanned file, or of a split stereo pair read as one stereo source.
/// </summary>
public sealed class AudioFileInfo
{
    public string FilePath { get; init; } = "";

    /// <summary>
    /// The right file of a split stereo pair; null for a single file.
    /// </summary>
    public string? PairedFilePath { get; init; }

    public string Filename { get; init; } = "";
    public bool IsStereo { get; init; }
    public long FileSize { get; init; }

    /// <summary>
    /// Reads the header; the format is chosen by extension, as the services open the file.
    /// </summary>
    public static AudioFileInfo FromFile(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        using WaveStream reader = ext is ".aiff" or ".aif"
            ? new AiffFileReader(filePath)
            : new WaveFileReader(filePath);

        return new AudioFileInfo
        {
            FilePath = filePath,
            Filename = Path.GetFileName(filePath),
            IsStereo = reader.WaveFormat.Channels == 2,
            FileSize = new FileInfo(filePath).Length
        };
    }

    /// <summary>
    /// The pair is named after the left file without its channel marker: Kick.L.wav gives Kick.wav.
    /// </summary>
    public static AudioFileInfo FromSplitStereoPair(string leftPath, string rightPath)
    {
        var ext = Path.GetExtension(leftPath);
        var name = Path.GetFileNameWithoutExtension(leftPath);
        if (name.EndsWith(".L", StringComparison.OrdinalIgnoreCase))
            name = name[..^2];

        return new AudioFileInfo
        {
            FilePath = leftPath,
            PairedFilePath = rightPath,
            Filename = name + ext,
            IsStereo = true,
            FileSize = new FileInfo(leftPath).Length + new FileInfo(rightPath).Length
        };
    }
}
