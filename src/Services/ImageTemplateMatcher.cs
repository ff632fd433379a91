/*
 * Finds where a small template best matches inside a region of a pixel buffer, using normalised
 * cross-correlation reported as a 0–100 similarity. Prepare converts an opaque image of at most
 * 128×128 into byte planes, either one gray plane or blue, green and red planes. It wraps them in
 * a Template with per-channel sums and a pooled variance, and rejects near-uniform images. Match
 * validates its inputs, converts the search region into the same plane layout in a pooled buffer
 * and passes it to Search. Search builds summed-area tables of values and squares so each window's
 * sums cost four reads, then FindBest scans every window. Invalid input comes back as a status in
 * the result, while cancellation throws.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading;

namespace GameMonitor.Services;

internal static class ImageTemplateMatcher
{
    internal const int MaxTemplateDimension = 128;
    internal const int MaxSearchWidth = 1280;
    internal const int MaxSearchHeight = 720;
    /// <summary>
    /// Both Prepare and FindBest compare n*sumSq - sum² summed over channels against
    /// 4*n*n*channels. That asks for an average per-channel variance of at least 4, which is a
    /// standard deviation of 2 levels.
    /// </summary>
    private const int MinimumVariance = 4;

    /// <summary>
    /// Returns null rather than throwing in these cases: invalid pixels or mode, a side over 128, a
    /// Bgra32 or Rgba32 pixel whose alpha is not 255, or too little variance.
    /// </summary>
    public static Template? Prepare(MatchPixels pixels, ImageComparisonMode mode,
        CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        if (!pixels.IsValid || !IsValidMode(mode) ||
            pixels.Width > MaxTemplateDimension || pixels.Height > MaxTemplateDimension)
            return null;
        // In the planar layout, plane c occupies bytes c*W*H up to (c+1)*W*H; the Template keeps
        // this array itself.
        var planes = new byte[pixels.Width * pixels.Height * Channels(mode)];
        if (!ConvertRegion(pixels, new MatchRegion(0, 0, pixels.Width, pixels.Height),
                mode, planes, token, requireOpaque: true))
            return null;
        var template = new Template(pixels.Width, pixels.Height, mode, planes);
        // Nearly uniform templates are rejected.
        var pixelCount = (long)pixels.Width * pixels.Height;
        // Template.Variance equals n² times the summed per-channel variance. For a 10×10 gray
        // template the bar is 4*100*100*1 = 40000, which is met once the pixel variance reaches 4.
        return template.Variance >= (long)MinimumVariance * pixelCount * pixelCount * Channels(mode)
            ? template
            : null;
    }

    /// <summary>
    /// A null template gives InvalidTemplate. A region outside the image or over 1280×720, a region
    /// smaller than the template, or a threshold outside 50–100 gives InvalidInput; either way the
    /// result has no similarity.
    /// </summary>
    public static TemplateMatchResult Match(MatchPixels pixels, MatchRegion region,
        Template? template, double threshold, CancellationToken token = default)
    {
        var start = Stopwatch.GetTimestamp();
        token.ThrowIfCancellationRequested();
        // Template input is caller-controlled; invalid data stops at a result,
        // not an exception.
        if (template is null)
            return End(TemplateMatchStatus.InvalidTemplate, start);
        if (!pixels.IsValid || !RegionFits(pixels, region) ||
            !CanSearch(region.Width, region.Height, template, threshold))
            return End(TemplateMatchStatus.InvalidInput, start);

        var need = region.Width * region.Height * Channels(template.Mode);
        // The pool may return a larger array, so only the first need bytes are sliced and used.
        // The finally block returns the buffer even when cancellation throws.
        var rented = ArrayPool<byte>.Shared.Rent(need);
        try
        {
            var searched = rented.AsSpan(0, need);
            ConvertRegion(pixels, region, template.Mode, searched, token);
            // Search times itself from its own start; the with expression replaces that Elapsed
            // with time since Match began, so the conversion is counted.
            return Search(searched, region.Width, region.Height, template, threshold,
                token, useSimd: true) with { Elapsed = Stopwatch.GetElapsedTime(start) };
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented);
        }
    }

    /// <summary>
    /// Writes region.Width*region.Height bytes per channel into destination. Returns false on bad
    /// arguments or too small a destination, and, with requireOpaque, on the first non-255 alpha,
    /// leaving destination partly written.
    /// </summary>
    internal static bool ConvertRegion(MatchPixels pixels, MatchRegion region,
        ImageComparisonMode mode, Span<byte> destination, CancellationToken token,
        bool requireOpaque = false)
    {
        token.ThrowIfCancellationRequested();
        if (!pixels.IsValid || !RegionFits(pixels, region) || !IsValidMode(mode) ||
            destination.Length < region.Width * region.Height * Channels(mode))
            return false;
        var area = region.Width * region.Height;
        var bytes = pixels.BytesPerPixel;
        // Only formats with an alpha byte are checked for opacity.
        var checkOpaque = requireOpaque &&
            pixels.Format is MatchPixelFormat.Bgra32 or MatchPixelFormat.Rgba32;
        // Rgba32 holds red at byte 0 and blue at byte 2; every other multi-byte format is read
        // with blue at 0 and red at 2.
        var rgba = pixels.Format == MatchPixelFormat.Rgba32;
        var source = pixels.Data.Span;
        for (var row = 0; row < region.Height; row++)
        {
            token.ThrowIfCancellationRequested();
            // Rows start from Stride, so any padding after a row is skipped, and X is scaled by
            // the bytes per pixel.
            var sourceOffset = (region.Y + row) * pixels.Stride + region.X * bytes;
            var target = row * region.Width;
            // One-byte sources in grayscale mode already are the output plane, so whole rows are
            // copied; in colour mode the same byte fills all three planes.
            if (bytes == 1 && mode == ImageComparisonMode.Grayscale)
            {
                source.Slice(sourceOffset, region.Width).CopyTo(destination.Slice(target, region.Width));
                continue;
            }
            for (var column = 0; column < region.Width; column++)
            {
                if (checkOpaque && source[sourceOffset + 3] != 255) return false;
                var blue = source[sourceOffset + (rgba ? 2 : 0)];
                var green = bytes == 1 ? blue : source[sourceOffset + 1];
                var red = bytes == 1 ? blue : source[sourceOffset + (rgba ? 0 : 2)];
                if (mode == ImageComparisonMode.Color)
                {
                    destination[target] = blue;
                    destination[target + area] = green;
                    destination[target + 2 * area] = red;
                }
                else
                    destination[target] = (byte)((77u * red + 150u * green + 29u * blue + 128u) >> 8);
                sourceOffset += bytes; ++target;
            }
        }
        return true;
    }

    /// <summary>
    /// Works on planes already converted, each width×height. useSimd allows the AVX2 dot product
    /// only when the processor reports Avx2 support.
    /// </summary>
    internal static TemplateMatchResult Search(ReadOnlySpan<byte> planes, int width,
        int height, Template template, double threshold, CancellationToken token = default,
        bool useSimd = true)
    {
        var start = Stopwatch.GetTimestamp();
        token.ThrowIfCancellationRequested();
        var channels = Channels(template.Mode);
        if (!CanSearch(width, height, template, threshold) ||
            planes.Length < width * height * channels)
            return End(TemplateMatchStatus.InvalidInput, start);

        // The integrals support up to 1280*720 pixels: the 128px
        // template cannot overflow their signed longs or the correlation
        // accumulator. Inputs are caller-controlled; failures stay
        // inspectable results rather than exceptions.
        var tableLength = (width + 1) * (height + 1);
        // Each channel needs two (width+1)×(height+1) tables, values then squares. A 1280×720
        // colour search rents 6*1281*721 = 5,541,606 longs.
        var rented = ArrayPool<long>.Shared.Rent(2 * channels * tableLength);
        try
        {
            var tables = rented.AsSpan(0, 2 * channels * tableLength);
            BuildIntegrals(planes, width, height, channels, tables, token);
            return FindBest(planes, width, height, template, threshold, tables,
                token, useSimd && Avx2.IsSupported) with { Elapsed = Stopwatch.GetElapsedTime(start) };
        }
        finally
        {
            ArrayPool<long>.Shared.Return(rented);
        }
    }

    /// <summary>
    /// Cell (r, c) holds the sum over rows below r and columns below c, so the top row and left
    /// column are zero and window sums need no edge cases.
    /// </summary>
    private static void BuildIntegrals(ReadOnlySpan<byte> planes, int width, int height,
        int channels, Span<long> tables, CancellationToken token)
    {
        var stride = width + 1;
        var area = width * height;
        var table = stride * (height + 1);
        for (var channel = 0; channel < channels; channel++)
        {
            // Channel c's value table starts at 2c*table with its squares table right after, the
            // same offsets FindBest reads.
            var sums = tables.Slice(2 * channel * table, table);
            var squares = tables.Slice((2 * channel + 1) * table, table);
            // Pooled arrays keep old contents, so the zero top row has to be written here.
            sums.Slice(0, stride).Clear();
            squares.Slice(0, stride).Clear();
            for (var row = 0; row < height; row++)
            {
                token.ThrowIfCancellationRequested();
                long rowSum = 0, rowSquares = 0;
                var source = channel * area + row * width;
                var destination = (row + 1) * stride;
                // Column zero of every row stays zero.
                sums[destination] = squares[destination] = 0;
                for (var column = 1; column <= width; column++)
                {
                    var value = planes[source++];
                    rowSum += value;
                    rowSquares += value * value;
                    // Each cell adds the running sum of its own row to the cell above. For a first
                    // row of 1, 2, 3 under the zero row, the cells become 1, 3, 6.
                    sums[destination + column] = sums[destination - stride + column] + rowSum;
                    squares[destination + column] = squares[destination - stride + column] + rowSquares;
                }
            }
        }
    }

    /// <summary>
    /// Scans windows top to bottom and left to right. Each window is scored by Pearson correlation
    /// with the channels pooled, and the scan stops at the first exact match.
    /// </summary>
    private static TemplateMatchResult FindBest(ReadOnlySpan<byte> planes, int width,
        int height, Template template, double threshold, ReadOnlySpan<long> tables,
        CancellationToken token, bool vectorized)
    {
        var channels = Channels(template.Mode);
        var sourceArea = width * height;
        var patternArea = template.Width * template.Height;
        var stride = width + 1;
        var table = stride * (height + 1);
        var templateVariance = template.Variance;
        var bestScore = double.NegativeInfinity;
        MatchRegion? best = null;
        Span<long> sourceSums = stackalloc long[3];

        // After the inner break on a score of exactly 1, this condition ends the outer loop as
        // well.
        for (var top = 0; top <= height - template.Height && bestScore < 1d; top++)
        for (var left = 0; left <= width - template.Width; left++)
        {
            // Cancellation is checked at columns 0, 16, 32 and so on, and once more after the
            // scan.
            if ((left & 15) == 0)
                token.ThrowIfCancellationRequested();
            var sumTop = top * stride + left;
            var sumBottom = sumTop + template.Height * stride;
            long sourceCentredVariance = 0;
            for (var channel = 0; channel < channels; channel++)
            {
                var offset = 2 * channel * table;
                var sum = RegionSum(tables, offset, sumTop, sumBottom, template.Width);
                var squares = RegionSum(tables, offset + table, sumTop, sumBottom, template.Width);
                sourceSums[channel] = sum;
                // This uses the same n*sumSq - sum² form as Template.Variance. At 16384 pixels of
                // 255 it reaches about 1.7e13, well inside a long.
                sourceCentredVariance += patternArea * squares - sum * sum;
            }
            // Near-flat windows are skipped without a score, which keeps the denominator above
            // zero. If every window is skipped, the result is NotFound.
            if (sourceCentredVariance < (long)MinimumVariance * patternArea * patternArea * channels)
                continue;

            long cross = 0;
            for (var channel = 0; channel < channels; channel++)
            {
                var source = channel * sourceArea + top * width + left;
                var source2D = planes.Slice(source);
                var pattern = template.Planes.Slice(channel * patternArea, patternArea);
                // AVX2 runs only for templates at least 16 wide, because narrower rows would fall
                // entirely into its scalar tail.
                var dot = vectorized && template.Width >= 16
                    ? DotAvx2(source2D, width, pattern, template.Width)
                    : DotScalar(source2D, width, pattern, template.Width);
                // n*Σst - Σs*Σt is n² times the covariance, on the same scale as both variances.
                cross += patternArea * (long)dot - sourceSums[channel] * template.Sums[channel];
            }
            // The coefficient lies in [-1, 1]. A template with zero variance makes cross zero too,
            // and 0/0 gives NaN.
            var score = cross / Math.Sqrt((double)sourceCentredVariance * templateVariance);
            // NumericalError carries a default Elapsed, which Search then fills in.
            if (!double.IsFinite(score))
                return new TemplateMatchResult(TemplateMatchStatus.NumericalError, null, null, default);
            // Scores that round up to one are checked exactly; only an exact
            // match becomes 100%.
            if (score >= Math.BitDecrement(1d))
            {
                // cross is positive here, so the ulong cast is exact, and UInt128 holds squares up
                // to about 3e26. Equality with the variance product means the window's centred
                // values are a positive multiple of the template's.
                UInt128 crossWide = (ulong)cross;
                score = crossWide * crossWide == (UInt128)(ulong)sourceCentredVariance * (ulong)templateVariance
                    ? 1d
                    : Math.BitDecrement(1d);
            }
            // Exact ties keep the first scan position; better score wins.
            if (score <= bestScore)
                continue;
            bestScore = score;
            best = new MatchRegion(left, top, template.Width, template.Height);
            if (bestScore == 1d)
                break;
        }
        token.ThrowIfCancellationRequested();
        // CanSearch guarantees at least one window, so this case means every window was too flat.
        if (best is null)
            return new TemplateMatchResult(TemplateMatchStatus.NotFound, 0d, null, default);
        // Negative correlations clamp to 0%. A best score of 0.87 gives 87, which is Found at
        // threshold 80 and BelowThreshold at 90.
        var similarity = Math.Max(0d, 100d * bestScore);
        var status = similarity >= threshold
            ? TemplateMatchStatus.Found
            : TemplateMatchStatus.BelowThreshold;
        return new TemplateMatchResult(status, similarity, best, default);
    }

    // Four-corner summed-area read; both tables are computed in one source pass.
    private static long RegionSum(ReadOnlySpan<long> table, int offset, int top,
        int bottom, int width) =>
        table[offset + bottom + width] - table[offset + bottom] -
        table[offset + top + width] + table[offset + top];

    // Exact scalar fallback path.
    private static int DotScalar(ReadOnlySpan<byte> source, int stride,
        ReadOnlySpan<byte> pattern, int width)
    {
        // Pattern rows are read back to back and source rows stride bytes apart, so the row count
        // is pattern.Length / width. The total is at most 16384*65025 ≈ 1.07e9, which fits an int.
        int result = 0, patternOffset = 0, sourceOffset = 0;
        while (patternOffset < pattern.Length)
        {
            var row = source.Slice(sourceOffset, width);
            var patternRow = pattern.Slice(patternOffset, width);
            for (var i = 0; i < width; i++) result += row[i] * patternRow[i];
            patternOffset += width;
            sourceOffset += stride;
        }
        return result;
    }

    // Widen immediately after load. Do not use signed byte overflow or the
    // unsigned+signed pair form of VPMADDUBSW.
    private static int DotAvx2(ReadOnlySpan<byte> source, int stride,
        ReadOnlySpan<byte> pattern, int width)
    {
        // Lanes accumulate in 32-bit ints. Each VPMADDWD lane adds two products of at most 65025,
        // and the whole dot is bounded as in DotScalar, so no lane overflows.
        var sum = Vector256<int>.Zero;
        var tail = 0;
        ref var sourceStart = ref MemoryMarshal.GetReference(source);
        ref var patternStart = ref MemoryMarshal.GetReference(pattern);
        int patternOffset = 0, sourceOffset = 0;
        // 128px rows run as eight 16-byte vector chunks with no scalar tail;
        // the tail remains for other widths.
        while (patternOffset < pattern.Length)
        {
            var x = 0;
            for (; x <= width - 16; x += 16)
            {
                // The 16 bytes are zero-extended to 16-bit lanes, so values stay 0–255 as signed
                // shorts.
                var left = Avx2.ConvertToVector256Int16(
                    Vector128.LoadUnsafe(ref sourceStart, (uint)(sourceOffset + x)));
                var right = Avx2.ConvertToVector256Int16(
                    Vector128.LoadUnsafe(ref patternStart, (uint)(patternOffset + x)));
                // MultiplyAddAdjacent multiplies the lane pairs and adds neighbours into eight
                // ints.
                sum = Avx2.Add(sum, Avx2.MultiplyAddAdjacent(left, right));
            }
            for (; x < width; x++)
                tail += source[sourceOffset + x] * pattern[patternOffset + x];
            patternOffset += width;
            sourceOffset += stride;
        }
        // Summing the eight lanes and adding the scalar tail gives the same value as DotScalar.
        return Vector256.Sum(sum) + tail;
    }

    /// <summary>
    /// Comparing X with Width - r.Width avoids the int overflow that X + r.Width could hit. The
    /// region is also capped at 1280×720, the size the integral tables allow for.
    /// </summary>
    private static bool RegionFits(MatchPixels pixels, MatchRegion r) =>
        r.X >= 0 && r.Y >= 0 && r.Width > 0 && r.Width <= MaxSearchWidth &&
        r.Height > 0 && r.Height <= MaxSearchHeight &&
        r.X <= pixels.Width - r.Width && r.Y <= pixels.Height - r.Height;

    /// <summary>
    /// A NaN threshold fails this pattern, because every comparison with NaN is false.
    /// </summary>
    private static bool CanSearch(int width, int height, Template template,
        double threshold) =>
        width >= template.Width && height >= template.Height &&
        width <= MaxSearchWidth && height <= MaxSearchHeight &&
        threshold is >= 50 and <= 100;

    private static int Channels(ImageComparisonMode mode) =>
        mode == ImageComparisonMode.Color ? 3 : 1;
    private static bool IsValidMode(ImageComparisonMode mode) =>
        mode is ImageComparisonMode.Grayscale or ImageComparisonMode.Color;
    /// <summary>
    /// Validation failures carry only the status and the time since start, with no similarity or
    /// region.
    /// </summary>
    private static TemplateMatchResult End(TemplateMatchStatus status, long start) =>
        new(status, null, null, Stopwatch.GetElapsedTime(start));

    // Variance is kept as area * sum of squares - sum * sum in exact integers.
    internal sealed class Template
    {
        private readonly byte[] _planes;
        /// <summary>
        /// Holds each channel's sum of values. At most 16384*255, it fits an int, and FindBest
        /// multiplies it by a long window sum.
        /// </summary>
        private readonly int[] _sums;
        public int Width { get; }
        public int Height { get; }
        public ImageComparisonMode Mode { get; }
        /// <summary>
        /// A 128×128 colour template reports 49152 + 3*4 = 49164 bytes.
        /// </summary>
        public int DataBytes => _planes.Length + _sums.Length * sizeof(int);
        internal long Variance { get; }
        internal ReadOnlySpan<byte> Planes => _planes;
        internal ReadOnlySpan<int> Sums => _sums;

        /// <summary>
        /// Keeps planes without copying; it must hold width*height bytes for each channel of mode.
        /// </summary>
        internal Template(int width, int height, ImageComparisonMode mode, byte[] planes)
        {
            Width = width; Height = height; Mode = mode; _planes = planes;
            _sums = new int[Channels(mode)];
            var area = width * height;
            for (var channel = 0; channel < _sums.Length; channel++)
            {
                int sum = 0; long squares = 0;
                foreach (var value in planes.AsSpan(channel * area, area))
                { sum += value; squares += value * value; }
                _sums[channel] = sum;
                // Summing across channels pools colour variance the same way FindBest pools window
                // variance.
                Variance += area * squares -
                    (long)sum * sum;
            }
        }
    }
}

/// <summary>
/// Similarity is null for validation failures and NumericalError, 0 for NotFound, and 0–100
/// otherwise. Best is set only when some window was scored.
/// </summary>
internal readonly record struct TemplateMatchResult(
    TemplateMatchStatus Status, double? Similarity,
    MatchRegion? Best, TimeSpan Elapsed);

internal sealed record TemplateImport(TemplateError Error,
    ImageTemplateAsset? Asset = null);

internal sealed record TemplateAccess(TemplateError Error, byte[]? Bytes = null);

/// <summary>
/// Holds encoded image bytes with an identifier and the pixel size taken from the MatchPixels it
/// was built from. The bytes are exposed only through Length and a read-only span over the array.
/// </summary>
internal sealed class ImageTemplateAsset
{
    private readonly byte[] _png;
    internal Guid Id { get; }
    internal int Width { get; }
    internal int Height { get; }
    internal int Length => _png.Length;
    internal ReadOnlySpan<byte> Png => _png;
    internal string? LibraryName { get; set; }

    internal ImageTemplateAsset(Guid id, MatchPixels pixels, byte[] png)
    {
        Id = id; Width = pixels.Width; Height = pixels.Height; _png = png;
    }
}
