/*
 * Builds the Russian or English text and inline button layouts for the Telegram screens: the menu
 * views, the recent-event list, the diagnostics page and alert notifications. Menu switches on the
 * target action and appends lines to one StringBuilder and button rows to one list. Its local
 * Pages helper writes into the same two collections, so where it is called decides where the page
 * line and the pager row appear. Each button carries an action, an optional Guid and an integer
 * that is either a page index or a notification option. Shared helpers (Label, Limit, Percent,
 * Bar, Time, State) keep formatting and length caps the same on every screen.
 */
using System.Globalization;
using System.Text;
using GameMonitor.Models;

namespace GameMonitor.Services;

internal static class TelegramUiRenderer
{
    /// <summary>
    /// Number of items per page, for both the character list and a character's indicator list;
    /// Page, Pages and the Skip/Take calls all depend on it.
    /// </summary>
    private const int PageSize = 6;
    /// <summary>
    /// Returns en when english is true and ru otherwise; most user-visible strings in this class go
    /// through it or through a local wrapper around it.
    /// </summary>
    internal static string Word(bool english, string ru, string en) => english ? en : ru;

    /// <summary>
    /// Builds one menu screen for the requested action from a status snapshot; unknown or home
    /// actions fall to the default branch, the summary screen. Optional feedback text is placed
    /// above the screen content.
    /// </summary>
    internal static TelegramUiView Menu(TelegramUiTarget target, TelegramStatusView status, bool english, string? feedback = null)
    {
        var text = new StringBuilder();
        var rows  = new List<TelegramUiButton[]>();
        // Feedback comes first and is followed by a blank line, so it stands apart from the
        // screen's header.
        if (!string.IsNullOrWhiteSpace(feedback)) _ = text.AppendLine(feedback).AppendLine();
        // Shorthand for a button whose callback holds an action, a character or scope Guid
        // (default when unused) and an integer that is a page or an option number.
        static TelegramUiButton b(string label, TelegramUiAction action, Guid id = default, int page = 0)
            => new(label, new(action, id, page));
        // Local overload that captures english, so the calls below need only the two strings.
        string Word(string ru, string en) => TelegramUiRenderer.Word(english, ru, en);
        TelegramUiButton Home() => b(Word("⌂ Главное меню", "⌂ Main menu"), TelegramUiAction.Home);
        // Adds a "Page x/y" line to the text and a pager row to rows, but only when there are at
        // least two pages. The caller's position decides layout: a row added after this one sits
        // below the pager.
        void Pages(TelegramUiAction action, Guid character, int page, int count)
        {
            // Pages are rounded up: count 13 gives ceil(13/6) = 3 pages, and count 0 still counts
            // as one page so that no pager is shown.
            int pageCount = Math.Max(1, (int)Math.Ceiling(count / (double)PageSize));
            if (pageCount < 2) return;
            _ = text.AppendLine($"{Word("Страница", "Page")}: {page + 1}/{pageCount}");
            var pager = new List<TelegramUiButton>(2);
            if (page > 0) pager.Add(b(Word("‹ Назад", "‹ Previous"), action, character, page - 1));
            // A Next button is added only while another page exists and the current page is below
            // ushort.MaxValue; Previous is added only after page 0, so page 0 of 1 produces no row
            // at all.
            if (page + 1 < pageCount && page < ushort.MaxValue) pager.Add(b(Word("Далее ›", "Next ›"), action, character, page + 1));
            if (pager.Count != 0) rows.Add(pager.ToArray());
        }

        switch (target.Action)
        {
            case TelegramUiAction.Characters:
            case TelegramUiAction.Screenshots:
                // Both actions share the listing and differ only in the header, the extra desktop
                // button and the action each character button triggers.
                bool screenshots = target.Action == TelegramUiAction.Screenshots;
                _ = text.AppendLine(screenshots ? Word("📷 Скриншоты", "📷 Screenshots") : Word("👥 Персонажи", "👥 Characters"));
                // The desktop screenshot button is added before any character rows, so it stays at
                // the top of the screenshots list.
                if (screenshots) rows.Add([b(Word("🖥 Весь рабочий стол", "🖥 Entire desktop"), TelegramUiAction.DesktopShot)]);
                // Clamps the requested page to the current list length, so a page index left over
                // from a longer list still shows the last page rather than an empty one.
                int page = Page(target.Page, status.Characters.Length);
                foreach (var item in status.Characters.Skip(page * PageSize).Take(PageSize))
                {
                    _ = text.AppendLine($"{Icon(item.State)} {Label(item.Name, 56)} · {Label(item.Profile, 36)} · {State(item.State, english)}");
                    string buttonText = Label($"{item.Name} · {item.Profile}", 42);
                    // When two or more characters share a name, the button also gets the first 8
                    // hex digits of the Id, so the entries can be told apart, e.g. "Name · Profile
                    // · 3f2a9c01".
                    if (status.Characters.Count(other => other.Name == item.Name) > 1)
                        buttonText += " · " + item.Id.ToString("N")[..8];
                    rows.Add([b(Icon(item.State) + " " + buttonText, screenshots ? TelegramUiAction.CharacterShot : TelegramUiAction.Character, item.Id)]);
                }
                // Called after the character rows, so the pager appears below the list and above
                // the Home row added next.
                Pages(target.Action, default, page, status.Characters.Length);
                if (status.Characters.Length == 0) _ = text.AppendLine(Word("Нет включённых персонажей.", "No enabled characters."));
                rows.Add([Home()]);
                break;
            case TelegramUiAction.Character:
                // Looks the character up again in the current snapshot; a button from an older
                // message may point to a character that is no longer listed.
                var character = status.Characters.FirstOrDefault(item => item.Id == target.Character);
                if (character is null)
                {
                    _ = text.AppendLine(Word("Персонаж недоступен. Выберите его в списке.", "This character is unavailable. Choose one from the list."));
                    rows.Add([b(Word("← Персонажи", "← Characters"), TelegramUiAction.Characters), Home()]);
                    break;
                }
                _ = text.AppendLine($"{Icon(character.State)} {Label(character.Name, 84)}");
                _ = text.AppendLine($"{Word("Профиль", "Profile")}: {Label(character.Profile, 60)}");
                _ = text.AppendLine(State(character.State, english));
                // WindowFound is compared with true, so a null value counts as not found. The
                // Missing state is left out because its State line already says the window is
                // unavailable.
                if (character.WindowFound == true) _ = text.AppendLine(Word("Окно найдено", "Window found"));
                else if (character.State != TelegramCharacterState.Missing) _ = text.AppendLine(Word("Доступность окна не подтверждена", "Window availability is unconfirmed"));
                _ = text.AppendLine($"{Word("Последний успешный замер", "Last successful reading")}: {Time(character.LastSuccessful)}").AppendLine();
                // The indicator page is clamped on its own, separately from the character list
                // page.
                int indicatorPage = Page(target.Page, character.Indicators.Length);
                foreach (var indicator in character.Indicators.Skip(indicatorPage * PageSize).Take(PageSize))
                {
                    _ = text.AppendLine(Indicator(indicator, english));
                    // The progress bar is drawn only for plain numeric indicators that have a
                    // value; colour and image triggers show just their text line.
                    if (!indicator.ColorTrigger && !indicator.ImageTrigger && indicator.Value is { } value) _ = text.AppendLine(Bar(value));
                }
                if (character.Indicators.Length == 0) _ = text.AppendLine(Word("Нет индикаторов.", "No indicators."));
                // Passes the character Id so that pager buttons reopen this same character on the
                // new page.
                Pages(TelegramUiAction.Character, character.Id, indicatorPage, character.Indicators.Length);
                // Refresh, Pause and Resume carry indicatorPage, so the screen shown after them
                // stays on the current indicator page.
                rows.Add([
                    b(Word("📷 Скриншот окна", "📷 Window screenshot"), TelegramUiAction.CharacterShot, character.Id),
                    b(Word("🔄 Обновить", "🔄 Refresh"), TelegramUiAction.Character, character.Id, indicatorPage)]);
                // Only one of Pause or Resume is offered, chosen by whether the character is
                // currently Paused.
                rows.Add([character.State == TelegramCharacterState.Paused
                    ? b(Word("▶ Возобновить", "▶ Resume"), TelegramUiAction.Resume, character.Id, indicatorPage)
                    : b(Word("⏸ Пауза", "⏸ Pause"), TelegramUiAction.Pause, character.Id, indicatorPage)]);
                rows.Add([b(Word("← Персонажи", "← Characters"), TelegramUiAction.Characters), Home()]);
                break;
            case TelegramUiAction.Controls:
                _ = text.AppendLine(Word("⚙ Управление мониторингом", "⚙ Monitoring controls"));
                _ = text.AppendLine(MonitorState(status.Running, english));
                // Guid.Empty as pause scope means all enabled profiles; any other scope is shown
                // by its profile name.
                _ = text.AppendLine(Word("Область массовой паузы", "Bulk pause scope") + ": "
                    + (status.PauseScope == Guid.Empty ? Word("Все включённые профили", "All enabled profiles") : Label(status.ProfileName, 60)));
                _ = text.AppendLine(NotificationState(status.Notifications, english));
                rows.Add([status.Running ? b(Word("■ Остановить", "■ Stop"), TelegramUiAction.Stop) : b(Word("▶ Запустить", "▶ Start"), TelegramUiAction.Start)]);
                // Both bulk buttons pass the pause scope as their Guid, so the action applies to
                // the same scope shown above.
                rows.Add([b(Word("⏸ Пауза всех", "⏸ Pause all"), TelegramUiAction.PauseAll, status.PauseScope), b(Word("▶ Возобновить всех", "▶ Resume all"), TelegramUiAction.ResumeAll, status.PauseScope)]);
                rows.Add([b(Word("🔔 Уведомления", "🔔 Notifications"), TelegramUiAction.Notifications)]);
                rows.Add([b(Word("Последние события", "Recent events"), TelegramUiAction.Events), b(Word("Диагностика", "Diagnostics"), TelegramUiAction.Diagnostics)]);
                rows.Add([b(Word("🔄 Проверить сейчас", "🔄 Check now"), TelegramUiAction.Check), Home()]);
                break;
            case TelegramUiAction.Notifications:
                _ = text.AppendLine(NotificationState(status.Notifications, english));
                // The option number travels in the page field of the callback; option 0 (added
                // below) turns notifications back on, and 1 to 6 are the mute choices.
                rows.Add([b(NotificationOption(1, english), TelegramUiAction.SetNotifications, default, 1), b(NotificationOption(2, english), TelegramUiAction.SetNotifications, default, 2)]);
                rows.Add([b(NotificationOption(3, english), TelegramUiAction.SetNotifications, default, 3), b(NotificationOption(4, english), TelegramUiAction.SetNotifications, default, 4), b(NotificationOption(5, english), TelegramUiAction.SetNotifications, default, 5)]);
                rows.Add([b(NotificationOption(6, english), TelegramUiAction.SetNotifications, default, 6)]);
                rows.Add([b(NotificationOption(0, english), TelegramUiAction.SetNotifications, default, 0), b(Word("← Управление", "← Controls"), TelegramUiAction.Controls)]);
                break;
            default:
                // Summary screen: shows at most the first 4 characters, with up to 3 enabled
                // indicators that have values each, in compact form.
                _ = text.AppendLine("🎮 Game Monitor").AppendLine(MonitorState(status.Running, english)).AppendLine();
                foreach (var item in status.Characters.Take(4))
                {
                    _ = text.AppendLine($"{Icon(item.State)} {Label(item.Name, 52)} · {Label(item.Profile, 36)} · {State(item.State, english)}");
                    var values = item.Indicators.Where(i => i.Enabled && i.Value is not null).Take(3).ToArray();
                    if (values.Length != 0)
                    {
                        // The "Last reading" prefix is added only when the character's state is
                        // the enum's default value.
                        if (item.State == default) _ = text.Append(Word("Последний замер", "Last reading")).Append(": ");
                        _ = text.AppendLine(string.Join(" · ", values.Select(i => Indicator(i, english, true))));
                    }
                }
                if (status.Characters.Length > 4) _ = text.AppendLine($"{Word("Ещё персонажей", "More characters")}: {status.Characters.Length - 4}");
                // Characters in Alarm count as active along with Active ones, e.g. 2 Active and 1
                // Alarm out of 5 shows "Active: 3/5".
                int active = status.Characters.Count(item => item.State is TelegramCharacterState.Alarm or TelegramCharacterState.Active);
                _ = text.AppendLine().AppendLine($"{Word("Активны", "Active")}: {active}/{status.Characters.Length}");
                _ = text.AppendLine($"{Word("Последняя проверка", "Last check")}: {Time(status.LastCheck)}");
                // The notification line is skipped when sending is neither enabled nor muted.
                if (status.Notifications.Enabled || status.Notifications.Muted) _ = text.AppendLine(NotificationState(status.Notifications, english));
                rows.Add([b(Word("🔄 Обновить", "🔄 Refresh"), TelegramUiAction.Refresh), b(Word("👥 Персонажи", "👥 Characters"), TelegramUiAction.Characters)]);
                rows.Add([b(Word("📷 Скриншоты", "📷 Screenshots"), TelegramUiAction.Screenshots), b(Word("⚙ Управление", "⚙ Controls"), TelegramUiAction.Controls)]);
                break;
        }
        // Trailing blank lines are trimmed before capping the text at 4096 characters, Telegram's
        // limit for message text.
        return new(Limit(text.ToString().TrimEnd(), 4096), rows.ToArray());
    }

