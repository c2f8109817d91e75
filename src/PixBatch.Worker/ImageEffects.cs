/*
 * Applies a job's effect settings to one image in the order GeometryResolver chooses, then
 * enforces output size limits and updates EXIF. Apply first turns the image upright and converts
 * CMYK to sRGB, so every later step sees upright RGB-family pixels. Each EffectKind dispatches to
 * a helper or a Magick call, and most steps do nothing at their neutral setting. The helpers share
 * Density and Offset, so physical units resolve at the image's horizontal DPI, or 72 when none is
 * set. Flatten is called separately and composites a transparent image onto a colour, checkerboard
 * or picture background.
 */
using ImageMagick;
using ImageMagick.Drawing;
using PixBatch.Contracts;

namespace PixBatch.Worker;

internal static partial class ImageEffects
{
    public static void Apply(IMagickImage<byte> image,EffectSettings e)
    {
        // Orientation is fixed before any geometry step, so crops, anchors and flips use the
        // upright frame. The EXIF orientation is set to 1 at the end to match.
        image.AutoOrient();if(image.ColorSpace==ColorSpace.CMYK)image.ColorSpace=ColorSpace.sRGB;

        // Filters are resolved once, so the Filter step runs the same list wherever it falls in
        // the order.
        var order=GeometryResolver.Order(e);var filters=FilterState.Resolve(e);
        foreach(var kind in order)switch(kind)
        {
            case EffectKind.Crop: Crop(image,e);break;
            case EffectKind.Resize: Resize(image,e);break;
            case EffectKind.Rotation:
            {
                // Rotation must be a multiple of 90. A full turn such as 360 or -720 skips the
                // rotate but still resets the page offset.
                if(e.Rotation%90!=0)throw new ArgumentException("Rotation must be a multiple of 90 degrees.");
                if(e.Rotation%360!=0)image.Rotate(e.Rotation);image.ResetPage();break;
            }
            // Flop mirrors left to right and Flip mirrors top to bottom, and both can apply.
            case EffectKind.Flip:
            {if(e.FlipHorizontal)image.Flop();if(e.FlipVertical)image.Flip();break;}
            case EffectKind.AutoColor:if(e.AutoColor)image.AutoLevel();break;
            case EffectKind.BrightnessContrast:
                if(e.Brightness!=0)CompatibilityColor.Brightness(image,e.Brightness);
                // Contrast goes through BrightnessContrast with brightness held at 0, so it stays
                // separate from the compatibility brightness above.
                if(e.Contrast!=0)image.BrightnessContrast(new Percentage(0),new Percentage(e.Contrast));break;
            case EffectKind.Saturation: if(e.Saturation!=0)CompatibilityColor.Saturation(image,e.Saturation);break;
            case EffectKind.Filter:
                // Each resolved filter sees the result of the one before it.
                foreach(var filter in filters)ApplyFilterState(image,filter,e.Behavior);break;
            case EffectKind.Brick: if(e.Brick!=BrickStyle.None)BrickEffect.Apply(image,e);break;
            case EffectKind.Pixelate:
            {
                // Pixelate shrinks with point sampling to 1/Pixelate of each side, never below 1
                // pixel, and then enlarges back to the original size. For example, 1000 x 600 at 8
                // goes to 125 x 75 and back, giving 8 x 8 blocks.
                if(e.Pixelate<=1)break;uint w=image.Width,h=image.Height;image.FilterType=FilterType.Point;
                image.Resize(new MagickGeometry(Math.Max(1,w/(uint)e.Pixelate),Math.Max(1,h/(uint)e.Pixelate)){IgnoreAspectRatio=true});
                image.Resize(new MagickGeometry(w,h){IgnoreAspectRatio=true});break;
            }
            // The strength is rounded and clamped to a median radius of 1 to 5, so 0.3 still
            // filters at radius 1.
            case EffectKind.NoiseReduction: if(e.NoiseReduction>0)image.MedianFilter((uint)Math.Clamp(Math.Round(e.NoiseReduction),1,5));break;
            case EffectKind.OilPaint:
            {
                // The oil paint radius is clamped to 1 to 10, with sigma 1.
                if(e.OilPaint<=0)break;image.OilPaint(Math.Clamp(e.OilPaint,1,10),1);
                // Pastel colours: +10% brightness and -35% saturation.
                if(e.PastelColors)image.Modulate(new Percentage(110),new Percentage(65));break;
            }
            case EffectKind.Deblur:if(e.Deblur!=DeblurMode.None)Deblur.Apply(image,e);break;
            // Radius 0 lets Magick choose the radius. Sigma is 1, the amount is clamped to 0.1 to
            // 5 and the threshold is 0.02.
            case EffectKind.Sharpen: if(e.Sharpen>0)image.UnsharpMask(0,1,Math.Clamp(e.Sharpen,0.1,5),0.02);break;
            // Each vignette offset is Vignette percent (clamped to 0 to 100) of half the side. For
            // example, 40 on a width of 1000 gives 200.
            case EffectKind.Vignette: if(e.Vignette>0)image.Vignette(0,3.0,(int)(image.Width*Math.Clamp(e.Vignette,0,100)/200),(int)(image.Height*Math.Clamp(e.Vignette,0,100)/200));break;
            // BorderColor must be set before Border, which reads it. The width is clamped to 1 to
            // 1000.
            case EffectKind.Border: if(e.Border>0){image.BorderColor=new MagickColor(e.BorderColor);image.Border((uint)Math.Clamp(e.Border,1,1000));}break;
            case EffectKind.WatermarkImage: if(e.ImageEnabled&&!string.IsNullOrWhiteSpace(e.WatermarkImage))AddImageWatermark(image,e);break;
            case EffectKind.WatermarkText: if(e.TextEnabled&&!string.IsNullOrEmpty(e.WatermarkText))AddTextWatermark(image,e);break;
            // Only the stored density changes, not the pixels. Later steps that call Density read
            // this value.
            case EffectKind.OutputDpi: if(e.OutputDpi>0)image.Density=new Density(e.OutputDpi,e.OutputDpi,DensityUnit.PixelsPerInch);break;
        }

        image.ResetPage();
        // Rejects images wider or taller than 65,535 pixels or with more than 160 million pixels.
        // The product is taken as ulong, so 65,535 x 65,535 cannot wrap.
        if(image.Width>65_535||image.Height>65_535|| (ulong)image.Width*image.Height>160_000_000UL)throw new ArgumentException("输出尺寸超出当前单张图片限制。");

        // An existing EXIF block is kept but rewritten to mark the image upright and to carry the
        // final pixel size. SetProfile stores it back on the image.
        var profile=image.GetExifProfile();
        if(profile is not null)
        {
            profile.SetValue(ExifTag.Orientation,(ushort)1);
            profile.SetValue(ExifTag.PixelXDimension,new Number(image.Width));
            profile.SetValue(ExifTag.PixelYDimension,new Number(image.Height));
            image.SetProfile(profile);
        }
    }

