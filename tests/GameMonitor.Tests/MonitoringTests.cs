using GameMonitor.Models;
using GameMonitor.Services;

namespace GameMonitor.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, so tests that reset the shared data
/// folder never interleave.
/// </summary>
[Collection(DataFolderCollection.Name)]
public sealed class MonitoringTests
{
    /// <summary>
    /// Every test starts from a freshly reset data folder.
    /// </summary>
    public MonitoringTests() => DataFolder.Reset();

    /// <summary>
    /// The bar is 100 px wide at (10, 10), so filling N px of it reads as about N %. Its only
    /// level, Low, sits at 30.
    /// </summary>
    private static IndicatorConfig Bar() => new()
    {
        Name = "HP",
        Region = new RegionConfig { Left = 10, Top = 10, Width = 100, Height = 10 },
        Levels = [new AlertLevel { Name = "Low", Emoji = "🔴", Threshold = 30 }],
    };

    /// <summary>Fills the bar of <see cref="Bar"/> red over the given share of its width.</summary>
    private static Action<byte[]> BarFilled(int percent) => frame => EngineHarness.Fill(frame, 10, 10, percent, 10, 255, 0, 0);

    [Fact]
    public async Task LowBarRaisesItsLevelAfterTheLowChecksAndRecoversPastTheHysteresis()
    {
        var hp = Bar();
        var config = EngineHarness.With(new GameCharacter { Nickname = "Hero", Indicators = [hp] });
        // Two low readings in a row raise the level. Two readings above 30 + 10 = 40 in a row
        // clear it.
        config.Monitor.RequiredLowChecks = 2;
        config.Monitor.RequiredRecoveryChecks = 2;
        config.Monitor.RecoveryHysteresisPercent = 10;
        await using var harness = new EngineHarness(config) { Paint = BarFilled(20) };

        // The first low reading counts 1 of the 2 required, so no event yet.
        await harness.CheckAsync();
        Assert.Empty(harness.TakeEvents());
        await harness.CheckAsync();
        var alarm = Assert.Single(harness.TakeEvents());
        Assert.Equal(("🔴 HP — Low", "Hero"), (alarm.Title, alarm.Nickname));
        Assert.Equal((TelegramNoticeKind.BarAlarm, "Low"), (alarm.TelegramDetails!.Kind, alarm.TelegramDetails.Level));
        // The reading is only asserted to lie between the fill and the threshold, not to match 20
        // exactly.
        Assert.InRange(alarm.TelegramDetails.Value!.Value, 20, 30);

        // A 35 % fill reads above the level but under its recovery boundary (30 + 10), which
        // restarts the recovery count.
        foreach (var percent in new[] { 20, 60, 35, 60 })
        {
            harness.Paint = BarFilled(percent);
            await harness.CheckAsync();
        }
        // The sequence is 20 (still low), 60 (recovery count 1), 35 (count restarts), 60 (count
        // 1). None of these completes a recovery.
        Assert.Empty(harness.TakeEvents());
        // The bar is still painted at 60, so this is the second recovery reading in a row.
        await harness.CheckAsync();
        var recovered = Assert.Single(harness.TakeEvents());
        Assert.Equal(("🟢 HP восстановлен", TelegramNoticeKind.BarRecovery), (recovered.Title, recovered.TelegramDetails!.Kind));
        // Recovery clears the active level, not just the alarm.
        Assert.Null(harness.Engine.GetState(config.Profiles[0], config.Profiles[0].Windows[0], hp)!.ActiveLevel);
    }

    [Fact]
    public async Task ColourTriggerFiresWhenItsShareIsReachedAndResets()
    {
        // The 10 × 10 region holds 100 pixels, so each painted row adds 10 %. The paint colour (0,
        // 250, 0) lies within the tolerance of 20 from (0, 255, 0).
        var glow = new IndicatorConfig
        {
            Name = "Glow", Type = "color_trigger", Color = [0, 255, 0], Tolerance = 20, TriggerPercent = 50,
            Comparison = "greater_or_equal", Region = new RegionConfig { Left = 0, Top = 0, Width = 10, Height = 10 },
        };
        await using var harness = new EngineHarness(EngineHarness.With(new GameCharacter { Nickname = "Hero", Indicators = [glow] }));

        var seen = new List<string>();
        foreach (var rows in new[] { 4, 5, 9, 2, 1 })
        {
            harness.Paint = frame => EngineHarness.Fill(frame, 0, 0, 10, rows, 0, 250, 0);
            await harness.CheckAsync();
            seen.Add(string.Join(",", harness.TakeEvents().Select(e => $"{e.TelegramDetails!.Kind} {e.TelegramDetails.Value}")));
        }
        // 4 rows give 40 %, under 50. 5 rows give 50 %, which fires. 9 rows stay triggered with no
        // new event. 2 rows give 20 %, which resets. 1 row stays quiet.
        Assert.Equal(["", "ColorAlarm 50", "", "ColorRecovery 20", ""], seen);
    }

