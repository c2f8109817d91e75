/*
 * Exports a collection of images as a slideshow folder: each frame becomes a numbered PNG, then a
 * JSON manifest of those files and the canvas size, then an index.html whose inline script cycles
 * the PNGs on a canvas. Write runs this sequence and calls ManifestFile once the PNGs exist, and
 * the nested records give the manifest its JSON shape.
 */
using System.Text;
using System.Text.Json;
using ImageMagick;
using PixBatch.Contracts;

namespace PixBatch.Worker;

internal static class HtmlSlideshowWriter
{
    /// <summary>
    /// Frame i pairs names[i] with the size of images[i], so names needs one entry per image in the
    /// same order. The canvas takes the largest width and the largest height, which may come from
    /// different images. Max throws on an empty collection, and Write rules that out first.
    /// </summary>
    internal static void ManifestFile(string directory, MagickImageCollection images, IReadOnlyList<string> names, string mode)
    {
        var frames = images.Select((image, index) => new Frame(names[index], (int)image.Width, (int)image.Height)).ToArray();
        var manifest = new Manifest(1, mode, new Canvas((int)images.Max(i => i.Width), (int)images.Max(i => i.Height)), 0, frames);
        File.WriteAllText(Path.Combine(directory, "pixbatch-gallery.json"), JsonSerializer.Serialize(manifest, Protocol.Json), new UTF8Encoding(false));
    }

    internal static void Write(string directory, MagickImageCollection images, EncodeSettings settings)
    {
        if (images.Count == 0)
        {
            throw new ArgumentException("A slideshow requires at least one frame.");
        }

        Directory.CreateDirectory(directory);
        var names = new List<string>();
        for (var i = 0; i < images.Count; i++)
        {
            // D3 pads the number to three digits, so index 0 becomes image-001.png and index 11
            // becomes image-012.png.
            var name = $"image-{i + 1:D3}.png";
            using var image = images[i].Clone();
            // Any PNG colour mode other than Palette is forced to TrueColorAlpha, so a frame keeps
            // an alpha channel unless palette output was requested.
            var pngSettings = settings with
            {
                Format = "png",
                Png = settings.Png with { ColorMode = settings.Png.ColorMode == PngColorMode.Palette ? PngColorMode.Palette : PngColorMode.TrueColorAlpha }
            };
            FormatOptions.Prepare(image, pngSettings);
            if (pngSettings.Png.ColorMode == PngColorMode.Palette)
            {
                image.Settings.SetDefine(MagickFormat.Png, "bit-depth", "8");
            }
            image.Write(Path.Combine(directory, name), MagickFormat.Png);
            names.Add(name);
        }

        ManifestFile(directory, images, names, "slideshow");

        var width = images.Max(image => image.Width);
        var height = images.Max(image => image.Height);
        var html = new StringBuilder("<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>PixBatch slideshow</title><canvas id=\"mainCanvas\" width=\"")
            .Append(width).Append("\" height=\"").Append(height).Append("\" style=\"border:1px solid #d3d3d3\" aria-label=\"Converted image slideshow\"></canvas>");
        for (var i = 0; i < names.Count; i++)
        {
            html.Append("<img hidden id=\"frame-").Append(i).Append("\" src=\"").Append(names[i]).Append("\" alt=\"\">");
        }

        // The frame index is elapsed time divided by 2000 ms, modulo the frame count: 5300 ms with
        // three frames gives floor(2.65) = 2. The canvas is redrawn only when that index changes.
        // Timing starts at window load, after the hidden img elements have loaded.
        html.Append("<script>" +
            "\"use strict\";const frameCount=").Append(names.Count).Append(";const frameDuration=2000;" +
            "const canvas=document.getElementById('mainCanvas');const context=canvas.getContext('2d');let started=0;let current=-1;" +
            "function render(now){const frame=Math.floor((now-started)/frameDuration)%frameCount;" +
            "if(frame!==current){context.clearRect(0,0,canvas.width,canvas.height);context.drawImage(document.getElementById('frame-'+frame),0,0);current=frame;canvas.dataset.frame=String(frame)}" +
            "requestAnimationFrame(render)}" +
            "window.addEventListener('load',()=>{started=performance.now();requestAnimationFrame(render)});</script></html>");
        File.WriteAllText(Path.Combine(directory, "index.html"), html.ToString(), new UTF8Encoding(false));
    }

    internal sealed record Frame(string Src, int Width, int Height, int DurationMilliseconds = 2000);
    internal sealed record Canvas(int Width, int Height);
    internal sealed record Manifest(int SchemaVersion, string Mode, Canvas Canvas, int LoopCount, IReadOnlyList<Frame> Frames);
}
