/*
 * Drives the Telegram bot end to end: a TelegramService polls a local Bot API server, a
 * TelegramBotController answers texts and button presses, and a MonitorEngine runs over delegates
 * that report one 40 by 20 window per character with a fixed reading of 80. Each test pushes user
 * input into the server and then waits on its recorded calls, always counting from the call index
 * taken before the input, so older calls cannot match. Two profiles, Alpha with seven characters
 * and Beta with one, give the character list two pages. Disposal stops the engine first and the
 * log last.
 */
using System.Buffers;
using System.Text.Json.Nodes;
using GameMonitor.Models;
using GameMonitor.Services;
using GameMonitor.Stubs;

namespace GameMonitor.Tests;

/// <summary>
/// The bot as the App joins it: TelegramService polling the stand-in, the bot controller answering,
/// and a monitoring engine over fake windows. Screenshots need Windows capture and stay out.
/// </summary>
[Collection(DataFolderCollection.Name)]
public sealed class TelegramBotTests : IAsyncLifetime
{
    /// <summary>
    /// The text the bot sends in answerCallbackQuery when a button's menu revision is out of date;
    /// Press retries on it, and the last button test expects it.
    /// </summary>
    private const string Expired = "Кнопка устарела. Откройте /menu.";
    private static readonly TimeSpan Wait = TelegramTransportTests.Wait;
    /// <summary>
    /// Started for each test instance with the shared token and chat id 42, which matches the
    /// ChatId in the shared config.
    /// </summary>
    private readonly BotApiServer _server = BotApiServer.Start(TelegramTransportTests.Token, 42);
    private readonly AppConfig _config;
    private readonly LogService _log;
    private readonly TelegramService _telegram;
    private readonly MonitorEngine _engine;
    private readonly ScreenshotAttachmentStore _store;
    /// <summary>
    /// The single history entry behind the recent-events view; its nickname A1 and value 12 appear
    /// in that view's expected text.
    /// </summary>
    private readonly List<HistoryItem> _history = [new() { Title = "🚨 Тревога BAR", Nickname = "A1", EventKind = "BarAlarm", IndicatorValue = 12 }];

    public TelegramBotTests()
    {
        DataFolder.Reset();
        // Reuses the transport tests' custom API config pointed at this server and switches
        // polling on so the service reads incoming updates.
        _config = TelegramTransportTests.Config(_server.BaseUrl);
        _config.Telegram.PollingEnabled = true;
        _config.Profiles = [Profile("Alpha", 7), Profile("Beta", 1)];
        _log = new LogService(new ConfigService());
        _telegram = new TelegramService(_log);
        _store = new ScreenshotAttachmentStore(Path.Combine(AppPaths.RootDirectory, "attachments"));
        // Every character resolves to window handle 1 with its own title. Capture returns a rented
        // buffer of at least 40 * 20 * 4 = 3,200 bytes, four per pixel. The reader always yields
        // 80 with less_or_equal, which the check-now test asserts.
        _engine = new MonitorEngine(() => _config, _store, _log, new ScreenCaptureService(), new IndicatorDetector(),
            character => new WindowInfo(1, character.Title, 1, "Game", new RectI(0, 0, 40, 20)),
            window => new CaptureResult(CaptureStatus.Valid, new CapturedFrame(ArrayPool<byte>.Shared.Rent(40 * 20 * 4), 40, 20)),
            () => false, (_, _, _) => new IndicatorReading(80, "less_or_equal", null, false))
        {
            // Gives the engine the service's notification state reader.
            ReadTelegramNotifications = _telegram.ReadNotificationState,
        };
        // The controller instance is discarded, so tests reach it only through the service and the
        // server. The current-profile delegate returns the first profile, Alpha, which becomes the
        // mass-pause scope checked later.
        _ = new TelegramBotController(_telegram, _engine, () => _config, () => _history.ToArray(),
            () => Guid.Parse(_config.Profiles[0].Id), _log, new Win32WindowService(), new ScreenCaptureService(), _store);
        // The service is configured only after the engine and controller are built.
        _telegram.Configure(_config);
    }

    /// <summary>
    /// Nicknames are the profile name's first letter plus a 1-based index, so Alpha with 7 gives A1
    /// to A7 and the titles Alpha 1 to Alpha 7; each character has one HP indicator.
    /// </summary>
    private static GameProfile Profile(string name, int characters) => new()
    {
        Id = Guid.NewGuid().ToString(),
        Name = name,
        Windows = Enumerable.Range(1, characters).Select(i => new GameCharacter
        {
            Id = Guid.NewGuid().ToString(),
            Nickname = $"{name[0]}{i}",
            Title = $"{name} {i}",
            Indicators = [new IndicatorConfig { Id = Guid.NewGuid().ToString(), Name = "HP", Region = new RegionConfig() }],
        }).ToList(),
    };