    static void Crop(IMagickImage<byte> image,EffectSettings e)
    {
        // Three crop forms are tried in order, and the first that applies wins: the structured
        // Crop rectangle, then a square crop, then the X/Y/width/height fields.
        if(e.Crop?.Enabled??false)
        {
            // Pixels per centimetre are converted to DPI (118.11 becomes 300), and a missing
            // density falls back to 72, matching Density below.
            var density=image.Density.X*(image.Density.Units==DensityUnit.PixelsPerCentimeter?2.54:1);var rect=GeometryResolver.Crop(e.Crop,(int)image.Width,(int)image.Height,density>0?density:72);
            image.Crop(new MagickGeometry(rect.X,rect.Y,(uint)rect.Width,(uint)rect.Height));image.ResetPage();return;
        }
        // The square crop keeps the top-left s x s, where s is the shorter side, so 1200 x 800
        // gives 800 x 800 at the origin.
        if(e.CropSquare){uint s=Math.Min(image.Width,image.Height);image.Crop(new MagickGeometry(0,0,s,s));image.ResetPage();return;}
        if(e.CropWidth>0&&e.CropHeight>0)
        {
            // The origin must lie inside the image, and the size is then trimmed to fit. For
            // example, a width of 500 from x 900 on a 1200-wide image becomes 300.
            if(e.CropX<0||e.CropY<0||e.CropX>=image.Width||e.CropY>=image.Height)throw new ArgumentException("裁剪起点超出图片范围。");
            image.Crop(new MagickGeometry(e.CropX,e.CropY,(uint)Math.Min(e.CropWidth,image.Width-e.CropX),(uint)Math.Min(e.CropHeight,image.Height-e.CropY)));
            image.ResetPage();
        }
    }