    /// <summary>
    /// Returns the button label for a notification option. The minute count comes from
    /// TelegramService.NotificationMinutes and is used only by the hour and minute branches. Option
    /// 3 always reads "1 hour"; options 4 and 5 show minutes/60 hours, with the Russian plural
    /// "часа" for 4 and "часов" for 5; options 1, 2 and any other unmatched number show raw
    /// minutes.
    /// </summary>
    internal static string NotificationOption(int option, bool english)
    {
        int minutes = TelegramService.NotificationMinutes(option);
        return option switch
        {
            0 => Word(english, "Включить уведомления", "Enable notifications"),
            6 => Word(english, "До включения вручную", "Until manually enabled"),
            3 => Word(english, "1 час", "1 hour"),
            4 or 5 => Word(english, $"{minutes / 60} {(option == 4 ? "часа" : "часов")}", $"{minutes / 60} hours"),
            _ => Word(english, $"{minutes} минут", $"{minutes} minutes"),
        };
    }

    /// <summary>
    /// Muted takes precedence over Enabled. A muted state shows the remaining time or "until
    /// manually enabled"; otherwise the text tells whether sending is enabled at all.
    /// </summary>
    private static string NotificationState(TelegramNotificationState state, bool english)
    {
        if (state.Muted)
        {
            // Remaining time is rounded up to whole minutes, so 90 seconds (1.5 minutes) shows as
            // "2 min left".
            string remaining = state.Remaining is { } value
                ? $"{Math.Ceiling(value.TotalMinutes):0} {Word(english, "мин. осталось", "min left")}"
                : Word(english, "до включения вручную", "until manually enabled");
            return Word(english, "Автоматические уведомления на паузе", "Automatic notifications paused") + " · " + remaining;
        }
        return state.Enabled
            ? Word(english, "Автоматические уведомления включены", "Automatic notifications enabled")
            : Word(english, "Отправка Telegram недоступна", "Telegram sending unavailable");
    }

