/*
 * Shows the history items bound from the given source and lets the user open the archived alarm
 * screenshot of the selected item. The button appears only when the item's archived name matches
 * an exact pattern. Opening checks the name again and refuses reparse points or directories before
 * handing the path to the shell.
 */
namespace GameMonitor.Views;

using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

using Models;

using Services;

public partial class HistoryWindow : Window
{
    private static string? ArchiveName(object? selection)
    {
        // The name must be image_alarm_ plus a 32-hex-digit GUID plus .jpg, which is 12 + 32 + 4 =
        // 48 characters; that leaves no room for separators, so the name cannot point outside the
        // screenshot directory.
        if (selection is HistoryItem { ArchivedScreenshot: { } name } &&
            name.Length == "image_alarm_".Length + 32 + ".jpg".Length &&
            name.StartsWith("image_alarm_", StringComparison.Ordinal) &&
            name.EndsWith(".jpg", StringComparison.Ordinal) &&
            Guid.TryParseExact(name.AsSpan("image_alarm_".Length, 32), "N", out _))
        {
            return name;
        }
        return null;
    }

    private void EventsList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        OpenScreenshot.Visibility = ArchiveName(EventsList.SelectedItem) is null
            ? Visibility.Collapsed
            : Visibility.Visible;

    private void OpenScreenshot_Click(object sender, RoutedEventArgs e)
    {
        string? name = ArchiveName(EventsList.SelectedItem);
        if (name is null)
        {
            return;
        }

        try
        {
            string directory = AppPaths.ScreenshotDirectory;
            string path = Path.Combine(directory, name);
            FileAttributes directoryAttributes = File.GetAttributes(directory);
            FileAttributes fileAttributes = File.GetAttributes(path);
            if ((directoryAttributes & FileAttributes.ReparsePoint) != 0 ||
                (fileAttributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            {
                // A refused path takes the same error path as a missing file.
                throw new IOException();
            }
            // The returned Process only wraps the launched handle, so it is disposed at once.
            using var _ = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
        {
            MessageBox.Show(this, LocalizationService.T("Сохранённый снимок недоступен."), Title);
        }
    }

    public HistoryWindow(IEnumerable source)
    {
        InitializeComponent();
        LocalizationService.ApplyWindow(this);
        DataContext = source;
    }
}