    static void Resize(IMagickImage<byte> image,EffectSettings e)
    {
        // This maps samplers to the native helper's codes: Sharp is 0, Smooth is 1, and Inherit
        // follows NearestNeighbor.
        int NativeMode(ResamplingMode mode)=>mode switch{ResamplingMode.Inherit=>e.NearestNeighbor?0:1,ResamplingMode.Sharp=>0,ResamplingMode.Smooth=>1,_=>throw new ArgumentException("Unknown resampling mode.")};
        (int width,int height)=GeometryResolver.Resize(e,(int)image.Width,(int)image.Height);
        if(e.Resize==ResizeMode.None)return;
        // Super-resolution uses its own scale and ignores the computed target size.
        if(e.Resize==ResizeMode.SuperResolution){SuperResolution.Apply(image,e.SuperResolutionScale);return;}
        if(e.Behavior==BehaviorProfile.Pixillion13_02)
        {
            // The Pixillion profile tries the native sampler first, resolved from both directions'
            // modes. If it declines, the generic path below runs.
            var native=CompatibilityResampler32.ResolveNativeSampler((int)image.Width,(int)image.Height,width,height,NativeMode(e.UpscaleSampler),NativeMode(e.DownscaleSampler));
            if(CompatibilityResampler32.TryResizeNative(image,width,height,native))return;
        }
        // The upscale sampler applies when either side grows, so 800 x 600 to 1000 x 500 uses it.
        var mode=width>image.Width||height>image.Height?e.UpscaleSampler:e.DownscaleSampler;
        if(!Enum.IsDefined(mode))throw new ArgumentException("Unknown resampling mode.");
        bool useFourByFourSampler=mode==ResamplingMode.Smooth||(mode==ResamplingMode.Inherit&&!e.NearestNeighbor);
        // Only percentage resizes with a smooth sampler try the external helper, and a decline
        // falls through to Magick.
        if(e.Resize==ResizeMode.Percentage&&useFourByFourSampler&&CompatibilityResampler32.TryResize(image,width,height))return;
        // Sharp, or Inherit with NearestNeighbor, uses point sampling, and everything else uses
        // Lanczos. IgnoreAspectRatio makes the result exactly width x height.
        image.FilterType=mode==ResamplingMode.Sharp||(mode==ResamplingMode.Inherit&&e.NearestNeighbor)?FilterType.Point:FilterType.Lanczos;
        image.Resize(new MagickGeometry((uint)width,(uint)height){IgnoreAspectRatio=true});
    }

    static uint ValidDimension(int n)
    {if(n<1||n>65_535)throw new ArgumentException("图片尺寸应为 1 到 65535 像素。");return(uint)n;}

    static void ApplyFilter(IMagickImage<byte> image,FilterPreset filter)
    {
        // The native filter at its default strength and brightness 50 is tried first, and the
        // switch below runs only if it declines.
        if(CompatibilityNativeFilters.TryApply(image,filter,FilterState.NativeDefaultStrength(filter),50))return;
        switch(filter)
        {
            case FilterPreset.BlackAndWhite:CompatibilityColor.Grayscale(image);break;
            case FilterPreset.Negative:image.Negate();break;
            case FilterPreset.Sepia:CompatibilityColor.Sepia(image);break;
            case FilterPreset.AutoLevels:image.AutoLevel();break;
            // Vintage, OldPhoto, Sunglow, Redwood and Orchid each try their compatibility filter
            // first and use an approximate Magick tone only when it declines.
            case FilterPreset.Vintage:if(!CompatibilityVintage.TryApply(image)){image.SepiaTone(new Percentage(45));image.Modulate(new Percentage(105),new Percentage(70));}break;
            case FilterPreset.ColorBoost:image.Modulate(new Percentage(100),new Percentage(140));break;
            case FilterPreset.OldPhoto:if(!CompatibilityOldPhoto.TryApply(image,null)){image.SepiaTone(new Percentage(65));image.BrightnessContrast(new Percentage(5),new Percentage(-15));}break;
            case FilterPreset.Sunglow:if(!CompatibilitySunglow.TryApply(image))image.Colorize(new MagickColor("#ffbc42"),new Percentage(14));break;
            case FilterPreset.Redwood:if(!CompatibilityRedwood.TryApply(image,100))image.Colorize(new MagickColor("#b34932"),new Percentage(18));break;
            case FilterPreset.Aqua:CompatibilityColor.Preset(image,2126);break;
            case FilterPreset.Electric:CompatibilityColor.Preset(image,2127);break;
            case FilterPreset.Orchid:if(!CompatibilityOrchid.TryApply(image))image.Colorize(new MagickColor("#c071c9"),new Percentage(17));break;
            case FilterPreset.Amber:CompatibilityColor.Preset(image,2129);break;
            case FilterPreset.Nocturnal:CompatibilityColor.Nocturnal(image);break;
        }
    }

