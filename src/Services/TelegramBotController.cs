using GameMonitor.Models;

namespace GameMonitor.Services;

/// <summary>
/// Answers what the bot receives: menu buttons through UiReceived and text commands through
/// TextUiReceived. The service awaits only the last subscriber of each, so this is the only one,
/// and the service's events keep it alive.
/// </summary>
internal sealed class TelegramBotController
{
    private readonly TelegramService _telegram;
    private readonly MonitorEngine _engine;
    private readonly Func<AppConfig> _config;
    private readonly Func<IReadOnlyList<HistoryItem>> _history;
    private readonly Func<Guid> _pauseScope;
    private readonly LogService _log;
    private readonly Win32WindowService _windows;
    private readonly ScreenCaptureService _capture;
    private readonly ScreenshotAttachmentStore _attachments;
    private readonly ProcessResourceSampler _sampler = new();

    /// <param name="history">A snapshot of the history, taken where the history may be read.</param>
    /// <param name="pauseScope">The profile that "pause all" covers; Guid.Empty covers every enabled profile.</param>
    internal TelegramBotController(TelegramService telegram, MonitorEngine engine, Func<AppConfig> config,
        Func<IReadOnlyList<HistoryItem>> history, Func<Guid> pauseScope, LogService log,
        Win32WindowService windows, ScreenCaptureService capture, ScreenshotAttachmentStore attachments)
    {
        _telegram = telegram; _engine = engine; _config = config; _history = history; _pauseScope = pauseScope;
        _log = log; _windows = windows; _capture = capture; _attachments = attachments;
        telegram.UiReceived += (click, ct) => AnswerAsync(click.Target, click.Ticket, null, ct);
        telegram.TextUiReceived += OnTextAsync;
    }

    private async Task OnTextAsync(string text, TelegramMenuTicket ticket, CancellationToken ct)
    {
        if (TelegramCommandText.RestoresKeyboard(text))
            await _telegram.SendLocalizedMessageAsync(LocalizationService.T("Выберите раздел:"), ticket.Generation, ct, restoreKeyboard: true);
        var action = TelegramCommandText.TextAction(text);
        await AnswerAsync(new(action == TelegramUiAction.None ? TelegramUiAction.Home : action), ticket,
            action == TelegramUiAction.None ? LocalizationService.T("Команда не распознана. Используйте кнопки меню.") : null, ct);
    }

    /// <summary>
    /// Performs the action, then publishes the view that follows it. Actions the renderer never
    /// draws (DisplayMode, Game, the notification sounds) fall to its default view, the main menu.
    /// </summary>
    private async Task AnswerAsync(TelegramUiTarget target, TelegramMenuTicket ticket, string? feedback, CancellationToken ct)
    {
        var config = _config();
        bool english = LocalizationService.NormalizeLanguage(config.Ui.Language) == LocalizationService.English;
        TelegramUiView? view = null;
        switch (target.Action)
        {
            case TelegramUiAction.DesktopShot or TelegramUiAction.CharacterShot:
                await ScreenshotAsync(config, target, ticket.Generation, ct);
                return;
            case TelegramUiAction.Home:
                // Home comes with sequence 0, also from a notification's Status button, so it opens
                // a new menu message below.
                ticket = _telegram.BeginMenu(ticket.Generation, newMessage: true);
                break;
            case TelegramUiAction.Start:
                await _engine.StartAsync(ct);
                (target, feedback) = (new(TelegramUiAction.Controls), LocalizationService.F("Мониторинг запущен."));
                break;
            case TelegramUiAction.Stop:
                await _engine.StopAsync();
                (target, feedback) = (new(TelegramUiAction.Controls), LocalizationService.F("Мониторинг остановлен."));
                break;
            case TelegramUiAction.Check:
                await _engine.CheckNowAsync(ct);
                (target, feedback) = (new(TelegramUiAction.Controls), LocalizationService.T("🔄 Проверка выполнена."));
                break;
            case TelegramUiAction.Pause or TelegramUiAction.Resume:
                if (Find(config, target.Character) is { } found)
                    _engine.SetCharacterPaused(found.Id, target.Action == TelegramUiAction.Pause);
                target = target with { Action = TelegramUiAction.Character };
                break;
            case TelegramUiAction.PauseAll or TelegramUiAction.ResumeAll:
                // The button carries the scope it was drawn with.
                foreach (var (profile, character) in Enabled(config))
                    if (target.Character == Guid.Empty || Id(profile.Id) == target.Character)
                        _engine.SetCharacterPaused(character.Id, target.Action == TelegramUiAction.PauseAll);
                target = new(TelegramUiAction.Controls);
                break;
            case TelegramUiAction.SetNotifications:
                _telegram.SetNotificationPause(target.Page, ticket.Generation);
                target = new(TelegramUiAction.Notifications);
                break;
            case TelegramUiAction.Events:
                view = TelegramUiRenderer.RecentEvents(_history(), english);
                break;
            case TelegramUiAction.Diagnostics:
                ProcessResourceSnapshot process;
                lock (_sampler) process = _sampler.Read();
                view = TelegramUiRenderer.Diagnostics(AppVersion.Current, process,
                    MonitoringSnapshot.Capture(config, _engine.IsRunning, _engine.ReadCycleStatistics(), _engine.IsCharacterPaused),
                    _engine.ReadStatusFrame()?.CheckedAt, _telegram.ReadDiagnostics(), _telegram.ReadPerformance(),
                    _telegram.ReadConnection(), english);
                break;
        }
        await _telegram.ShowMenuAsync(ticket, view ?? TelegramUiRenderer.Menu(target, Status(config), english, feedback), ct);
    }