    /// <summary>
    /// Lists up to the last 10 history entries, newest first, taking the last element of the list
    /// as the newest, each as time, character, title and an optional percentage.
    /// </summary>
    internal static TelegramUiView RecentEvents(IReadOnlyList<HistoryItem> history, bool english)
    {
        var text = new StringBuilder(Word(english, "Последние события", "Recent events"));
        // Walks from the end down to Count-10, or to 0 for short lists: with 25 entries it shows
        // indices 24 down to 15.
        for (int index = history.Count - 1; index >= Math.Max(0, history.Count - 10); index--)
        {
            var item = history[index];
            // A nickname that is null or contains '/', '\\' or ':' is shown as "—" rather than
            // printed.
            string character = item.Nickname is var name && name is not null && !name.Contains('/') && !name.Contains('\\') && !name.Contains(':')
                ? Label(name, 56) : "—";
            // Known EventKind strings get fixed titles; for other kinds the title is chosen by the
            // emoji at the start of the stored Title, with a generic fallback.
            string title = item.EventKind switch
            {
                "BarAlarm" => Word(english, "Тревога BAR", "BAR alert"),
                "BarRecovery" => Word(english, "BAR восстановлен", "BAR recovered"),
                "ImageAlarm" => Word(english, "Изображение обнаружено", "Image detected"),
                "ImageDisappearance" => ImageTitle(TelegramNoticeKind.ImageDisappearance, english),
                "ImageAbsence" => ImageTitle(TelegramNoticeKind.ImageAbsence, english),
                "ImagePresenceRepeat" => ImageTitle(TelegramNoticeKind.ImagePresenceRepeat, english),
                "ImageAbsenceRepeat" => ImageTitle(TelegramNoticeKind.ImageAbsenceRepeat, english),
                "ColorAlarm" => Word(english, "Цветовой триггер", "Color trigger"),
                "ColorRecovery" => Word(english, "Цветовой триггер сброшен", "Color trigger cleared"),
                "CaptureLost" => Word(english, "Захват недоступен", "Capture unavailable"),
                "CaptureRestored" => Word(english, "Захват восстановлен", "Capture restored"),
                _ when item.Title.StartsWith("🚨", StringComparison.Ordinal) => Word(english, "Тревога", "Alarm"),
                _ when item.Title.StartsWith("🎨", StringComparison.Ordinal) => Word(english, "Цветовой триггер", "Color trigger"),
                _ when item.Title.StartsWith("🪟", StringComparison.Ordinal) => Word(english, "Состояние окна", "Window availability"),
                _ when item.Title.StartsWith("📸", StringComparison.Ordinal) => Word(english, "Скриншот", "Screenshot"),
                _ => Word(english, "Событие мониторинга", "Monitoring event"),
            };
            // Each entry starts with a line break, so the header line stays first and the text has
            // no trailing newline.
            _ = text.AppendLine().Append($"{item.Time:HH:mm:ss} · {character} · {title}");
            // The value is appended only when it lies between 0 and 100; null and values outside
            // that range are left out.
            if (item.IndicatorValue is >= 0 and <= 100) _ = text.Append(" · ").Append(Percent(item.IndicatorValue.Value, english));
        }
        // With no history, the header is followed by a single "No events yet" line.
        if (history.Count == 0) _ = text.AppendLine().Append(Word(english, "История пуста.", "No events yet."));
        return new(text.ToString(), SectionButtons(TelegramUiAction.Events, english));
    }