    static (int x,int y) Position(Anchor anchor,int width,int height,int overlayWidth,int overlayHeight,int x,int y)
        =>GeometryResolver.Position(anchor,width,height,overlayWidth,overlayHeight,x,y);

    /// <summary>
    /// Runs a byte filter on an 8-bit sRGB copy stripped of profiles, then copies the red, green,
    /// blue and alpha bytes back into the image, which is also switched to sRGB. Channels are
    /// matched by role because the two pixel layouts may order or include them differently, and a
    /// channel missing on either side is left alone.
    /// </summary>
    static void ApplyByteFilterFallback(IMagickImage<byte> image,Func<IMagickImage<byte>,bool> transform,string name)
    {
        using var source=image.Clone();source.ColorSpace=ColorSpace.sRGB;source.Strip();source.Evaluate(Channels.All,EvaluateOperator.Add,0);
        source.Depth=8;
        // A decline on the admitted copy is an error, not a silent skip.
        if(!transform(source))throw new ArgumentException(name+" exceeds the supported independent filter dimensions or pixel budget.");
        image.ColorSpace=ColorSpace.sRGB;image.Evaluate(Channels.All,EvaluateOperator.Add,0);
        using var filtered=source.GetPixels();using var target=image.GetPixels();
        var channels=new List<(int source,int target)>();
        foreach(var channel in new[]{PixelChannel.Red,PixelChannel.Green,PixelChannel.Blue,PixelChannel.Alpha})
        {var sourceIndex=filtered.GetChannelIndex(channel);var targetIndex=target.GetChannelIndex(channel);if(sourceIndex is not null&&targetIndex is not null)channels.Add(((int)sourceIndex,(int)targetIndex));}
        for(int y=0;y<image.Height;y++)
        {
            var sourceRow=filtered.GetArea(0,y,source.Width,1);
            var targetRow=target.GetArea(0,y,image.Width,1);
            for(int x=0;x<image.Width;x++)
                foreach(var (sourceChannel,targetChannel)in channels)
                    targetRow[x*(int)image.ChannelCount+targetChannel]=sourceRow[x*(int)source.ChannelCount+sourceChannel];
            target.SetArea(0,y,image.Width,1,targetRow);
        }
    }

