/*
 * Copies a desktop rectangle into a 32-bit top-down DIB through a replaceable blit delegate, then
 * copies the pixels into a pooled buffer owned by a CapturedFrame. CaptureWindow validates the
 * bounds against the window's client area and the virtual screen. It checks the window before and
 * after the grab and returns the frame only when every check passes, otherwise disposing it. The
 * remaining helpers crop, convert to BGRA, and encode JPEGs into files or an attachment store.
 */
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GameMonitor.Models;

namespace GameMonitor.Services;

public sealed class ScreenCaptureService
{
    /// <summary>
    /// The blit function; it defaults to BitBlt, and the internal constructor lets callers supply
    /// another one.
    /// </summary>
    private readonly CopyScreen _copyScreen;

    public ScreenCaptureService() : this(NativeMethods.BitBlt) { }

    internal ScreenCaptureService(CopyScreen copyScreen)
    {
        _copyScreen = copyScreen; 
    }

    /// <summary>
    /// Returns Invalid for rejected geometry, window or frame, and Failed only for
    /// InvalidOperationException. Other exceptions propagate. When readFrame is given, it replaces
    /// CaptureFrame.
    /// </summary>
    internal CaptureResult CaptureWindow(WindowInfo window, RectI bounds, Win32WindowService windows,
                                        Func<RectI, CapturedFrame>? readFrame = null)
    {
        if (!TryGetDimensions(window.ClientRect, out _, out _)
            || !TryGetDimensions(bounds, out int expectedWidth, out int expectedHeight)
            || !Contains(window.ClientRect, bounds)
            || !Contains(VirtualScreen, bounds))
        {
            return new CaptureResult(CaptureStatus.Invalid);
        }

        // The same check runs again after the grab, so a window change during capture discards the
        // frame.
        if (!windows.MatchesCaptureWindow(window))
        {
            return new CaptureResult(CaptureStatus.Invalid);
        }

        CapturedFrame? frame = null;
        try
        {
            frame = readFrame is null ? CaptureFrame(bounds) : readFrame(bounds);
            // A pooled buffer can be longer than needed, so only a minimum length is required: for
            // 100×50 that is 20,000 bytes.
            if (frame.Width != expectedWidth || frame.Height != expectedHeight
                || frame.Pixels.Length < expectedWidth * expectedHeight * 4
                || !windows.MatchesCaptureWindow(window))
            {
                return new CaptureResult(CaptureStatus.Invalid);
            }
            var result = new CaptureResult(CaptureStatus.Valid, frame);
            // Clearing the local hands ownership to the result, so the finally block disposes the
            // frame only on rejection or failure.
            frame = null;
            return result;
        }
        catch (InvalidOperationException error)
        {
            return new CaptureResult(CaptureStatus.Failed, Error: error);
        }
        finally
        {
            frame?.Dispose();
        }
    }

    /// <summary>
    /// Edge-inclusive containment: bounds equal to outer pass.
    /// </summary>
    private static bool Contains(RectI outer, RectI inner)
        => inner.Left >= outer.Left && inner.Top >= outer.Top &&
           inner.Right <= outer.Right && inner.Bottom <= outer.Bottom;

    /// <summary>
    /// The subtraction is done in long so extreme coordinates cannot overflow. The area cap is
    /// 40,000,000 pixels: 8000×5000 passes, 8001×5000 fails. The per-side limits keep the product
    /// within long.
    /// </summary>
    internal static bool TryGetDimensions(RectI bounds, out int width, out int height)
    {
        width = height = 0;
        long rawWidth = (long)bounds.Right - bounds.Left;
        long rawHeight = (long)bounds.Bottom - bounds.Top;
        if (rawWidth <= 0 || rawHeight <= 0 || rawWidth > 40_000_000 || rawHeight > 40_000_000 ||
            rawWidth * rawHeight > 40_000_000)
        {
            return false;
        }
        width = (int)rawWidth;
        height = (int)rawHeight;
        return true;
    }

