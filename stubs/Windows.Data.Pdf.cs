// Stand-in for WinRT's Windows.Data.Pdf on non-Windows hosts: renders through Docnet.Core (PDFium).
using Docnet.Core;
using Docnet.Core.Models;
using ImageMagick;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf;

public sealed class PdfDocument
{
    private readonly string _path;

    private PdfDocument(string path, uint pageCount, bool isPasswordProtected)
    {
        _path = path;
        PageCount = pageCount;
        IsPasswordProtected = isPasswordProtected;
    }

    public uint PageCount { get; }

    public bool IsPasswordProtected { get; }

    // A document needing a user password fails to load; an encrypted one names /Encrypt in its trailer.
    public static Task<PdfDocument> LoadFromFileAsync(StorageFile file) => Task.Run(() =>
    {
        using var reader = DocLib.Instance.GetDocReader(file.Path, new PageDimensions(1));
        return new PdfDocument(file.Path, (uint)reader.GetPageCount(),
            File.ReadAllBytes(file.Path).AsSpan().IndexOf("/Encrypt"u8) >= 0);
    });

    // Sizes in DIPs (96 per inch), read at 1/1000 DIP.
    public PdfPage GetPage(uint pageIndex)
    {
        using var reader = DocLib.Instance.GetDocReader(_path, new PageDimensions(96000.0 / 72));
        using var page = reader.GetPageReader((int)pageIndex);
        return new PdfPage(_path, pageIndex, new Size(page.GetPageWidth() / 1000.0, page.GetPageHeight() / 1000.0));
    }
}

public sealed class PdfPage : IDisposable
{
    private readonly string _path;
    private readonly uint _index;

    internal PdfPage(string path, uint index, Size size)
    {
        _path = path;
        _index = index;
        Size = size;
    }

    public Size Size { get; }

    // PNG, WinRT's default render encoding, scaled to the destination size over the background colour.
    public Task RenderToStreamAsync(InMemoryRandomAccessStream outputStream, PdfPageRenderOptions options) => Task.Run(() =>
    {
        // Both destination sizes must be set here, because a zero width gives a zero scale, while
        // WinRT fills a zero width or height from the page size.
        using var reader = DocLib.Instance.GetDocReader(_path, new PageDimensions(options.DestinationWidth * 96 / 72.0 / Size.Width));
        using var page = reader.GetPageReader((int)_index);
        using var image = new MagickImage(page.GetImage(), new PixelReadSettings(
            (uint)page.GetPageWidth(), (uint)page.GetPageHeight(), StorageType.Char, PixelMapping.BGRA));
        if (image.Width != options.DestinationWidth || image.Height != options.DestinationHeight)
            image.Resize(new MagickGeometry(options.DestinationWidth, options.DestinationHeight) { IgnoreAspectRatio = true });
        var color = options.BackgroundColor;
        image.BackgroundColor = new MagickColor(color.R, color.G, color.B, color.A);
        image.Alpha(AlphaOption.Remove);
        image.Write(outputStream.Data, MagickFormat.Png);
    });

    /// <summary>
    /// Empty in this stub, since the page holds only a path and an index, while WinRT's Dispose
    /// releases the native page.
    /// </summary>
    public void Dispose()
    {
    }
}

public sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }

    public uint DestinationHeight { get; set; }

    public Windows.UI.Color BackgroundColor { get; set; }
}
