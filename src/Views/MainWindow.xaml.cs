/*
 * Main window that owns the scan and licence view models, mirrors scan results into a grid and
 * opens modal dialogs when view model flags are raised. Collection changes rebuild the grid rows.
 * Flag changes open LicenseDialog or PhaseFixDialog and resume the matching command on a true
 * result. File drops are forwarded to the scan view model. The original-file-handling combo maps
 * to and from settings by index.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MonoMate.Models;
using MonoMate.ViewModels;
using MonoMate.Views.Controls;
using MonoMate.Views.Dialogs;

namespace MonoMate.Views
{
    public partial class MainWindow : Window
    {
        private readonly ScanViewModel _viewModel;
        private readonly LicenseViewModel _licenseViewModel;

        public MainWindow()
        {
            _viewModel = new ScanViewModel();
            _licenseViewModel = new LicenseViewModel();
            DataContext = _viewModel;

            InitializeComponent();

            // Keep the grid in sync with view model collections
            _viewModel.ScanResults.CollectionChanged += (_, _) => { UpdateResultsGrid(); UpdateStatCounts(); };
            // Selection changes only alter which rows are marked, so the stat counts are not
            // recomputed.
            _viewModel.SelectedResultIDs.CollectionChanged += (_, _) => UpdateResultsGrid();

            // Wire grid selection toggle
            ResultsGrid.SelectionToggled += result => _viewModel.ToggleSelection(result);

            // React to dialog-driven flows
            _viewModel.PropertyChanged += async (_, e) =>
            {
                if (e.PropertyName == nameof(ScanViewModel.ShowLicenseRequired) && _viewModel.ShowLicenseRequired)
                {
                    // Clearing the flag first lets it be raised again later. The false assignment
                    // also raises PropertyChanged but fails the true check.
                    _viewModel.ShowLicenseRequired = false;
                    var dlg = new LicenseDialog(_licenseViewModel) { Owner = this };
                    // Conversion restarts only on a true result, which LicenseDialog gives once a
                    // licence is valid. Trial mode or closing the window skips it.
                    if (dlg.ShowDialog() == true)
                        await _viewModel.StartConversionCommand.ExecuteAsync(null);
                }
                else if (e.PropertyName == nameof(ScanViewModel.ShowPhaseFixOptions) && _viewModel.ShowPhaseFixOptions)
                {
                    _viewModel.ShowPhaseFixOptions = false;
                    var dlg = new PhaseFixDialog { Owner = this };
                    if (dlg.ShowDialog() == true)
                    {
                        // The chosen option is stored before the command runs.
                        _viewModel.SelectedPhaseFixOption = dlg.SelectedOption;
                        await _viewModel.ProceedWithPhaseFixConversionCommand.ExecuteAsync(null);
                    }
                }
            };

            SyncOriginalHandlingCombo();
        }

        private void UpdateResultsGrid()
        {
            // Rows are rebuilt in full. With three results and one selected ID, three rows are
            // produced and only the matching one is marked.
            var rows = _viewModel.ScanResults
                .Select(r => new ScanResultRow(r, _viewModel.SelectedResultIDs.Contains(r.Id)))
                .ToList();
            ResultsGrid.ItemsSource = rows;
        }

        private void UpdateStatCounts()
        {
            var dualCount = _viewModel.DualMonoResults.Count();
            var trueCount = _viewModel.TrueStereoResults.Count();
            DualMonoCount.Text = dualCount.ToString();
            TrueStereoCount.Text = trueCount.ToString();
            // Only the dual-mono stat is hidden when its count is zero.
            DualMonoStat.Visibility = dualCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            // The overlay shown during DragOver is hidden on every drop, even ones without files.
            DropOverlay.Visibility = Visibility.Collapsed;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                // The event handler is synchronous, so the async work is started without being
                // awaited.
                _ = HandleDropAsync(paths);
            }
        }

        /// <summary>
        /// Exceptions surface through ErrorMessage instead of being lost in the discarded task.
        /// </summary>
        private async Task HandleDropAsync(string[] paths)
        {
            try { await _viewModel.HandleDroppedPathsAsync(paths); }
            catch (Exception ex) { _viewModel.ErrorMessage = ex.Message; }
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                DropOverlay.Visibility = Visibility.Visible;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        protected override void OnDragLeave(DragEventArgs e)
        {
            base.OnDragLeave(e);
            // Leaving the window without dropping hides the overlay again.
            DropOverlay.Visibility = Visibility.Collapsed;
        }

        private void License_Click(object sender, RoutedEventArgs e)
        {
            // Opened directly, the dialog's result is ignored and no conversion starts.
            new LicenseDialog(_licenseViewModel) { Owner = this }.ShowDialog();
        }

        private void Settings_Changed(object sender, RoutedEventArgs e)
        {
            _viewModel.SaveSettings();
        }

        private void OriginalHandling_Changed(object sender, SelectionChangedEventArgs e)
        {
            // An index of -1 means nothing is selected, so settings stay untouched.
            if (OriginalHandlingCombo.SelectedIndex < 0) return;
            // Indexes 0 to 2 mean MoveToBackup, Delete and LeaveInPlace, and anything else means
            // MoveToBackup. SyncOriginalHandlingCombo holds the reverse mapping, so both must
            // change together.
            var handling = OriginalHandlingCombo.SelectedIndex switch
            {
                0 => OriginalFileHandling.MoveToBackup,
                1 => OriginalFileHandling.Delete,
                2 => OriginalFileHandling.LeaveInPlace,
                _ => OriginalFileHandling.MoveToBackup,
            };
            _viewModel.Settings.OriginalFileHandling = handling;
            _viewModel.SaveSettings();
        }

        private void SyncOriginalHandlingCombo()
        {
            // Called at construction to show the saved setting, with unknown values selecting
            // index 0.
            OriginalHandlingCombo.SelectedIndex = _viewModel.Settings.OriginalFileHandling switch
            {
                OriginalFileHandling.MoveToBackup => 0,
                OriginalFileHandling.Delete => 1,
                OriginalFileHandling.LeaveInPlace => 2,
                _ => 0,
            };
        }
    }
}