    static void AddImageWatermark(IMagickImage<byte> image,EffectSettings e)
    {
        if(!File.Exists(e.WatermarkImage))throw new FileNotFoundException("水印图片不存在。",e.WatermarkImage);
        using var watermark=new MagickImage(e.WatermarkImage);watermark.AutoOrient();
        if(!Enum.IsDefined(e.ImageSampler))throw new ArgumentException("Unknown watermark sampler.");
        // Inherit keeps the watermark's default filter, Sharp uses point sampling and Smooth uses
        // Lanczos.
        if(e.ImageSampler!=ResamplingMode.Inherit)watermark.FilterType=e.ImageSampler==ResamplingMode.Sharp?FilterType.Point:FilterType.Lanczos;
        // The width is ImageScale percent (1 to 400) of the base width, and the height 0 keeps the
        // aspect ratio. For example, 25% of 2000 pixels is 500 wide.
        watermark.Resize(Math.Max(1,(uint)(image.Width*Math.Clamp(e.ImageScale,1,400)/100.0)),0);
        // An alpha channel is set before it is scaled by ImageOpacity/100, so opaque watermarks
        // fade too: 40 multiplies every alpha by 0.4.
        watermark.Alpha(AlphaOption.Set);
        watermark.Evaluate(Channels.Alpha,EvaluateOperator.Multiply,Math.Clamp(e.ImageOpacity,0,100)/100.0);
        // Offsets are converted to pixels against the base image's width or height and its DPI
        // before anchoring.
        var (x,y)=Position(e.ImageAnchor,(int)image.Width,(int)image.Height,(int)watermark.Width,(int)watermark.Height,
            Offset(e.ImageOffsetX,e.ImageOffsetUnit,image.Width,image),Offset(e.ImageOffsetY,e.ImageOffsetUnit,image.Height,image));
        // A gray base is moved to sRGB so a coloured watermark is not reduced to gray.
        if(image.ColorSpace==ColorSpace.Gray)image.ColorSpace=ColorSpace.sRGB;image.Composite(watermark,x,y,CompositeOperator.Over);
    }

    static string FindFont(string family,bool bold,bool italic=false)
        =>FontResolver.Resolve(family,bold,italic).FilePath;

    static void AddTextWatermark(IMagickImage<byte> image,EffectSettings e)
    {
        if(e.WatermarkText.Length>4096)throw new ArgumentException("水印文字过长。");
        if(!Enum.IsDefined(e.TextSizeDimension))throw new ArgumentException("Unknown text sizing dimension.");
        // The compatibility renderer gets the first try, and the Magick drawing below runs only
        // when it declines.
        if(CompatibilityTextRenderer.TryApply(image,e))return;
        var font=FindFont(e.FontFamily,e.Bold,e.Italic);double fontSize=Math.Clamp(e.FontSize,1,1024);
        // At 72 DPI one point is one pixel, so the font size and the 1.2 line spacing are both in
        // pixels.
        using var layer=new MagickImage(MagickColors.Transparent,image.Width,image.Height);layer.Density=new Density(72);
        layer.Settings.Font=font;layer.Settings.FontPointsize=fontSize;
        // Carriage returns are dropped so CRLF and LF text split into the same lines.
        var lines=e.WatermarkText.Replace("\r","").Split('\n');
        // An empty line is measured as a space, and the widest line sets the block width.
        double MaximumLine()=>lines.Max(line=>(layer.FontTypeMetrics(string.IsNullOrEmpty(line)?" ":line)??throw new IOException("Font metrics unavailable.")).TextWidth);
        double maximumWidth=MaximumLine(),height=lines.Length*fontSize*1.2;
        // Any sizing other than font height in pixels rescales the font. Width scales it so the
        // widest line meets the target, and Height fits every line with 1.2 spacing, so 300 pixels
        // over 5 lines gives 300 / 6 = 50. Font height in other units uses the converted value
        // directly.
        if(e.TextSizeDimension!=TextSizeDimension.FontHeight||e.TextSizeUnit!=MeasureUnit.Pixels)
        {
            uint reference=e.TextSizeDimension==TextSizeDimension.Width?image.Width:image.Height;
            var dpi=Density(image);var dimension=GeometryResolver.Pixels(e.TextSize,e.TextSizeUnit,reference,dpi);
            if(!double.IsFinite(dimension)||dimension<=0||dimension>65_535)throw new ArgumentException("Text size is outside the supported range.");
            fontSize=e.TextSizeDimension switch
            {
                TextSizeDimension.Width=>fontSize*dimension/Math.Max(maximumWidth,1),
                TextSizeDimension.Height=>dimension/(lines.Length*1.2),
                _=>dimension
            };
            if(fontSize<=0||fontSize>65_535)throw new ArgumentException("Text font size is outside the supported range.");
            layer.Settings.FontPointsize=fontSize;
            // The block is remeasured at the new size so anchoring uses the final extent.
            maximumWidth=MaximumLine();height=lines.Length*fontSize*1.2;
        }
        // The block size is rounded up so partial pixels are included when anchoring.
        var (x,y)=Position(e.TextAnchor,(int)image.Width,(int)image.Height,(int)Math.Ceiling(maximumWidth),(int)Math.Ceiling(height),
            Offset(e.TextOffsetX,e.TextOffsetUnit,image.Width,image),Offset(e.TextOffsetY,e.TextOffsetUnit,image.Height,image));
        // Opacity becomes the alpha byte, so 50 gives 127.
        var textColor=new MagickColor(e.TextColor){A=(byte)(255*Math.Clamp(e.TextOpacity,0,100)/100)};
        var drawing=new Drawables().Font(font).FontPointSize(fontSize).FillColor(textColor).StrokeColor(MagickColors.None);
        if(e.TextBackgroundEnabled)
        {
            var backgroundColor=new MagickColor(e.TextBackgroundColor){A=textColor.A};
            // The background rectangle takes the text's alpha and is drawn first. The fill is then
            // reset so the text paints over it.
            drawing.FillColor(backgroundColor).Rectangle(x,y,x+maximumWidth,y+height).FillColor(textColor);
        }
        for(int i=0;i<lines.Length;i++)
        {
            // Baselines start one font size below the block top and step by 1.2 times the size.
            // For example, with y 10 and size 20 they fall at 30, 54 and 78.
            double baseline=y+fontSize+i*fontSize*1.2;
            drawing.Text(x,baseline,lines[i]);
            if(e.Underline)
            {
                var metrics=layer.FontTypeMetrics(string.IsNullOrEmpty(lines[i])?" ":lines[i])??throw new IOException("Font metrics unavailable.");
                // The underline sits 8% of the size below the baseline, is at least 1 pixel thick
                // (size/16) and spans the line's measured width. The stroke is then reset so later
                // text is not outlined.
                drawing.StrokeColor(textColor).StrokeWidth(Math.Max(1,fontSize/16)).Line(x,baseline+fontSize*.08,x+metrics.TextWidth,baseline+fontSize*.08).StrokeColor(MagickColors.None);
            }
        }
        // Text is drawn on a transparent layer and composited Over, so it blends by its alpha.
        drawing.Draw(layer);if(image.ColorSpace==ColorSpace.Gray)image.ColorSpace=ColorSpace.sRGB;image.Composite(layer,CompositeOperator.Over);
    }

