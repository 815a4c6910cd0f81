namespace MonoMate.Models;

/// <summary>
/// What the analyser found in one file or split stereo pair.
/// </summary>
public sealed class ScanResult
{
    public Guid Id { get; } = Guid.NewGuid();
    public AudioFileInfo FileInfo { get; }
    public bool IsDualMono { get; }
    public bool IsPannedMono { get; }
    public ChannelSelection? PannedMonoLouderChannel { get; }
    public int? PanningAmount { get; }
    public bool IsPhaseInverted { get; }
    public SilentChannelStatus SilentChannel { get; }
    public TimeSpan AnalysisTime { get; }

    public ScanResult(
        AudioFileInfo fileInfo,
        bool isDualMono,
        bool isPannedMono,
        ChannelSelection? pannedMonoLouderChannel,
        int? panningAmount,
        bool isPhaseInverted,
        SilentChannelStatus silentChannel,
        TimeSpan analysisTime)
    {
        FileInfo = fileInfo;
        IsDualMono = isDualMono;
        IsPannedMono = isPannedMono;
        PannedMonoLouderChannel = pannedMonoLouderChannel;
        PanningAmount = panningAmount;
        IsPhaseInverted = isPhaseInverted;
        SilentChannel = silentChannel;
        AnalysisTime = analysisTime;
    }

    public bool IsSplitStereoPair => FileInfo.PairedFilePath != null;

    /// <summary>
    /// Mono files, files with no audio and true stereo files are never converted.
    /// </summary>
    public bool CanConvert =>
        IsDualMono || IsPannedMono || IsPhaseInverted ||
        SilentChannel is SilentChannelStatus.Left or SilentChannelStatus.Right;

    /// <summary>
    /// Converting keeps one of two channels, so half the size is freed.
    /// </summary>
    public long PotentialSavings => CanConvert ? FileInfo.FileSize / 2 : 0;

    /// <summary>
    /// Checked in the same order as the status badge picks its colour.
    /// </summary>
    public string StatusDescription => this switch
    {
        { FileInfo.IsStereo: false } => "Mono",
        { SilentChannel: SilentChannelStatus.Both } => "No audio content",
        { SilentChannel: SilentChannelStatus.Left } => "Silent left channel",
        { SilentChannel: SilentChannelStatus.Right } => "Silent right channel",
        { IsPhaseInverted: true } => "Phase inverted",
        { IsDualMono: true } => "Dual mono",
        { IsPannedMono: true } => $"Panned mono ({PannedMonoLouderChannel} {PanningAmount}%)",
        _ => "True stereo"
    };
}
