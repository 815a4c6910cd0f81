/*
 * Shows scan results as rows with checkboxes. A new ItemsSource value is copied onto the inner
 * ResultsDataGrid. A checkbox click raises SelectionToggled with the clicked row's ScanResult, and
 * the owner keeps the selection. Each ScanResultRow wraps one ScanResult for the column bindings
 * and adds a selection flag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MonoMate.Models;
using MonoMate.Services;

namespace MonoMate.Views.Controls;

/// <summary>
/// Results grid control with file checkboxes.
/// </summary>
public partial class ScanResultsGrid : UserControl
{
    /// <summary>
    /// The default is null, and the change callback runs only when the value actually changes.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(
            nameof(ItemsSource),
            typeof(IEnumerable<ScanResultRow>),
            typeof(ScanResultsGrid),
            new PropertyMetadata(null, OnItemsSourceChanged));

    public IEnumerable<ScanResultRow>? ItemsSource
    {
        get => (IEnumerable<ScanResultRow>?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public event Action<ScanResult>? SelectionToggled;

    public ScanResultsGrid()
    {
        InitializeComponent();
    }

    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ScanResultsGrid grid)
        {
            // Because of the "as" cast, a value that is not an IEnumerable of ScanResultRow leaves
            // the inner grid with a null ItemsSource.
            grid.ResultsDataGrid.ItemsSource = e.NewValue as IEnumerable<ScanResultRow>;
        }
    }

    private void CheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox checkBox && checkBox.DataContext is ScanResultRow row)
        {
            // The handler receives only the result, never the new checked state.
            SelectionToggled?.Invoke(row.Result);
        }
    }
}

/// <summary>
/// Represents a row in the results grid.
/// </summary>
public class ScanResultRow
{
    public ScanResult Result { get; }
    public AudioFileInfo FileInfo => Result.FileInfo;
    public string StatusDescription => Result.StatusDescription;
    /// <summary>
    /// This is a plain property with no change notification, so setting it later does not refresh a
    /// bound checkbox.
    /// </summary>
    public bool IsSelected { get; set; }

    public ScanResultRow(ScanResult result, bool isSelected)
    {
        Result = result;
        IsSelected = isSelected;
    }
}
