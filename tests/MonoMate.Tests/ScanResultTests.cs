/*
 * Builds a ScanResult by hand for each class and checks CanConvert, PotentialSavings and
 * StatusDescription together.
 */
using MonoMate.Models;

namespace MonoMate.Tests;

public class ScanResultTests
{
    [Theory]
    [InlineData("mono", false, "Mono")]
    [InlineData("empty", false, "No audio content")]
    [InlineData("silentLeft", true, "Silent left channel")]
    [InlineData("silentRight", true, "Silent right channel")]
    [InlineData("phase", true, "Phase inverted")]
    [InlineData("dual", true, "Dual mono")]
    [InlineData("panned", true, "Panned mono (Right 35%)")]
    [InlineData("stereo", false, "True stereo")]
    public void EachClassHasItsConvertibilitySavingsAndDescription(string kind, bool canConvert, string description)
    {
        // Every kind except mono is stereo, so the empty, silent and stereo cases reach their own
        // description branches.
        var info = new AudioFileInfo { FilePath = "/s/a.wav", Filename = "a.wav", IsStereo = kind != "mono", FileSize = 1000 };
        var silent = kind switch
        {
            "empty" => SilentChannelStatus.Both,
            "silentLeft" => SilentChannelStatus.Left,
            "silentRight" => SilentChannelStatus.Right,
            _ => SilentChannelStatus.None
        };
        // Only the panned case gets a louder channel and an amount, which gives the description
        // Panned mono (Right 35%).
        var result = new ScanResult(info, kind == "dual", kind == "panned",
            kind == "panned" ? ChannelSelection.Right : null, kind == "panned" ? 35 : null,
            kind == "phase", silent, TimeSpan.Zero);

        Assert.Equal(canConvert, result.CanConvert);
        // A 1000-byte file saves 500 bytes when it is convertible and nothing otherwise.
        Assert.Equal(canConvert ? 500 : 0, result.PotentialSavings);
        Assert.Equal(description, result.StatusDescription);
    }
}
