/*
 * Maps Telegram message text, mostly Russian and English button labels, to a processing lane, a UI
 * action, or a keyboard-restore flag. Lane, TextAction and RestoresKeyboard compare whole strings
 * exactly, so text only matches after Normalize has removed emoji variation selectors and
 * non-breaking spaces. IsScreenshot instead matches prefixes. TelegramPerformanceSnapshot is a
 * separate value that bundles counters and tick totals.
 */
namespace GameMonitor.Services;

internal static class TelegramCommandText
{
    /// <summary>
    /// A null input yields an empty string. Removing U+FE0F lets a label sent as "⚙️ Controls"
    /// equal the "⚙ Controls" literal.
    /// </summary>
    internal static string Normalize(string text) =>
        (text ?? "")
        .Replace("\uFE0F", "", StringComparison.Ordinal)
        .Replace('\u00A0', ' ')
        .Trim();

    /// <summary>
    /// Start and stop labels go to State, while screenshot and check labels go to Long. Any other
    /// text, including unknown text, falls to Fast.
    /// </summary>
    internal static TelegramCommandLane Lane(string text) =>
        text switch
        {
            "▶ Запустить" or "▶ Start" or "■ Остановить" or "⏹ Остановить" or "■ Stop" or "⏹ Stop" => TelegramCommandLane.State,
            "📸 Скриншот" or "🔄 Проверить" or "🔄 Check now" or "📸 Screenshot" or "📸 Экран" or "📸 Screen" => TelegramCommandLane.Long,
            _ when IsScreenshot(text) => TelegramCommandLane.Long,
            _ => TelegramCommandLane.Fast
        };

    /// <summary>
    /// Each action accepts several labels, covering both languages and, for Stop, two glyphs. Any
    /// text not listed maps to None.
    /// </summary>
    internal static TelegramUiAction TextAction(string command) => command switch
    {
        "/start" or "☰ Меню" or "☰ Menu" or "⬅ Меню" or "⬅ Menu" or "⬅ Back" or "/menu" or "/status" or "⬅ Назад" or "📊 Статус" or "📊 Status" or "🏠 Главное меню" or "🏠 Main menu" => TelegramUiAction.Home,
        "👥 Персонажи" or "👤 Персонажи" or "⬅ Characters" or "👥 Characters" or "👤 Characters" or "⬅ Персонажи" => TelegramUiAction.Characters,
        "⚙ Управление" or "⚙ Controls" => TelegramUiAction.Controls,
        "📷 Скриншоты" or "📷 Screenshots" => TelegramUiAction.Screenshots,
        "📸 Screen" or "📸 Screenshot" or "📸 Скриншот" or "📸 Экран" => TelegramUiAction.DesktopShot,
        "🔄 Проверить" or "🔄 Check now" => TelegramUiAction.Check,
        "▶ Start" or "▶ Запустить" => TelegramUiAction.Start,
        "■ Stop" or "⏹ Stop" or "■ Остановить" or "⏹ Остановить" => TelegramUiAction.Stop,
        _ => TelegramUiAction.None
    };

    /// <summary>
    /// Only these six commands restore the keyboard; other Home labels such as "📊 Status" do not.
    /// </summary>
    internal static bool RestoresKeyboard(string command) => command is "/start" or "/menu" or "🏠 Главное меню" or "🏠 Main menu" or "☰ Меню" or "☰ Menu";

    /// <summary>
    /// The "📸 " prefix matches any text that starts with that emoji and a space. The "📷" forms need
    /// the colon suffix, so the "📷 Screenshots" menu label does not match.
    /// </summary>
    internal static bool IsScreenshot(string text) =>
        text.StartsWith("📸 ", StringComparison.Ordinal) ||
        text.StartsWith("📷 Скриншот: ", StringComparison.Ordinal) ||
        text.StartsWith("📷 Screenshot: ", StringComparison.Ordinal);
}

/// <summary>
/// Being a readonly record struct, it is copied by value and compares equal field by field.
/// </summary>
internal readonly record struct TelegramPerformanceSnapshot(
    long Commands,
    long Completed,
    long Coalesced,
    long Overloaded,
    long PollRetries,
    long RateLimited,
    long QueueWaitTicks,
    long LongestQueueWaitTicks,
    long HandlerTicks,
    long LongestHandlerTicks,
    long HttpAttempts,
    long HttpTicks);