    private TelegramStatusView Status(AppConfig config)
    {
        bool running = _engine.IsRunning;
        var frame = _engine.ReadStatusFrame();
        var scope = _pauseScope();
        var characters = Enabled(config).Select(item => Character(item.Profile, item.Character, running, frame)).ToArray();
        string? profileName = scope == Guid.Empty ? null : config.Profiles.FirstOrDefault(profile => Id(profile.Id) == scope)?.Name;
        return new(running, frame?.CheckedAt, characters, scope, profileName, _telegram.ReadNotificationState());
    }

    /// <summary>
    /// Paused and Stopped come first; then the last cycle's reading: Missing without the window,
    /// Alarm or Active with fresh values, Stale when only an earlier cycle had values.
    /// </summary>
    private TelegramCharacterView Character(GameProfile profile, GameCharacter character, bool running, MonitorStatusFrame? frame)
    {
        CharacterMonitorStatus? status = _engine.CurrentCheck(character.Id) is { } check ? frame?.For(character.Id, check) : null;
        var indicators = character.Indicators.Select(indicator =>
        {
            var reading = status?.Indicators.GetValueOrDefault(indicator.Id) ?? default;
            return new TelegramIndicatorView(indicator.Name,
                indicator.Type.Equals("color_trigger", StringComparison.OrdinalIgnoreCase), indicator.Enabled,
                reading.Value, reading.Alarm, ImageTriggerValidation.IsImage(indicator));
        }).ToArray();
        var state = _engine.IsCharacterPaused(character.Id) ? TelegramCharacterState.Paused
            : !running ? TelegramCharacterState.Stopped
            : status is null ? TelegramCharacterState.Unknown
            : status.WindowFound == false ? TelegramCharacterState.Missing
            : indicators.Any(indicator => indicator.Alarm) ? TelegramCharacterState.Alarm
            : indicators.Any(indicator => indicator.Value is not null) ? TelegramCharacterState.Active
            : status.LastSuccessful is not null ? TelegramCharacterState.Stale
            : TelegramCharacterState.Unknown;
        return new(Id(character.Id), character.Nickname, profile.Name, state, status?.LastSuccessful, status?.WindowFound, indicators);
    }

    /// <summary>
    /// Captures the virtual screen or the character's game window and queues it as a manual
    /// message, which a notification pause does not hold back. Needs Windows.
    /// </summary>
    private async Task ScreenshotAsync(AppConfig config, TelegramUiTarget target, long generation, CancellationToken ct)
    {
        string? failure = null;
        try
        {
            CapturedFrame? frame = null;
            var character = target.Action == TelegramUiAction.CharacterShot ? Find(config, target.Character) : null;
            if (target.Action == TelegramUiAction.DesktopShot) frame = _capture.CaptureFrame(_capture.VirtualScreen);
            else if (character is not null && _windows.FindWindow(_engine.CopyWindowBinding(character)) is { } window)
                frame = _capture.CaptureWindow(window, window.ClientRect, _windows).Frame;
            if (frame is null)
                failure = LocalizationService.T(character is null && target.Action == TelegramUiAction.CharacterShot
                    ? "Не удалось определить персонажа." : "Игровое окно не найдено.");
            else
            {
                using (frame)
                using (var attachment = _capture.SaveAttachment(frame, _attachments))
                    _telegram.Enqueue(new MonitorEvent
                    {
                        Title = character is null ? LocalizationService.T("📸 Скриншот") : LocalizationService.T("📷 Скриншот: ") + character.Nickname,
                        Nickname = character?.Nickname,
                        Attachment = attachment,
                        ManualTelegram = true,
                    }, generation);
            }
        }
        catch (Exception ex)
        {
            failure = ScreenCaptureService.ScreenshotError(ex);
            _log.Write(failure);
        }
        if (failure is not null) await _telegram.SendLocalizedMessageAsync(failure, generation, ct);
    }

    private static IEnumerable<(GameProfile Profile, GameCharacter Character)> Enabled(AppConfig config)
        => config.Profiles.Where(profile => profile.Enabled)
            .SelectMany(profile => profile.Windows.Where(character => character.Enabled).Select(character => (profile, character)));

    private static GameCharacter? Find(AppConfig config, Guid id)
        => Enabled(config).Select(item => item.Character).FirstOrDefault(character => Id(character.Id) == id);

    /// <summary>A non-GUID id becomes Guid.Empty, which the bot cannot address.</summary>
    private static Guid Id(string id) => Guid.TryParse(id, out var guid) ? guid : Guid.Empty;
}