    /// <summary>
    /// One row: a Refresh button that repeats the given section's action, plus a way back to
    /// Controls.
    /// </summary>
    private static TelegramUiButton[][] SectionButtons(TelegramUiAction refresh, bool english)
        => [[new(Word(english, "🔄 Обновить", "🔄 Refresh"), new(refresh, default, 0)), new(Word(english, "← Управление", "← Controls"), new(TelegramUiAction.Controls, default, 0))]];

    /// <summary>
    /// Builds the diagnostics page from several snapshots; missing values show as "—" rather than
    /// being left out, so the line layout stays the same.
    /// </summary>
    internal static TelegramUiView Diagnostics(string version, ProcessResourceSnapshot process, MonitoringSnapshot monitor,
        DateTimeOffset? checkedAt, TelegramQueueSnapshot telegram, TelegramPerformanceSnapshot performance,
        TelegramConnectionSnapshot connection, bool english)
    {
        string Word(string ru, string en) => TelegramUiRenderer.Word(english, ru, en);
        // Maps the stored route key to a display name; any unlisted key, null included, shows "—".
        string route = connection.LastRoute switch
        {
            "direct" => "Direct", "socks5" => "SOCKS5", "http_proxy" => "HTTP Proxy", "tor" => "Tor", "custom_api" => "Custom API", _ => "—",
        };
        var text = new StringBuilder(Word("Диагностика", "Diagnostics")).AppendLine();
        _ = text.AppendLine($"Game Monitor {version}");
        _ = text.AppendLine($"{Word("Время работы", "Uptime")}: {process.Uptime?.ToString("g") ?? "—"}");
        _ = text.AppendLine(MonitorState(monitor.Running, english));
        _ = text.AppendLine($"{Word("Активные персонажи", "Active characters")}: {monitor.Characters}");
        // The cycle duration is appended only when one is recorded, e.g. 12.34 ms shows as "· 12.3
        // ms".
        _ = text.AppendLine($"{Word("Последний цикл", "Last cycle")}: {Time(checkedAt)}{(monitor.Cycles.LastDuration is { } duration ? $" · {duration.TotalMilliseconds:0.#} {Word("мс", "ms")}" : "")}");
        _ = text.AppendLine($"{Word("Ошибки захвата", "Capture errors")}: {monitor.Cycles.CaptureErrors}");
        _ = text.AppendLine($"CPU: {(process.CpuPercent is {} cpu ? Percent(cpu, english) : "—")}");
        // Working set bytes are divided by 1,048,576 to get MiB: 157,286,400 bytes shows "150.0
        // MiB".
        _ = text.AppendLine($"RAM: {(process.WorkingSet is {} bytes ? $"{bytes / 1_048_576.0:0.0} MiB" : "—")}");
        _ = text.AppendLine($"Telegram sender: {Running(telegram.SenderRunning, english)} · poller: {Running(telegram.PollerRunning, english)}");
        _ = text.AppendLine($"{Word("Последний успешный маршрут", "Last successful route")}: {route}");
        // Pending may be null and then shows "—", while capacity is always printed, e.g. "—/100".
        _ = text.AppendLine($"{Word("Очередь", "Queue")}: {telegram.Pending?.ToString() ?? "—"}/{telegram.Capacity}");
        _ = text.AppendLine($"{Word("Ошибки HTTP", "HTTP failures")}: {connection.Failures} · HTTP 429: {performance.RateLimited}");
        // LastSuccess is converted to local time before the HH:mm:ss formatting; checkedAt above
        // is formatted as given.
        _ = text.Append($"{Word("Последняя успешная операция", "Last successful operation")}: {Time(connection.LastSuccess?.ToLocalTime())}");
        return new(text.ToString(), SectionButtons(TelegramUiAction.Diagnostics, english));
    }

    /// <summary>
    /// Integer division truncates toward zero, so count 0 gives (-1)/6 = 0 and page 0; count 13
    /// allows pages 0 to 2.
    /// </summary>
    private static int Page(int desired, int count) => Math.Clamp(desired, 0, Math.Max(0, (count - 1) / PageSize));
    /// <summary>
    /// Maps a character state to its list icon; states without a case, Stopped and Stale among
    /// them, get the white circle.
    /// </summary>
    private static string Icon(TelegramCharacterState state) => state switch
    {
        TelegramCharacterState.Paused => "⏸",
        TelegramCharacterState.Alarm => "🔴",
        TelegramCharacterState.Active => "🟢",
        TelegramCharacterState.Missing => "⚠\uFE0F",
        _ => "⚪",
    };
    /// <summary>
    /// Every state not listed here, the enum default included, reads "No fresh readings".
    /// </summary>
    private static string State(TelegramCharacterState state, bool en) => state switch
    {
        TelegramCharacterState.Paused => Word(en, "На паузе", "Paused"),
        TelegramCharacterState.Stopped => Word(en, "Мониторинг остановлен", "Monitoring stopped"),
        TelegramCharacterState.Missing => Word(en, "Окно недоступно", "Window unavailable"),
        TelegramCharacterState.Stale => Word(en, "Данные устарели", "Readings are stale"),
        TelegramCharacterState.Alarm => Word(en, "Тревога", "Alarm"),
        TelegramCharacterState.Active => Word(en, "Активен", "Active"),
        _ => Word(en, "Нет свежих данных", "No fresh readings"),
    };
    private static string MonitorState(bool running, bool en) => running
        ? Word(en, "🟢 Мониторинг активен", "🟢 Monitoring active")
        : Word(en, "⚪ Мониторинг остановлен", "⚪ Monitoring stopped");
    /// <summary>
    /// Formats one indicator line. The checks run in order: disabled, then no value, then the value
    /// with its trigger wording. Compact mode, used on the summary screen, cuts names to 25
    /// characters and leaves out the COLOR_TRIGGER tag. Example: an enabled colour trigger in alarm
    /// at 87.5 in English reads "Name · COLOR_TRIGGER: triggered (87.5%)".
    /// </summary>
    private static string Indicator(TelegramIndicatorView item, bool en, bool compact = false)
    {
        string name = Label(item.Name, compact ? 25 : 63);
        string label = item.ColorTrigger && !compact ? $"{name} · COLOR_TRIGGER" : name;
        if (!item.Enabled) return label + ": " + Word(en, "выключен", "disabled");
        if (item.Value is not { } value) return label + ": " + Word(en, "нет данных", "no data");
        string text = Percent(value, en);
        if (item.ImageTrigger) text = Word(en, "сходство", "similarity") + " " + text;
        if (item.ColorTrigger) text = (item.Alarm ? Word(en, "сработал", "triggered") : Word(en, "не сработал", "clear")) + " (" + text + ")";
        return label + ": " + text;
    }

    /// <summary>
    /// Formats an outgoing alert. The cap is 1024 characters when the text is a photo caption and
    /// 4096 otherwise, matching Telegram's limits for captions and messages.
    /// </summary>
    internal static string Notification(MonitorEvent message, bool english, bool caption)
    {
        string T(string ru, string en) => Word(english, ru, en);
        // Without structured details the title and body are sent as they are: only the time when
        // the body is empty, otherwise the body and the full date and time.
        if (message.TelegramDetails is not { } details)
            return Limit(string.IsNullOrEmpty(message.Body)
                ? $"{message.Title}\n🕐 {message.Created:HH:mm:ss}"
                : $"{message.Title}\n\n{message.Body}\n\n🕐 {message.Created:dd.MM.yyyy HH:mm:ss}", caption ? 1024 : 4096);
        if (IsImageNotice(details.Kind))
        {
            // A repeated presence notice is titled as a plain detection; other image kinds keep
            // their own title.
            return Limit($"{ImageTitle(details.Kind == TelegramNoticeKind.ImagePresenceRepeat
                ? TelegramNoticeKind.ImageAlarm : details.Kind, english)}\n\n{ImageAlertBody(details, english)}" +
                $"\n\n🕐 {message.Created:dd.MM.yyyy HH:mm:ss}", caption ? 1024 : 4096);
        }
        // Kinds not listed, ColorRecovery among them, fall to the "colour trigger cleared" title.
        string title = details.Kind switch
        {
            TelegramNoticeKind.BarAlarm => T("🚨 Тревога BAR", "🚨 BAR alert"),
            TelegramNoticeKind.BarRecovery => T("✅ BAR восстановлен", "✅ BAR recovered"),
            TelegramNoticeKind.ColorAlarm => T("⚠\uFE0F Цветовой триггер сработал", "⚠\uFE0F Color trigger activated"),
            TelegramNoticeKind.CaptureLost => T("⚠\uFE0F Захват игрового окна недоступен", "⚠\uFE0F Game window capture unavailable"),
            TelegramNoticeKind.CaptureRestored => T("✅ Захват игрового окна восстановлен", "✅ Game window capture restored"),
            TelegramNoticeKind.AlarmRepeat => T("🔁 Тревога продолжается", "🔁 Alarm still active"),
            _ => T("✅ Цветовой триггер сброшен", "✅ Color trigger cleared"),
        };
        bool colorTrigger = details.Kind is TelegramNoticeKind.ColorAlarm or TelegramNoticeKind.ColorRecovery;
        var text = new StringBuilder(title).AppendLine().AppendLine().AppendLine(
            $"{Label(details.Nickname, 72)} · {Label(details.Profile, 58)}");
        // Capture notices end after the name line and an optional duration, with no indicator,
        // value or timestamp lines.
        if (details.Kind is TelegramNoticeKind.CaptureLost or TelegramNoticeKind.CaptureRestored)
        {
            if (details.UnavailableFor is { } duration)
                _ = text.AppendLine($"{T("Длительность", "Duration")}: {duration:g}");
            return text.ToString().TrimEnd();
        }
        else _ = text.AppendLine($"{T("Индикатор", "Indicator")}: {Label(details.Indicator, 72)}");
        if (colorTrigger) _ = text.AppendLine("COLOR_TRIGGER");
        if (details.Value is { } value) _ = text.AppendLine($"{T("Значение", "Value")}: {Percent(value, english)}");
        if (details.Level is not null) _ = text.AppendLine($"{T("Уровень", "Level")}: {Label(details.Level, 64)}");
        // The comparison text is cut to 4 characters before the threshold percentage, e.g.
        // "Threshold: <= 20%".
        if (details.Threshold is { } threshold) _ = text.AppendLine($"{T("Порог", "Threshold")}: {Label(details.Comparison, 4)} {Percent(threshold, english)}");
        // Colour triggers get no bar, since their value is a match score and not a fill level.
        if (!colorTrigger && details.Value is { } indicator) _ = text.AppendLine().AppendLine(Bar(indicator));
        _ = text.AppendLine().Append($"🕐 {message.Created:HH:mm:ss}");
        return Limit(text.ToString(), caption ? 1024 : 4096);
    }

