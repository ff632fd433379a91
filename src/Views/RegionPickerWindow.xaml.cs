/*
 * Lets the user drag a rectangle over a captured image and returns it in image pixels as the
 * dialog's Result. The public constructor captures the window's client area, while the internal
 * one takes any bitmap and, in compact mode, resizes the window and scales the image to fit. Mouse
 * handlers and the initial region all go through Draw, which maps display points back to pixels,
 * stores _selection and repositions the overlay. UpdateSize then decides whether the selection can
 * be accepted, and Enter or Escape close the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GameMonitor.Models;
using GameMonitor.Services;

namespace GameMonitor.Views;

public partial class RegionPickerWindow : Window
{
    private Point? _start;
    private readonly BitmapSource _image;
    private readonly double _scale;
    private RegionConfig? _selection;
    public RegionConfig? Result { get; private set; }

    public RegionPickerWindow(WindowInfo w, ScreenCaptureService capture, RegionConfig current) : this(capture.Capture(w.ClientRect), current) { }

    internal RegionPickerWindow(BitmapSource image, RegionConfig current, string? title = null, bool compact = false)
    {
        InitializeComponent();
        LocalizationService.ApplyWindow(this);
        if (title is not null) Title = LocalizationService.T(title);
        if (compact)
        {
            MinWidth = 360; MinHeight = 300; Width = 510; Height = 440;
        }
        _image = image;
        // Compact scale fits the image into 420×280 and never zooms past 10×; an 84×56 image gives
        // min(5, 5) = 5, and a 1680×1120 image gives 0.25.
        _scale = compact ? Math.Min(10.0, Math.Min(420.0 / image.PixelWidth, 280.0 / image.PixelHeight)) : 1.0;
        ScreenImage.Stretch = Stretch.Fill;
        ScreenImage.Source = _image;
        ScreenImage.Width = Surface.Width = _image.PixelWidth * _scale;
        ScreenImage.Height = Surface.Height = _image.PixelHeight * _scale;
        // Only a region with positive size is shown initially, converted from pixels to display
        // coordinates.
        if (current.Width > 0 && current.Height > 0) Draw(new Point(current.Left * _scale, current.Top * _scale), new Point((current.Left + current.Width) * _scale, (current.Top + current.Height) * _scale));
        UpdateSize();
        KeyDown += Key;
    }
    private void Down(object sender, MouseButtonEventArgs e) { _start = e.GetPosition(Surface); Surface.CaptureMouse(); SelectionRect.Visibility = Visibility.Visible; }
    private void Move(object sender, MouseEventArgs e) { if (_start != null && e.LeftButton == MouseButtonState.Pressed) Draw(_start.Value, e.GetPosition(Surface)); }
    /// <summary>
    /// Ignores a release with no preceding press on the surface.
    /// </summary>
    private void Up(object sender, MouseButtonEventArgs e) { if (_start == null) return; Draw(_start.Value, e.GetPosition(Surface)); _start = null; Surface.ReleaseMouseCapture(); }
    private void Draw(Point a, Point b)
    {
        // Dividing by _scale returns to pixel units; floor on the low edge and ceiling on the high
        // edge snap outward so partly covered pixels are included. At scale 5, a drag from 12 to
        // 27 gives left 2 and right 6, so the width is 4.
        var left = Math.Clamp((int)Math.Floor(Math.Min(a.X, b.X) / _scale), 0, _image.PixelWidth - 1);
        var top = Math.Clamp((int)Math.Floor(Math.Min(a.Y, b.Y) / _scale), 0, _image.PixelHeight - 1);
        // The lower clamp bound of left + 1 keeps width and height at least one pixel, even for a
        // click without dragging.
        var right = Math.Clamp((int)Math.Ceiling(Math.Max(a.X, b.X) / _scale), left + 1, _image.PixelWidth);
        var bottom = Math.Clamp((int)Math.Ceiling(Math.Max(a.Y, b.Y) / _scale), top + 1, _image.PixelHeight);
        _selection = new() { Left = left, Top = top, Width = right - left, Height = bottom - top };
        SelectionRect.Visibility = Visibility.Visible;
        Canvas.SetLeft(SelectionRect, left * _scale); Canvas.SetTop(SelectionRect, top * _scale);
        SelectionRect.Width = (right - left) * _scale; SelectionRect.Height = (bottom - top) * _scale;
        UpdateSize();
    }
    /// <summary>
    /// Acceptance requires at least 3 pixels in both directions, and the size label is empty until
    /// something is drawn.
    /// </summary>
    private void UpdateSize() { UseSelectionButton.IsEnabled = _selection is { Width: >= 3, Height: >= 3 }; SelectionSize.Text = _selection is { } s ? $"{s.Width} × {s.Height} px" : ""; }
    private void Accept_Click(object sender, RoutedEventArgs e) => Accept();
    /// <summary>
    /// This guard also covers the Enter key, so a too-small selection cannot close the dialog.
    /// </summary>
    private void Accept() { if (!UseSelectionButton.IsEnabled) return; Result = _selection; DialogResult = true; }
    private void Key(object sender, KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; DialogResult = false; } else if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; Accept(); } }
}
