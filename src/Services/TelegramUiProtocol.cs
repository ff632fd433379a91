using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GameMonitor.Services;

/// <summary>
/// Expected chat generation plus per-message action sequence and message identity.
/// </summary>
internal readonly record struct TelegramMenuTicket(
    long Generation,
    long Sequence,
    bool NewMessage = false,
    long ExpectedMessage = 0);

internal readonly record struct TelegramUiClick(
    TelegramUiTarget Target,
    TelegramMenuTicket Ticket);

/// <summary>
/// Inline navigation/action descriptor. Callback data contains a session
/// nonce, a hex revision, the TelegramUiAction as one character, a hex page
/// and, for character actions, the character id.
/// </summary>
internal sealed record TelegramUiButton(string Text, TelegramUiTarget Target);

/// <summary>
/// One rendered fullscreen view: body text plus callback rows.
/// </summary>
internal sealed record TelegramUiView(string Text, TelegramUiButton[][] Buttons);

internal static class TelegramUiProtocol
{
    /// <summary>
    /// Six random bytes give a 12-character hex nonce. Callbacks from a previous session fail the
    /// nonce check in TryDecode.
    /// </summary>
    internal static string Nonce() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(6));

    /// <summary>
    /// Worst case is 3 + 12 + 1 + 8 + 1 + 1 + 1 + 4 + 1 + 32 = 64 characters, exactly the length
    /// TryDecode accepts. Longer nonces or ids would overflow it. An empty character id adds no
    /// sixth part.
    /// </summary>
    internal static string Encode(string nonce, uint revision, TelegramUiTarget target) =>
        FormattableString.Invariant($"gm.{nonce}.{revision:X}.{(char)target.Action}.{target.Page:X}") +
        (target.Character == default ? "" : $".{target.Character:N}");

    internal static bool TryDecode(string? data, string nonce,
        out uint revision, out TelegramUiTarget target)
    {
        revision = 0;
        target = default;
        // The ASCII-only check makes character count equal byte count, so the length bound is also
        // a byte bound.
        if (data is null or { Length: < 10 or > 64 } ||
            data.Any(c => c > 127)) return false;
        var parts = data.Split('.');
        if (parts.Length is < 5 or > 6 || parts[0] != "gm" ||
            parts[1] != nonce ||
            !uint.TryParse(parts[2], NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out revision) ||
            parts[3].Length != 1 || !int.TryParse(parts[4], NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out var page) ||
            page is < 0 or > ushort.MaxValue) return false;
        // Action enum values are character codes, so one character casts directly. IsDefined
        // rejects unknown codes.
        var action = (TelegramUiAction)parts[3][0];
        if (!Enum.IsDefined(action)) return false;
        var id = Guid.Empty;
        bool character = action is TelegramUiAction.Character or TelegramUiAction.Resume or
            TelegramUiAction.Pause or TelegramUiAction.CharacterShot,
            bulk = action is TelegramUiAction.ResumeAll or TelegramUiAction.PauseAll;
        // Character actions need a sixth part. Only character and bulk actions may carry one, and
        // its id must not be empty. SetNotifications allows pages 0 to 6. Other actions need page
        // 0 unless they are listed here: the renderer pages the character and screenshot lists and
        // the character view, whose Pause and Resume keep that page.
        if ((character && parts.Length != 6) ||
            (parts.Length == 6 && (!(character || bulk) ||
                !Guid.TryParseExact(parts[5], "N", out id) || id == default)) ||
            (action == TelegramUiAction.SetNotifications ? page > 6 :
                page != 0 && action is not (TelegramUiAction.Characters or TelegramUiAction.Screenshots or
                    TelegramUiAction.Character or TelegramUiAction.Resume or TelegramUiAction.DisplayMode or
                    TelegramUiAction.Game or TelegramUiAction.NotificationSoundMenu or
                    TelegramUiAction.NotificationSoundSlot or TelegramUiAction.Pause))) return false;
        target = new TelegramUiTarget(action, id, page);
        return true;
    }

    /// <summary>
    /// Persistent chat keypad.
    /// </summary>
    internal static object ReplyKeyboard(bool english) => new
    {
        keyboard = (english ? new[] { new[] { "📊 Status", "👥 Characters" },
                                      new[] { "📷 Screenshots", "⚙️ Controls" },
                                      new[] { "🏠 Main menu" } }
                            : new[] { new[] { "📊 Статус", "👥 Персонажи" },
                                      new[] { "📷 Скриншоты", "⚙️ Управление" },
                                      new[] { "🏠 Главное меню" } })
                .Select(row => row.Select(text => new { text }).ToArray())
                .ToArray(),
        resize_keyboard = true,
        is_persistent = true,
        one_time_keyboard = false,
    };

    /// <summary>
    /// When inactive, every row is dropped and an empty inline keyboard is sent.
    /// </summary>
    internal static object Keyboard(string nonce, uint revision,
        TelegramUiButton[][] rows, bool active = true) => new
    {
        inline_keyboard = active ? rows.Select(row => row.Select(button => new
        {
            text = button.Text,
            callback_data = Encode(nonce, revision, button.Target)
        }).ToArray()).ToArray() : []
    };
}

/// <summary>Categorical runtime indicator summary, independent of image/match payloads.</summary>
internal sealed record TelegramIndicatorView(string Name, bool ColorTrigger, bool Enabled,
    double? Value, bool Alarm, bool ImageTrigger = false);

/// <summary>Per-character display model.</summary>
internal sealed record TelegramCharacterView(Guid Id, string Name, string Profile,
    TelegramCharacterState State, DateTimeOffset? LastSuccessful, bool? WindowFound,
    TelegramIndicatorView[] Indicators);

/// <summary>
/// Each value is the ASCII character that stands for the action in callback data.
/// </summary>
internal enum TelegramUiAction
{
    None = 0,
    Home = 'h',
    Refresh = 'r',
    Characters = 'l',
    Character = 'c',
    Screenshots = 's',
    DesktopShot = 'd',
    CharacterShot = 'x',
    Controls = 'k',
    Start = 'S',
    Stop = 'T',
    Check = 'C',
    Pause = 'p',
    Resume = 'u',
    PauseAll = 'P',
    ResumeAll = 'U',
    Notifications = 'n',
    SetNotifications = 'N',
    Events = 'e',
    Diagnostics = 'g',
    DisplayMode = 'm',
    Game = 'G',
    NotificationSoundMenu = 'o',
    NotificationSoundSlot = 'O',
}

/// <summary>Unknown, the default, means no fresh readings.</summary>
internal enum TelegramCharacterState
{
    Unknown = 0,
    Active,
    Alarm,
    Paused,
    Stopped,
    Missing,
    Stale,
}
