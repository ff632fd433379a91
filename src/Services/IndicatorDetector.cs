/*
 * Measures screen indicators from captured BGRA frames: the fill length of a colored bar, the
 * share of a region matching a color, and a coarse change percentage between two frames. Analyze
 * fits the region to the frame, then dispatches to the color-trigger or bar reader and attaches
 * the alert level for bars. The public Detect methods reach the same readers but throw when the
 * region does not fit. Both SampleFrame overloads reduce an image to the same 96×54 RGB grid that
 * DifferencePercentSamples compares.
 */
using System.Windows.Media.Imaging;
using GameMonitor.Models;

namespace GameMonitor.Services;

internal readonly record struct IndicatorReading(
    double Percent,
    string Comparison,
    GameMonitor.Models.AlertLevel? BarLevel,
    bool TriggerActive);

public sealed class IndicatorDetector
{
    internal IndicatorReading? Analyze(
        CapturedFrame frame,
        RegionConfig region,
        IndicatorConfig settings)
    {
        // Image indicators are not measured here and yield null, as does a region outside the
        // frame.
        if (ImageTriggerValidation.IsImage(settings)) return null;
        bool colorTrigger = settings.Type.Equals(
            "color_trigger", StringComparison.OrdinalIgnoreCase);
        if (!IndicatorAnalysisRules.TryGetRegion(
                frame.Width, frame.Height, region, colorTrigger, out var bounds))
            return null;
        // Color triggers use Comparison as stored; bar comparisons are normalized for the
        // indicator type.
        string comparison = colorTrigger ? settings.Comparison :
            IndicatorComparison.Normalize(settings.Comparison, settings.Type);
        if (colorTrigger)
        {
            var (percent, active) = ReadColorTrigger(
                frame, bounds, settings.Color, settings.Tolerance,
                settings.TriggerPercent, comparison);
            return new IndicatorReading(percent, comparison, null, active);
        }
        double value = ReadBarPercent(frame, bounds, settings.Color, settings.Tolerance);
        return new IndicatorReading(
            value, comparison,
            IndicatorAnalysisRules.SelectBarLevel(settings.Levels, value, comparison), false);
    }

    public byte[] SampleFrame(BitmapSource image)
    {
        // An empty image yields a zero-filled sample of the usual size, so later comparisons stay
        // size-compatible.
        if (image.PixelWidth <= 0 || image.PixelHeight <= 0)
            return new byte[96 * 54 * 3];
        BitmapSource source = image;
        if (source.Format != System.Windows.Media.PixelFormats.Bgra32)
        {
            source = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            source.Freeze();
        }
        // checked makes an oversized width throw instead of wrapping.
        int stride = checked(source.PixelWidth * 4);
        var row = new byte[stride];
        var pixels = new byte[96 * 54 * 3];
        int offset = 0;
        for (int ty = 0; ty < 54; ty++)
        {
            // Nearest-neighbour rows: sample row ty reads source row ty × height / 54, clamped;
            // for a 1080-pixel image that is every 20th row.
            int y = Math.Min(source.PixelHeight - 1, ty * source.PixelHeight / 54);
            source.CopyPixels(new System.Windows.Int32Rect(
                0, y, source.PixelWidth, 1), row, stride, 0);
            for (int tx = 0; tx < 96; tx++)
            {
                int x = Math.Min(source.PixelWidth - 1, tx * source.PixelWidth / 96) * 4;
                // BGRA bytes are reordered to R, G, B.
                pixels[offset++] = row[x + 2];
                pixels[offset++] = row[x + 1];
                pixels[offset++] = row[x];
            }
        }
        return pixels;
    }

    public static double DifferencePercentSamples(byte[] previous, byte[] current)
    {
        // Both samples must come from the same grid; mismatched or empty arrays throw.
        if (previous.Length != current.Length || previous.Length == 0)
            throw new ArgumentException("Frame samples have incompatible sizes.");
        int changed = 0;
        for (int index = 0; index < current.Length; index += 3)
        {
            // Each 3-byte triple is one pixel; deltas (10,10,10) give 300 and do not count, while
            // (19,0,0) gives 361 and does.
            int redDelta = previous[index] - current[index];
            int greenDelta = previous[index + 1] - current[index + 1];
            int blueDelta = previous[index + 2] - current[index + 2];
            // A standard squared Euclidean distance of 18 RGB units catches
            // short monotone map updates without treating ordinary codec
            // noise. It is evaluated exactly: 324 is the inclusive boundary.
            if (redDelta * redDelta + greenDelta * greenDelta + blueDelta * blueDelta > 324)
                changed++;
        }
        // The result is the changed share of all pixels, 0–100; 518 changed of 5184 gives about
        // 10%.
        return (double)changed / (current.Length / 3) * 100.0;
    }

