// PixBatch.Pgf: PGF encode/decode of 8-bit RGBA pixels over libpgf, called by PgfCodec.
#include <PGFimage.h>
#include <cstdlib>
#include <cstring>

#ifdef _WIN32
#define PB_EXPORT extern "C" __declspec(dllexport)
#else
#define PB_EXPORT extern "C" __attribute__((visibility("default")))
#endif

static int rgba[] = { 2, 1, 0, 3 }; // PGF keeps BGR(A)

PB_EXPORT int pb_pgf_encode(UINT8* pixels, int width, int height, int quality, UINT8** output, size_t* length)
{
    *output = nullptr; *length = 0;
    if (!pixels || width <= 0 || height <= 0) return 1;
    try
    {
        bool opaque = true;
        for (size_t i = 3; i < (size_t)width * height * 4 && opaque; i += 4) opaque = pixels[i] == 255;
        PGFHeader header;
        header.width = width; header.height = height; header.quality = (UINT8)quality;
        header.channels = opaque ? 3 : 4; header.bpp = header.channels * 8;
        header.mode = opaque ? ImageModeRGBColor : ImageModeRGBA;
        CPGFImage image;
        image.SetHeader(header);
        image.ImportBitmap(width * 4, pixels, 32, rgba);
        CPGFMemoryStream stream((size_t)width * height * 4 + 65536);
        UINT32 written = 0;
        image.Write(&stream, &written);
        *length = (size_t)stream.GetPos();
        if (!(*output = (UINT8*)malloc(*length))) return 2;
        memcpy(*output, stream.GetBuffer(), *length);
        return 0;
    }
    catch (IOException& e) { return e.error ? e.error : 3; }
    catch (...) { return 3; }
}

PB_EXPORT int pb_pgf_decode(UINT8* input, size_t length, UINT8** output, int* width, int* height)
{
    *output = nullptr; *width = *height = 0;
    if (!input || !length) return 1;
    try
    {
        CPGFMemoryStream stream(input, length);
        CPGFImage image;
        image.Open(&stream);
        BYTE mode = image.Mode();
        if (mode != ImageModeRGBColor && mode != ImageModeRGBA) return 4;
        image.Read();
        int w = (int)image.Width(), h = (int)image.Height();
        UINT8* pixels = (UINT8*)malloc((size_t)w * h * 4);
        if (!pixels) return 2;
        memset(pixels, 255, (size_t)w * h * 4);
        try { image.GetBitmap(w * 4, pixels, 32, rgba); }
        catch (...) { free(pixels); throw; }
        *output = pixels; *width = w; *height = h;
        return 0;
    }
    catch (IOException& e) { return e.error ? e.error : 3; }
    catch (...) { return 3; }
}

PB_EXPORT void pb_pgf_free(void* pointer) { free(pointer); }
