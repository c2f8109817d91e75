/*
 * Sharpens an image with ImageMagick's unsharp mask in fast mode, or otherwise with
 * Richardson–Lucy deconvolution against a Gaussian blur applied to luminance only. The iterative
 * path reads RGBA bytes and refines a luminance estimate. Each round blurs the estimate, compares
 * it with the observed luminance and blurs the ratio back into a correction. At the end the scaled
 * change in luminance is added equally to red, green and blue, and the bytes are imported back.
 */
using System.Numerics;
using ImageMagick;
using PixBatch.Contracts;

namespace PixBatch.Worker;

internal static class Deblur
{
    public static void Apply(IMagickImage<byte> image,EffectSettings settings)
    {
        var radius=Math.Clamp(settings.DeblurRadius,.3,5);
        var amount=Math.Clamp(settings.DeblurAmount,0,100)/100f;
        if(amount==0)return;
        // Fast mode uses radius as the sigma, doubles the amount and turns the noise percent into
        // a threshold of at most 0.1.
        if(settings.Deblur==DeblurMode.Fast){image.UnsharpMask(0,radius,amount*2,Math.Clamp(settings.DeblurNoise,0,100)/1000d);return;}
        var width=(int)image.Width;var height=(int)image.Height;
        if((long)width*height>16_000_000)throw new IOException("Iterative deblur supports up to 16 million pixels.");
        byte[] before;using(var pixels=image.GetPixels())before=pixels.ToByteArray(PixelMapping.RGBA);
        var luminance=new float[width*height];for(var i=0;i<luminance.Length;i++)luminance[i]=(.299f*before[i*4]+.587f*before[i*4+1]+.114f*before[i*4+2])/255;
        var estimate=(float[])luminance.Clone();var observed=new float[luminance.Length];var scratch=new float[luminance.Length];
        var ratio=new float[luminance.Length];var correction=new float[luminance.Length];
        // The kernel spans three sigmas on each side, e.g. radius 1 gives 7 taps, and is
        // normalised to sum to 1.
        var kernelRadius=(int)Math.Ceiling(radius*3);var kernel=new float[kernelRadius*2+1];var sum=0f;
        for(var i=-kernelRadius;i<=kernelRadius;i++){kernel[i+kernelRadius]=(float)Math.Exp(-(i*i)/(2*radius*radius));sum+=kernel[i+kernelRadius];}
        for(var i=0;i<kernel.Length;i++)kernel[i]/=sum;
        // The floor is added to both sides of the ratio, which prevents division by zero and damps
        // corrections in near-black areas.
        var noiseFloor=Math.Max(.0001f,settings.DeblurNoise/10_000f);
        void Blur(float[] source,float[] target)
        {
            // The blur is separable: rows go into scratch, then columns go from scratch into
            // target, with edges clamped. Each task writes only its own row, and the column pass
            // starts only after the row pass finishes, which the shared scratch buffer needs.
            System.Threading.Tasks.Parallel.For(0,height,new System.Threading.Tasks.ParallelOptions{MaxDegreeOfParallelism=2},y=>{for(var x=0;x<width;x++){var value=0f;for(var k=-kernelRadius;k<=kernelRadius;k++)value+=source[y*width+Math.Clamp(x+k,0,width-1)]*kernel[k+kernelRadius];scratch[y*width+x]=value;}});
            System.Threading.Tasks.Parallel.For(0,height,new System.Threading.Tasks.ParallelOptions{MaxDegreeOfParallelism=2},y=>{for(var x=0;x<width;x++){var value=0f;for(var k=-kernelRadius;k<=kernelRadius;k++)value+=scratch[Math.Clamp(y+k,0,height-1)*width+x]*kernel[k+kernelRadius];target[y*width+x]=value;}});
        }
        for(var iteration=0;iteration<Math.Clamp(settings.DeblurIterations,1,30);iteration++)
        {
            Blur(estimate,observed);
            for(var i=0;i<ratio.Length;i++)ratio[i]=(luminance[i]+noiseFloor)/(observed[i]+noiseFloor);
            Blur(ratio,correction);
            // Multiplying by the blurred ratio is the deconvolution update; clamping to 0–1.5
            // keeps estimates from running away.
            for(var i=0;i<estimate.Length;i++)estimate[i]=Math.Clamp(estimate[i]*correction[i],0,1.5f);
        }
        // For example, estimate .6, luminance .5 and amount .5 give a delta of 12.75, so a channel
        // of 100 becomes 113; byte 3, alpha, is not changed.
        for(var i=0;i<estimate.Length;i++){var delta=(estimate[i]-luminance[i])*255*amount;for(var c=0;c<3;c++)before[i*4+c]=(byte)Math.Clamp((int)MathF.Round(before[i*4+c]+delta),0,255);}
        image.ImportPixels(before,new PixelImportSettings(image.Width,image.Height,StorageType.Char,PixelMapping.RGBA));
    }
}
