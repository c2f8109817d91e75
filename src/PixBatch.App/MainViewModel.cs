/*
 * Holds the state behind a batch image conversion window: the input list, the encoding and output
 * preferences, the per-item and global effects, and a two-image preview. Import expands paths into
 * items and probes them through the worker process. Convert sends items through the batch runner
 * one by one, or all at once for combine and multi-file HTML5 output. ExecuteCliAsync parses
 * command arguments against a snapshot of the current state, runs the plan and, on success, adopts
 * the plan's result state. IsBusy gates every long operation and `_operation` holds its
 * cancellation source, while many setters call UpdatePreview, which cancels any older preview
 * before starting a new one.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using PixBatch.Contracts;
using PixBatch.Core;
using System.Windows.Media.Imaging;

namespace PixBatch.App;

public sealed class MainViewModel : Observable
{
    private readonly PreferencesStore _store;
    /// <summary>
    /// Base folder under local application data; each probe or preview call creates its own
    /// StageScope directory inside it.
    /// </summary>
    private readonly string _cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PixBatch", "preview");
    /// <summary>
    /// Allows at most two of Import's probe requests to run against the worker at the same time.
    /// </summary>
    private readonly SemaphoreSlim _probeSlots = new(2);
    /// <summary>
    /// Cancellation source of the running import, conversion or CLI run; it is set only while
    /// IsBusy is true, and Cancel() signals it.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Source of the most recent preview request; it is replaced by every UpdatePreview call and
    /// cancelled before busy operations start.
    /// </summary>
    private CancellationTokenSource? _previewCancellation;
    private AppPreferences _preferences;
    private bool _busy;
    private double _progress;
    private FormatOption _selectedFormat;
    /// <summary>
    /// Items last reported by SelectionChanged or chosen by a CLI plan; Convert and AssignEffects
    /// prefer it to the whole list when it is non-empty.
    /// </summary>
    private IReadOnlyList<InputItem> _selection = Array.Empty<InputItem>();
    /// <summary>
    /// Taken from the last successful CLI plan and fed into the next state capture, so it carries
    /// across CLI calls.
    /// </summary>
    private IReadOnlyList<string> _cliProtectedSources = Array.Empty<string>();
    private InputItem? _current;
    private EffectSettings _globalEffects = new();
    private BitmapSource? _originalImage;
    private BitmapSource? _outputImage;
    private int _previewTab;
    private string _status = UiText.T("status.begin");
    private string _previewDetails = "";
    private string _previewError = "";

    public string CliSettingsPath => Path.GetFullPath(_store.PathName);

    /// <summary>
    /// Returns exit code 2 with a message when the model is busy or parsing and validation fail,
    /// and exit code 0 with the plan for a dry run without changing anything. Otherwise it marks
    /// the plan's sources as converting, executes the plan and maps outcomes back to items. On exit
    /// 0 it rebuilds the item list, preferences and selection from the plan's result state.
    /// </summary>
    public async Task<PixillionSessionReply> ExecuteCliAsync(IReadOnlyList<string> arguments,
        string workingDirectory, IReadOnlyList<InputItem> selected, CancellationToken token = default)
    {
        if (IsBusy)
            return new(2, null, Array.Empty<ConversionOutcome>(), "PixBatch is busy. Wait for the current GUI operation before sending CLI commands.");
        PixillionCommandPlan plan;
        try
        {
            // Selected paths are matched case-insensitively, so UI items are looked up by path
            // name rather than by reference.
            var selection = selected.Select(x => x.PathName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var current = PixillionCommandState.Capture(
                Items.Select(x => (x.PathName, selection.Contains(x.PathName), x.Effects)),
                Encoding, Output, _globalEffects,
                _cliProtectedSources);
            // The parser receives the snapshot, and its ResultState describes the state the
            // commands lead to.
            plan = PixillionCommandLine.Parse(arguments, workingDirectory, current);
            if (plan.DryRun)
                return new(0, plan, Array.Empty<ConversionOutcome>(), "");
            // Only files not already in the list must exist on disk; paths already listed skip the
            // check.
            var missing = plan.ResultState.Files.Except(
                Items.Select(x => x.PathName), StringComparer.OrdinalIgnoreCase);
            foreach (var path in missing)
                if (!File.Exists(path)) throw new IOException("Input file does not exist: " + path);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Only these three exception types become exit code 2 here; any other exception
            // propagates to the caller.
            return new(2, null, Array.Empty<ConversionOutcome>(), ex.Message);
        }
        IsBusy = true;
        Changed(nameof(FolderEnabled));
        // Stops a pending preview for the duration of the run; the finally block starts a new one.
        _previewCancellation?.Cancel();
        // Linked to the caller's token, so both that token and Cancel() stop the execution.
        _operation = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Snapshot taken before the list is rebuilt; it maps sources to existing items and tells
        // new result paths apart from kept ones.
        var previous = Items.ToDictionary(x => x.PathName, StringComparer.OrdinalIgnoreCase);
        try
        {
            Status = UiText.T("status.cli_executing");
            foreach (var source in plan.Batches.SelectMany(x => x.Conversions).Select(x => x.Source).Distinct(StringComparer.OrdinalIgnoreCase))
                if (previous.TryGetValue(source, out var item))
                {
                    item.Status = ItemStatus.Converting;
                    item.Error = "";
                }
            var execution = await PixillionCommandLine.ExecuteAsync(plan, Runner, _operation.Token);
            var snapshots = plan.Batches.SelectMany(x => x.Conversions).ToArray();
            // Outcomes pair with the flattened conversions by position, and the loop stops at the
            // shorter of the two. For example, 3 conversions with 2 outcomes update only the first
            // two sources.
            for (var resultIndex = 0;
                resultIndex < execution.Outcomes.Count && resultIndex < snapshots.Length;
                resultIndex++)
                if (previous.TryGetValue(snapshots[resultIndex].Source, out var item))
                    ApplyOutcome(item, execution.Outcomes[resultIndex]);
            if (execution.ExitCode == 0)
            {
                var result = plan.ResultState;
                var wanted = result.Files.ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Copied with ToArray so items can be removed from Items while the filter is
                // enumerated.
                foreach (var item in Items.Where(x => !wanted.Contains(x.PathName)).ToArray()) Items.Remove(item);
                foreach (var path in result.Files)
                {
                    // A path absent from the snapshot gets a new item and its own probe here,
                    // because Import is not involved in CLI runs.
                    if (!previous.TryGetValue(path, out var item))
                    {
                        item = new(path) { Status = ItemStatus.Ready };
                        Items.Add(item);
                        try
                        {
                            using var stage = new StageScope(_cache);
                            var response = await Worker.RunAsync(new()
                            {
                                Operation = Operation.Probe, Inputs = [path],
                                StageDirectory = stage.DirectoryPath, Encoding = result.Encoding,
                            }, _operation.Token);
                            if (response.Success && response.Probe is not null) item.Probe = response.Probe;
                            else
                            {
                                item.Status = ItemStatus.Error;
                                item.Error = response.Error;
                            }
                        }
                        catch (OperationCanceledException) { item.Status = ItemStatus.Canceled; }
                        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
                        {
                            item.Status = ItemStatus.Error;
                            item.Error = ex.Message;
                        }
                        // After the probe, outcomes of conversions whose source is this path are
                        // applied, so a conversion result replaces the probe's Ready or Error
                        // status.
                        for (var resultIndex = 0;
                            resultIndex < execution.Outcomes.Count && resultIndex < snapshots.Length;
                            resultIndex++)
                            if (StringComparer.OrdinalIgnoreCase.Equals(snapshots[resultIndex].Source, path))
                                ApplyOutcome(item, execution.Outcomes[resultIndex]);
                    }
                    // Effects from the result state are assigned to every result file, both new
                    // and kept.
                    item.Effects = result.EffectsFor(path);
                }
                // Only encoding, folder, same-folder and overwrite come from the plan; the
                // remaining output fields keep their current values.
                _preferences = _preferences with
                {
                    Encoding = result.Encoding,
                    Output = _preferences.Output with
                    {
                        Folder = result.Output.Folder, SameFolder = result.Output.SameFolder,
                        Overwrite = result.Output.Overwrite,
                    },
                };
                // First throws if the result's format key is missing from Formats.
                _selectedFormat = Formats.First(x => x.Key == result.Encoding.Format);
                _cliProtectedSources = plan.ProtectedSources;
                _selection = Items.Where(x => result.Selected.Contains(x.PathName, StringComparer.OrdinalIgnoreCase)).ToArray();
                // Falls back to the first item when the result selects nothing, and to null when
                // the list is empty.
                Current = _selection.FirstOrDefault() ?? Items.FirstOrDefault();
                // The backing fields were written directly, which raises no notifications, so the
                // dependent properties are announced here.
                foreach (var name in new[]
                {
                    nameof(SelectedFormat), nameof(Encoding), nameof(OutputFolder),
                    nameof(SameFolder), nameof(FolderEnabled), nameof(FormatNote),
                })
                    Changed(name);
                CountsChanged();
                SavePreferences();
            }
            // Exit code 130 is reported as cancelled; every other non-zero code is reported as
            // failed.
            Status = execution.ExitCode == 0
                ? UiText.T("status.cli_done")
                : execution.ExitCode == 130 ? UiText.T("status.cli_canceled") : UiText.T("status.cli_failed");
            return new(execution.ExitCode, plan, execution.Outcomes, "");
        }
        finally
        {
            // Runs even after an exception or cancellation, so no item stays marked Converting.
            foreach (var item in Items.Where(x => x.Status == ItemStatus.Converting))
                item.Status = ItemStatus.Canceled;
            _operation.Dispose(); _operation = null;
            // UpdatePreview returns early while busy, so it is called only after IsBusy is
            // cleared.
            IsBusy = false; Changed(nameof(FolderEnabled)); UpdatePreview();
        }
    }
    public WorkerClient Worker { get; }
    public BatchRunner Runner { get; }
    public ObservableCollection<InputItem> Items { get; } = [];
    /// <summary>
    /// One option per catalog entry; Initialize later fills in Available and Note from the worker's
    /// capabilities.
    /// </summary>
    public ObservableCollection<FormatOption> Formats { get; } = new(FormatCatalog.All.Select(f => new FormatOption(f)));
    public IEnumerable<FormatOption> PopularFormats => Formats.Where(f => f.Popular);
    public string EngineVersion { get; private set; } = "";

    /// <summary>
    /// Loads preferences, then picks the stored format or falls back to png; First throws if png is
    /// absent from the catalog.
    /// </summary>
    public MainViewModel(string? settingsPath = null)
    {
        _store = new PreferencesStore(settingsPath, null);
        Worker = new WorkerClient(Path.Combine(AppContext.BaseDirectory, "worker", "PixBatch.Worker.exe"));
        Runner = new BatchRunner(Worker);
        _preferences = _store.Load();
        _globalEffects = _preferences.Effects;
        _selectedFormat = Formats.FirstOrDefault(f => f.Key == _preferences.Encoding.Format)
            ?? Formats.First(f => f.Key == "png");
    }

    /// <summary>
    /// Dependent properties are notified only when Set returns true.
    /// </summary>
    public bool IsBusy
    {
        get => _busy;
        private set
        {
            if (!Set(ref _busy, value)) return;
            Changed(nameof(CanEdit));
            Changed(nameof(CanRun));
            Changed(nameof(RunCaption));
            Changed(nameof(IsNotBusy));
        }
    }

    public bool CanEdit => !IsBusy;
    public bool IsNotBusy => !IsBusy;
    /// <summary>
    /// CanRun stays true while busy, when RunCaption shows the cancel text; otherwise it needs at
    /// least one item and a writable format.
    /// </summary>
    public bool CanRun => IsBusy || Items.Count > 0 && SelectedFormat.Available;
    public string RunCaption => IsBusy ? UiText.T("status.cancel") : UiText.T("status.convert");
    public string Status { get => _status; set => Set(ref _status, value); }
    public double Progress { get => _progress; private set => Set(ref _progress, value); }

    /// <summary>
    /// Null is ignored. The format key goes into the in-memory preferences but is not saved until
    /// SavePreferences runs.
    /// </summary>
    public FormatOption SelectedFormat
    {
        get => _selectedFormat;
        set
        {
            if (value is null || !Set(ref _selectedFormat, value)) return;
            _preferences = _preferences with { Encoding = _preferences.Encoding with { Format = value.Key } };
            Changed(nameof(FormatNote));
            Changed(nameof(CanRun));
            UpdatePreview();
        }
    }

    public string FormatNote => SelectedFormat.Available ? "" : SelectedFormat.Note;

    /// <summary>
    /// These output setters change only the in-memory preferences record; the next SavePreferences
    /// call writes it.
    /// </summary>
    public string OutputFolder
    {
        get => _preferences.Output.Folder;
        set { _preferences = _preferences with { Output = _preferences.Output with { Folder = value } }; Changed(nameof(OutputFolder)); }
    }
    public bool SameFolder
    {
        get => _preferences.Output.SameFolder;
        set { _preferences = _preferences with { Output = _preferences.Output with { SameFolder = value } }; Changed(nameof(SameFolder)); Changed(nameof(FolderEnabled)); }
    }
    public bool MirrorFolders
    {
        get => _preferences.Output.MirrorFolders;
        set { _preferences = _preferences with { Output = _preferences.Output with { MirrorFolders = value } }; Changed(nameof(MirrorFolders)); }
    }
    /// <summary>
    /// The folder field is editable only when output does not go beside the source and nothing is
    /// running.
    /// </summary>
    public bool FolderEnabled => !SameFolder && !IsBusy;
    public string SelectionText => UiText.Tf("status.selection", _selection.Count, Items.Count);
    public string CountText => Items.Count != 1 ? UiText.Tf("status.count_many", Items.Count) : UiText.Tf("status.count_one", Items.Count);

    /// <summary>
    /// Always carries SelectedFormat's key, even when the stored preferences hold another format.
    /// </summary>
    public EncodeSettings Encoding => _preferences.Encoding with { Format = SelectedFormat.Key };
    public OutputSettings Output => _preferences.Output;
    public AppPreferences Preferences => _preferences;
    public EffectSettings GlobalEffects => _globalEffects;

    /// <summary>
    /// A new Current raises its dependent flags and starts a fresh preview.
    /// </summary>
    public InputItem? Current { get => _current; private set { if (Set(ref _current, value)) { Changed(nameof(HasCurrent)); Changed(nameof(EmptyPreview)); UpdatePreview(); } } }
    public bool HasCurrent => Current is not null;
    public bool EmptyPreview => Current is null;
    public int PreviewTab { get => _previewTab; set { Set(ref _previewTab, value); Changed(nameof(PreviewImage)); } }
    /// <summary>
    /// Tab 1 shows the unmodified image; any other tab value shows the image with effects applied.
    /// </summary>
    public BitmapSource? PreviewImage => PreviewTab == 1 ? _originalImage : _outputImage;
    public string PreviewDetails { get => _previewDetails; private set { if (Set(ref _previewDetails, value)) Changed(nameof(PreviewDetailsText)); } }
    public string PreviewDetailsText => string.IsNullOrEmpty(_previewDetails) ? "" : UiText.Tf("preview.output_prefix", _previewDetails);
    public string PreviewError { get => _previewError; private set => Set(ref _previewError, value); }

    /// <summary>
    /// Current follows the first selected item, or the first item in the list when nothing is
    /// selected.
    /// </summary>
    public void SelectionChanged(IReadOnlyList<InputItem> selected)
    {
        _selection = selected;
        Current = selected.FirstOrDefault() ?? Items.FirstOrDefault();
        Changed(nameof(SelectionText));
    }

    /// <summary>
    /// Asks the worker for capabilities; a format the reply does not mention becomes unavailable
    /// with the generic note. Any failure, including an unsuccessful response, marks every format
    /// unavailable and shows the error in Status.
    /// </summary>
    public async Task Initialize()
    {
        try
        {
            var response = await Worker.RunAsync(new WorkerRequest { Operation = Operation.Capabilities, Encoding = Encoding });
            if (!response.Success) throw new IOException(response.Error);
            foreach (var format in Formats)
            {
                var capability = response.Capabilities?.FirstOrDefault(c => c.Key == format.Key);
                format.Available = capability?.CanWrite == true;
                format.Note = capability?.Note ?? UiText.T("status.format_unavailable");
            }
            EngineVersion = response.EngineVersion; Changed(nameof(EngineVersion));
            Changed(nameof(FormatNote));
            Changed(nameof(CanRun));
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            foreach (var format in Formats) { format.Available = false; format.Note = UiText.T("status.engine_unavailable"); }
            Changed(nameof(CanRun));
        }
    }

    /// <summary>
    /// The record is replaced first so that the SelectedFormat setter writes its key into the new
    /// preferences. Initialize catches its own exceptions, which matters for this async void
    /// handler.
    /// </summary>
    public async void ChangePreferences(AppPreferences preferences)
    {
        _preferences = preferences;
        SelectedFormat = Formats.FirstOrDefault(f => f.Key == preferences.Encoding.Format) ?? SelectedFormat;
        foreach (var name in new[] { nameof(OutputFolder), nameof(SameFolder), nameof(MirrorFolders), nameof(FolderEnabled), nameof(Encoding) })
            Changed(name);
        ThemeManager.Apply(preferences.UiTheme);
        UpdatePreview();
        SavePreferences();
        await Initialize();
    }

    /// <summary>
    /// With all set, the effects become the global default for every item and are saved. Otherwise
    /// they go to the selection, or to Current when nothing is selected, or to nothing, without
    /// saving.
    /// </summary>
    public void AssignEffects(EffectSettings effects, bool all)
    {
        if (all)
        {
            _globalEffects = effects;
            foreach (var item in Items) item.Effects = effects;
            SavePreferences();
        }
        else
            foreach (var item in _selection.Count > 0 ? _selection : Current is null ? Array.Empty<InputItem>() : [Current])
                item.Effects = effects;
        UpdatePreview();
    }

    /// <summary>
    /// Resets both the global default and every item's effects to a new EffectSettings, then saves.
    /// </summary>
    public void ClearEffects()
    {
        _globalEffects = new();
        foreach (var item in Items) item.Effects = new();
        SavePreferences();
        UpdatePreview();
    }

    /// <summary>
    /// Ignored while busy; the selection becomes empty and Current moves to the first remaining
    /// item.
    /// </summary>
    public void RemoveSelected()
    {
        if (IsBusy) return;
        foreach (var item in _selection.ToArray()) Items.Remove(item);
        _selection = Array.Empty<InputItem>();
        Current = Items.FirstOrDefault();
        CountsChanged();
    }

    /// <summary>
    /// Besides emptying the list, it drops both cached preview images and cancels a pending
    /// preview.
    /// </summary>
    public void Clear()
    {
        if (IsBusy) return;
        Items.Clear();
        _selection = Array.Empty<InputItem>();
        Current = null;
        _previewCancellation?.Cancel();
        _outputImage = _originalImage = null;
        Changed(nameof(PreviewImage));
        CountsChanged();
    }

    private void CountsChanged()
    {
        Changed(nameof(SelectionText));
        Changed(nameof(CountText));
        Changed(nameof(CanRun));
    }

    /// <summary>
    /// Expands folders recursively, keeps files with known input extensions, and removes duplicates
    /// by full path, case-insensitively, against existing items and earlier paths in the same call.
    /// New items get the global effects and are then probed with at most two requests in flight.
    /// Cancellation ends with an import-cancelled status.
    /// </summary>
    public async Task Import(IEnumerable<string> paths)
    {
        if (IsBusy) return;
        IsBusy = true;
        Changed(nameof(FolderEnabled));
        _operation = new CancellationTokenSource();
        var token = _operation.Token;
        Progress = 0;
        var skipped = 0;
        try
        {
            var candidates = new List<string>();
            var seen = Items.Select(i => i.PathName).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var path in paths)
            {
                // Inaccessible folders are skipped, as are system and reparse-point entries.
                if (Directory.Exists(path))
                {
                    var enumeration = new EnumerationOptions
                    {
                        RecurseSubdirectories = true, IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
                    };
                    foreach (var file in Directory.EnumerateFiles(path, "*", enumeration))
                    {
                        token.ThrowIfCancellationRequested();
                        // Only folder contents are filtered and counted as skipped; a file path
                        // given directly is added whatever its extension, and a path that is
                        // neither file nor folder is dropped.
                        if (!FormatCatalog.InputExtensions.Contains(Path.GetExtension(file))) { skipped++; continue; }
                        var full = Path.GetFullPath(file);
                        if (seen.Add(full)) candidates.Add(full);
                        // Ends enumeration of the current folder once 10,000 candidates are
                        // collected; later paths in the list are still processed and append
                        // further entries.
                        if (candidates.Count >= 10_000) break;
                    }
                }
                else if (File.Exists(path))
                {
                    var full = Path.GetFullPath(path);
                    if (seen.Add(full)) candidates.Add(full);
                }
            }
            var added = candidates.Select(p => new InputItem(p) { Effects = _globalEffects }).ToArray();
            foreach (var item in added) Items.Add(item);
            CountsChanged();
            // An existing Current is kept; it is set only when none exists yet.
            Current ??= Items.FirstOrDefault();
            var completed = 0;
            // Every probe task starts at once, but the semaphore lets only two talk to the worker
            // at a time.
            await Task.WhenAll(added.Select(async item =>
            {
                // If this wait is cancelled, the lambda exits before the try, so no slot is
                // released and the item's status is left for the final cleanup.
                await _probeSlots.WaitAsync(token);
                try
                {
                    using var stage = new StageScope(_cache);
                    var response = await Worker.RunAsync(new WorkerRequest
                    {
                        Operation = Operation.Probe,
                        Inputs = [item.PathName],
                        StageDirectory = stage.DirectoryPath,
                        Encoding = Encoding,
                        Effects = item.Effects,
                    }, token);
                    if (response.Success && response.Probe is not null)
                    {
                        item.Probe = response.Probe;
                        item.Status = ItemStatus.Ready;
                        item.TryLoadThumbnail();
                    }
                    else { item.Status = ItemStatus.Error; item.Error = response.Error; }
                }
                catch (OperationCanceledException) { item.Status = ItemStatus.Canceled; }
                catch (Exception ex) { item.Status = ItemStatus.Error; item.Error = ex.Message; }
                finally
                {
                    _probeSlots.Release();
                    completed++;
                    // Percentage of finished probes, counting failures and cancellations; for
                    // example, 3 of 4 gives 75.
                    Progress = added.Length == 0 ? 0 : completed * 100d / added.Length;
                    Status = UiText.Tf("status.reading", completed, added.Length);
                }
            }));
            Status = UiText.Tf("status.added", added.Length, skipped > 0 ? UiText.Tf("status.added_skipped", skipped) : "");
        }
        catch (OperationCanceledException) { Status = UiText.T("status.import_canceled"); }
        catch (Exception ex) { Status = ex.Message; }
        finally
        {
            // Items still in Loading status, such as those never probed after a cancellation, are
            // marked Canceled.
            foreach (var item in Items.Where(i => i.Status == ItemStatus.Loading)) item.Status = ItemStatus.Canceled;
            IsBusy = false;
            Changed(nameof(FolderEnabled));
            _operation.Dispose();
            _operation = null;
            UpdatePreview();
        }
    }

    /// <summary>
    /// Uses `ordered`, then the selection, then all items. confirmLarger is passed through to the
    /// runner, and outputName replaces the output file name.
    /// </summary>
    public async Task Convert(Func<long, long, Task<bool>>? confirmLarger = null,
        Operation operation = Operation.Convert,
        IReadOnlyList<InputItem>? ordered = null, string? outputName = null)
    {
        if (IsBusy || Items.Count == 0) return;
        var items = (ordered ?? (_selection.Count > 0 ? _selection : Items.ToArray())).ToArray();
        // Metadata stripping runs regardless of whether the selected format can be written.
        if (operation != Operation.MetadataStrip && !SelectedFormat.Available) { Status = FormatNote; return; }
        // HTML5 with more than one item is treated like Combine: one runner call covers all items.
        var html5 = operation != Operation.MetadataStrip && SelectedFormat.Key == "html5" && items.Length > 1;
        // Combined and multi-file HTML5 output use only the first frame of each input.
        var encoding = (operation == Operation.Combine || html5)
            ? Encoding with { Frames = FrameMode.First } : Encoding;
        var output = outputName is null ? Output : Output with { FileName = outputName };
        IsBusy = true;
        Changed(nameof(FolderEnabled));
        _operation = new CancellationTokenSource();
        var token = _operation.Token;
        _previewCancellation?.Cancel();
        Progress = 0;
        foreach (var item in items) { item.Status = ItemStatus.Scheduled; item.Error = ""; }
        var converted = 0; var failed = 0; var skipped = 0;
        try
        {
            if (operation == Operation.Combine || html5)
            {
                foreach (var item in items) item.Status = ItemStatus.Converting;
                // A JSON round-trip gives each item its own EffectSettings instance for the
                // runner.
                var effects = html5 ? items.Select(i => JsonSerializer.Deserialize<EffectSettings>(JsonSerializer.Serialize(i.Effects, Protocol.Json), Protocol.Json)!).ToArray() : null;
                // The first item's path and effects are the primary input and all paths follow;
                // deleting originals is switched off for this call.
                var outcome = await Runner.ConvertAsync(items[0].PathName, encoding, items[0].Effects,
                    output with { DeleteOriginal = false }, token, operation, confirmLarger,
                    items.Select(i => i.PathName).ToArray(), effects);
                foreach (var item in items) ApplyOutcome(item, outcome);
                // A single outcome counts for every item; for example, success with 4 items adds 4
                // to the converted count.
                converted = outcome.Success && !outcome.Skipped ? items.Length : 0;
                failed = !outcome.Success && !outcome.Canceled ? items.Length : 0;
                skipped = outcome.Skipped ? items.Length : 0;
                Progress = 100;
            }
            else
            for (var index = 0; index < items.Length; index++)
            {
                // Cancellation is checked between items; the item in progress is stopped through
                // the token passed to the runner.
                if (token.IsCancellationRequested) break;
                var item = items[index];
                item.Status = ItemStatus.Converting;
                Status = UiText.Tf("status.converting", index + 1, items.Length, item.Name);
                var outcome = await Runner.ConvertAsync(item.PathName, encoding, item.Effects, output,
                    token, operation, confirmLarger);
                ApplyOutcome(item, outcome);
                if (outcome.Success && !outcome.Skipped) converted++;
                else if (outcome.Skipped) skipped++;
                else if (!outcome.Canceled) failed++;
                Progress = (index + 1) * 100d / items.Length;
            }
            // Items never reached after a cancellation are marked Canceled instead of staying
            // Scheduled.
            foreach (var item in items.Where(i => i.Status is ItemStatus.Scheduled or ItemStatus.Converting))
                item.Status = ItemStatus.Canceled;
            Status = (token.IsCancellationRequested ? UiText.T("status.canceled_prefix") : UiText.T("status.completed_prefix"))
                + UiText.Tf("status.summary", converted, skipped, failed)
                + (html5 ? UiText.T("status.html_note") : "");
        }
        catch (Exception ex)
        {
            // Items not yet finished are marked Canceled if cancellation was requested, otherwise
            // Error, with the exception text.
            Status = ex.Message;
            foreach (var item in items.Where(i => i.Status is ItemStatus.Scheduled or ItemStatus.Converting))
                { item.Status = token.IsCancellationRequested ? ItemStatus.Canceled : ItemStatus.Error; item.Error = ex.Message; }
        }
        finally
        {
            IsBusy = false;
            Changed(nameof(FolderEnabled));
            _operation.Dispose();
            _operation = null;
            SavePreferences();
            UpdatePreview();
        }
    }

    /// <summary>
    /// Status precedence is Canceled, then Skipped, then Success, then Error. Error text is
    /// preferred over warning text, and Outputs is replaced only when the outcome lists files.
    /// </summary>
    private static void ApplyOutcome(InputItem item, ConversionOutcome result)
    {
        item.Status = result.Canceled ? ItemStatus.Canceled : result.Skipped ? ItemStatus.Skipped : result.Success ? ItemStatus.Converted : ItemStatus.Error;
        item.Error = result.Error.Length > 0 ? result.Error : result.Warning;
        if (result.Files.Count > 0) item.Outputs = result.Files.ToArray();
    }

    public void Cancel() => _operation?.Cancel();
    public void CancelPreviews() => _previewCancellation?.Cancel();

    /// <summary>
    /// Saves with the effective Encoding, including the selected format, and the global effects; a
    /// failure goes to Status instead of being thrown.
    /// </summary>
    public void SavePreferences()
    {
        try { _store.Save(_preferences with { Encoding = Encoding, Effects = _globalEffects }); }
        catch (Exception ex) { Status = UiText.Tf("status.settings_save_failed", ex.Message); }
    }

    /// <summary>
    /// If the source file no longer exists, the first existing output file is used instead, and an
    /// original preview is requested for it. The response path must resolve inside the stage
    /// directory, or an IOException is thrown.
    /// </summary>
    public async Task<(BitmapSource Image, ImageProbe? Probe)> Preview(InputItem item, EffectSettings effects, bool original, CancellationToken token)
    {
        using var stage = new StageScope(_cache);
        var input = File.Exists(item.PathName) ? item.PathName : item.Outputs.FirstOrDefault(File.Exists) ?? item.PathName;
        var response = await Worker.RunAsync(new WorkerRequest
        {
            Operation = Operation.Preview, Inputs = [input], StageDirectory = stage.DirectoryPath,
            Encoding = Encoding, Effects = effects, OriginalPreview = original || input != item.PathName,
        }, token);
        if (!response.Success) throw new IOException(response.Error);
        var path = Path.GetFullPath(response.PreviewPath);
        if (!FilePlanner.IsWithin(path, stage.DirectoryPath)) throw new IOException("Invalid preview response.");
        var image = new BitmapImage();
        using var file = File.OpenRead(path);
        // OnLoad reads the whole image during EndInit, so the file and stage directory can be
        // disposed on return; Freeze lets the bitmap be used from other threads.
        image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; image.StreamSource = file; image.EndInit(); image.Freeze();
        return (image, response.Probe);
    }

    /// <summary>
    /// Each call cancels the previous one and does nothing while busy or with no Current. It
    /// renders the original without effects, then the output with the item's effects, and discards
    /// either result if cancelled or if Current changed meanwhile.
    /// </summary>
    private async void UpdatePreview()
    {
        _previewCancellation?.Cancel();
        if (IsBusy || Current is null) return;
        var item = Current;
        var source = new CancellationTokenSource();
        _previewCancellation = source;
        var token = source.Token;
        try
        {
            // A 120 ms delay means rapid successive calls cancel each other before any worker
            // request is sent.
            await Task.Delay(120, token);
            PreviewError = "";
            var original = await Preview(item, new(), true, token);
            if (token.IsCancellationRequested || Current != item) return;
            _originalImage = original.Image;
            var output = await Preview(item, item.Effects, false, token);
            if (token.IsCancellationRequested || Current != item) return;
            _outputImage = output.Image;
            PreviewDetails = $"{output.Probe?.Width} × {output.Probe?.Height} px";
            Changed(nameof(PreviewImage));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Errors from a cancelled request are ignored; otherwise both images are cleared and
            // the message is shown.
            if (!token.IsCancellationRequested)
            {
                PreviewError = ex.Message;
                _outputImage = _originalImage = null;
                Changed(nameof(PreviewImage));
            }
        }
        finally
        {
            // The field is cleared only if no newer call has already replaced it with its own
            // source.
            if (ReferenceEquals(_previewCancellation, source)) _previewCancellation = null;
            source.Dispose();
        }
    }
}
