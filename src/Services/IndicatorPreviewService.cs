/*
 * Builds a preview of an indicator draft by capturing its region of a character's game window and
 * running the detector on that capture. Check finds the window through the injected lookup, checks
 * the draft region and moves it to screen coordinates, then captures, analyzes and shrinks the
 * frame into a thumbnail. A static flag lets only one check run at a time across all instances.
 * Each failure is raised as an IndicatorPreviewException carrying a specific error kind.
 */
using System;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GameMonitor.Models;

namespace GameMonitor.Services;

internal readonly record struct IndicatorPreviewResult(
    BitmapSource Image,
    IndicatorReading Reading,
    RectI Region);

internal sealed class IndicatorPreviewService
{
    /// <summary>
    /// Static, so every instance shares it; it holds 1 while a check is running.
    /// </summary>
    private static int _checking;
    private readonly IndicatorDetector _detector;
    private readonly Func<GameCharacter, WindowInfo?> _findWindow;
    private readonly Func<WindowInfo, RectI, CaptureResult> _capture;

    public IndicatorPreviewService(
        IndicatorDetector detector,
        Func<GameCharacter, WindowInfo?> findWindow,
        Func<WindowInfo, RectI, CaptureResult> capture)
    {
        _detector = detector;
        _findWindow = findWindow;
        _capture = capture;
    }

    public IndicatorPreviewResult Check(
        GameCharacter character,
        IndicatorConfig draft,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Atomically claims the flag, so a second caller gets Busy at once rather than waiting.
        // Only the caller that claimed it reaches the finally that clears it.
        if (Interlocked.CompareExchange(ref _checking, 1, 0) != 0)
            throw new IndicatorPreviewException(IndicatorPreviewError.Busy);
        try {
            WindowInfo window = _findWindow(character)
                ?? throw new IndicatorPreviewException(IndicatorPreviewError.WindowUnavailable);
            RectI client = window.ClientRect;
            // A client area with no usable size and a region the rules reject both end as
            // InvalidRegion.
            if (!ScreenCaptureService.TryGetDimensions(client, out int width, out int height)
                || !IndicatorAnalysisRules.TryGetRegion(
                    width, height, draft.Region,
                    draft.Type.Equals("color_trigger", StringComparison.OrdinalIgnoreCase),
                    out RectI local))
                throw new IndicatorPreviewException(IndicatorPreviewError.InvalidRegion);

            // Adds the client origin to each edge, e.g. client origin (100,50) and local
            // (10,20)-(40,30) give (110,70)-(140,80).
            RectI screenRegion = new(client.Left + local.Left, client.Top + local.Top,
                client.Left + local.Right, client.Top + local.Bottom);
            cancellation.ThrowIfCancellationRequested();
            // The using below disposes the frame when Check returns or throws, so the thumbnail is
            // built before returning.
            CaptureResult capture = _capture(window, screenRegion);
            using CapturedFrame? frame = capture.Frame;
            cancellation.ThrowIfCancellationRequested();
            if (capture.Status == CaptureStatus.Failed)
                throw new IndicatorPreviewException(IndicatorPreviewError.CaptureFailed);
            // Only Failed counts as a capture error; any other non-Valid status or a missing frame
            // is treated as a bad region.
            if (capture.Status != CaptureStatus.Valid || frame is null)
                throw new IndicatorPreviewException(IndicatorPreviewError.InvalidRegion);
            // Only the region's size is passed, since the frame already holds just that region.
            IndicatorReading? reading = _detector.Analyze(
                frame,
                new RegionConfig { Width = local.Width, Height = local.Height },
                draft);
            if (reading is null)
                throw new IndicatorPreviewException(IndicatorPreviewError.InvalidRegion);
            cancellation.ThrowIfCancellationRequested();
            return new IndicatorPreviewResult(Thumbnail(frame), reading.Value, local);
        } finally {
            Volatile.Write(ref _checking, 0);
        }
    }

    private static BitmapSource Thumbnail(CapturedFrame frame)
    {
        // Fits the thumbnail within 360x120 without enlarging it, e.g. 720x60 gives scale 0.5 and
        // a 360x30 thumbnail.
        double scale = Math.Min(1, Math.Min(360d / frame.Width, 120d / frame.Height));
        int width = Math.Max(1, (int)(frame.Width * scale));
        int height = Math.Max(1, (int)(frame.Height * scale));
        byte[] pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++) {
                // Nearest-neighbour sampling that maps row y back to y*frame.Height/height and
                // column x back to x*frame.Width/width, assuming 4 bytes per source pixel.
                int source = y * frame.Height / height * frame.Stride + x * frame.Width / width * 4;
                int target = (y * width + x) * 4;
                pixels[target] = frame.Pixels[source];
                pixels[target + 1] = frame.Pixels[source + 1];
                pixels[target + 2] = frame.Pixels[source + 2];
            }
        BitmapSource image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, width * 4);
        // Freezing lets the bitmap be used on a thread other than the one that created it.
        image.Freeze();
        return image;
    }
}
