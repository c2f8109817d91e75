/*
 * Applies a fixed warm, faded tone with darkened edges to 8-bit sRGB images in place. TryApply
 * checks the image, then walks it row by row and passes each pixel's red, green and blue through
 * Transform. Transform runs Tone, which combines HSL desaturation with the Curves lookup tables,
 * then darkens by the position-based Vignette factor and multiplies in a per-channel tint.
 * Channels other than red, green and blue keep their values.
 */
using System.Security.Cryptography;
using ImageMagick;

namespace PixBatch.Worker;

internal static class CompatibilitySunglow
{
    private const string LegacySrgbProfileSha256 = "480990839931430cf7830d23e5e102bcffb1dccb7471cc4513dd84ff3067d3f1";
    /// <summary>
    /// Each table maps a 0–255 value to a new one; at midpoint .5 the curve is linear, so the
    /// second table maps 128 to 141 and lifts 0 to 27, while the third maps 34 and below to 0 and
    /// 205 and above to 255.
    /// </summary>
    private static readonly byte[][] Curves = [Curve(0, 255, .46f, 0, 255), Curve(0, 255, .5f, 27, 255), Curve(34, 205, .5f, 0, 255), Curve(0, 235, .517f, 0, 255)];
/// <summary>
/// Finish divides the channel's distance from white by layer/256, scales by layer and then by the
/// tint; a toned 255 at layer 255 gives d=255, b=254, then 250, 241 and 212 for the red, green and
/// blue tints.
/// </summary>
internal static (byte Red, byte Green, byte Blue) Transform(byte red,byte green,byte blue,int x,int y,int width,int height) { var toned=Tone(red,green,blue);int layer=Vignette(x,y,width,height);int Finish(int c,int tint){int d=Math.Clamp(255-(255-c)*256/layer,0,255);int b=(d+254*(d*layer>>8))/255;return (b+254*(b*tint>>8))/255;}return ((byte)Finish(toned.Red,252),(byte)Finish(toned.Green,243),(byte)Finish(toned.Blue,214));}

internal static bool TryApply(IMagickImage<byte> image)
{
ArgumentNullException.ThrowIfNull(image);
if (image.Depth>8 ||image.ColorSpace!=ColorSpace.sRGB ||image.Width>32767|| image.Height>32767||(ulong)image.Width*image.Height>32000000UL||image.Width==0||image.Height<2) return false;
var profile=image.GetColorProfile();if(profile!=null&&Convert.ToHexStringLower(SHA256.HashData(profile.ToByteArray()))!=LegacySrgbProfileSha256)return false;
// The loop below steps through each row by ChannelCount bytes, so three distinct colour offsets
// and three or four channels are required.
image.Evaluate(Channels.All,EvaluateOperator.Add,0);using var pixels=image.GetPixels();var red=pixels.GetChannelIndex(PixelChannel.Red);var green=pixels.GetChannelIndex(PixelChannel.Green);var blue=pixels.GetChannelIndex(PixelChannel.Blue);if(red==null||green==null||!blue.HasValue||red==green||red==blue||green==blue||image.ChannelCount is < 3 or >4)return false;var redOffset=(int)red.Value;var greenOffset=(int)green.Value;var blueOffset=(int)blue.Value;var channels=(int)image.ChannelCount;
for(var y=0;y<image.Height;y++)
{
    var row=pixels.GetArea(0,y,image.Width,1)??throw new IOException("Unable to read Sunglow pixels.");
    for(int x=0,column=0;x<row.Length;x+=channels,column++)
    {
        var rgb=Transform(row[x+redOffset],row[x+greenOffset],row[x+blueOffset],column,y,(int)image.Width,(int)image.Height);
        row[x+redOffset]=rgb.Red;row[x+greenOffset]=rgb.Green;row[x+blueOffset]=rgb.Blue;
    }
    pixels.SetArea(0,y,image.Width,1,row);
}
return true;
}
private static (byte Red, byte Green, byte Blue) Tone(byte r,byte g,byte b)
{
	// Red alone gets the Curves[1] lift before all three channels go through Curves[0] and
	// Curves[2]; the final Curves[3] sends 235 and above to 255.
	var h=CompatibilityHsl.FromRgb(r,g,b);h=h with{Saturation=Math.Max(h.Saturation-0.12,0),Lightness=Math.Min(h.Lightness+0.005,1)};(r,g,b)=CompatibilityHsl.ToRgb(h);r=Curves[1][r];r=Curves[2][Curves[0][r]];g=Curves[2][Curves[0][g]];b=Curves[2][Curves[0][b]];h=CompatibilityHsl.FromRgb(r,g,b);h=h with{Saturation=Math.Max(h.Saturation-0.05,0)};(r,g,b)=CompatibilityHsl.ToRgb(h);return (Curves[3][r],Curves[3][g],Curves[3][b]);
}
/// <summary>
/// Between minimum and maximum the normalised position is raised to gamma = 2.2^((midpoint-.5)*6)
/// and blended from low to high; a midpoint under .5 gives gamma below 1, which lifts midtones.
/// </summary>
internal static byte[] Curve(int minimum,int maximum,float midpoint,int low,int high)
{var gamma=(float)Math.Pow(2.2f,(midpoint-.5)*6);var result=new byte[256];for(int value=0;value<256;value++){if(value<=minimum){result[value]=(byte)low;continue;}if(value>=maximum){result[value]=(byte)high;continue;}var scale=Math.Pow((value-minimum)/(double)(maximum-minimum),gamma);var raw=(float)((1-scale)*low+high*scale);result[value]=(byte)(raw+.5f);}return result;}
/// <summary>
/// Scaling x by height/width makes the falloff round; within a quarter of the height from the
/// centre raw clamps to 0 and the factor is 255, and it slides to 184 once the squared distance has
/// gone 62.5% of the way from that radius toward 0.8 of the height.
/// </summary>
private static int Vignette(int x,int y,int width,int height){var xOffset=(int)((x-width/2)/((double)width/height));var yOffset=y-height/2;long low=(int)(.25*height);long high=(int)(.8*height);var raw=(int)Math.Clamp(Math.Truncate((yOffset*(double)yOffset+xOffset*(double)xOffset-low*low)/(double)(high*high-low*low)*1.6f*255),0,255);return((255-raw)*255+184*raw)/255;}
}
