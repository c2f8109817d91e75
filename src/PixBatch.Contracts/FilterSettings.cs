/*
 * Filter settings records with their defaults, plus FilterState, which turns an EffectSettings
 * into the list of filters to apply and range-checks every parameter. A non-empty Filters array
 * takes precedence over the single Filter field. Disabled entries are dropped, a preset listed
 * twice throws, and any bad value throws ArgumentException.
 */
namespace PixBatch.Contracts;

public sealed record FilterSettings
{
    public FilterPreset Type { get; init; }
    public bool Enabled { get; init; } = true;
    public double Strength { get; init; } = 100;
    public double? NativeStrength { get; init; }
    public double? Brightness { get; init; }
    public VintageSettings? Vintage { get; init; }
    public OldPhotoSettings? OldPhoto { get; init; }
}

public sealed record VintageSettings
{
    public bool BleachEnabled { get; init; } = true;
    public double BleachStrength { get; init; } = 75;
    public bool VignetteEnabled { get; init; } = true;
    public double VignetteSize { get; init; } = 20;
    public double VignetteStrength { get; init; } = 40;
}

public sealed record OldPhotoSettings
{
    public double GrayscaleStrength { get; init; } = 50;
    public int GrayscaleFilter { get; init; }
    public double VignetteSize { get; init; } = 25;
    public double VignetteStrength { get; init; } = 100;
    public double SepiaStrength { get; init; } = 75;
    public double DustStrength { get; init; } = 30;
    public double BleachStrength { get; init; } = 20;
}

public static class FilterState
{
    /// <summary>The active filters: the enabled entries of Filters, else the legacy single Filter.</summary>
    public static FilterSettings[] Resolve(EffectSettings e)
    {
        ArgumentNullException.ThrowIfNull(e);
        // Example: with Filters empty and Filter set, the result is one entry of that type with
        // the default strength of 100; with Filters empty and Filter None, the result is empty. A
        // non-empty Filters whose entries are all disabled also gives none and does not fall back
        // to Filter.
        var filters = e.Filters is { Length: > 0 } ? e.Filters.Where(static x => x.Enabled).ToArray()
            : e.Filter == FilterPreset.None ? [] : [new FilterSettings { Type = e.Filter }];
        // Runs after disabled entries are removed, so a disabled duplicate doesn't count.
        if (filters.Select(static x => x.Type).Distinct().Count() != filters.Length) throw new ArgumentException("Each filter may be listed once.");
        foreach (var filter in filters) ValidateParameters(filter);
        // One behavior profile reorders the filters through NativeColorPipeline; any other profile
        // keeps the listed order.
        return e.Behavior == BehaviorProfile.Pixillion13_02 ? NativeColorPipeline.OrderMeasuredFilters(filters) : filters;
    }

    public static double NativeDefaultStrength(FilterPreset preset) => preset == FilterPreset.None ? 0 : 100;

    public static void ValidateParameters(FilterSettings filter)
    {
        ArgumentNullException.ThrowIfNull(filter);
        // Enum.IsDefined rejects integers cast to FilterPreset that name no member.
        if (filter.Type == FilterPreset.None || !Enum.IsDefined(filter.Type)) throw new ArgumentException("Unknown filter.");
        // Upper bounds differ by field: vignette sizes go up to 50, several Old Photo values up to
        // 150, and the rest up to 100.
        Range(filter.Strength, 100, "strength");
        if (filter.NativeStrength is { } native) Range(native, 100, "native strength");
        if (filter.Brightness is { } brightness) Range(brightness, 100, "brightness");
        if (filter.Vintage is { } v)
        { Range(v.BleachStrength, 100, "bleach"); Range(v.VignetteSize, 50, "vignette size"); Range(v.VignetteStrength, 100, "vignette strength"); }
        if (filter.OldPhoto is { } o)
        {
            if (o.GrayscaleFilter is < 0 or > 8) throw new ArgumentException("Old Photo grayscale filter must be from 0 to 8.");
            Range(o.GrayscaleStrength, 100, "grayscale"); Range(o.VignetteSize, 50, "vignette size"); Range(o.VignetteStrength, 150, "vignette strength");
            Range(o.SepiaStrength, 100, "sepia"); Range(o.DustStrength, 150, "dust"); Range(o.BleachStrength, 150, "bleach");
        }
    }

    static void Range(double value, double maximum, string name)
    {
        // IsFinite is needed because NaN fails both comparisons below and would otherwise pass.
        if (!double.IsFinite(value) || value < 0 || value > maximum) throw new ArgumentException($"Filter {name} must be from 0 to {maximum}.");
    }
}
