/*
 * Builds 256-entry byte lookup tables that map an 8-bit input level to an output level. Levels
 * bends a ramp between two input limits with a power curve. Spline samples a centripetal
 * Catmull-Rom curve through authored points, patches input gaps left between samples, and holds
 * the end outputs flat beyond the authored range.
 */
namespace PixBatch.Worker;

internal static class CompatibilityCurveBuilder
{
    internal static byte[] Levels(int minimum, int maximum, float midpoint, int low, int high)
    {
        // Midpoint 0.5 gives exponent 1, a straight ramp; 0.6 gives about 1.6, which pulls mid
        // values toward low.
        var exponent = (float)Math.Pow(2.2f, (midpoint - .5) * 6);
        var values = new byte[256];
        for (var index = 0; index < 256; ++index)
            if (index <= minimum)
                values[index] = (byte)low;
            else if (index >= maximum)
                values[index] = (byte)high;
            else
            {
                var mix = Math.Pow((double)(index - minimum) / (maximum - minimum), exponent);
                var interpolated = (float)((1 - mix) * low + high * mix);
                values[index] = (byte)(int)(interpolated + .5f);
            }

        return values;
    }

    // Centripetal Catmull-Rom interpolation through the authored points.
    internal static byte[] Spline(params (int Input, int Output)[] authored)
    {
        // Needs at least two authored points. Each phantom end point mirrors an end point through
        // its neighbour, e.g. (0,0),(64,80) adds (-64,-80) in front.
        var points = new (int Input, int Output)[authored.Length + 2];
        authored.CopyTo(points, 1);
        points[0] = (2 * authored[0].Input - authored[1].Input, 2 * authored[0].Output - authored[1].Output);
        points[^1] = (2 * authored[^1].Input - authored[^2].Input, 2 * authored[^1].Output - authored[^2].Output);
        var values = Enumerable.Range(0, 256).Select(static x => (byte)x).ToArray();
        for (var segment = 0; segment < authored.Length - 1; ++segment)
        {
            var knots = new float[4];
            for (var point = 1; point < 4; ++point)
            {
                var xdistance = points[segment + point].Input - points[segment + point - 1].Input;
                var ydistance = points[segment + point].Output - points[segment + point - 1].Output;
                // Knot spacing is the square root of the chord length, which makes the
                // parameterisation centripetal.
                knots[point] = (float)(knots[point - 1] + Math.Pow(xdistance * xdistance + ydistance * ydistance, .25));
            }
            var range = points[segment + 2].Input - points[segment + 1].Input;
            var previous = points[segment + 1].Input;
            for (var step = 0; step <= range; ++step)
            {
                // Steps spread evenly from knot 1 to knot 2, so step 0 and step range reproduce
                // the segment's two authored points.
                double parameter = (float)((double)(knots[2] - knots[1]) * step / range + knots[1]);
                double Mix(double left, double right, int from, int to) =>
                    ((knots[to] - parameter) * left + (parameter - knots[from]) * right) / ((double)knots[to] - knots[from]);
                double Coordinate(bool x)
                {
                    double Point(int index) => x ? points[segment + index].Input : points[segment + index].Output;
                    var first = Mix(Point(0), Point(1), 0, 1);
                    var second = Mix(Point(1), Point(2), 1, 2);
                    var third = Mix(Point(2), Point(3), 2, 3);
                    return Mix(Mix(first, second, 0, 2), Mix(second, third, 1, 3), 1, 2);
                }
                var input = Math.Clamp((int)((float)Coordinate(true) + .5f), 0, 255);
                var output = Math.Clamp((int)((float)Coordinate(false) + .5f), 0, 255);
                // A later segment's first sample lands on the input where the previous segment
                // ended, so the two outputs are averaged instead of overwritten.
                values[input] = (byte)(input == previous && (segment > 0 || step > 0) ? (values[input] + output) / 2 : output);
                // Inputs skipped by rounding get the average of the two neighbouring samples, not
                // a linear ramp.
                for (var fill = previous + 1; fill < input; ++fill) values[fill] = (byte)((values[previous] + values[input]) / 2);
                previous = input;
            }
        }
        for (var below = 0; below < authored[0].Input; ++below) values[below] = (byte)authored[0].Output;
        for (var above = authored[^1].Input; above < 256; ++above) values[above] = (byte)authored[^1].Output;
        return values;
    }
}
