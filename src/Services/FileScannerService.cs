namespace MonoMate.Services;

/// <summary>
/// Finds the WAV and AIFF files of a folder and pairs split stereo files.
/// </summary>
public sealed class FileScannerService
{
    /// <summary>
    /// Only the folder's own files are listed, not its subfolders, so the backup folder that a
    /// conversion creates inside it is not scanned again.
    /// </summary>
    public Task<List<string>> ScanDirectoryAsync(
        string folder,
        IProgress<(int count, string currentFile)>? progress = null,
        CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            var files = new List<string>();
            foreach (var path in Directory.EnumerateFiles(folder))
            {
                ct.ThrowIfCancellationRequested();
                if (!IsSupportedAudioFile(path)) continue;
                files.Add(path);
                progress?.Report((files.Count, path));
            }
            return files;
        }, ct);
    }

    public static bool IsSupportedAudioFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".wav" or ".aif" or ".aiff";
    }

    /// <summary>
    /// Pairs &lt;name&gt;.L.&lt;ext&gt; with &lt;name&gt;.R.&lt;ext&gt; in the same folder, ignoring case; every
    /// other file stays unpaired.
    /// </summary>
    public static (List<string> Unpaired, List<(string leftPath, string rightPath)> Pairs) PairSplitStereoFiles(
        IReadOnlyList<string> files)
    {
        var byPath = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
        var paired = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var pairs = new List<(string leftPath, string rightPath)>();
        foreach (var left in files)
        {
            var ext = Path.GetExtension(left);
            var stem = left[..^ext.Length];
            if (!stem.EndsWith(".L", StringComparison.OrdinalIgnoreCase) || paired.Contains(left)) continue;
            if (byPath.TryGetValue(stem[..^2] + ".R" + ext, out var right))
            {
                pairs.Add((left, right));
                paired.Add(left);
                paired.Add(right);
            }
        }

        var unpaired = files.Where(f => !paired.Contains(f)).ToList();
        return (unpaired, pairs);
    }
}
