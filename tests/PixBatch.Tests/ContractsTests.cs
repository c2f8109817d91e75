/*
 * Unit tests for the contract types with no worker involved. They cover GeometryResolver's crop
 * and resize arithmetic under both behavior profiles, effect ordering and the Pixillion CLI resize
 * marker. They also cover format alias normalization and JSON round-tripping of preferences that
 * contain keys the model does not know.
 */
using System.Text.Json;
using PixBatch.Contracts;
using Xunit;

namespace PixBatch.Tests;

public class ContractsTests
{
    [Fact]
    public void CropResolvesUnitsAnchorAspectAndRejectsOutside()
    {
        // 50% of 200 is 100 wide and 20% of 100 is 20 high; centring places it at ((200−100)/2,
        // (100−20)/2) = (50, 40).
        Assert.Equal(new PixelRectangle(50, 40, 100, 20), GeometryResolver.Crop(new CropSettings { Unit = MeasureUnit.Percent, Width = 50, Height = 20, Anchor = Anchor.Center }, 200, 100));
        // With only a width of 80 and the aspect locked at 3 and 4, the height comes out as 80 × 3
        // / 4 = 60, and with no anchor set the rectangle starts at 0,0.
        Assert.Equal(new PixelRectangle(0, 0, 80, 60), GeometryResolver.Crop(new CropSettings { Width = 80, LockAspect = true, AspectWidth = 3, AspectHeight = 4 }, 200, 100));
        // Values are given against a 100×50 reference, so on the 200×100 image they double to
        // 100×50, and the bottom-right anchor puts the corner at (200−100, 100−50).
        Assert.Equal(new PixelRectangle(100, 50, 100, 50), GeometryResolver.Crop(new CropSettings { Width = 50, Height = 25, Anchor = Anchor.BottomRight, ReferenceWidth = 100, ReferenceHeight = 50 }, 200, 100));
        // A 300-wide crop cannot fit a 200-wide image and must throw.
        Assert.Throws<ArgumentException>(() => GeometryResolver.Crop(new CropSettings { Width = 300, Height = 10 }, 200, 100));
    }

    /// <summary>
    /// The source is 201×101 at 50%: PixBatch04 rounds 100.5 and 50.5 up to 101×51 while
    /// Pixillion13_02 drops the halves to 100×50; Fit in 100×100 keeps the aspect, Stretch ignores
    /// it, SuperResolution multiplies by 4 and None keeps the size.
    /// </summary>
    [Theory]
    [InlineData(BehaviorProfile.PixBatch04, ResizeMode.Percentage, 101, 51)]
    [InlineData(BehaviorProfile.Pixillion13_02, ResizeMode.Percentage, 100, 50)]
    [InlineData(BehaviorProfile.PixBatch04, ResizeMode.Fit, 100, 50)]
    [InlineData(BehaviorProfile.PixBatch04, ResizeMode.Stretch, 100, 100)]
    [InlineData(BehaviorProfile.Pixillion13_02, ResizeMode.LongSide, 59, 30)]
    [InlineData(BehaviorProfile.PixBatch04, ResizeMode.SuperResolution, 804, 404)]
    [InlineData(BehaviorProfile.PixBatch04, ResizeMode.None, 201, 101)]
    public void ResizeFollowsModeAndProfileRounding(BehaviorProfile profile, ResizeMode mode, int width, int height) =>
        Assert.Equal((width, height), GeometryResolver.Resize(new EffectSettings { Behavior = profile, Resize = mode, Percentage = 50, Width = 100, Height = 100, LongSide = 60, SuperResolutionScale = 4 }, 201, 101));

    /// <summary>
    /// Each case feeds the same number to Percentage and SuperResolutionScale: 50.5 or 2000 percent
    /// is out of range for Pixillion13_02, 4000 percent for PixBatch04, Stretch with no width or
    /// height set fails, and a super-resolution scale of 3 is rejected.
    /// </summary>
    [Theory]
    [InlineData(BehaviorProfile.Pixillion13_02, ResizeMode.Percentage, 50.5)]
    [InlineData(BehaviorProfile.Pixillion13_02, ResizeMode.Percentage, 2000)]
    [InlineData(BehaviorProfile.PixBatch04, ResizeMode.Percentage, 4000)]
    [InlineData(BehaviorProfile.PixBatch04, ResizeMode.Stretch, 0)]
    [InlineData(BehaviorProfile.PixBatch04, ResizeMode.SuperResolution, 3)]
    public void ResizeRejectsOutOfRangeValues(BehaviorProfile profile, ResizeMode mode, double value) =>
        Assert.Throws<ArgumentException>(() => GeometryResolver.Resize(new EffectSettings { Behavior = profile, Resize = mode, Percentage = value, SuperResolutionScale = (int)value }, 200, 100));

