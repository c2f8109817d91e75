/*
 * Turns an image into a mosaic of rectangular bricks or pointy-topped hexagons. For each pixel it
 * finds the tile that holds it and that tile's center. The pixel then takes the source color
 * sampled at that center, or a flat gray grout value when it falls in the spacing band at the
 * tile's edge. All work happens on one RGBA byte copy of the pixels, which is imported back at the
 * end.
 */
using ImageMagick;
using PixBatch.Contracts;

namespace PixBatch.Worker;

internal static class BrickEffect
{
    public static void Apply(IMagickImage<byte> image, EffectSettings effect)
    {
        int width = (int)image.Width, height = (int)image.Height;
        using var pixels = image.GetPixels();
        // Colors are read from the untouched source array and written to a clone. A sampled center
        // therefore never holds an already painted value. Alpha survives because only the first
        // three bytes of each pixel are written.
        byte[] source = pixels.ToByteArray(PixelMapping.RGBA)!, output = (byte[])source.Clone();
        // Brick size is kept between 2 and 2000 pixels, and spacing between 0 and 80 percent of
        // the tile size.
        int brickSize = Math.Clamp(effect.BrickSize, 2, 2000);
        double spacingFraction = Math.Clamp(effect.BrickSpacing, 0, 80) / 100d;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                double centerX, centerY;
                bool grout;
                if (effect.Brick == BrickStyle.Rectangular)
                {
                    // Rows are half a brick tall, and odd rows shift by half a brick. Example:
                    // size 20, y = 15 gives row 1 with offset 10. x = 5 then gives centerX 0 and
                    // centerY 15. With 10% spacing the limits are 9 and 4.5, so the pixel is
                    // brick, not grout.
                    int rowHeight = Math.Max(2, brickSize / 2), course = y / rowHeight;
                    double offset = (course & 1) * brickSize / 2d;
                    centerX = Math.Floor((x + offset) / brickSize) * brickSize + brickSize / 2d - offset;
                    centerY = course * rowHeight + rowHeight / 2d;
                    grout = Math.Abs(x - centerX) > brickSize * (1 - spacingFraction) / 2 ||
                            Math.Abs(y - centerY) > rowHeight * (1 - spacingFraction) / 2;
                }
                else
                {
                    double radius = brickSize / 2d, hexWidth = Math.Sqrt(3) * radius, rowStep = 1.5 * radius, best = double.MaxValue;
                    centerX = centerY = 0;
                    // Rounding y to the nearest row and trying the rows on either side covers
                    // every center that can be nearest. Squared distance picks among them.
                    int row = (int)Math.Round(y / rowStep);
                    for (int r = row - 1; r <= row + 1; r++)
                    {
                        double offset = (r & 1) * hexWidth / 2d;
                        double candidateX = Math.Round((x - offset) / hexWidth) * hexWidth + offset;
                        double candidateY = r * rowStep;
                        double distance = (x-candidateX)*(x-candidateX)+(y-candidateY)*(y-candidateY);
                        if (distance < best) { best = distance; centerX = candidateX; centerY = candidateY; }
                    }
                    double dx = Math.Abs(x - centerX), dy = Math.Abs(y - centerY), visibleRadius = radius * (1 - spacingFraction);
                    // The first test checks the vertical flat sides. The second checks the slanted
                    // edges of a hexagon shrunk by the spacing fraction.
                    grout = dx > Math.Sqrt(3) * visibleRadius / 2 ||
                            dy > visibleRadius - dx / Math.Sqrt(3);
                }

                // Centers can lie outside the image near its borders, so they are clamped onto it
                // before sampling.
                int sample = (Math.Clamp((int)centerY, 0, height - 1) * width + Math.Clamp((int)centerX, 0, width - 1)) * 4,
                    pixel = (y * width + x) * 4;
                for (int c = 0; c < 3; c++) output[pixel + c] = grout ? (byte)65 : source[sample + c];
            }
        }

        image.ImportPixels(output, new PixelImportSettings(image.Width, image.Height,
            StorageType.Char, PixelMapping.RGBA));
    }
}