    static double Density(IMagickImage<byte> image)
    {var X=image.Density.X*(image.Density.Units==DensityUnit.PixelsPerCentimeter?2.54:1);return X>0?X:72;}
    static int Offset(double value,MeasureUnit unit,uint extent,IMagickImage<byte> image)
        =>GeometryResolver.Round(GeometryResolver.Pixels(value,unit,extent,Density(image)));

    public static void Flatten(IMagickImage<byte> image,EncodeSettings settings)
    {
        // Images without alpha are left untouched.
        if(!image.HasAlpha)return;
        using var background=new MagickImage(new MagickColor(settings.BackgroundColor),image.Width,image.Height);
        if(settings.BackgroundMode==BackgroundMode.Checker)
        {
            // The checker tile is 16 pixels square, with #cccccc 8-pixel squares at the top-left
            // and bottom-right on white, and it is repeated across the background.
            using var board=new MagickImage(MagickColors.White,16,16);new Drawables().FillColor(new MagickColor("#cccccc")).Rectangle(0,0,7,7).Rectangle(8,8,15,15).Draw(board);
            background.Texture(board);
        }
        else if(settings.BackgroundMode==BackgroundMode.Image)
        {
            if(!File.Exists(settings.BackgroundImage))throw new FileNotFoundException("背景图片不存在。",settings.BackgroundImage);
            // The background picture is stretched to exactly the image size, ignoring its aspect
            // ratio.
            using var board=new MagickImage(settings.BackgroundImage);board.AutoOrient();board.Resize(new MagickGeometry(image.Width,image.Height){IgnoreAspectRatio=true});
            background.Composite(board,CompositeOperator.Over);
        }
        background.Composite(image,CompositeOperator.Over);
        // The composited background then replaces the image pixels wholesale (Src), and alpha is
        // removed, leaving an opaque result.
        image.Composite(background,CompositeOperator.Src);
        image.Alpha(AlphaOption.Remove);
    }
}
