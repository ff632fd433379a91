/*
 * Captures the given window's client area once, shows it at its pixel size, and lets a click pick
 * one pixel's color. The color comes back through Result as red, green and blue bytes with
 * DialogResult true, and Escape closes the window with false.
 */
namespace GameMonitor.Views;

using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using Models;
using Services;

public partial class ColorPickerWindow : Window
{
    public (byte Red, byte Green, byte Blue) Result { get; private set; }

    private readonly BitmapSource _image;

    public ColorPickerWindow(WindowInfo w, ScreenCaptureService capture)
    {
        InitializeComponent();
        LocalizationService.ApplyWindow(this);
        _image = capture.Capture(w.ClientRect);
        ScreenImage.Source = _image;
        ScreenImage.Width = _image.PixelWidth;
        ScreenImage.Height = _image.PixelHeight;
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) DialogResult = false;
        };
    }

    private void Pick(object s, MouseButtonEventArgs e)
    {
        var point = e.GetPosition(ScreenImage);
        // Clamping keeps a click on the image's outer edge within the pixel bounds.
        int x = Math.Clamp((int)point.X, 0, _image.PixelWidth - 1);
        int y = Math.Clamp((int)point.Y, 0, _image.PixelHeight - 1);
        byte[] bgra = ScreenCaptureService.ToBgra32(_image, out int stride);
        // Rows are stride bytes apart and pixels are four bytes in blue, green, red, alpha order,
        // so red sits at offset + 2.
        int offset = y * stride + x * 4;
        Result = (bgra[offset + 2], bgra[offset + 1], bgra[offset]);
        DialogResult = true;
    }
}