    [Fact]
    public void OrderIsFixedForPixillionAndCustomForPixBatch()
    {
        // Pixillion13_02 starts its order with Resize, Flip, Crop.
        Assert.Equal([EffectKind.Resize, EffectKind.Flip, EffectKind.Crop], GeometryResolver.Order(new EffectSettings { Behavior = BehaviorProfile.Pixillion13_02 })[..3]);
        // With no behavior set, the given kinds come first and the rest follow (Resize next), so
        // the result lists every EffectKind.
        var custom = GeometryResolver.Order(new EffectSettings { Order = [EffectKind.Border, EffectKind.Crop] });
        Assert.Equal([EffectKind.Border, EffectKind.Crop, EffectKind.Resize], custom[..3]);
        Assert.Equal(Enum.GetValues<EffectKind>().Length, custom.Length);
        // Supplying an order under Pixillion13_02 and repeating a kind in EffectOrder.Resolve are
        // both errors.
        Assert.Throws<ArgumentException>(() => GeometryResolver.Order(new EffectSettings { Behavior = BehaviorProfile.Pixillion13_02, Order = [EffectKind.Border] }));
        Assert.Throws<ArgumentException>(() => EffectOrder.Resolve([EffectKind.Crop, EffectKind.Crop]));
    }

    [Fact]
    public void CliResizeMarkerDrivesNativeGeometry()
    {
        // WithMode 0 attaches the percentage marker; 50% of 201×101 gives 100×50 here, where the
        // PixBatch04 percentage case in the resize theory gives 101×51.
        var percent = PixillionCliResizeGeometry.WithMode(new EffectSettings { Percentage = 50 }, 0);
        Assert.Equal((100, 50), GeometryResolver.Resize(percent, 201, 101));
        Assert.Equal((100, 50), GeometryResolver.Resize(PixillionCliResizeGeometry.WithMode(new EffectSettings { Width = 100 }, 2), 200, 100));
        Assert.Equal((200, 100), GeometryResolver.Resize(PixillionCliResizeGeometry.WithMode(new EffectSettings(), 1), 200, 100));
        // Mode 3 cannot resolve without a source DPI and throws; once WithSourceDpi supplies 100,
        // the 100×200 source resolves to 839×1400.
        var preset = PixillionCliResizeGeometry.WithMode(new EffectSettings(), 3);
        Assert.Throws<ArgumentException>(() => GeometryResolver.Resize(preset, 100, 200));
        Assert.Equal((839, 1400), GeometryResolver.Resize(PixillionCliResizeGeometry.WithSourceDpi(preset, 100), 100, 200));
        // Changing an operand with a with-expression drops the marker, while RefreshOperands(old,
        // changed) returns settings that carry it again.
        Assert.False(PixillionCliResizeGeometry.HasMarker(percent with { Percentage = 25 }));
        Assert.True(PixillionCliResizeGeometry.HasMarker(PixillionCliResizeGeometry.RefreshOperands(percent, percent with { Percentage = 25 })));
        // A mode of 5 is rejected.
        Assert.Throws<ArgumentException>(() => PixillionCliResizeGeometry.WithMode(new EffectSettings(), 5));
    }

    /// <summary>
    /// Normalization trims spaces, ignores case and a leading dot, maps jpg, tif and HEIC to their
    /// catalog keys, and turns a "jpg / .jpeg" label into jpeg.
    /// </summary>
    [Theory]
    [InlineData(".JPG", "jpeg")]
    [InlineData(" tif ", "tiff")]
    [InlineData("HEIC", "heif")]
    [InlineData("jpg / .jpeg", "jpeg")]
    [InlineData("webp", "webp")]
    public void FormatCatalogNormalizesAliases(string value, string key) => Assert.Equal(key, FormatCatalog.Normalize(value));

    [Fact]
    public void SettingsJsonKeepsUnknownKeys()
    {
        // The JSON mixes a known value (effects.behavior) with unknown keys at the root, inside
        // effects and inside output.
        var json = """{"schemaVersion":2,"future":{"x":1},"effects":{"newEffect":3,"behavior":"Pixillion13_02"},"output":{"later":true}}""";
        var preferences = JsonSerializer.Deserialize<AppPreferences>(json, Protocol.Json)!;
        Assert.Equal(BehaviorProfile.Pixillion13_02, preferences.Effects.Behavior);
        // Serializing again must reproduce each unknown key with its value, so such keys are not
        // lost when preferences are saved.
        var written = JsonSerializer.Serialize(preferences, Protocol.Json);
        Assert.Contains("\"future\":{\"x\":1}", written);
        Assert.Contains("\"newEffect\":3", written);
        Assert.Contains("\"later\":true", written);
    }
}
