/*
 * Applies one resolved filter to the image, choosing between the Pixillion 13.02 native filters
 * and a generic filter blended with the original. The strength is NativeStrength when it is set;
 * otherwise it is the preset's native default scaled by Strength percent, so a default of 80 at
 * Strength 50 gives 40.
 */
using ImageMagick;
using PixBatch.Contracts;

namespace PixBatch.Worker;

internal static partial class ImageEffects
{
    // Pixillion 13.02: the native filter at its native strength (on an 8-bit copy where the image itself is not admitted).
    // Otherwise, and for Redwood without its measured table: the filter blended with the original by Strength.
    static void ApplyFilterState(IMagickImage<byte> image,FilterSettings filter,BehaviorProfile behavior)
    {
        image.Evaluate(Channels.All,EvaluateOperator.Add,0);var type=filter.Type;var strength=filter.NativeStrength??FilterState.NativeDefaultStrength(type)*filter.Strength/100;
        // If Redwood's measured table declines, control skips the native branch below and reaches
        // the generic path.
        if(behavior==BehaviorProfile.Pixillion13_02&&type==FilterPreset.Redwood&&CompatibilityRedwood.TryApply(image,strength))return;
        if(behavior==BehaviorProfile.Pixillion13_02&&type!=FilterPreset.Redwood)
        {
            Func<IMagickImage<byte>,bool> native=type switch
            {
                FilterPreset.Vintage=>x=>CompatibilityVintage.TryApplyWithSettings(x,filter.Vintage??new VintageSettings()),
                FilterPreset.OldPhoto=>x=>CompatibilityOldPhoto.TryApply(x,filter.OldPhoto),
                FilterPreset.Sunglow=>CompatibilitySunglow.TryApply,
                FilterPreset.Orchid=>CompatibilityOrchid.TryApply,
                _=>x=>CompatibilityNativeFilters.TryApply(x,type,strength,filter.Brightness??50)
            };
            using var before=image.Clone();
            // A native filter that declines the image itself is rerun on an 8-bit sRGB copy, and
            // the result is copied back into the image.
            if(!native(image))ApplyByteFilterFallback(image,native,type.ToString());
            // Only Sunglow and Orchid are blended afterwards, using the resolved strength. The
            // other native presets are used as returned.
            if(type is FilterPreset.Sunglow or FilterPreset.Orchid&&strength<100){before.ColorSpace=image.ColorSpace;CompatibilityBlend.ApplyNative(image,before,strength);}
            return;
        }
        using var original=image.Clone();ApplyFilter(image,type);
        if(CompatibilityBlend.Supports(type)&&filter.Strength<100){original.ColorSpace=image.ColorSpace;CompatibilityBlend.Apply(image,original,filter.Strength);}
    }
}