    /// <summary>
    /// True for the five image-related kinds, which Notification formats through ImageTitle and
    /// ImageAlertBody.
    /// </summary>
    internal static bool IsImageNotice(TelegramNoticeKind kind) => kind is
        TelegramNoticeKind.ImageAlarm or TelegramNoticeKind.ImageDisappearance or TelegramNoticeKind.ImagePresenceRepeat or
        TelegramNoticeKind.ImageAbsence or TelegramNoticeKind.ImageAbsenceRepeat;

    /// <summary>
    /// ImageAlarm and any kind not listed fall to "Image detected".
    /// </summary>
    internal static string ImageTitle(TelegramNoticeKind kind, bool english) => kind switch
    {
        TelegramNoticeKind.ImageDisappearance => Word(english, "▧ Изображение исчезло", "▧ Image disappeared"),
        TelegramNoticeKind.ImageAbsence => Word(english, "▧ Изображение отсутствует", "▧ Image absent"),
        TelegramNoticeKind.ImageAbsenceRepeat => Word(english, "▧ Изображение всё ещё отсутствует", "▧ Image still absent"),
        TelegramNoticeKind.ImagePresenceRepeat => Word(english, "▧ Изображение всё ещё присутствует", "▧ Image still present"),
        _ => Word(english, "▧ Изображение обнаружено", "▧ Image detected"),
    };

