/*
 * Window code-behind that forwards list, button and drag-and-drop events to MainViewModel and
 * serves CLI commands for this settings session while the window is open. The constructor takes a
 * GUI lease for the session, starts the CLI server when the window loads and then initializes the
 * view model. On close it cancels the server token, running work and previews, saves preferences
 * and releases the lease. CLI commands run on the UI thread and see the list's current selection.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PixBatch.Contracts;
using PixBatch.Core;

namespace PixBatch.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Cancelled on close. It is the token for the CLI pipe server.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    private readonly PixillionGuiLease _lease;

    public MainWindow(MainViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
        FlowDirection = UiText.Flow;
        string session = PixillionCommandPipe.GuiSession(vm.CliSettingsPath);
        // Held for the window's lifetime. PixillionGuiLease.ActiveOwners counts owners per session
        // when the CLI path checks for a running GUI.
        _lease = new PixillionGuiLease(session, vm.CliSettingsPath);
        Loaded += async (_, _) => { ServeCli(session); await vm.Initialize(); };
        Closed += (_, _) =>
        {
            _closing.Cancel();
            vm.Cancel();
            vm.CancelPreviews();
            vm.SavePreferences();
            _lease.Dispose();
        };
    }

    private InputItem[] Selected => List.SelectedItems.Cast<InputItem>().ToArray();

    /// <summary>Serves the CLI pipe of this settings session on the UI thread while the window is open; -exit closes it.</summary>
    private async void ServeCli(string session)
    {
        try
        {
            // InvokeAsync yields a task of a task, so Unwrap waits for the view model's async
            // command to finish, not just for it to start on the UI thread.
            await PixillionCommandPipe.ServeAsync(session,
                (arguments, directory, token) => Dispatcher.InvokeAsync(() => _vm.ExecuteCliAsync(arguments, directory, Selected, token)).Task.Unwrap(),
                _closing.Token);
            // If ServeAsync returns without a close having been requested, the return is treated
            // as a -exit and the window closes itself.
            if (!_closing.IsCancellationRequested) Close();
        }
        catch (OperationCanceledException) { }
        catch (IOException ex) { _vm.Status = ex.Message; }
    }

    /// <summary>
    /// The dialog is dispatched to the UI thread because BatchRunner reaches this callback after
    /// ConfigureAwait(false) awaits, possibly on a pool thread.
    /// </summary>
    private Task<bool> ConfirmLarger(long sourceBytes, long outputBytes) => Dispatcher.InvokeAsync(() =>
        MessageBox.Show(this, UiText.Tf("main.larger_question", sourceBytes, outputBytes), Title,
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes).Task;

    private async void AddFiles(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Multiselect = true, InitialDirectory = _vm.Preferences.LastInputFolder,
            Filter = UiText.T("main.images_filter") + "|" + string.Join(";", FormatCatalog.InputExtensions.Select(x => "*" + x))
                + "|" + UiText.T("main.all_files_filter") + "|*.*",
        };
        if (dialog.ShowDialog(this) == true) await _vm.Import(dialog.FileNames);
    }

    private async void AddFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Multiselect = true, InitialDirectory = _vm.Preferences.LastInputFolder };
        if (dialog.ShowDialog(this) == true) await _vm.Import(dialog.FolderNames);
    }

    private async void ListDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) await _vm.Import(paths);
    }

    private void ListSelectionChanged(object sender, SelectionChangedEventArgs e) => _vm.SelectionChanged(Selected);
    private void RemoveSelected(object sender, RoutedEventArgs e) => _vm.RemoveSelected();
    private void ClearList(object sender, RoutedEventArgs e) => _vm.Clear();
    private void ClearEffects(object sender, RoutedEventArgs e) => _vm.ClearEffects();
    private void Effects(object sender, RoutedEventArgs e) => ShowEffects(false);
    private void Resize(object sender, RoutedEventArgs e) => ShowEffects(true);

    private void ShowEffects(bool resize)
    {
        if (_vm.Current is not { } item) return;
        _vm.CancelPreviews();
        var window = new EffectsWindow(_vm, item, resize) { Owner = this };
        if (window.ShowDialog() == true) _vm.AssignEffects(window.Value, window.ApplyToAll);
    }

    private void Settings(object sender, RoutedEventArgs e) => new SettingsWindow(_vm) { Owner = this }.ShowDialog();

    private void BrowseOutput(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { InitialDirectory = _vm.OutputFolder };
        if (dialog.ShowDialog(this) == true) _vm.OutputFolder = dialog.FolderName;
    }

    private async void Run(object sender, RoutedEventArgs e)
    {
        // The Run button acts as Cancel while a conversion is busy.
        if (_vm.IsBusy) _vm.Cancel();
        else await _vm.Convert(ConfirmLarger);
    }

    // Combine takes the selected images (or all) in list order.
    private async void Combine(object sender, RoutedEventArgs e)
    {
        var selected = Selected;
        // Filtering Items instead of using Selected keeps list order rather than selection order;
        // an empty selection takes every item.
        await _vm.Convert(ConfirmLarger, Operation.Combine, _vm.Items.Where(x => selected.Length == 0 || selected.Contains(x)).ToArray());
    }

    private async void StripMetadata(object sender, RoutedEventArgs e) => await _vm.Convert(ConfirmLarger, Operation.MetadataStrip);
}
