/*
 * Holds one input image for a WPF list: its path, probe result, per-item effects, status and
 * produced outputs. Property changes are raised through Observable's Set and Changed, and a status
 * change also notifies StatusText, whose localized text is looked up from the enum name.
 * TryLoadThumbnail decodes a small frozen preview and leaves Thumbnail null if decoding fails.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PixBatch.Contracts;

namespace PixBatch.App;

public enum ItemStatus
{
    Loading,
    Ready,
    Scheduled,
    Converting,
    Converted,
    Skipped,
    Error,
    Canceled
}

/// <summary>One input file in the list: its probe, effects, status and outputs.</summary>
public sealed class InputItem(string pathName) : Observable
{
    private ItemStatus _status;
    private string _error = "";
    private ImageProbe? _probe;
    private ImageSource? _thumbnail;

    public string PathName { get; } = pathName;
    public string Name => Path.GetFileName(PathName);
    public EffectSettings Effects { get; set; } = new();
    public IReadOnlyList<string> Outputs { get; set; } = [];
    /// <summary>
    /// StatusText is re-notified only when Set returns true for a real status change.
    /// </summary>
    public ItemStatus Status { get => _status; set { if (Set(ref _status, value)) Changed(nameof(StatusText)); } }
    /// <summary>
    /// Converting, for example, looks up the key "item.status_converting".
    /// </summary>
    public string StatusText => UiText.T("item.status_" + Status.ToString().ToLowerInvariant());
    public string Error { get => _error; set => Set(ref _error, value); }
    public ImageProbe? Probe { get => _probe; set => Set(ref _probe, value); }
    public ImageSource? Thumbnail { get => _thumbnail; private set => Set(ref _thumbnail, value); }

    public void TryLoadThumbnail()
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterward.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.DecodePixelHeight = 40;
            // A relative path makes the Uri constructor throw UriFormatException, a
            // FormatException, which the catch below swallows.
            image.UriSource = new Uri(PathName);
            image.EndInit();
            // Freezing makes the image read-only and usable from threads other than the one that
            // created it.
            image.Freeze();
            Thumbnail = image;
        }
        catch (Exception ex) when (ex is NotSupportedException or FormatException or IOException or UnauthorizedAccessException
            or System.Runtime.InteropServices.ExternalException) { }
    }
}