    /// <summary>
    /// Single throws if a nickname is missing or shared, which the two profiles' different initials
    /// prevent.
    /// </summary>
    private GameCharacter Character(string nickname)
        => _config.Profiles.SelectMany(profile => profile.Windows).Single(character => character.Nickname == nickname);

    /// <summary>
    /// Builds a BarAlarm notice with indicator HP and value 12, always attributed to Alpha; manual
    /// sets ManualTelegram, which the pause test shows is still delivered during a pause.
    /// </summary>
    private static MonitorEvent Alert(GameCharacter character, ScreenshotAttachment? attachment = null, bool manual = false) => new()
    {
        Title = "🚨 Тревога BAR",
        Attachment = attachment,
        ManualTelegram = manual,
        TelegramDetails = new TelegramNotice(TelegramNoticeKind.BarAlarm, Guid.Parse(character.Id), character.Nickname, "Alpha", "HP", 12),
    };

    /// <summary>The user sends a text; returns the bot's next message with an inline keyboard.</summary>
    private async Task<BotCall> Send(string text)
    {
        // Taking the call count first makes WaitForAsync ignore every earlier call, older menus
        // included.
        int from = _server.Calls.Count;
        _server.PushText(text);
        // The reply-keyboard message carries no inline_keyboard, so this wait skips it and returns
        // the next inline menu.
        return await _server.WaitForAsync(call => call.Method == "sendMessage" && call.ReplyMarkup?.Contains("inline_keyboard") == true, Wait, from);
    }

    /// <summary>
    /// The user presses a button of the bot's latest messages; returns the answer. The service
    /// takes a menu's new revision once it has read the response, which the stand-in records
    /// first: a press that comes sooner is answered as expired, and the user presses again.
    /// </summary>
    private async Task<BotCall> Press(string button, string method = "editMessageText")
    {
        // Up to 20 attempts, 50 ms apart, cover the window before the new revision is taken. An
        // expired answer on the 20th attempt is not retried and falls through to waiting for the
        // method.
        for (int attempt = 1; ; attempt++)
        {
            int from = _server.Calls.Count;
            _server.PressButtonByText(button);
            var acknowledged = await _server.WaitForAsync(call => call.Method == "answerCallbackQuery", Wait, from);
            if (acknowledged.Text == Expired && attempt < 20)
            {
                await Task.Delay(50);
                continue;
            }
            // Both waits start from the same index, so the answer is found whether it was recorded
            // before or after the acknowledgement.
            var answer = await _server.WaitForAsync(call => call.Method == method, Wait, from);
            // The server recorded an HTTP 200 for the answering call.
            Assert.Equal(200, answer.Status);
            return answer;
        }
    }

    [Fact]
    public async Task AlertsGoOutWithTheirScreenshotAndKeyboardAndAPauseDropsOnlyAutomaticOnes()
    {
        // A four-byte attachment; the upload must carry its file name and a length of 4.
        using (var attachment = _store.Create(stream => stream.Write([0xFF, 0xD8, 0xFF, 0xD9])))
        {
            _telegram.Enqueue(Alert(Character("A1"), attachment));
            var photo = await _server.WaitForAsync(call => call.Method == "sendPhoto", Wait);
            Assert.Equal((Path.GetFileName(attachment.Path), 4L), (photo.FileName, photo.FileLength));
            Assert.StartsWith("🚨 Тревога BAR\n\nA1 · Alpha\nИндикатор: HP\nЗначение: 12%", photo.Text);
            // A notification carries two inline buttons, screenshot and status.
            Assert.Equal(["📷 Скриншот", "📊 Статус"], Buttons(photo).Select(button => button.Text));
        }

        // An alert without an attachment goes out through sendMessage.
        _telegram.Enqueue(Alert(Character("A2")));
        Assert.Contains("A2 · Alpha", (await _server.WaitForAsync(call => call.Method == "sendMessage", Wait)).Text);

        // With the pause set, the automatic A3 alert is dropped while the manual A4 alert is still
        // sent.
        _telegram.SetDesktopNotificationPause(6);
        _telegram.Enqueue(Alert(Character("A3")));
        _telegram.Enqueue(Alert(Character("A4"), manual: true));
        // The A3 check runs only after A4 has arrived, since A3 was queued first.
        await _server.WaitForAsync(call => call.Text?.Contains("A4 · Alpha") == true, Wait);
        Assert.DoesNotContain(_server.Calls, call => call.Text?.Contains("A3 · Alpha") == true);
    }