    private static bool PixelMatches(
        byte[] pixels,
        int offset,
        IReadOnlyList<int> target,
        double toleranceSquared)
    {
        // Frame bytes are BGRA while target lists R, G, B; missing target entries default to 255,
        // 0, 0. Distances are compared squared, in double, against tolerance squared.
        int red = pixels[offset + 2] - (target.Count > 0 ? target[0] : 255);
        int green = pixels[offset + 1] - (target.Count > 1 ? target[1] : 0);
        int blue = pixels[offset + 0] - (target.Count > 2 ? target[2] : 0);
        return (double)red * red + (double)green * green + (double)blue * blue <= toleranceSquared;
    }

    /// <summary>Samples the indicator center lines and recovers the current fill length.</summary>
    public double DetectBarPercent(
        CapturedFrame frame,
        RegionConfig region,
        IReadOnlyList<int> target,
        double tolerance)
    {
        // Unlike Analyze, an ill-fitting region throws here.
        if (!IndicatorAnalysisRules.TryGetRegion(
                frame.Width, frame.Height, region, false, out var bounds))
            throw new ArgumentOutOfRangeException(nameof(region));
        return ReadBarPercent(frame, bounds, target, tolerance);
    }

    private static double ReadBarPercent(
        CapturedFrame frame,
        RectI bounds,
        IReadOnlyList<int> target,
        double tolerance)
    {
        int left = bounds.Left;
        int top = bounds.Top;
        int width = bounds.Width;
        int height = bounds.Height;
        byte[] pixels = frame.Pixels;
        // Only the middle 70% of rows is sampled, leaving out rows near the top and bottom edges;
        // at least one row is always used.
        int sampleTop = Math.Max(0, (int)(height * 0.15));
        int sampleBottom = Math.Min(height, Math.Max(sampleTop + 1, (int)(height * 0.85)));
        var score = new double[width];
        double toleranceSquared = tolerance * tolerance;
        for (int x = 0; x < width; x++)
        {
            int matches = 0;
            for (int y = sampleTop; y < sampleBottom; y++)
            {
                int offset = (top + y) * frame.Stride + (left + x) * 4;
                if (PixelMatches(pixels, offset, target, toleranceSquared)) matches++;
            }
            // score[x] is the fraction of sampled rows in column x that match the target.
            score[x] = (double)matches / (sampleBottom - sampleTop);
        }
        // A moving average over up to five columns smooths single-column dropouts before the 0.18
        // fill cutoff.
        score = Smooth(score, 2);
        bool[] filled = score.Select(v => v >= 0.18).ToArray();
        int? start = null;
        // The start is sought first in the leftmost 15% of columns (at least 8), so a fill
        // anchored at the left wins over a stray match further right; otherwise any filled column
        // starts it.
        int anchorLimit = Math.Min(width, Math.Max(8, (int)(width * 0.15)));
        for (int i = 0; i < anchorLimit; i++)
            if (filled[i]) { start = i; break; }
        if (start is null)
            for (int i = 0; i < width; i++)
                if (filled[i]) { start = i; break; }
        if (start is null)
        {
            // With no column reaching 0.18, a bar matching weakly across at least 94% of columns
            // reads full, otherwise empty.
            int matchingColumns = score.Count(v => v >= 0.14);
            return matchingColumns >= width * 0.94 ? 100.0 : 0.0;
        }
        // The run extends right across gaps of up to max(3, 2.5% of width) unfilled columns; a
        // longer gap ends it.
        int end = start.Value, gap = 0, allowedGap = Math.Max(3, (int)(width * 0.025));
        for (int i = start.Value + 1; i < width; i++)
        {
            if (filled[i]) { end = i; gap = 0; }
            else if (++gap > allowedGap) break;
        }

        int detected = end - start.Value + 1;
        // Inset one logical column from each edge so the stationary meter frame
        // does not count as filled resource at 0% or 100%.
        int interiorWidth = Math.Max(1, width - 2);
        // Near-full fills snap to 100; width 100 gives interior 98, so 95 detected columns read
        // 100 and 50 read about 51%.
        if (detected >= interiorWidth * 0.96) return 100.0;
        return Math.Clamp(detected * 100.0 / interiorWidth, 0.0, 100.0);
    }