    [Fact]
    public async Task MissingWindowIsReportedAfterItsDelayAndWhenFoundAgainButPausedCharactersStaySilent()
    {
        var hero = new GameCharacter { Nickname = "Hero", Title = "Game" };
        var idle = new GameCharacter { Nickname = "Idle" };
        var config = EngineHarness.With(hero, idle);
        // The missing timer reads the wall clock, so the delay is a short real one.
        config.Monitor.WindowMissingSeconds = 0.1;
        var open = false;
        var looked = new List<string>();
        await using var harness = new EngineHarness(config) { Visible = c => { looked.Add(c.Nickname); return open; } };
        // A known character id can be paused and returns true.
        Assert.True(harness.Engine.SetCharacterPaused(idle.Id, true));

        await harness.CheckAsync();
        Assert.Empty(harness.TakeEvents());
        // The wait of 150 ms passes the missing delay of 0.1 s.
        await Task.Delay(150);
        await harness.CheckAsync();
        // Exactly one event over both checks means the missing window is reported once, not on
        // every check.
        await harness.CheckAsync();
        var missing = Assert.Single(harness.TakeEvents());
        Assert.Equal(("🪟 Игровое окно пропало", "Hero"), (missing.Title, missing.Nickname));

        open = true;
        await harness.CheckAsync();
        var found = Assert.Single(harness.TakeEvents());
        Assert.Equal(("🟢 Игровое окно снова найдено", "Hero"), (found.Title, found.Nickname));
        // Only Hero's window was ever looked up, so a paused character is not searched for at all.
        Assert.Equal(["Hero"], looked.Distinct());
    }

    [Fact]
    public async Task StandingBarAlarmIsRepeatedWhenDueAndNotBefore()
    {
        var config = EngineHarness.With(new GameCharacter { Nickname = "Hero", Indicators = [Bar()] });
        config.Telegram.AlarmRepeatMinutes = 1;
        await using var harness = new EngineHarness(config) { Paint = BarFilled(20) };
        // Repeats go out only while Telegram can deliver and is not muted.
        harness.Engine.ReadTelegramNotifications = () => new(1, false, null, true);
        // The alarm from the first check starts the one-minute repeat interval on the manual
        // clock.
        await harness.StartAsync();
        Assert.Equal(TelegramNoticeKind.BarAlarm, Assert.Single(harness.TakeEvents()).TelegramDetails!.Kind);

        // At 59 s the repeat is not yet due.
        harness.Clock.Advance(TimeSpan.FromSeconds(59));
        await harness.CheckAsync();
        Assert.Empty(harness.TakeEvents());
        harness.Clock.Advance(TimeSpan.FromSeconds(1));
        await harness.CheckAsync();
        // Two checks at 60 s still give one event, so a repeat goes out once per interval.
        await harness.CheckAsync();
        var repeat = Assert.Single(harness.TakeEvents());
        Assert.Equal(("🔁 Тревога продолжается", true, TelegramNoticeKind.AlarmRepeat, "Low"),
            (repeat.Title, repeat.TelegramOnly, repeat.TelegramDetails!.Kind, repeat.TelegramDetails.Level));
    }

    [Fact]
    public async Task PublishedConfigurationKeepsUnchangedSessionsAndRestartsChangedOnes()
    {
        var kept = new GameCharacter { Nickname = "Kept", Indicators = [Bar()] };
        var edited = new GameCharacter { Nickname = "Edited", Indicators = [Bar()] };
        var config = EngineHarness.With(kept, edited);
        await using var harness = new EngineHarness(config) { Paint = BarFilled(20) };
        await harness.CheckAsync();
        // Both characters read 20 % against a Low level at 30, so each raises one alarm.
        Assert.Equal(2, harness.TakeEvents().Length);

        // The editor hands back a new object with the same ids; the other character is unchanged.
        var copy = new GameCharacter { Id = edited.Id, Nickname = "Edited", Indicators = [Bar()] };
        // Keeping the indicator id makes the copy the same indicator with a changed threshold, 30
        // → 25.
        copy.Indicators[0].Id = edited.Indicators[0].Id;
        copy.Indicators[0].Levels[0].Threshold = 25;
        var profile = new GameProfile { Id = config.Profiles[0].Id, Name = "Main", Windows = [kept, copy] };
        var next = new AppConfig { Monitor = config.Monitor, Telegram = config.Telegram, Profiles = [profile] };
        // The callback swaps the harness's config, so later checks read the published one.
        harness.Engine.PublishConfiguration(config, next, () => harness.Config = next);

        // The unchanged character keeps its session and its active level.
        Assert.Equal("Low", harness.Engine.GetState(profile, kept, kept.Indicators[0])!.ActiveLevel);
        // The edited character's session is restarted, so it has no state until the next check.
        Assert.Null(harness.Engine.GetState(profile, copy, copy.Indicators[0]));
        await harness.CheckAsync();
        var raised = Assert.Single(harness.TakeEvents());
        // The restarted session raises the alarm again against the new threshold of 25.
        Assert.Equal(("Edited", TelegramNoticeKind.BarAlarm, 25d), (raised.Nickname, raised.TelegramDetails!.Kind, raised.TelegramDetails.Threshold));
    }
}
