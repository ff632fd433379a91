/*
 * Log viewer window that shows a supplied collection and copies the user's selected entries to the
 * clipboard, one per line.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GameMonitor.Services;

namespace GameMonitor.Views
{
    public partial class LogWindow : Window
    {
        public LogWindow(System.Collections.IEnumerable source)
        {
            InitializeComponent();
            LocalizationService.ApplyWindow(this);
            DataContext = source;
        }

        private void Copy_Click(object s, RoutedEventArgs e)
        {
            // Null items become empty lines, so line positions still match the selection.
            var lines = string.Join(Environment.NewLine,
                LogList.SelectedItems.Cast<object>().Select(x => x?.ToString() ?? ""));
            // An empty or all-blank selection leaves the clipboard unchanged.
            if (!string.IsNullOrWhiteSpace(lines))
                Clipboard.SetText(lines);
        }

        private void SelectAll_Click(object s, RoutedEventArgs e)
            => LogList.SelectAll();
    }
}
