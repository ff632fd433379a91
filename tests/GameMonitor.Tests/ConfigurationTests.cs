using GameMonitor.Models;
using GameMonitor.Services;

namespace GameMonitor.Tests;

/// <summary>
/// Tests in this collection share one data folder, so they must not run in parallel with each
/// other.
/// </summary>
[Collection(DataFolderCollection.Name)]
public sealed class ConfigurationTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts from an empty data folder.
    /// </summary>
    public ConfigurationTests() => DataFolder.Reset();

    /// <summary>
    /// Sets values that differ from the defaults, so a reload can only pass if they were really
    /// read back. It changes the given config and returns the same instance.
    /// </summary>
    private static AppConfig Sample(AppConfig config)
    {
        config.Monitor.CheckInterval = 12;
        config.Monitor.RequiredLowChecks = 3;
        config.Telegram.ChatId = "42";
        config.Profiles.Add(new GameProfile
        {
            Name = "Main",
            BarConfirmation = new BarConfirmationPolicy { AlarmChecks = 2, RecoveryChecks = 4, Hysteresis = 5 },
            Windows =
            [
                new GameCharacter
                {
                    Nickname = "Hero",
                    Title = "Game",
                    Indicators =
                    [
                        new IndicatorConfig
                        {
                            Name = "HP",
                            Region = new RegionConfig { Left = 1, Top = 2, Width = 50, Height = 6 },
                            Levels = [new AlertLevel { Name = "Low", Emoji = "🔴", Threshold = 30, Photo = true }],
                        },
                    ],
                },
            ],
        });
        return config;
    }

    [Fact]
    public async Task SettingsAndProfilesSurviveARestart()
    {
        // The first load on an empty folder writes a default file, with an interval of 5 and no
        // profiles.
        var first = new ConfigService();
        var config = first.Load();
        Assert.True(File.Exists(AppPaths.ConfigPath));
        Assert.Equal(5, config.Monitor.CheckInterval);
        Assert.Empty(config.Profiles);

        await first.SaveAsync(Sample(config));
        var loaded = new ConfigService().Load();

        Assert.Equal(12, loaded.Monitor.CheckInterval);
        Assert.Equal(3, loaded.Monitor.RequiredLowChecks);
        Assert.Equal("42", loaded.Telegram.ChatId);
        var profile = Assert.Single(loaded.Profiles);
        Assert.Equal(("Main", 4), (profile.Name, profile.BarConfirmation!.RecoveryChecks));
        var character = Assert.Single(profile.Windows);
        // The character Id must stay the same through save and load, and it must be a Guid string.
        Assert.Equal(config.Profiles[0].Windows[0].Id, character.Id);
        Assert.True(Guid.TryParse(character.Id, out _));
        var indicator = Assert.Single(character.Indicators);
        Assert.Equal((1, 2, 50, 6), (indicator.Region.Left, indicator.Region.Top, indicator.Region.Width, indicator.Region.Height));
        Assert.Equal(("Low", "🔴", 30d, true), (indicator.Levels[0].Name, indicator.Levels[0].Emoji, indicator.Levels[0].Threshold, indicator.Levels[0].Photo));
        // The saved file must never carry a bot_token key.
        Assert.DoesNotContain("bot_token", File.ReadAllText(AppPaths.ConfigPath));
    }

    [Fact]
    public async Task DamagedConfigIsRestoredFromTheBackupPair()
    {
        var service = new ConfigService();
        var config = Sample(service.Load());
        await service.SaveAsync(config);
        // The second save moves the first pair, with an interval of 12, into the backup.
        config.Monitor.CheckInterval = 30;
        await service.SaveAsync(config);
        File.WriteAllText(AppPaths.ConfigPath, "{ damaged");

        var restored = new ConfigService().Load();

        // The backup is the pair as it was before the last save.
        Assert.Equal(12, restored.Monitor.CheckInterval);
        Assert.Equal("Hero", restored.Profiles.Single().Windows.Single().Nickname);
        // The damaged file is moved aside exactly once under a corrupt_* name.
        Assert.Single(Directory.GetFiles(AppPaths.RootDirectory, "config.json.corrupt_*"));
        // A later load still gets 12, so the restored values persist.
        Assert.Equal(12, new ConfigService().Load().Monitor.CheckInterval);
    }

    [Fact]
    public async Task DamagedConfigWithoutAValidBackupIsRefused()
    {
        new ConfigService().Load();
        // "[]" is valid JSON but not a config object, so it counts as damaged. No backup exists
        // yet, so the load is refused.
        File.WriteAllText(AppPaths.ConfigPath, "[]");
        Assert.Throws<ConfigRecoveryException>(() => new ConfigService().Load());

        // A backup that does not parse gives no way out either.
        File.WriteAllText(AppPaths.ConfigPath + ".bak", "not json");
        var refused = new ConfigService();
        Assert.Throws<ConfigRecoveryException>(() => refused.Load());
        // Nothing may be saved over the damaged pair.
        await Assert.ThrowsAsync<InvalidOperationException>(() => refused.SaveAsync(new AppConfig()));
        // The damaged file is left exactly as it was.
        Assert.Equal("[]", File.ReadAllText(AppPaths.ConfigPath));
    }

    [Fact]
    public void MissingConfigBesideSavedTemplatesIsRefused()
    {
        // A Templates folder shows that earlier data exists, so a missing config is treated as
        // lost rather than as a first run.
        Directory.CreateDirectory(Path.Combine(AppPaths.RootDirectory, "Templates"));
        Assert.Throws<ConfigRecoveryException>(() => new ConfigService().Load());
        // No default file may be written over the lost state.
        Assert.False(File.Exists(AppPaths.ConfigPath));
    }

    [Fact]
    public async Task HistoryIsSavedAndLoadedAgain()
    {
        var service = new ConfigService();
        service.Load();
        Assert.Empty(await service.LoadHistoryAsync());
        // The time is compared exactly after reload, so it must not shift when stored.
        var when = new DateTime(2026, 5, 1, 10, 30, 0);
        await service.SaveHistoryAsync(
        [
            new HistoryItem { Time = when, Title = "Alarm", Body = "HP 20%", Nickname = "Hero", EventKind = "BarAlarm", IndicatorValue = 20 },
            new HistoryItem { Time = when.AddMinutes(1), Title = "Recovered", Body = "HP 80%" },
        ]);

        var reloaded = new ConfigService();
        reloaded.Load();
        var items = await reloaded.LoadHistoryAsync();

        Assert.Equal(["Alarm", "Recovered"], items.Select(i => i.Title));
        Assert.Equal((when, "Hero", "BarAlarm", 20d), (items[0].Time, items[0].Nickname, items[0].EventKind, items[0].IndicatorValue));
        // A kind that was never set reads back as null, not as an empty string.
        Assert.Null(items[1].EventKind);
    }

    [Fact]
    public async Task ProfileIsExportedAndImportedUnderAFreeName()
    {
        var service = new ConfigService();
        var config = Sample(service.Load());
        await service.SaveAsync(config);
        var source = config.Profiles[0];
        var path = Path.Combine(AppPaths.RootDirectory, "profile.json");

        await ProfileTransfer.WriteAsync(path, ProfileTransfer.Snapshot(source, source.Windows, config.Monitor, AppVersion.Current));
        var document = await ProfileTransfer.ReadAsync(path);
        // "Main" is already taken, so the import gets "Main (2)".
        var name = ProfileTransfer.AvailableName(config, document.Profiles[0].Name);
        var (imported, assets, metadata) = ProfileTransfer.PrepareImport(config, document, name, null);
        await service.SaveProfilesAsync(config, [.. config.Profiles, imported], assets, metadata);

        var profiles = new ConfigService().Load().Profiles;
        Assert.Equal(["Main", "Main (2)"], profiles.Select(p => p.Name));
        var copy = profiles[1].Windows.Single();
        // An imported character starts disabled and under a new Id.
        Assert.Equal(("Hero", false), (copy.Nickname, copy.Enabled));
        Assert.NotEqual(source.Windows[0].Id, copy.Id);
        Assert.Equal(30, copy.Indicators.Single().Levels.Single().Threshold);
        Assert.Equal(4, profiles[1].BarConfirmation!.RecoveryChecks);
    }

    [Fact]
    public async Task FileThatIsNotAProfileIsRefusedWithItsError()
    {
        var path = Path.Combine(AppPaths.RootDirectory, "other.json");
        File.WriteAllText(path, """{"format":"something-else","schemaVersion":1}""");
        var error = await Assert.ThrowsAsync<ProfileTransferException>(() => ProfileTransfer.ReadAsync(path));
        Assert.Equal(ProfileTransferError.Format, error.Error);

        // A known format with a schema version it does not support fails with Version, not with
        // Format.
        File.WriteAllText(path, """{"format":"game-monitor-profiles","schemaVersion":9}""");
        error = await Assert.ThrowsAsync<ProfileTransferException>(() => ProfileTransfer.ReadAsync(path));
        Assert.Equal(ProfileTransferError.Version, error.Error);
    }

    [Fact]
    public void ClonedCharacterGetsNewIdsAndNoWindow()
    {
        var config = Sample(new AppConfig());
        // Gives every object an Id first, so the inequality checks below compare real Ids.
        ConfigIdentity.EnsureUniqueIds(config);
        var source = config.Profiles[0].Windows[0];
        source.Hwnd = 777;
        source.Pid = 12;
        source.LastClientRect = [0, 0, 800, 600];
        // This name is already taken, so the draft has to fall back to the " 2" suffix.
        config.Profiles[0].Windows.Add(new GameCharacter { Nickname = "Hero (копия)" });

        var draft = CharacterCloning.CreateDraft(config, source, "копия");

        Assert.Equal("Hero (копия) 2", draft.Nickname);
        Assert.NotEqual(source.Id, draft.Id);
        Assert.NotEqual(source.Indicators[0].Id, draft.Indicators[0].Id);
        // The draft keeps no binding to a window: handle, process, title, class and last rect are
        // all cleared.
        Assert.Equal((0L, 0, "", "", null), (draft.Hwnd, draft.Pid, draft.Title, draft.ClassName, draft.LastClientRect));
        Assert.Equal(source.Indicators[0].Levels[0].Threshold, draft.Indicators[0].Levels[0].Threshold);
        // Indicators are deep-copied, so editing the draft cannot change the source.
        Assert.NotSame(source.Indicators[0], draft.Indicators[0]);
    }
}
