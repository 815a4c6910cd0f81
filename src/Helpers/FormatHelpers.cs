namespace MonoMate.Helpers;

public static class FormatHelpers
{
    /// <summary>
    /// Short size text in 1024 steps: 512 bytes, 1.5 KB, 3.2 MB, 1.1 GB.
    /// </summary>
    public static string FormatFileSize(long bytes)
    {
        const double kb = 1024, mb = kb * 1024, gb = mb * 1024;
        return bytes switch
        {
            < 1024 => $"{bytes} bytes",
            < 1024 * 1024 => $"{bytes / kb:0.0} KB",
            < 1024 * 1024 * 1024 => $"{bytes / mb:0.0} MB",
            _ => $"{bytes / gb:0.0} GB"
        };
    }
}