    public (double Percent, bool Active) DetectColorTrigger(
        CapturedFrame frame,
        RegionConfig region,
        IReadOnlyList<int> target,
        double tolerance,
        double threshold,
        string comparison)
    {
        // Throws, as DetectBarPercent does, when the region does not fit.
        if (!IndicatorAnalysisRules.TryGetRegion(
                frame.Width, frame.Height, region, true, out var bounds))
            throw new ArgumentOutOfRangeException(nameof(region));
        return ReadColorTrigger(frame, bounds, target, tolerance, threshold, comparison);
    }

    private static (double Percent, bool Active) ReadColorTrigger(
        CapturedFrame frame,
        RectI bounds,
        IReadOnlyList<int> target,
        double tolerance,
        double threshold,
        string comparison)
    {
        int left = bounds.Left;
        int top = bounds.Top;
        int width = bounds.Width;
        int height = bounds.Height;
        byte[] pixels = frame.Pixels;
        int matches = 0;
        double toleranceSquared = tolerance * tolerance;
        for (int y = top; y < top + height; y++)
        {
            for (int x = left; x < left + width; x++)
            {
                int offset = y * frame.Stride + x * 4;
                if (PixelMatches(pixels, offset, target, toleranceSquared))
                    matches++;
            }
        }
        // Every pixel of the region is tested; the pixel count is taken in long before dividing.
        double percent = 100.0 * matches / ((long)width * height);
        return (percent, IndicatorComparison.Matches(percent, threshold, comparison));
    }

    public byte[] SampleFrame(CapturedFrame frame)
    {
        byte[] source = frame.Pixels;
        byte[] sample = new byte[96 * 54 * 3];
        int offset = 0;
        for (int ty = 0; ty < 54; ty++)
        {
            // Same 96×54 nearest-neighbour grid and R, G, B order as the BitmapSource overload,
            // read directly through the frame's stride.
            int y = Math.Min(frame.Height - 1, ty * frame.Height / 54);
            for (int tx = 0; tx < 96; tx++)
            {
                int x = Math.Min(frame.Width - 1, tx * frame.Width / 96);
                int sourceOffset = y * frame.Stride + x * 4;
                sample[offset++] = source[sourceOffset + 2];
                sample[offset++] = source[sourceOffset + 1];
                sample[offset++] = source[sourceOffset + 0];
            }
        }
        return sample;
    }

    // A coarse RGB signature is sufficient for detecting substantial change
    // without exposing screen history or adding another image-analysis stack.
    public double DifferencePercent(BitmapSource a, BitmapSource b) =>
        DifferencePercentSamples(SampleFrame(a), SampleFrame(b));

    public (byte R, byte G, byte B) CenterColor(BitmapSource s)
    {
        var px = ScreenCaptureService.ToBgra32(s, out var stride);
        // Integer halves pick the pixel right of and below the true center for even sizes.
        int ox = s.PixelWidth / 2, oy = s.PixelHeight / 2;
        int i = oy * stride + ox * 4;
        return (px[i + 2], px[i + 1], px[i + 0]);
    }

    private static double[] Smooth(double[] v, int rad)
    {
        var o = new double[v.Length];
        for (int i = 0; i < v.Length; i++)
        {
            // The window clamps to the array, so edge values average fewer neighbours; radius 2
            // gives up to five.
            int a = Math.Max(0, i - rad), b = Math.Min(v.Length - 1, i + rad);
            double s = 0; for (int k = a; k <= b; k++) s += v[k];
            o[i] = s / (b - a + 1);
        }
        return o;
    }
}

/// <summary>Typed indicator-preview failure.</summary>
internal sealed class IndicatorPreviewException(IndicatorPreviewError error) : Exception
{
    public IndicatorPreviewError Error { get; } = error;
}
