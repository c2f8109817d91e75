/*
 * Marks filter presets found in a fixed native list and reorders only those filters into that
 * list's sequence. Every other filter keeps its original slot.
 */
namespace PixBatch.Contracts;

public static class NativeColorPipeline
{
    /// <summary>
    /// Position in this array sets the sort order used by OrderMeasuredFilters; presets absent from
    /// it are never moved.
    /// </summary>
    static readonly FilterPreset[] NativePresetOrder =
    [
        FilterPreset.BlackAndWhite,
        FilterPreset.Sepia,
        FilterPreset.Negative,
        FilterPreset.AutoLevels,
        FilterPreset.Vintage,
        FilterPreset.Sunglow,
        FilterPreset.Redwood,
        FilterPreset.Electric,
        FilterPreset.Aqua,
        FilterPreset.Orchid,
        FilterPreset.ColorBoost,
        FilterPreset.Amber,
        FilterPreset.Nocturnal,
        FilterPreset.OldPhoto
    ];
    public static bool BeforeColorAdjustment(FilterPreset preset) => Array.IndexOf(NativePresetOrder, preset) >= 0;

    internal static FilterSettings[] OrderMeasuredFilters(FilterSettings[] filters)
    {
        // Works on a copy, so the caller's array is left unchanged.
        var result = filters.ToArray();
        var native = filters.Where(x => BeforeColorAdjustment(x.Type)).OrderBy(x => Array.IndexOf(NativePresetOrder, x.Type)).ToArray();
        var index = 0;
        // Each slot holding a listed preset takes the next sorted one, so [Sepia, other,
        // BlackAndWhite] becomes [BlackAndWhite, other, Sepia]. Counts match, so index never
        // overruns native.
        for (var i = 0; i < result.Length; i++) if (BeforeColorAdjustment(result[i].Type)) result[i] = native[index++];
        return result;
    }
}
