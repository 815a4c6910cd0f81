/*
 * Named states and choices shared by scan results, conversion options and settings; a stereo file
 * whose SilentChannelStatus is Both has no audio and is never converted.
 */
namespace MonoMate.Models;

public enum SilentChannelStatus
{
    None,
    Left,
    Right,
    Both
}

public enum ChannelSelection
{
    Left,
    Right
}

public enum PhaseFixOption
{
    UseLeft,
    UseRight,
    SplitToTwo
}

public enum ScanStateKind
{
    Idle,
    Scanning,
    Completed,
    Failed
}

public enum ConversionStateKind
{
    Idle,
    Converting,
    Completed,
    Failed
}

public enum OriginalFileHandling
{
    MoveToBackup,
    Delete,
    LeaveInPlace
}
