/*
 * Stores a command-line scaling mode from 0 to 4 as a JSON marker in
 * EffectSettings.AdditionalSettings and later turns it into concrete output dimensions. WithMode
 * writes the marker, RefreshOperands moves it onto a replacement settings instance, WithSourceDpi
 * binds a source DPI for mode 3, and TryResolve computes width and height from the source size.
 * Every read compares the marker's copied resize operands with the live settings, so changing
 * those settings by any other path silently drops the marker. Each write returns a new settings
 * instance with a copied dictionary.
 */
using System.Text.Json;

namespace PixBatch.Contracts;

/// <summary>
/// Carries the request-owned CLI scaling mode through the effect chain as a sparse
/// marker in the additional settings.  Mode 0 uses the Percentage placeholder, mode 1
/// LongSide and the other modes Stretch.  A mode that dimensions alone cannot
/// distinguish requires this sparse marker.
/// </summary>
public static class PixillionCliResizeGeometry
{
    public const string MarkerKey = "pixillion13CliResize";

    public static EffectSettings WithMode(EffectSettings settings, int mode)
    {
        if (mode is < 0 or > 4)
            throw new ArgumentException("-Scaling requires a native mode from 0 to 4.");
        var placeholder = mode switch
        {
            0 => ResizeMode.Percentage,
            1 => ResizeMode.LongSide,
            _ => ResizeMode.Stretch,
        };
        // An existing valid marker keeps its aspect flag and preset index across a mode change.
        // Without one, a prior Fit setting enables the custom aspect.
        var previous = Read(settings);
        var next = settings with { Resize = placeholder };
        return Write(next, new Marker(
            mode,
            placeholder,
            next.Width,
            next.Height,
            next.LongSide,
            next.Percentage,
            KeepCustomAspect: previous?.KeepCustomAspect ?? settings.Resize == ResizeMode.Fit,
            PresetIndex: previous?.PresetIndex ?? 0));
    }

    /// <summary>
    /// Re-pairs a CLI marker with the resize operands of a replaced settings instance.
    /// The bound source DPI is cleared.
    /// </summary>
    public static EffectSettings RefreshOperands(EffectSettings previous, EffectSettings next)
    {
        var marker = Read(previous);
        // A missing or stale marker leaves next unchanged. Clearing SourceDpi means mode 3 needs
        // WithSourceDpi again before it can resolve.
        if (marker is null)
            return next;
        return Write(next, marker with
        {
            Placeholder = next.Resize,
            Width = next.Width,
            Height = next.Height,
            LongSide = next.LongSide,
            Percentage = next.Percentage,
            SourceDpi = null
        });
    }

    public static bool HasMarker(EffectSettings settings) => Read(settings) is not null;

    public static EffectSettings WithSourceDpi(EffectSettings settings, double dpi)
    {
        var previous = Read(settings);
        // Only mode 3 uses DPI. A NaN, infinite, zero or negative value is stored as 72.
        if (previous?.Mode != 3) return settings;
        return Write(settings, previous with { SourceDpi = double.IsFinite(dpi) && dpi > 0 ? dpi : 72d });
    }

