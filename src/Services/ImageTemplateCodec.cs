using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GameMonitor.Services;

internal interface IImageTemplateCodec
{
    /// <summary>
    /// Exact decoding reads stored templates: a single-frame PNG only, as Bgr24. Loose decoding
    /// reads a user's PNG, JPEG or BMP file as Bgra32, so that transparency can be refused.
    /// </summary>
    (TemplateError Error, MatchPixels Pixels) Decode(byte[] bytes, bool exact);

    /// <summary>PNG bytes of Bgr24 pixels; equal pixels give equal bytes.</summary>
    byte[] Encode(MatchPixels pixels);
}

/// <summary>The program's codec, on WPF imaging.</summary>
internal sealed class WpfImageTemplateCodec : IImageTemplateCodec
{
    public (TemplateError Error, MatchPixels Pixels) Decode(byte[] bytes, bool exact)
    {
        try
        {
            using var stream = new MemoryStream(bytes, false);
            var decoder = BitmapDecoder.Create(stream,
                BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            if (exact ? decoder is not PngBitmapDecoder || decoder.Frames.Count != 1
                : decoder is not (PngBitmapDecoder or JpegBitmapDecoder or BmpBitmapDecoder))
                return (TemplateError.UnsupportedFormat, default);
            var frame = decoder.Frames[0];
            // The size is checked before any pixels are copied.
            if (!ImageTemplateStore.ValidSize(frame.PixelWidth, frame.PixelHeight)) return (TemplateError.TooLarge, default);
            // Loose input becomes Bgra32, opaque where the source has no alpha.
            var format = exact ? PixelFormats.Bgr24 : PixelFormats.Bgra32;
            var converted = frame.Format == format ? (BitmapSource)frame : new FormatConvertedBitmap(frame, format, null, 0);
            var stride = frame.PixelWidth * (format.BitsPerPixel / 8);
            var data = new byte[stride * frame.PixelHeight];
            converted.CopyPixels(data, stride, 0);
            return (TemplateError.None, new MatchPixels(data, frame.PixelWidth, frame.PixelHeight, stride,
                format == PixelFormats.Bgra32 ? MatchPixelFormat.Bgra32 : MatchPixelFormat.Bgr24));
        }
        catch (NotSupportedException)
        {
            return (TemplateError.UnsupportedFormat, default);
        }
        catch (Exception ex) when (ex is FileFormatException or COMException or ArgumentException or OverflowException or InvalidOperationException or IOException)
        {
            return (TemplateError.Corrupt, default);
        }
    }

    public byte[] Encode(MatchPixels pixels)
    {
        var bitmap = BitmapSource.Create(pixels.Width, pixels.Height, 96, 96, PixelFormats.Bgr24, null,
            pixels.Data.ToArray(), pixels.Stride);
        var encoder = new PngBitmapEncoder { Interlace = PngInterlaceOption.Off };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
}
