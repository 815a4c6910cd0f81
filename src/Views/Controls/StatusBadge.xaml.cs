/*
 * Draws a colored badge for one ScanResult. Whenever the bound result changes, UpdateBadge shows
 * the result's status description. It takes one color from GetStatusColor and uses it at full
 * strength for the dot and text, and faintly for the background. GetStatusColor picks that color
 * by checking the result's flags in a fixed priority order.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MonoMate.Models;
using MonoMate.Services;

namespace MonoMate.Views.Controls;

/// <summary>
/// Colored badge showing file status.
/// </summary>
public partial class StatusBadge : UserControl
{
    public static readonly DependencyProperty ScanResultProperty =
        DependencyProperty.Register(
            nameof(ScanResult),
            typeof(ScanResult),
            typeof(StatusBadge),
            new PropertyMetadata(null, OnScanResultChanged));

    public ScanResult? ScanResult
    {
        get => (ScanResult?)GetValue(ScanResultProperty);
        set => SetValue(ScanResultProperty, value);
    }

    public StatusBadge()
    {
        InitializeComponent();
    }

    private static void OnScanResultChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Setting the property to null leaves the badge showing the previous result.
        if (d is StatusBadge badge && e.NewValue is ScanResult result)
        {
            badge.UpdateBadge(result);
        }
    }

    private void UpdateBadge(ScanResult result)
    {
        BadgeText.Text = result.StatusDescription;
        
        var color = GetStatusColor(result);
        StatusDot.Fill = new SolidColorBrush(color);
        BadgeText.Foreground = new SolidColorBrush(color);
        // An alpha of 38 out of 255 is about 15% opacity, which gives a light tint of the same hue
        // behind the text.
        BadgeBorder.Background = new SolidColorBrush(Color.FromArgb(38, color.R, color.G, color.B));
    }

    private static Color GetStatusColor(ScanResult result)
    {
        // Mono files are always gray, whatever their other flags.
        if (!result.FileInfo.IsStereo)
            return Color.FromRgb(0x8E, 0x8E, 0x93); // Gray - Mono

        // The arms are tried top to bottom and the first match wins. A stereo file with one silent
        // channel that is also phase-inverted is purple, and one that is both phase-inverted and
        // dual mono is red.
        return result switch
        {
            { SilentChannel: SilentChannelStatus.Left or SilentChannelStatus.Right } => Color.FromRgb(0x9B, 0x59, 0xB6), // Purple - Silent
            { SilentChannel: SilentChannelStatus.Both } => Color.FromRgb(0x8E, 0x8E, 0x93), // Gray - Both silent
            { IsPhaseInverted: true } => Color.FromRgb(0xE8, 0x37, 0x2C), // Red - Phase
            { IsDualMono: true } or { IsPannedMono: true } => Color.FromRgb(0xE8, 0x82, 0x0C), // Orange - Dual/Panned
            _ => Color.FromRgb(0x3F, 0x7A, 0xDF) // Blue - OK
        };
    }
}
