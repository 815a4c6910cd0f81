/*
 * Drives a scan-then-convert workflow for stereo audio files. A folder pick or a drop gathers the
 * files, then PairAndAnalyzeAsync pairs split left/right files and analyzes everything into
 * ScanResults. The selected convertible results are then converted to mono, category by category.
 * Scan and conversion each have their own cancellation source, state kind and throttled progress
 * path, and that path marshals updates onto the WPF dispatcher. The selection is kept as result
 * IDs, and the category lists, savings totals and visibility flags are computed on read, so
 * bindings see them change only when NotifyResultProperties or explicit OnPropertyChanged calls
 * run. After a successful conversion the originals are deleted, moved to a backup folder or left
 * in place according to settings, and the folder is rescanned.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using MonoMate.Helpers;
using MonoMate.Models;
using MonoMate.Services;

namespace MonoMate.ViewModels;

public partial class ScanViewModel : ObservableObject
{
    /// <summary>
    /// Holds the results of the current scan. It is cleared at the start of each scan and by Reset,
    /// and filled only after all analysis for that scan has finished.
    /// </summary>
    public ObservableCollection<ScanResult> ScanResults { get; } = new();
    /// <summary>
    /// The selection is kept as IDs rather than objects. SelectedConvertibleResults intersects it
    /// with ScanResults and CanConvert, so an ID whose result is gone or not convertible is
    /// ignored.
    /// </summary>
    public ObservableCollection<Guid> SelectedResultIDs { get; } = new();

    [ObservableProperty]
    private string? _selectedFolderPath;

    [ObservableProperty]
    private ScanStateKind _scanStateKind = ScanStateKind.Idle;

    [ObservableProperty]
    private double _scanProgress;

    [ObservableProperty]
    private string _scanCurrentFile = "";

    [ObservableProperty]
    private ConversionStateKind _conversionStateKind = ConversionStateKind.Idle;

    [ObservableProperty]
    private double _conversionProgress;

    [ObservableProperty]
    private string _conversionCurrentFile = "";

    [ObservableProperty]
    private int _conversionCompleted;

    [ObservableProperty]
    private int _conversionTotal;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _showPhaseFixOptions;

    /// <summary>
    /// Read for every phase-inverted result during ExecuteConversionAsync and
    /// ConvertSplitStereoPairResultAsync, so one choice applies to all of them in a run.
    /// </summary>
    [ObservableProperty]
    private PhaseFixOption _selectedPhaseFixOption = PhaseFixOption.UseLeft;

    /// <summary>
    /// Set when LicenseInfo.Load returns null at conversion start; no conversion runs in that case.
    /// </summary>
    [ObservableProperty]
    private bool _showLicenseRequired;

    [ObservableProperty]
    private string? _sourceDescription;

    /// <summary>
    /// Loaded once when the view model is built. Conversion reads normalization, output-path and
    /// original-file settings from it, and SaveSettings persists it.
    /// </summary>
    [ObservableProperty]
    private AppSettings _settings = AppSettings.Load();

    // Computed properties
    public IEnumerable<ScanResult> DualMonoResults => ScanResults.Where(r => r.IsDualMono);
    public IEnumerable<ScanResult> PhaseInvertedResults => ScanResults.Where(r => r.IsPhaseInverted);
    public IEnumerable<ScanResult> PannedMonoResults => ScanResults.Where(r => r.IsPannedMono);
    /// <summary>
    /// Only one silent side counts here; both sides silent belongs to NoAudioContentResults
    /// instead.
    /// </summary>
    public IEnumerable<ScanResult> SilentChannelResults => ScanResults.Where(r => r.SilentChannel is SilentChannelStatus.Left or SilentChannelStatus.Right);
    public IEnumerable<ScanResult> NoAudioContentResults => ScanResults.Where(r => r.SilentChannel == SilentChannelStatus.Both);
    /// <summary>
    /// Stereo files that fall into none of the other stereo categories.
    /// </summary>
    public IEnumerable<ScanResult> TrueStereoResults => ScanResults.Where(r =>
        r.FileInfo.IsStereo && !r.IsDualMono && !r.IsPannedMono && !r.IsPhaseInverted && r.SilentChannel == SilentChannelStatus.None);
    public IEnumerable<ScanResult> MonoResults => ScanResults.Where(r => !r.FileInfo.IsStereo);

    /// <summary>
    /// Sums over every result that can be converted, whether or not it is selected.
    /// </summary>
    public long TotalPotentialSavings => ScanResults.Where(r => r.CanConvert).Sum(r => r.PotentialSavings);
    public string PotentialSavingsFormatted => FormatHelpers.FormatFileSize(TotalPotentialSavings);

    /// <summary>
    /// Builds a fresh list on every read, in ScanResults order. For example, three selected IDs
    /// where one result has CanConvert false give a count of 2.
    /// </summary>
    public IReadOnlyList<ScanResult> SelectedConvertibleResults =>
        ScanResults.Where(r => SelectedResultIDs.Contains(r.Id) && r.CanConvert).ToList();

    /// <summary>
    /// Also false when the conversion state is Completed or Failed. After a run with no rescan it
    /// stays off until a new scan or Reset returns the state to Idle.
    /// </summary>
    public bool CanConvert => SelectedConvertibleResults.Count > 0 && ConversionStateKind == ConversionStateKind.Idle;
    public bool IsScanning => ScanStateKind == ScanStateKind.Scanning;
    public bool IsConverting => ConversionStateKind == ConversionStateKind.Converting;
    public bool ShowEmptyState => ScanStateKind == ScanStateKind.Idle && ScanResults.Count == 0;
    /// <summary>
    /// Hides results while a conversion runs, although they stay in the collection.
    /// </summary>
    public bool ShowResults => ScanStateKind == ScanStateKind.Completed && ScanResults.Count > 0 && !IsConverting;
    public bool HasPotentialSavings => TotalPotentialSavings > 0;

    private readonly FileScannerService _fileScanner = new();
    private readonly AudioAnalyzerService _audioAnalyzer = new();
    private readonly AudioConverterService _audioConverter = new();
    /// <summary>
    /// Each scan replaces this source. Cancelling it makes the pending scan throw
    /// OperationCanceledException, which the scan methods swallow.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    private CancellationTokenSource? _conversionCts;

    /// <summary>
    /// Filled at conversion start with every source file, including the second file of a split
    /// pair, and consumed by HandleOriginalFiles after success.
    /// </summary>
    private List<string> _convertedOriginalPaths = new();
    private List<ScanResult> _pendingPhaseInvertedResults = new();
    /// <summary>
    /// Replaced with the output files of the last successful conversion; it stays empty if the run
    /// is cancelled or fails.
    /// </summary>
    private List<string> _lastOutputPaths = new();

    /// <summary>
    /// Measures the time since the last accepted scan progress update; see ThrottledScanProgress.
    /// </summary>
    private readonly Stopwatch _scanProgressThrottle = new();
    private readonly Stopwatch _conversionProgressThrottle = new();
    /// <summary>
    /// Minimum gap in milliseconds between two progress updates that reach the UI.
    /// </summary>
    private const long ProgressThrottleMs = 50;

    [RelayCommand]
    private async Task SelectFolderAsync()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select a folder containing audio files"
        };

        // ShowDialog returns a nullable bool, and only an explicit true means a folder was chosen;
        // cancel or close does nothing.
        if (dialog.ShowDialog() == true)
        {
            SelectedFolderPath = dialog.FolderName;
            // Clears any "items dropped" text left by an earlier multi-item drop.
            SourceDescription = null;
            await StartScanAsync();
        }
    }

    [RelayCommand]
    private async Task StartScanAsync()
    {
        // There is nothing to rescan when no single folder is known, e.g. after dropping several
        // items.
        if (SelectedFolderPath == null) return;

        // Cancels any scan still running so its results cannot mix with this one.
        _scanCts?.Cancel();
        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;

        ScanResults.Clear();
        SelectedResultIDs.Clear();
        ScanStateKind = ScanStateKind.Scanning;
        ScanProgress = 0;
        ScanCurrentFile = "Finding audio files...";
        // Setting conversion back to Idle here is what re-enables CanConvert after a finished
        // conversion triggers the rescan.
        ConversionStateKind = ConversionStateKind.Idle;
        ErrorMessage = null;

        try
        {
            // The file scanner reports only a running count, so the bar stays at 0 during
            // discovery and only the status text changes.
            var scanProgress = new Progress<(int count, string currentFile)>(p =>
            {
                ThrottledScanProgress(0, $"Found {p.count} files...");
            });

            var audioFiles = await _fileScanner.ScanDirectoryAsync(SelectedFolderPath, scanProgress, ct);

            await PairAndAnalyzeAsync(audioFiles, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Cancellation is swallowed and leaves whatever state the canceller set. Any other
            // exception marks the scan Failed and shows its message.
            ScanStateKind = ScanStateKind.Failed;
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void CancelScan()
    {
        _scanCts?.Cancel();
        // Sets Idle at once rather than waiting for the scan task to unwind.
        ScanStateKind = ScanStateKind.Idle;
    }

    /// <summary>
    /// Existing folders are scanned, and existing files are kept only if the scanner accepts them
    /// as audio; anything else is skipped without notice. If nothing usable remains, an error is
    /// shown and the current results stay untouched.
    /// </summary>
    public async Task HandleDroppedPathsAsync(IReadOnlyList<string> paths)
    {
        var folders = new List<string>();
        var files = new List<string>();

        foreach (var path in paths)
        {
            if (Directory.Exists(path))
                folders.Add(path);
            else if (File.Exists(path) && FileScannerService.IsSupportedAudioFile(path))
                files.Add(path);
        }

        if (folders.Count == 0 && files.Count == 0)
        {
            ErrorMessage = "No supported audio files found. MonoMate supports WAV and AIFF files.";
            return;
        }

        // Only a running scan is cancelled here; the new source below replaces _scanCts either
        // way.
        if (IsScanning)
            CancelScan();

        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;

        ScanResults.Clear();
        SelectedResultIDs.Clear();
        ScanStateKind = ScanStateKind.Scanning;
        ScanProgress = 0;
        ScanCurrentFile = "Finding audio files...";
        ConversionStateKind = ConversionStateKind.Idle;
        ErrorMessage = null;

        // Set source description
        if (folders.Count == 1 && files.Count == 0)
        {
            // A single folder alone behaves like a picked folder, so the post-conversion rescan
            // and the backup folder both use it.
            SelectedFolderPath = folders[0];
            SourceDescription = null;
        }
        else if (folders.Count == 0)
        {
            // With files only, the first file's directory becomes the folder; the earlier check
            // guarantees that files[0] exists. A later rescan covers that whole directory, not
            // just the dropped files.
            SelectedFolderPath = Path.GetDirectoryName(files[0]);
            SourceDescription = null;
        }
        else
        {
            // Mixed items or several folders leave no single folder, so the rescan and
            // MoveToBackup are skipped. For example, 2 folders and 3 files show "5 items dropped".
            SelectedFolderPath = null;
            SourceDescription = $"{folders.Count + files.Count} items dropped";
        }

        try
        {
            // Dropped files come first, followed by each folder's files in drop order.
            var allAudioFiles = new List<string>(files);

            foreach (var folder in folders)
            {
                var found = await _fileScanner.ScanDirectoryAsync(folder, ct: ct);
                allAudioFiles.AddRange(found);
            }

            // The case-insensitive dedupe removes a file that was dropped on its own and also
            // found inside a dropped folder.
            allAudioFiles = allAudioFiles.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            await PairAndAnalyzeAsync(allAudioFiles, ct);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            ScanStateKind = ScanStateKind.Failed;
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Splits the list into split-stereo pairs and unpaired files, then analyzes the unpaired files
    /// first and the pairs second. All results are published at once and every convertible one is
    /// selected. For progress, each pair counts as one item.
    /// </summary>
    private async Task PairAndAnalyzeAsync(List<string> audioFiles, CancellationToken ct)
    {
        // Empty input still completes the scan, so the empty-state and result flags refresh.
        if (audioFiles.Count == 0)
        {
            ScanStateKind = ScanStateKind.Completed;
            NotifyResultProperties();
            return;
        }

        var pairResult = FileScannerService.PairSplitStereoFiles(audioFiles);
        // For example, 10 files where 4 form 2 pairs give 6 unpaired plus 2 pairs, so totalFiles
        // is 8.
        var totalFiles = pairResult.Unpaired.Count + pairResult.Pairs.Count;
        var allResults = new List<ScanResult>();

        if (pairResult.Unpaired.Count > 0)
        {
            var analyzeProgress = new Progress<(int completed, int total, string currentFile)>(p =>
            {
                // Maps analyzer progress onto the overall 0 to 1 bar; the tuple's own total is not
                // used.
                ThrottledScanProgress((double)p.completed / totalFiles, p.currentFile);
            });

            var results = await _audioAnalyzer.AnalyzeFilesAsync(
                pairResult.Unpaired, ct: ct, progress: analyzeProgress);
            allResults.AddRange(results);
        }

        if (pairResult.Pairs.Count > 0)
        {
            // Pair progress continues after the unpaired files. With 6 unpaired and 2 pairs, the
            // first finished pair gives (6 + 1) / 8 = 0.875.
            var offset = pairResult.Unpaired.Count;
            var pairProgress = new Progress<(int completed, int total, string currentFile)>(p =>
            {
                ThrottledScanProgress((double)(offset + p.completed) / totalFiles, p.currentFile);
            });

            var pairResults = await _audioAnalyzer.AnalyzeSplitStereoPairsAsync(
                pairResult.Pairs, ct: ct, progress: pairProgress);
            allResults.AddRange(pairResults);
        }

        // Results are added only after all analysis succeeds, so a cancelled or failed scan adds
        // none.
        foreach (var result in allResults)
            ScanResults.Add(result);

        ScanStateKind = ScanStateKind.Completed;
        // Every convertible result starts selected, and this runs before the notification so
        // CanConvert reflects it.
        SelectAllConvertible();
        NotifyResultProperties();
    }

    [RelayCommand]
    private void SelectAllConvertible()
    {
        // Rebuilds the selection from scratch. The explicit notifications are needed because the
        // computed properties do not track SelectedResultIDs.
        SelectedResultIDs.Clear();
        foreach (var result in ScanResults.Where(r => r.CanConvert))
            SelectedResultIDs.Add(result.Id);
        OnPropertyChanged(nameof(CanConvert));
        OnPropertyChanged(nameof(SelectedConvertibleResults));
    }

    [RelayCommand]
    private void DeselectAll()
    {
        SelectedResultIDs.Clear();
        OnPropertyChanged(nameof(CanConvert));
        OnPropertyChanged(nameof(SelectedConvertibleResults));
    }

    /// <summary>
    /// Deselecting always works, but selecting is refused for a result that cannot be converted.
    /// </summary>
    public void ToggleSelection(ScanResult result)
    {
        if (SelectedResultIDs.Contains(result.Id))
            SelectedResultIDs.Remove(result.Id);
        else if (result.CanConvert)
            SelectedResultIDs.Add(result.Id);

        OnPropertyChanged(nameof(CanConvert));
        OnPropertyChanged(nameof(SelectedConvertibleResults));
    }

    [RelayCommand]
    private async Task StartConversionAsync()
    {
        // Nothing selected does nothing. A missing license shows the license prompt. Any
        // phase-inverted result in the selection first shows the phase-fix options, and
        // ProceedWithPhaseFixConversionAsync continues from there.
        var resultsToConvert = SelectedConvertibleResults;
        if (resultsToConvert.Count == 0) return;

        if (LicenseInfo.Load() == null)
        {
            ShowLicenseRequired = true;
            return;
        }

        var phaseInverted = resultsToConvert.Where(r => r.IsPhaseInverted).ToList();
        if (phaseInverted.Count > 0)
        {
            _pendingPhaseInvertedResults = phaseInverted;
            ShowPhaseFixOptions = true;
            return;
        }

        await ExecuteConversionAsync(resultsToConvert);
    }

    [RelayCommand]
    private async Task ProceedWithPhaseFixConversionAsync()
    {
        // Re-reads the live selection and repeats the license check before hiding the prompt and
        // converting.
        var resultsToConvert = SelectedConvertibleResults;
        if (resultsToConvert.Count == 0) return;

        if (LicenseInfo.Load() == null)
        {
            ShowLicenseRequired = true;
            return;
        }

        ShowPhaseFixOptions = false;
        await ExecuteConversionAsync(resultsToConvert);
    }

    /// <summary>
    /// Converts each selected result in category order: dual mono, panned mono, silent channel,
    /// phase-inverted, then split pairs. Overall progress and the completed count span all
    /// categories. Original files are handled and the folder rescanned only if every file succeeds.
    /// </summary>
    private async Task ExecuteConversionAsync(IReadOnlyList<ScanResult> resultsToConvert)
    {
        _conversionCts?.Cancel();
        _conversionCts = new CancellationTokenSource();
        var ct = _conversionCts.Token;

        // Split pairs take their own path whatever their category. The four regular lists are
        // filtered independently, so a result matching two flags appears in both.
        var splitStereoResults = resultsToConvert.Where(r => r.IsSplitStereoPair).ToList();
        var regularResults = resultsToConvert.Where(r => !r.IsSplitStereoPair).ToList();
        var dualMono = regularResults.Where(r => r.IsDualMono).ToList();
        var pannedMono = regularResults.Where(r => r.IsPannedMono).ToList();
        var silentChannel = regularResults.Where(r => r.SilentChannel is SilentChannelStatus.Left or SilentChannelStatus.Right).ToList();
        var phaseInverted = regularResults.Where(r => r.IsPhaseInverted).ToList();

        _convertedOriginalPaths = CollectOriginalPaths(resultsToConvert);

        // For example, 3 dual mono, 1 silent-channel and 2 split pairs give a total of 6.
        var totalCount = dualMono.Count + pannedMono.Count + silentChannel.Count + phaseInverted.Count + splitStereoResults.Count;

        ConversionStateKind = ConversionStateKind.Converting;
        ConversionProgress = 0;
        ConversionCompleted = 0;
        ConversionTotal = totalCount;
        ErrorMessage = null;

        _lastOutputPaths = new List<string>();
        var outputPaths = new List<string>();
        var completedCount = 0;
        // A null target turns off normalization in every converter call below.
        var normTarget = Settings.NormalizationEnabled
            ? (float?)Settings.NormalizationTargetdBFS
            : null;

        try
        {
            // Dual-mono
            foreach (var result in dualMono)
            {
                // Checked between files, so a cancel stops before the next file starts.
                ct.ThrowIfCancellationRequested();
                var outputPath = AudioConverterService.GenerateOutputPath(result.FileInfo.FilePath, Settings);
                // MakeFileProgress takes completedCount by value at this moment, so each file's
                // progress is anchored to its own start.
                await _audioConverter.ConvertToMonoAsync(
                    result.FileInfo.FilePath, outputPath, normTarget,
                    MakeFileProgress(result, completedCount, totalCount), ct);
                outputPaths.Add(outputPath);
                completedCount++;
            }

            // Panned mono
            foreach (var result in pannedMono)
            {
                ct.ThrowIfCancellationRequested();
                // A result with no louder channel set falls back to the enum's default value.
                var channel = result.PannedMonoLouderChannel.GetValueOrDefault();
                var outputPath = AudioConverterService.GenerateOutputPath(result.FileInfo.FilePath, Settings);
                await _audioConverter.ConvertToMonoWithChannelAsync(
                    result.FileInfo.FilePath, outputPath, channel, normTarget,
                    MakeFileProgress(result, completedCount, totalCount), ct);
                outputPaths.Add(outputPath);
                completedCount++;
            }

            // Silent channel
            foreach (var result in silentChannel)
            {
                ct.ThrowIfCancellationRequested();
                // Keeps the channel that is not silent: a silent left side means the right one is
                // kept.
                var channel = result.SilentChannel == SilentChannelStatus.Left
                    ? ChannelSelection.Right
                    : ChannelSelection.Left;
                var outputPath = AudioConverterService.GenerateOutputPath(result.FileInfo.FilePath, Settings);
                await _audioConverter.ConvertToMonoWithChannelAsync(
                    result.FileInfo.FilePath, outputPath, channel, normTarget,
                    MakeFileProgress(result, completedCount, totalCount), ct);
                outputPaths.Add(outputPath);
                completedCount++;
            }

            // Phase-inverted
            foreach (var result in phaseInverted)
            {
                ct.ThrowIfCancellationRequested();

                // SplitToTwo writes two mono outputs per file, using paths from
                // GenerateSplitOutputPaths.
                if (SelectedPhaseFixOption == PhaseFixOption.SplitToTwo)
                {
                    var (lPath, rPath) = AudioConverterService.GenerateSplitOutputPaths(
                        result.FileInfo.FilePath, Settings);
                    await _audioConverter.SplitToTwoMonoFilesAsync(
                        result.FileInfo.FilePath, lPath, rPath, normTarget,
                        MakeFileProgress(result, completedCount, totalCount), ct);
                    outputPaths.Add(lPath);
                    outputPaths.Add(rPath);
                }
                else if (SelectedPhaseFixOption is PhaseFixOption.UseLeft or PhaseFixOption.UseRight)
                {
                    var channel = SelectedPhaseFixOption == PhaseFixOption.UseLeft
                        ? ChannelSelection.Left
                        : ChannelSelection.Right;
                    var outputPath = AudioConverterService.GenerateOutputPath(result.FileInfo.FilePath, Settings);
                    await _audioConverter.ConvertToMonoWithChannelAsync(
                        result.FileInfo.FilePath, outputPath, channel, normTarget,
                        MakeFileProgress(result, completedCount, totalCount), ct);
                    outputPaths.Add(outputPath);
                }
                // Counted even when the option matched neither branch and nothing was written.
                completedCount++;
            }
            // Split stereo pairs
            foreach (var result in splitStereoResults)
            {
                ct.ThrowIfCancellationRequested();
                var paths = await ConvertSplitStereoPairResultAsync(result, ct);
                outputPaths.AddRange(paths);
                completedCount++;
            }
            // Reached only when every file succeeded. A failure part way leaves earlier outputs on
            // disk, _lastOutputPaths empty and the originals untouched.
            _lastOutputPaths = outputPaths;
            ConversionStateKind = ConversionStateKind.Completed;
            SelectedResultIDs.Clear();
            _pendingPhaseInvertedResults = new();
            // Originals are deleted or moved before the rescan so they do not reappear in the
            // results; the rescan runs only when a single source folder is known.
            HandleOriginalFiles();

            // Rescan the folder to show remaining files
            if (SelectedFolderPath != null)
                await StartScanAsync();
        }
        catch (OperationCanceledException)
        {
            // Returns to Idle so a new conversion can start; outputs already written are left as
            // they are.
            ConversionStateKind = ConversionStateKind.Idle;
        }
        catch (Exception ex)
        {
            // The originals are not touched on failure, because HandleOriginalFiles is never
            // reached.
            ConversionStateKind = ConversionStateKind.Failed;
            ErrorMessage = ex.Message;
        }
    }
    /// <summary>
    /// A phase-inverted pair with SplitToTwo becomes two files. Every other pair becomes one file,
    /// with an optional channel choice.
    /// </summary>
    private async Task<List<string>> ConvertSplitStereoPairResultAsync(ScanResult result, CancellationToken ct)
    {
        if (result.IsPhaseInverted && SelectedPhaseFixOption == PhaseFixOption.SplitToTwo)
        {
            var (leftPath, rightPath) = await _audioConverter.SplitSplitStereoPairAsync(result, Settings, ct: ct);
            return new List<string>(2) { leftPath, rightPath };
        }
        ChannelSelection? channelSelection = null;
        // UseRight picks the right channel and any other option picks the left. Panned mono picks
        // its louder channel, and other categories pass null to the converter.
        if (result.IsPhaseInverted)
            channelSelection = SelectedPhaseFixOption == PhaseFixOption.UseRight
                ? ChannelSelection.Right : ChannelSelection.Left;
        else if (result.IsPannedMono)
            channelSelection = result.PannedMonoLouderChannel.GetValueOrDefault();
        var outputPath = await _audioConverter.ConvertSplitStereoPairAsync(result, channelSelection, Settings, ct: ct);
        return new List<string>(1) { outputPath };
    }

    [RelayCommand]
    private void CancelConversion()
    {
        _conversionCts?.Cancel();
        // Sets Idle at once so the UI leaves the converting view without waiting for the task.
        ConversionStateKind = ConversionStateKind.Idle;
    }

    [RelayCommand]
    private void Reset()
    {
        // Cancels both operations before clearing, so no late result lands in the emptied
        // collections.
        _scanCts?.Cancel();
        _conversionCts?.Cancel();

        ScanStateKind = ScanStateKind.Idle;
        ConversionStateKind = ConversionStateKind.Idle;
        ScanResults.Clear();
        SelectedResultIDs.Clear();
        SelectedFolderPath = null;
        SourceDescription = null;
        ErrorMessage = null;
        // Dropping the stored originals means a cancelled run never acts on its source files
        // later.
        _convertedOriginalPaths = new();
        _pendingPhaseInvertedResults = new();

        NotifyResultProperties();
    }

    public void SaveSettings()
    {
        Settings.Save();
    }

    // MARK: - Private Helpers

    private IProgress<double>? MakeFileProgress(ScanResult result, int completedCount, int totalCount)
    {
        // Reports overall progress as completed files plus this file's fraction over the total,
        // labelled with this file's position.
        return new Progress<double>(p =>
        {
            // For example, completedCount 2, p 0.5 and totalCount 4 give (2 + 0.5) / 4 = 0.625,
            // shown as file 3 of 4.
            var overallProgress = (completedCount + p) / totalCount;
            ThrottledConversionProgress(overallProgress, result.FileInfo.Filename, completedCount + 1, totalCount);
        });
    }

    private void ThrottledScanProgress(double progress, string currentFile)
    {
        // The first call finds the stopwatch stopped and always passes. After that, any update
        // within 50 ms of the last accepted one is discarded, not queued, so the bar can stop
        // short of the last reported value.
        if (_scanProgressThrottle.IsRunning && _scanProgressThrottle.ElapsedMilliseconds < ProgressThrottleMs)
            return;
        _scanProgressThrottle.Restart();
        // Invoke runs synchronously on the UI thread. With no current Application, the update is
        // skipped.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            ScanProgress = progress;
            ScanCurrentFile = currentFile;
        });
    }

    private void ThrottledConversionProgress(double progress, string currentFile, int completed, int total)
    {
        // Same rule as the scan throttle, with its own stopwatch so scan and conversion updates do
        // not suppress each other.
        if (_conversionProgressThrottle.IsRunning && _conversionProgressThrottle.ElapsedMilliseconds < ProgressThrottleMs)
            return;
        _conversionProgressThrottle.Restart();
        Application.Current?.Dispatcher.Invoke(() =>
        {
            ConversionProgress = progress;
            ConversionCurrentFile = currentFile;
            ConversionCompleted = completed;
            ConversionTotal = total;
        });
    }

    /// <summary>
    /// Lists both files of a split pair so the pair's originals are handled together.
    /// </summary>
    private static List<string> CollectOriginalPaths(IReadOnlyList<ScanResult> results)
    {
        var paths = new List<string>();
        foreach (var result in results)
        {
            paths.Add(result.FileInfo.FilePath);
            if (result.FileInfo.PairedFilePath != null)
                paths.Add(result.FileInfo.PairedFilePath);
        }
        return paths;
    }

    private void HandleOriginalFiles()
    {
        // Nothing was converted, so there is nothing to delete or move.
        if (_convertedOriginalPaths.Count == 0) return;

        switch (Settings.OriginalFileHandling)
        {
            case OriginalFileHandling.Delete:
                foreach (var path in _convertedOriginalPaths)
                {
                    // Errors are swallowed per file, so one locked file does not stop the rest.
                    try { File.Delete(path); } catch { }
                }
                break;
            case OriginalFileHandling.MoveToBackup:
                // Without a single source folder there is nowhere to put the backup, so the
                // originals stay where they are.
                if (SelectedFolderPath == null) break;
                // Minute resolution, so two runs in the same minute share one backup folder.
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmm");
                var backupDir = Path.Combine(SelectedFolderPath, $"MonoMate Backup {timestamp}");
                try
                {
                    // If the folder cannot be created, the outer catch leaves every original in
                    // place.
                    Directory.CreateDirectory(backupDir);
                    foreach (var path in _convertedOriginalPaths)
                    {
                        var filename = Path.GetFileName(path);
                        var dest = Path.Combine(backupDir, filename);
                        // File.Move throws when the destination exists, e.g. two originals with
                        // the same name from different folders; that file then stays where it was.
                        try { File.Move(path, dest); } catch { }
                    }
                }
                catch { }
                break;
            case OriginalFileHandling.LeaveInPlace:
            default:
                break;
        }

        // Cleared so a later call cannot act on the same files again.
        _convertedOriginalPaths = new();
    }

    /// <summary>
    /// Computed properties have no backing fields, so bindings see their new values only when this
    /// raises change events after results or states change.
    /// </summary>
    private void NotifyResultProperties()
    {
        OnPropertyChanged(nameof(DualMonoResults));
        OnPropertyChanged(nameof(PhaseInvertedResults));
        OnPropertyChanged(nameof(PannedMonoResults));
        OnPropertyChanged(nameof(SilentChannelResults));
        OnPropertyChanged(nameof(NoAudioContentResults));
        OnPropertyChanged(nameof(TrueStereoResults));
        OnPropertyChanged(nameof(MonoResults));
        OnPropertyChanged(nameof(TotalPotentialSavings));
        OnPropertyChanged(nameof(PotentialSavingsFormatted));
        OnPropertyChanged(nameof(HasPotentialSavings));
        OnPropertyChanged(nameof(CanConvert));
        OnPropertyChanged(nameof(SelectedConvertibleResults));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(ShowResults));
        OnPropertyChanged(nameof(IsScanning));
        OnPropertyChanged(nameof(IsConverting));
    }
}