    [Fact]
    public async Task MenuAndStatusOpenTheMainMenuAndUnknownTextIsAnswered()
    {
        var menu = await Send("/menu");
        // Exactly one reply keyboard (the plain keyboard key, not the inline one) has been sent,
        // and it came before the inline menu.
        var keypad = _server.Calls.Single(call => call.ReplyMarkup?.Contains("\"keyboard\"") == true);
        Assert.True(keypad.Index < menu.Index);
        Assert.Equal("Выберите раздел:", keypad.Text);
        // The first button of its first row is the status button.
        Assert.Equal("📊 Статус", (string)JsonNode.Parse(keypad.ReplyMarkup!)!["keyboard"]![0]![0]!["text"]!);
        Assert.StartsWith("🎮 Game Monitor\n⚪ Мониторинг остановлен", menu.Text);
        Assert.Equal(["🔄 Обновить", "👥 Персонажи", "📷 Скриншоты", "⚙ Управление"], Buttons(menu).Select(button => button.Text));

        var status = await Send("📊 Статус");
        Assert.StartsWith("🎮 Game Monitor", status.Text);
        // A later status request does not resend the reply keyboard, which is still sent only
        // once.
        Assert.Single(_server.Calls, call => call.ReplyMarkup?.Contains("\"keyboard\"") == true);

        // Unrecognized text is answered with a notice followed by the main menu.
        Assert.StartsWith("Команда не распознана. Используйте кнопки меню.\n\n🎮 Game Monitor", (await Send("привет")).Text);

        // The Status button of a notification opens the main menu as well.
        _telegram.Enqueue(Alert(Character("A1")));
        await _server.WaitForAsync(call => call.Text?.StartsWith("🚨") == true, Wait);
        // Status on a notification is answered with a new message instead of an edit of the alert.
        Assert.StartsWith("🎮 Game Monitor", (await Press("📊 Статус", "sendMessage")).Text);
    }

    [Fact]
    public async Task ButtonsActAndEditTheMenuMessageAndAStaleButtonExpires()
    {
        var menu = await Send("/menu");
        var list = await Press("👥 Персонажи");
        // A button press edits the message it sits on, so the list keeps the menu's message id.
        Assert.Equal(menu.MessageId, list.MessageId);
        // Eight characters split over two pages, and A7 lands on the second.
        Assert.Contains("Страница: 1/2", list.Text);
        Assert.DoesNotContain("A7", list.Text);
        var next = await Press("Далее ›");
        Assert.Contains("⚪ A7 · Alpha · Мониторинг остановлен", next.Text);
        Assert.Contains("⚪ B1 · Beta", next.Text);
        // Opening A7 and then pausing and resuming it from its view changes the engine's paused
        // state for that character directly.
        Assert.StartsWith("⚪ A7\nПрофиль: Alpha", (await Press("⚪ A7 · Alpha")).Text);
        Assert.StartsWith("⏸ A7\nПрофиль: Alpha\nНа паузе", (await Press("⏸ Пауза")).Text);
        Assert.True(_engine.IsCharacterPaused(Character("A7").Id));
        await Press("▶ Возобновить");
        Assert.False(_engine.IsCharacterPaused(Character("A7").Id));

        // Going to the main menu from a submenu sends a new message, and the controls view then
        // edits that new message.
        var home = await Press("⌂ Главное меню", "sendMessage");
        var controls = await Press("⚙ Управление");
        Assert.Equal(home.MessageId, controls.MessageId);
        // The mass-pause scope follows the current-profile delegate, so pausing all affects only
        // Alpha and B1 keeps running.
        Assert.Contains("Область массовой паузы: Alpha", controls.Text);
        await Press("⏸ Пауза всех");
        Assert.All(_config.Profiles[0].Windows, character => Assert.True(_engine.IsCharacterPaused(character.Id)));
        Assert.False(_engine.IsCharacterPaused(Character("B1").Id));

        await Press("🔔 Уведомления");
        // Choosing 15 minutes pauses automatic notifications, and the remaining time read right
        // afterwards lies between 14.5 and 15 minutes.
        Assert.StartsWith("Автоматические уведомления на паузе · 15 мин. осталось", (await Press("15 минут")).Text);
        Assert.InRange(_telegram.ReadNotificationState().Remaining!.Value, TimeSpan.FromMinutes(14.5), TimeSpan.FromMinutes(15));
        await Press("← Управление");
        // Each event line shows a time of day, the nickname, the title without its emoji, and the
        // value from the history list.
        Assert.Matches(@"^Последние события\n\d\d:\d\d:\d\d · A1 · Тревога BAR · 12%$", (await Press("Последние события")).Text);
        await Press("← Управление");
        var diagnostics = await Press("Диагностика");
        // Diagnostics shows the running version from AppVersion.Current and edits the same message
        // as the other views.
        Assert.StartsWith($"Диагностика\nGame Monitor {AppVersion.Current}", diagnostics.Text);
        Assert.Equal(home.MessageId, diagnostics.MessageId);

        int from = _server.Calls.Count;
        // Pressing the first menu's Characters button again on that old message sends a stale
        // revision, and the bot only acknowledges it as expired.
        _server.PressButton(Buttons(menu).Single(button => button.Text == "👥 Персонажи").Data, menu.MessageId);
        var answer = await _server.WaitForAsync(call => call.Method == "answerCallbackQuery", Wait, from);
        Assert.Equal(Expired, answer.Text);
    }