    public static bool TryResolve(
        EffectSettings settings,
        int sourceWidth,
        int sourceHeight,
        out (int Width, int Height) size)
    {
        size = default;
        // The marker check comes first, so without a valid marker this returns false even for
        // invalid source dimensions.
        if (Read(settings) is not { } marker) return false;
        if (sourceWidth <= 0 || sourceHeight <= 0)
            throw new ArgumentException("Invalid CLI resize source dimensions.");

        int width = settings.Width, height = settings.Height;
        // Modes 0 to 2 always keep the aspect ratio, mode 4 only with KeepCustomAspect, and mode 3
        // never.
        bool keepAspect = marker.Mode is 0 or 1 or 2 || (marker.Mode == 4 && marker.KeepCustomAspect);
        switch (marker.Mode)
        {
        case 0:
            if (!double.IsFinite(settings.Percentage)
                || settings.Percentage != Math.Truncate(settings.Percentage)
                || settings.Percentage is < 0 or > 10000)
                throw new ArgumentException("CLI percentage exceeds the product's integer 0..10000 budget.");
            // Example: 50 percent of 801x600 gives a scale of 0.5 and a size of 400x300, since
            // 400.5 truncates.
            double scale = settings.Percentage * 0.01;
            width = Truncate(sourceWidth * scale);
            height = Truncate(sourceHeight * scale);
            break;
        case 1:
            if (settings.LongSide == 0)
            {
                size = (sourceWidth, sourceHeight);
                return true;
            }
            // Example: LongSide 400 on 800x600 gives a scale of 0.5 and a size of 400x300.
            double longScale = (double)settings.LongSide / Math.Max(sourceWidth, sourceHeight);
            width = Truncate(sourceWidth * longScale);
            height = Truncate(sourceHeight * longScale);
            break;
        case 2:
        case 4:
            // Without aspect keeping, the given width and height stand, and a zero is replaced by
            // the source size further down.
            if (!keepAspect)
                break;
            if (width == 0 && height == 0)
            {
                size = (sourceWidth, sourceHeight);
                return true;
            }
            // Example: width 400 and height 0 on 800x600 give Ceiling(0.75 * 400), so the height
            // becomes 300.
            if (height == 0) height = Ceiling((double)sourceHeight / sourceWidth * width);
            else if (width == 0) width = Ceiling((double)sourceWidth / sourceHeight * height);
            break;
        case 3:
        {
            if (marker.PresetIndex != 0)
                throw new ArgumentException("CLI predefined resize index has no bound native table entry.");
            double dpi = marker.SourceDpi
                         ?? throw new ArgumentException("CLI predefined resize requires decoded source DPI binding.");
            // 8.4f is a float widened to double. At 72 dpi the width is Truncate(604.79997) = 604
            // and the height is 1008. A landscape source swaps these to 1008x604.
            double portraitWidthInches = 8.4f, portraitHeightInches = 14d;
            if (sourceWidth > sourceHeight)
                (portraitWidthInches, portraitHeightInches) = (portraitHeightInches, portraitWidthInches);
            width = Truncate(portraitWidthInches * dpi);
            height = Truncate(portraitHeightInches * dpi);
            break;
        }
        default:
            throw new ArgumentException("Unknown native CLI scaling mode.");
        }

        if (keepAspect)
        {
            // This uses integer source ratios when truncation gave zero. Example: LongSide 50 on
            // 1000x10 yields 50x0, which becomes 100x1.
            if (width == 0) { height = sourceHeight / sourceWidth; width = 1; }
            if (height == 0) { width = sourceWidth / sourceHeight; height = 1; }
        }
        if (width == 0) width = sourceWidth;
        if (height == 0) height = sourceHeight;
        // Each side must lie between 1 and 65535, and the area may not exceed 160,000,000 pixels.
        if (width is < 1 or > 65535 || height is < 1 or > 65535 || (long)width * height > 160_000_000L)
            throw new ArgumentException("CLI resize exceeds the existing dimension/pixel budget.");
        size = (width, height);
        return true;
    }

    private static int Truncate(double n) => ConvertFinite(n, Math.Truncate);

    private static int Ceiling(double n) => ConvertFinite(n, Math.Ceiling);

    private static int ConvertFinite(double n, Func<double, double> round)
    {
        // Rejects NaN, infinity, negatives and values above int.MaxValue before the checked cast.
        if (!double.IsFinite(n) || n is < 0 or > int.MaxValue)
            throw new ArgumentException("CLI resize coordinate is outside the supported range.");
        return checked((int)round(n));
    }

    private static Marker? Read(EffectSettings settings)
    {
        // A null dictionary or a missing key both mean no marker.
        if (settings.AdditionalSettings?.TryGetValue(MarkerKey, out var element) != true) return null;
        Marker marker;
        try
        {
            // A JSON null literal deserializes to null and is rejected. Malformed JSON surfaces as
            // an ArgumentException.
            marker = JsonSerializer.Deserialize<Marker>(element)
                     ?? throw new JsonException("Empty CLI resize marker.");
        }
        catch (JsonException ex)
        {
            throw new ArgumentException("Invalid CLI resize state.", ex);
        }
        // The marker counts as stale, and is ignored, when any copied operand differs from the
        // live settings.
        return marker.Placeholder != settings.Resize || marker.Width != settings.Width
               || marker.Height != settings.Height || marker.LongSide != settings.LongSide
               || marker.Percentage != settings.Percentage
            ? null
            : marker;
    }

    private static EffectSettings Write(EffectSettings settings, Marker marker)
    {
        // The dictionary is copied so the input instance's dictionary is never modified.
        var additional = settings.AdditionalSettings is null
            ? new Dictionary<string, JsonElement>()
            : new Dictionary<string, JsonElement>(settings.AdditionalSettings);
        additional[MarkerKey] = JsonSerializer.SerializeToElement(marker);
        return settings with { AdditionalSettings = additional };
    }

    /// <summary>
    /// Width through Percentage mirror the settings at write time so that Read can detect
    /// staleness.
    /// </summary>
    private sealed record Marker(
        int Mode,
        ResizeMode Placeholder,
        int Width,
        int Height,
        int LongSide,
        double Percentage,
        bool KeepCustomAspect = false,
        int PresetIndex = 0,
        double? SourceDpi = null);
}