    /// <summary>
    /// Re-read on every access so it follows the current monitor layout. Right and bottom are
    /// origin plus size.
    /// </summary>
    public RectI VirtualScreen => new(NativeMethods.GetSystemMetrics(NativeMethods.SM_XVIRTUALSCREEN),
        NativeMethods.GetSystemMetrics(NativeMethods.SM_YVIRTUALSCREEN),
        NativeMethods.GetSystemMetrics(NativeMethods.SM_XVIRTUALSCREEN) + NativeMethods.GetSystemMetrics(NativeMethods.SM_CXVIRTUALSCREEN),
        NativeMethods.GetSystemMetrics(NativeMethods.SM_YVIRTUALSCREEN) + NativeMethods.GetSystemMetrics(NativeMethods.SM_CYVIRTUALSCREEN));

    public BitmapSource Capture(RectI r)
    {
        using var frame = CaptureFrame(r);
        return frame.ToBitmapSource();
    }

    public CapturedFrame CaptureFrame(RectI r)
    {
        if (!TryGetDimensions(r, out int width, out int height))
            throw new ArgumentOutOfRangeException(nameof(r), "Invalid monitoring capture dimensions.");
        // With the area capped, 4 bytes per pixel stays below 160,000,000, so this cannot
        // overflow.
        int rawLength = checked(width * 4 * height);
        var memory = new NativeMethods.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<NativeMethods.MEMORYSTATUSEX>() };
        // Requires free physical memory of four times the raw size plus 256 MiB. For example,
        // 1920×1080 needs about 33 MB plus 256 MiB. If the status query fails, the check is
        // skipped.
        if (NativeMethods.GlobalMemoryStatusEx(ref memory) && memory.ullAvailPhys < (ulong)(rawLength * 4L + 256L * 1024 * 1024))
            throw new InvalidOperationException("Insufficient physical RAM for safe screen capture.");
        IntPtr desktop = 0, memoryDc = 0, bitmap = 0, oldObject = 0, bits = 0;
        byte[]? rawPixels = null;
        try
        {
            desktop = NativeMethods.GetDC(0);
            if (desktop == 0) throw new InvalidOperationException("GetDC failed");
            memoryDc = NativeMethods.CreateCompatibleDC(desktop);
            if (memoryDc == 0) throw new InvalidOperationException("CreateCompatibleDC failed");
            var header = new NativeMethods.BITMAPINFO
            {
                bmiHeader = new NativeMethods.BITMAPINFOHEADER
                {
                    biSize = (uint)Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(),
                    biWidth = width, biHeight = -height, biPlanes = 1, biBitCount = 32,
                    biCompression = NativeMethods.BI_RGB, biSizeImage = (uint)rawLength
                }
            };
            bitmap = NativeMethods.CreateDIBSection(memoryDc, ref header, NativeMethods.DIB_RGB_COLORS, out bits, 0, 0);
            if (bitmap == 0 || bits == 0) throw new InvalidOperationException("CreateDIBSection failed");
            // The previous object is kept so it can be selected back before the bitmap and DC are
            // deleted.
            oldObject = NativeMethods.SelectObject(memoryDc, bitmap);
            if (oldObject == 0 || oldObject == NativeMethods.HGDI_ERROR) throw new InvalidOperationException("SelectObject failed");
            // SRCCOPY | CAPTUREBLT
            if (!_copyScreen(memoryDc, 0, 0, width, height, desktop, r.Left, r.Top, 0x40CC0020))
                throw new InvalidOperationException("BitBlt failed");
            // The rented array may exceed rawLength. Clearing rawPixels after building the frame
            // hands it over; if the copy or constructor throws, the finally block returns it to
            // the pool.
            rawPixels = ArrayPool<byte>.Shared.Rent(rawLength);
            Marshal.Copy(bits, rawPixels, 0, rawLength);
            var result = new CapturedFrame(rawPixels, width, height);
            rawPixels = null;
            return result;
        }
        finally
        {
            if (rawPixels is not null)
                ArrayPool<byte>.Shared.Return(rawPixels);
            // Releases in reverse order of acquisition: restore the selection, then delete the
            // bitmap, then the DC, then release the screen DC.
            if (memoryDc != 0 && oldObject != 0 && oldObject != NativeMethods.HGDI_ERROR)
                NativeMethods.SelectObject(memoryDc, oldObject);
            if (bitmap != 0) NativeMethods.DeleteObject(bitmap);
            if (memoryDc != 0) NativeMethods.DeleteDC(memoryDc);
            if (desktop != 0) NativeMethods.ReleaseDC(0, desktop);
        }
    }

    public string SaveJpeg(CapturedFrame frame, string directory, string prefix, int quality = 82)
        => SaveJpeg(frame.ToBitmapSource(), directory, prefix, quality);

    internal ScreenshotAttachment SaveAttachment(CapturedFrame frame, ScreenshotAttachmentStore store, int quality = 82)
        => store.Create(output => EncodeJpeg(frame.ToBitmapSource(), output, quality));

    internal static string ScreenshotError(Exception error)
        => error is ScreenshotAttachmentLimitException
            ? LocalizationService.T("Достигнут лимит служебного хранилища снимков Telegram.")
            : LocalizationService.T("Не удалось подготовить снимок. Проверьте доступ и свободное место в каталоге снимков.") + $" ({error.GetType().Name})";

    public BitmapSource CaptureVirtualScreen() => Capture(VirtualScreen);
    public BitmapSource Crop(BitmapSource source, RegionConfig region)
    {
        // Origin is clamped inside the image and size to at least 1 up to the edge. For a
        // 1920-wide source with Left 1900 and Width 100: x=1900, w=20.
        int x = Math.Clamp(region.Left, 0, Math.Max(0, source.PixelWidth - 1));
        int y = Math.Clamp(region.Top, 0, Math.Max(0, source.PixelHeight - 1));
        int w = Math.Clamp(region.Width, 1, source.PixelWidth - x);
        int h = Math.Clamp(region.Height, 1, source.PixelHeight - y);
        var cropped = new CroppedBitmap(source, new Int32Rect(x, y, w, h));
        // Frozen so the bitmap can be used from other threads.
        cropped.Freeze();
        return cropped;
    }

    public string SaveJpeg(BitmapSource image, string directory, string prefix, int quality = 82)
    {
        Directory.CreateDirectory(directory);
        // Characters other than letters, digits, '-' and '_' become '_', so "a.b" gives "a_b". A
        // blank result falls back to "screen".
        string safePrefix = string.Concat(prefix.Select(static c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_'));
        if (string.IsNullOrWhiteSpace(safePrefix)) safePrefix = "screen";
        string path = Path.Combine(directory, $"{safePrefix}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.jpg");
        // CreateNew throws instead of overwriting if two saves hit the same millisecond name.
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        EncodeJpeg(image, output, quality);
        return path;
    }

    private static void EncodeJpeg(BitmapSource image, Stream output, int quality)
    {
        // Quality is clamped, so 0 becomes 1 and 150 becomes 100.
        var encoder = new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 1, 100) };
        encoder.Frames.Add(BitmapFrame.Create(image));
        encoder.Save(output);
    }

    public static byte[] ToBgra32(BitmapSource source, out int stride)
    {
        BitmapSource pixels = source.Format == PixelFormats.Bgra32
            ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        // Only the converted copy is frozen; a source already in Bgra32 is used as is.
        if (!ReferenceEquals(source, pixels)) pixels.Freeze();
        // Rows are packed with no padding, and checked arithmetic throws on oversized images.
        stride = checked(pixels.PixelWidth * 4);
        byte[] data = new byte[checked(stride * pixels.PixelHeight)];
        pixels.CopyPixels(data, stride, 0);
        return data;
    }

    /// <summary>
    /// Same parameter order as BitBlt, so the default constructor can pass that function directly.
    /// </summary>
    internal delegate bool CopyScreen(IntPtr target, int tx, int ty, int width, int height,
                                      IntPtr source, int sx, int sy, int operation);
}

/// <summary>
/// Frame is set only by the Valid path and Error only by the Failed path.
/// </summary>
internal readonly record struct CaptureResult(CaptureStatus Status, CapturedFrame? Frame = null,
    Exception? Error = null);

/// <summary>
/// Derives from IOException, so handlers catching IOException also receive it, while
/// ScreenshotError singles it out.
/// </summary>
internal sealed class ScreenshotAttachmentLimitException : IOException
{
    public ScreenshotAttachmentLimitException() : base("Attachment storage limit reached.") { }
}