    /// <summary>
    /// User-supplied text replaces the default sentence when it is set; otherwise the sentence
    /// depends on the kind: disappearance, absence (first or repeated), or detection for the rest.
    /// </summary>
    internal static string ImageAlertBody(TelegramNotice notice, bool english)
    {
        string body = string.IsNullOrEmpty(notice.UserText) ? notice.Kind == TelegramNoticeKind.ImageDisappearance
            ? Word(english, "Заданное изображение больше не обнаруживается.", "The specified image is no longer detected.")
            : notice.Kind is TelegramNoticeKind.ImageAbsence or TelegramNoticeKind.ImageAbsenceRepeat
                ? Word(english, "Заданное изображение отсутствует.", "The specified image is absent.")
                : Word(english, "🔔 Обнаружен настроенный шаблон.", "🔔 The configured image was detected.") : notice.UserText;
        // A null similarity value is shown as 0%.
        return $"{body}\n{Word(english, "Персонаж", "Character")}: {Label(notice.Nickname, 72)}" +
            $"\n{Word(english, "Индикатор", "Indicator")}: {Label(notice.Indicator, 120)} · IMAGE_TRIGGER" +
            $"\n{Word(english, "Сходство", "Similarity")}: {Percent(notice.Value ?? 0, english)}";
    }
    /// <summary>
    /// Formats with the invariant culture so the time looks the same in both languages; null
    /// becomes "—".
    /// </summary>
    private static string Time(DateTimeOffset? time) => time?.ToString("HH:mm:ss", CultureInfo.InvariantCulture) ?? "—";
    /// <summary>
    /// Formats with at most one decimal in the chosen culture: 87.5 gives "87.5%" in English and
    /// "87,5%" in Russian, and 50 gives "50%".
    /// </summary>
    private static string Percent(double value, bool en) => value.ToString("0.#", CultureInfo.GetCultureInfo(en ? "en-US" : "ru-RU")) + "%";
    private static string Running(bool value, bool en) => value
        ? Word(en, "работает", "running")
        : Word(en, "остановлен", "stopped");
    /// <summary>
    /// Draws a 10-cell bar, one cell per 10 percent. Values are clamped to 0–100, and non-finite
    /// values draw empty.
    /// </summary>
    private static string Bar(double value)
    {
        // Math.Round rounds halves to even: 47 gives 4.7 and 5 cells, while 45 gives 4.5 and 4
        // cells.
        int filled = double.IsFinite(value) ? (int)Math.Round(Math.Clamp(value, 0, 100) / 10.0) : 0;
        return new string('█', filled) + new string('░', 10 - filled);
    }
    /// <summary>
    /// Replaces control and format characters with spaces, trims the result and caps it at max
    /// characters; null becomes an empty string.
    /// </summary>
    internal static string Label(string? value, int max)
        => Limit(string.Concat((value ?? "").Select(c => char.IsControl(c) || char.GetUnicodeCategory(c) is System.Globalization.UnicodeCategory.Format ? ' ' : c)).Trim(), max);
    /// <summary>
    /// Returns text unchanged when it fits; otherwise keeps max-1 characters and adds "…", so the
    /// result is never longer than max. Example: max 5 turns "abcdefg" into "abcd…".
    /// </summary>
    internal static string Limit(string text, int max)
    {
        if (text.Length <= max) return text;
        int end = max - 1;
        // If the cut would leave a high surrogate without its pair, it is dropped too, so the
        // output never ends in half a surrogate pair.
        if (char.IsHighSurrogate(text[end - 1])) end--;
        return text[..end] + "…";
    }
}