    [Fact]
    public async Task StartStopAndCheckNowFromTheBotDriveTheEngine()
    {
        await Send("/menu");
        await Press("⚙ Управление");

        Assert.StartsWith("🔄 Проверка выполнена.", (await Press("🔄 Проверить сейчас")).Text);
        Assert.Equal(1, _engine.ReadCycleStatistics().Completed);
        Assert.Equal(80, _engine.ReadStatusFrame()!.Characters[Character("A1").Id].Indicators.Single().Value.Value);

        Assert.StartsWith("Мониторинг запущен.\n\n⚙ Управление мониторингом\n🟢 Мониторинг активен", (await Press("▶ Запустить")).Text);
        Assert.True(_engine.IsRunning);
        Assert.StartsWith("Мониторинг остановлен.", (await Press("■ Остановить")).Text);
        Assert.False(_engine.IsRunning);
    }

    /// <summary>Every button of every view, on every page, comes back from its callback data.</summary>
    [Fact]
    public void EveryButtonTheRendererDrawsDecodesToItsTarget()
    {
        // Thirteen characters, each with thirteen indicators, are viewed on pages 0, 1 and 2 to
        // exercise paging. The first character is paused and the rest are active, so both
        // character states are drawn.
        var indicators = Enumerable.Range(0, 13).Select(i => new TelegramIndicatorView($"I{i}", false, true, 50, false)).ToArray();
        var characters = Enumerable.Range(0, 13).Select(i => new TelegramCharacterView(Guid.NewGuid(), $"C{i}", "P",
            i == 0 ? TelegramCharacterState.Paused : TelegramCharacterState.Active, null, true, indicators)).ToArray();
        var status = new TelegramStatusView(true, null, characters, Guid.NewGuid(), "P");
        var targets = new[] { TelegramUiAction.Home, TelegramUiAction.Controls, TelegramUiAction.Notifications }.Select(action => new TelegramUiTarget(action))
            .Concat(Enumerable.Range(0, 3).SelectMany(page => new TelegramUiTarget[]
            {
                new(TelegramUiAction.Characters, default, page), new(TelegramUiAction.Screenshots, default, page),
                new(TelegramUiAction.Character, characters[0].Id, page), new(TelegramUiAction.Character, characters[1].Id, page),
            }));
        // Every menu target, plus the recent-events and diagnostics views built from empty and
        // default inputs, is rendered.
        var views = targets.Select(target => TelegramUiRenderer.Menu(target, status, false))
            .Append(TelegramUiRenderer.RecentEvents([], false))
            .Append(TelegramUiRenderer.Diagnostics("2.5.0", default, default, null, default, default, default, false));
        // One nonce and revision 7 are used for every button, and decoding must check the nonce
        // and return both the revision and the target.
        string nonce = TelegramUiProtocol.Nonce();

        foreach (var button in views.SelectMany(view => view.Buttons.SelectMany(row => row)))
        {
            // The button text is the assertion message, so a failure names the button that broke.
            Assert.True(TelegramUiProtocol.TryDecode(TelegramUiProtocol.Encode(nonce, 7, button.Target), nonce, out var revision, out var target), button.Text);
            Assert.Equal((7u, button.Target), (revision, target));
        }
    }

    /// <summary>
    /// Flattens the inline keyboard rows into text and callback-data pairs, in row order.
    /// </summary>
    private static (string Text, string Data)[] Buttons(BotCall call)
        => JsonNode.Parse(call.ReplyMarkup!)!["inline_keyboard"]!.AsArray().SelectMany(row => row!.AsArray())
            .Select(button => ((string)button!["text"]!, (string)button["callback_data"]!)).ToArray();

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// Shuts down the engine first, then the service, then the server the service polls, and the
    /// log last, after everything that was given it.
    /// </summary>
    public async Task DisposeAsync()
    {
        await _engine.DisposeAsync();
        await _telegram.DisposeAsync();
        await _server.DisposeAsync();
        await _log.DisposeAsync();
    }
}
