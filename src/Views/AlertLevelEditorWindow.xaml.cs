using System.Globalization;
using System.Windows;
using GameMonitor.Models;
using GameMonitor.Services;

namespace GameMonitor.Views;

/// <summary>
/// Edits one bar level. The fields start from the given level (null adds one), and Result is a
/// new object, so Cancel leaves the caller's level untouched.
/// </summary>
public partial class AlertLevelEditorWindow : Window
{
    public AlertLevel? Result { get; private set; }

    public AlertLevelEditorWindow(AlertLevel? level)
    {
        InitializeComponent();
        LocalizationService.ApplyWindow(this);
        LevelName.Text = level?.Name ?? "";
        LevelEmoji.Text = level?.Emoji ?? "⚠️";
        LevelThreshold.Text = (level?.Threshold ?? 20).ToString();
        LevelPhoto.IsChecked = level?.Photo ?? false;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = LevelName.Text.Trim();
        if (name.Length == 0) { LocalizationService.Show("Введите название.", "Уровень тревоги", image: MessageBoxImage.Information); return; }
        // A comma is read as the decimal point, as in the indicator editor.
        if (!double.TryParse(LevelThreshold.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var threshold)
            || !(threshold >= 0 && threshold <= 100))
        { LocalizationService.Show("Некорректный порог.", "Уровень тревоги", image: MessageBoxImage.Information); return; }
        // Profile export requires an emoji, so a blank one falls back to the default.
        var emoji = LevelEmoji.Text.Trim();
        Result = new AlertLevel { Name = name, Emoji = emoji.Length == 0 ? "⚠️" : emoji, Threshold = threshold, Photo = LevelPhoto.IsChecked == true };
        DialogResult = true;
    }
}
