/*
 * Full-screen overlay spanning the whole virtual desktop, across all monitors, that lets the user
 * click to pick a screen point or press Escape to cancel. A left click stores the cursor position
 * from GetCursorPos and closes with DialogResult true; Escape clears the point and closes with
 * false, so it must be shown with ShowDialog.
 */
using System.Windows;
using System.Windows.Input;
using GameMonitor.Services;

namespace GameMonitor.Views;

public partial class WindowPickerOverlay : Window
{
    internal NativeMethods.POINT? SelectedPoint { get; private set; }

    public WindowPickerOverlay()
    {
        InitializeComponent();
        LocalizationService.ApplyWindow(this);
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        Loaded += (_, _) =>
        {
            Activate();
            Focus();
        };
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Ignores further clicks once a point has been taken.
        if (SelectedPoint is not null)
        {
            return;
        }

        if (!NativeMethods.GetCursorPos(out var point))
        {
            return;
        }

        SelectedPoint = point;
        DialogResult = true;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        SelectedPoint = null;
        DialogResult = false;
    }
}
