/*
 * Persists the application's configuration, encrypted credentials, event history and
 * image-template library under the data folder, and guards every write. Load reads the active
 * config/secrets pair through the journal, falls back to the backup pair or seeds defaults, merges
 * credentials, and sets the loaded flag that each save path checks. Config saves funnel into
 * InstallConfig, which, under _installSync, re-reads the active pair, rebuilds the template
 * library, validates and publishes image assets, decides whether secrets change, and hands the
 * result to the journal. History load and save are serialized by a semaphore and track a storage
 * state that decides whether saving is allowed. Template quarantine, backup and library edits
 * first collect every template id that any recovery snapshot references.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.Json;
using GameMonitor.Models;

namespace GameMonitor.Services;

public sealed class ConfigService
{
    /// <summary>
    /// Shared by every config and history read and write. Case-insensitive names let differently
    /// cased property names in a file still bind, and output is indented.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Consulted only by HasSavedSecrets.
    /// </summary>
    private readonly SecretStore _secrets = new();
    /// <summary>
    /// Reads and saves config.json and secrets.dat as one pair. ReadActive and ReadBackup return
    /// snapshots whose Config and Secrets hold raw bytes.
    /// </summary>
    private readonly ConfigPairJournal _journal;
    /// <summary>
    /// Serializes Load, InstallConfig, quarantine, image backup and library edits, so each reads
    /// the active pair and writes it without interleaving. Load and ChangeLibraryEntry call
    /// InstallConfig while already holding it; that works because Monitor locks are reentrant.
    /// </summary>
    private readonly object _installSync = new();
    /// <summary>
    /// A semaphore rather than a lock, because history load and save await file I/O while holding
    /// it.
    /// </summary>
    private readonly SemaphoreSlim _historyStorageGate = new(1, 1);
    /// <summary>
    /// Set by FinishLoading and cleared when the journal reports ConfigRecoveryException.
    /// EnsureLoaded and QuarantineUnusedTemplates refuse to work while it is false.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// 32 × 1024 × 1024 = 33,554,432 bytes, checked both when a history file is read and after one
    /// is written.
    /// </summary>
    private const long HistorySizeLimit = 32L * 1024 * 1024;
    /// <summary>
    /// Directory under BaseDirectory whose config.json counts as a recovery snapshot. Load also
    /// treats its existence as saved image data.
    /// </summary>
    private const string CompatibilityBackup = "rollback-2.4.0";
    /// <summary>
    /// Unread until the first LoadHistoryAsync. ReadOnly while loading, or when history came only
    /// from the backup or not at all. Missing when neither file exists. Ready once the primary file
    /// is valid or restored.
    /// </summary>
    private enum HistoryStorage { Unread, Missing, Ready, ReadOnly }
    /// <summary>
    /// Volatile because CanSaveHistory reads it without taking the semaphore.
    /// </summary>
    private volatile HistoryStorage _historyStorage = HistoryStorage.Unread;

    public string BaseDirectory => AppPaths.RootDirectory;
    public string ConfigPath => AppPaths.ConfigPath;
    public string SecretsPath => AppPaths.SecretsPath;
    public string HistoryPath => AppPaths.HistoryPath;
    public string LogPath => AppPaths.LogPath;
    public string ScreenshotDirectory => AppPaths.ScreenshotDirectory;

    /// <summary>
    /// With no codec, Templates and TemplateCache stay null, and image-template features report
    /// themselves unavailable.
    /// </summary>
    public ConfigService()
        : this(null)
    {
    }

    internal ConfigService(Action<string>? checkpoint)
        : this(checkpoint, null)
    {
    }

    /// <summary>
    /// Directories are created before the journal and template store are built, so both can assume
    /// the data folder exists. The cache gets 16 × 1024 × 1024 = 16,777,216 and 512 as its limits.
    /// </summary>
    internal ConfigService(Action<string>? checkpoint, IImageTemplateCodec? imageCodec)
    {
        AppPaths.EnsureDirectories();
        _journal = new ConfigPairJournal(ConfigPath, SecretsPath, checkpoint);
        if (imageCodec != null)
        {
            Templates = new ImageTemplateStore(BaseDirectory, imageCodec, checkpoint);
            TemplateCache = new ImageTemplateCache(Templates, 16 * 1024 * 1024, 512);
        }
    }

    /// <summary>
    /// Legacy files are migrated only after a config was obtained, and before saves are unlocked.
    /// Migration problems are logged, never thrown.
    /// </summary>
    private AppConfig FinishLoading(AppConfig config)
    {
        TryMigrateLegacyFiles();
        _loaded = true;
        return config;
    }

    /// <summary>
    /// Loads the configuration and applies the saved secrets; saves are refused until this
    /// succeeds. A damaged config.json is restored from the backup pair, and a fresh data folder
    /// gets a default config.json. Throws ConfigRecoveryException when nothing valid is left.
    /// </summary>
    internal AppConfig Load()
    {
        // Held for the whole load, including the nested InstallConfig calls.
        lock (_installSync)
        {
            var active = _journal.ReadActive();
            // identityMigrated comes back true when ConfigIdentity.EnsureUniqueIds had to change
            // ids, which forces a rewrite further down.
            var config = TryParse(active.Config, out var identityMigrated);
            if (config == null)
            {
                var backup = _journal.ReadBackup();
                config = TryParse(backup?.Config, out identityMigrated);
                if (config != null)
                {
                    // The backup config is reinstalled in Restore mode together with its own
                    // secrets. Switching active to it makes the secrets and legacy extraction
                    // below read from the restored pair.
                    InstallConfig(backup!.Config, ConfigWrite.Restore, null, pairedBackup: backup);
                    active = backup;
                }
                else if (active.Config != null || HasSavedImageData())
                {
                    throw new ConfigRecoveryException();
                }
                else
                {
                    // Fresh data folder: the normalized default is written at once, so the active
                    // pair exists before any save.
                    config = Normalize(new AppConfig());
                    InstallConfig(JsonSerializer.SerializeToUtf8Bytes(config, Options), ConfigWrite.Update, null);
                }
            }

            if (active.Secrets is { } stored)
            {
                // An undecodable secrets.dat is logged and skipped, and loading goes on without
                // stored credentials applied.
                if (SecretStore.Decode(stored) is { } secrets)
                {
                    SecretStore.Apply(secrets, config);
                }
                else
                {
                    CrashDiagnostics.Write("ConfigService.Load", "secrets.dat could not be decoded.");
                }
            }
            // Plaintext credentials of an older config fill only what secrets.dat left empty, and
            // saving moves them into secrets.dat.
            var legacy = active.Config == null ? new SecretPayload() : ExtractLegacySecrets(ReadText(active.Config));
            if (!legacy.IsEmpty || identityMigrated)
            {
                var merged = SecretStore.Capture(config);
                merged.BotToken = Fill(merged.BotToken, legacy.BotToken);
                merged.SocksUsername = Fill(merged.SocksUsername, legacy.SocksUsername);
                merged.SocksPassword = Fill(merged.SocksPassword, legacy.SocksPassword);
                merged.HttpUsername = Fill(merged.HttpUsername, legacy.HttpUsername);
                merged.HttpPassword = Fill(merged.HttpPassword, legacy.HttpPassword);
                SecretStore.Apply(merged, config);
                // With only an identity migration, credentials are null and secrets.dat is left as
                // it is. With legacy values, the merged payload is encrypted into secrets.dat.
                InstallConfig(JsonSerializer.SerializeToUtf8Bytes(config, Options), ConfigWrite.Update,
                    legacy.IsEmpty ? null : merged);
            }
            return FinishLoading(config);
        }

        // A stored value wins. For example, current "" and legacy "abc" gives "abc", while current
        // "x" keeps "x".
        static string Fill(string current, string legacy) => current.Length > 0 ? current : legacy;
    }

    /// <summary>Null for absent content and for content that is not a valid configuration.</summary>
    private static AppConfig? TryParse(byte[]? content, out bool identityMigrated)
    {
        // Only JsonException is absorbed; I/O and other failures propagate to Load.
        // ValidateLibrary throws JsonException, so a bad template library also counts as a damaged
        // config.
        identityMigrated = false;
        try
        {
            return content == null ? null : ParseConfig(ReadText(content), out identityMigrated);
        }
        catch (JsonException ex)
        {
            CrashDiagnostics.Write("ConfigService.Load", ex.Message);
            return null;
        }
    }

    private static AppConfig ParseConfig(string json, out bool identityMigrated)
    {
        // A JSON document of just null deserializes to null and is rejected like malformed text.
        // Normalization runs on every parse, so callers always get filled collections.
        return Normalize(
            JsonSerializer.Deserialize<AppConfig>(json, Options)
                ?? throw new JsonException("Config root must be an object."),
            out identityMigrated);
    }

    private static string ReadText(byte[] bytes)
    {
        // StreamReader detects a byte-order mark and otherwise reads UTF-8.
        using var reader = new StreamReader(new MemoryStream(bytes, false));
        return reader.ReadToEnd();
    }

    /// <summary>
    /// True when the previous content must be preserved rather than discarded: text that is not
    /// valid JSON, or JSON still holding plaintext credentials. For example,
    /// {"telegram":{"bot_token":"x"}} gives true. Null content gives false.
    /// </summary>
    private static bool ProtectPreviousConfig(byte[]? content)
    {
        if (content == null)
        {
            return false;
        }

        var json = ReadText(content);
        try
        {
            using var _ = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return true;
        }

        return !ExtractLegacySecrets(json).IsEmpty;
    }

    /// <summary>
    /// Works for files and directories alike. Only FileNotFoundException means absent; other
    /// failures, such as a missing parent directory or denied access, propagate, so an unreadable
    /// location is never mistaken for an empty one.
    /// </summary>
    private static bool ExistsOrThrow(string path)
    {
        try
        {
            File.GetAttributes(path);
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
    }

    private void EnsureLoaded()
    {
        if (!_loaded)
        {
            throw new InvalidOperationException("User data must load successfully before saving.");
        }
    }

    public Task SaveAsync(AppConfig cfg)
    {
        return SaveAsync(cfg, false);
    }

    /// <summary>
    /// cfg is normalized in place, so the caller's object sees the clamped values. clearRequested
    /// marks the write as removing credentials even when the payload comparison would not.
    /// </summary>
    internal Task SaveAsync(AppConfig cfg, bool clearRequested)
    {
        EnsureLoaded();
        cfg = Normalize(cfg);
        return SaveConfigJsonAsync(cfg, ConfigWrite.Update, SecretStore.Capture(cfg), clearRequested, true);
    }

    /// <summary>
    /// A new list is built so current.Profiles stays untouched if the save fails. No credentials
    /// are passed, so secrets.dat is kept.
    /// </summary>
    internal Task SaveAddedProfileAsync(AppConfig current, GameProfile added)
    {
        return SaveProfilesAsync(current, [.. current.Profiles, added]);
    }

    internal Task SaveAddedCharacterAsync(AppConfig current, GameProfile profile, GameCharacter added)
    {
        // The profile must still be in the current list; otherwise the character would be saved
        // into a profile that is gone.
        if (!current.Profiles.Contains(profile))
        {
            throw new InvalidOperationException("The target profile no longer exists.");
        }

        // A copy carries the added character, so the live profile only changes once the caller
        // adopts the saved config.
        var candidateProfile = new GameProfile
        {
            Id = profile.Id,
            Name = profile.Name,
            Enabled = profile.Enabled,
            BarConfirmation = profile.BarConfirmation,
            Windows = [.. profile.Windows, added]
        };

        return SaveProfilesAsync(current, current.Profiles.Select(p => p == profile ? candidateProfile : p).ToList());
    }

    internal async Task<List<ImageTemplateEntry>> SaveProfilesAsync(
        AppConfig current,
        List<GameProfile> profiles,
        IReadOnlyList<ImageTemplateAsset>? templates = null,
        IReadOnlyList<ImageTemplateEntry>? imported = null)
    {
        EnsureLoaded();
        // Ids already in the library. An imported entry is appended only when Add succeeds, so
        // duplicates, both against the library and within the import itself, are dropped.
        var known = imported == null
            ? null
            : (current.ImageTemplateLibrary ?? []).Select(e => Guid.Parse(e.TemplateId)).ToHashSet();
        var candidate = new AppConfig
        {
            Telegram = current.Telegram,
            Monitor = current.Monitor,
            Ui = current.Ui,
            Profiles = profiles,
            ImageTemplateLibrary = imported == null
                ? current.ImageTemplateLibrary
                : [
                    .. current.ImageTemplateLibrary ?? [],
                    .. imported.Where(e => known!.Add(Guid.Parse(e.TemplateId)))
                ]
        };
        await SaveConfigJsonAsync(candidate, ConfigWrite.Update, validateImages: true, templates: templates);
        // InstallConfig may have replaced the candidate's library with the one it actually wrote,
        // so this returns the persisted list.
        return candidate.ImageTemplateLibrary!;
    }

    internal Task SaveSettingsAsync(AppConfig candidate, bool clearRequested, List<GameProfile>? profileSnapshot)
    {
        EnsureLoaded();
        // Only the settings sections are normalized; profiles are taken as given.
        NormalizeSettings(candidate);
        // With a snapshot, the profiles written to disk come from it, while the settings and
        // credentials still come from candidate.
        var persisted = profileSnapshot == null
            ? candidate
            : new AppConfig
            {
                Telegram = candidate.Telegram,
                Monitor = candidate.Monitor,
                Ui = candidate.Ui,
                Profiles = profileSnapshot,
                ImageTemplateLibrary = candidate.ImageTemplateLibrary
            };
        return SaveConfigJsonAsync(persisted, ConfigWrite.Update, SecretStore.Capture(candidate), clearRequested, true);
    }

    private async Task SaveConfigJsonAsync(
        AppConfig cfg,
        ConfigWrite mode = ConfigWrite.Update,
        SecretPayload? credentials = null,
        bool clearRequested = false,
        bool validateImages = false,
        IReadOnlyList<ImageTemplateAsset>? templates = null)
    {
        // Serialized in memory first, so a serialization failure leaves the files untouched. cfg
        // goes on as imageConfig only when image validation is requested.
        using var serialized = new MemoryStream();
        await JsonSerializer.SerializeAsync(serialized, cfg, Options);
        InstallConfig(serialized.ToArray(), mode, credentials, null, clearRequested,
            validateImages ? cfg : null, templates);
    }

    private void InstallConfig(
        byte[] content,
        ConfigWrite mode,
        SecretPayload? credentials,
        ConfigPairSnapshot? pairedBackup = null,
        bool clearRequested = false,
        AppConfig? imageConfig = null,
        IReadOnlyList<ImageTemplateAsset>? templates = null)
    {
        // Every decision below uses the pair on disk at this moment, not what the caller last
        // loaded.
        lock (_installSync)
        {
            var previous = _journal.ReadActive();
            List<ImageTemplateEntry>? library = null;
            // The library is rebuilt from the on-disk library plus entries for newly referenced
            // templates. When the result is a different list than the candidate's, the content is
            // reserialized with it.
            if (imageConfig != null && Templates != null && previous.Config != null)
            {
                // The previous config must parse here; a JsonException propagates and aborts the
                // save.
                var persisted = ParseConfig(ReadText(previous.Config), out _).ImageTemplateLibrary;
                library = BuildLibrary(imageConfig, persisted, templates);
                if (!ReferenceEquals(library, imageConfig.ImageTemplateLibrary))
                {
                    content = JsonSerializer.SerializeToUtf8Bytes(new AppConfig
                    {
                        Telegram = imageConfig.Telegram,
                        Monitor = imageConfig.Monitor,
                        Ui = imageConfig.Ui,
                        Profiles = imageConfig.Profiles,
                        ImageTemplateLibrary = library
                    }, Options);
                }
            }
            if (imageConfig != null)
            {
                // Runs before the journal save, so a validation failure writes nothing, and new
                // template files are published before any config that references them.
                PrepareImageCommit(previous, imageConfig, templates);
            }

            var nextSecrets = previous.Secrets;
            var writeSecrets = false;
            var removesSecret = clearRequested;
            if (credentials != null)
            {
                // Stored secrets are decoded only to compare them with a non-empty payload. An
                // undecodable file gives null, which forces a rewrite.
                var previousSecrets = nextSecrets == null || credentials.IsEmpty ? null : SecretStore.Decode(nextSecrets);
                // An empty payload writes only if secrets existed, which clears them. A non-empty
                // payload writes when nothing comparable is stored or the values differ. For
                // example, stored BotToken "a" with an empty payload means writeSecrets is true,
                // nextSecrets is null, and in Update mode removesSecret is true.
                writeSecrets = credentials.IsEmpty ? nextSecrets != null : previousSecrets == null || !SecretStore.Matches(previousSecrets, credentials);
                removesSecret |= mode == ConfigWrite.Update && (credentials.IsEmpty ? writeSecrets : previousSecrets != null && SecretStore.RemovesCredential(previousSecrets, credentials));
                if (writeSecrets)
                {
                    nextSecrets = credentials.IsEmpty ? null : SecretStore.Encrypt(credentials);
                }
            }
            else if (pairedBackup != null)
            {
                // Restoring a backup pair also restores its secrets. They are written only when
                // their bytes differ from the active ones.
                nextSecrets = pairedBackup.Secrets;
                writeSecrets = !Equal(previous.Secrets, nextSecrets);
            }

            // && binds before ||: the previous config is protected on a Restore over existing
            // content, or whenever it is unparseable or still holds plaintext credentials.
            var protectPrevious = mode == ConfigWrite.Restore && previous.Config != null
                || ProtectPreviousConfig(previous.Config);
            try
            {
                _journal.Save(content, previous, nextSecrets, writeSecrets, mode, protectPrevious, removesSecret);
            }
            catch (ConfigRecoveryException)
            {
                // The pair may now be inconsistent, so saves stay refused until Load succeeds
                // again.
                _loaded = false;
                throw;
            }
            if (imageConfig != null)
            {
                if (Templates != null && previous.Config != null)
                {
                    // Written back only after a successful save, so callers see the library that
                    // is actually on disk.
                    imageConfig.ImageTemplateLibrary = library;
                }
                TemplateCache?.RetainOnly(imageConfig);
            }
        }
    }

    private static bool Equal(byte[]? left, byte[]? right)
    {
        // Null equals only null; otherwise the bytes are compared one by one.
        return left == null ? right == null : right != null && left.AsSpan().SequenceEqual(right);
    }

    /// <summary>
    /// File.Delete does not throw for a missing file, so calling this in a finally after a
    /// successful move is harmless. Access and I/O failures are logged, never thrown.
    /// </summary>
    private static void DeleteTemporaryFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CrashDiagnostics.Write("ConfigService.TempCleanup", ex);
        }
    }

    public bool HasSavedSecrets
    {
        get { return _secrets.Exists; }
    }

    public bool CanSaveHistory
    {
        // Saving is refused while Unread or ReadOnly, so a primary file that was never read or
        // could not be read is not overwritten.
        get { return _historyStorage is HistoryStorage.Missing or HistoryStorage.Ready; }
    }

    public async Task<List<HistoryItem>> LoadHistoryAsync()
    {
        EnsureLoaded();
        await _historyStorageGate.WaitAsync();
        try
        {
            // Set first, so any early exit or exception leaves saving disabled.
            _historyStorage = HistoryStorage.ReadOnly;
            var missing = false;
            var malformed = false;
            try
            {
                var result = await ReadHistoryFileAsync(HistoryPath);
                _historyStorage = HistoryStorage.Ready;
                return result;
            }
            catch (FileNotFoundException)
            {
                missing = true;
            }
            catch (JsonException ex)
            {
                malformed = true;
                CrashDiagnostics.Write("History.Load", ex);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                CrashDiagnostics.Write("History.Load", ex);
            }

            List<HistoryItem> backup;
            try
            {
                backup = await ReadHistoryFileAsync(HistoryPath + ".bak");
            }
            catch (FileNotFoundException)
            {
                // Neither file exists: this is a first run, so saving is enabled and the list
                // starts empty.
                if (missing)
                {
                    _historyStorage = HistoryStorage.Missing;
                }
                return [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                CrashDiagnostics.Write("History.LoadBackup", ex);
                return [];
            }

            // The primary exists but could not be read, so it is not repaired. The backup is
            // returned while saving stays off.
            if (!missing && !malformed)
            {
                return backup;
            }

            // Recovery writes the backup's content to a unique temp file, keeps a malformed
            // primary as .corrupt_<guid>, then moves the temp into place. It overwrites only when
            // the primary was malformed; if a file appeared where a missing one was, the move
            // throws.
            var temp = $"{HistoryPath}.{Guid.NewGuid():N}.tmp";
            try
            {
                await WriteHistoryFileAsync(temp, backup);
                if (malformed)
                {
                    File.Copy(HistoryPath, HistoryPath + ".corrupt_" + Guid.NewGuid().ToString("N"), false);
                }
                File.Move(temp, HistoryPath, malformed);
                _historyStorage = HistoryStorage.Ready;
                CrashDiagnostics.Write("History.Recovery", "Restored history from the validated backup.");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                CrashDiagnostics.Write("History.Recovery", ex);
            }
            finally
            {
                DeleteTemporaryFile(temp);
            }
            return backup;
        }
        finally
        {
            _historyStorageGate.Release();
        }
    }

    private static async Task<List<HistoryItem>> ReadHistoryFileAsync(string path)
    {
        await using var stream = File.OpenRead(path);
        // The length is checked before parsing, so an oversized file is rejected without being
        // deserialized.
        if (stream.Length > HistorySizeLimit)
        {
            throw new IOException("History file exceeds the safe 32 MB limit.");
        }
        var result = await JsonSerializer.DeserializeAsync<List<HistoryItem>>(stream, Options);
        // A document of just null, or an array holding null such as [null], counts as malformed,
        // so callers handle it like invalid JSON.
        if (result == null || result.Any(item => item == null))
        {
            throw new JsonException("History must be an array of event records.");
        }

        return result;
    }

    private static async Task WriteHistoryFileAsync(string path, IEnumerable<HistoryItem> items)
    {
        // CreateNew fails if the path already exists, which is why every caller uses a GUID-named
        // temp path.
        await using (var stream = new FileStream(path, FileMode.CreateNew,
            FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(stream, items, Options);
            // The size is known only after serializing. The oversize file is left behind for the
            // caller's cleanup.
            if (stream.Length > HistorySizeLimit)
            {
                throw new IOException("History file exceeds the safe 32 MB limit.");
            }
            // Flushed through to disk before closing, so the later rename publishes durable
            // content.
            stream.Flush(true);
        }
    }

    public async Task SaveHistoryAsync(IEnumerable<HistoryItem> items)
    {
        EnsureLoaded();
        await _historyStorageGate.WaitAsync();
        try
        {
            if (!CanSaveHistory)
            {
                // Quietly skipped until LoadHistoryAsync has put storage in Missing or Ready.
                return;
            }
            // One suffix names both the temp file and the staged backup. For example, HistoryPath
            // + ".<guid>.tmp" and HistoryPath + ".bak.<guid>.tmp".
            var uniqueSuffix = "." + Guid.NewGuid().ToString("N") + ".tmp";
            var temp = HistoryPath + uniqueSuffix;
            var backup = HistoryPath + ".bak";
            var stagedBackup = backup + uniqueSuffix;
            var keepStagedBackup = false;
            try
            {
                await WriteHistoryFileAsync(temp, items);
                var replace = _historyStorage == HistoryStorage.Ready;
                if (replace)
                {
                    // The current primary is copied and re-read before it is replaced. If it has
                    // become invalid, the exception aborts the save, and neither it nor the
                    // existing .bak is replaced.
                    File.Copy(HistoryPath, stagedBackup, false);
                    await ReadHistoryFileAsync(stagedBackup);
                }
                // Overwrites only in the Ready state. In the Missing state, a file that appeared
                // meanwhile makes the move throw instead of being lost.
                File.Move(temp, HistoryPath, replace);
                _historyStorage = HistoryStorage.Ready;
                if (replace)
                {
                    try
                    {
                        // .bak is rotated only after the new primary is in place. If the rotation
                        // fails, the staged copy is kept and its path logged so that copy is not
                        // lost.
                        File.Move(stagedBackup, backup, true);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        keepStagedBackup = true;
                        CrashDiagnostics.Write("History.BackupRotation " + stagedBackup, ex);
                    }
                }
            }
            finally
            {
                DeleteTemporaryFile(temp);
                if (!keepStagedBackup)
                {
                    DeleteTemporaryFile(stagedBackup);
                }
            }
        }
        finally
        {
            _historyStorageGate.Release();
        }
    }

    /// <summary>
    /// Reads the old plaintext locations: telegram.bot_token, and username/password under
    /// telegram.network.socks5 and telegram.network.http_proxy. Any parse failure is swallowed, and
    /// whatever was filled so far is returned.
    /// </summary>
    private static SecretPayload ExtractLegacySecrets(string json)
    {
        var result = new SecretPayload();
        try
        {
            using var document = JsonDocument.Parse(json);
            if (!TryObject(document.RootElement, "telegram", out var telegram))
            {
                return result;
            }
            result.BotToken = StringValue(telegram, "bot_token");
            if (!TryObject(telegram, "network", out var network))
            {
                return result;
            }
            if (TryObject(network, "socks5", out var socks))
            {
                result.SocksUsername = StringValue(socks, "username");
                result.SocksPassword = StringValue(socks, "password");
            }
            if (TryObject(network, "http_proxy", out var http))
            {
                result.HttpUsername = StringValue(http, "username");
                result.HttpPassword = StringValue(http, "password");
            }
        }
        catch
        {
        }
        return result;
    }

    private static bool TryObject(JsonElement parent, string name, out JsonElement value)
    {
        // Both the parent and the found value must be JSON objects; anything else reports not
        // found, with value left at default.
        if (parent.ValueKind == JsonValueKind.Object && TryProperty(parent, name, out value) && value.ValueKind == JsonValueKind.Object)
        {
            return true;
        }
        value = default;
        return false;
    }

    private static string StringValue(JsonElement parent, string name)
    {
        // Returns "" for a non-object parent, an absent property, a non-string value, or a null
        // string.
        return parent.ValueKind == JsonValueKind.Object
               && TryProperty(parent, name, out var value)
               && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }

    /// <summary>
    /// Callers check that parent is an object first, because TryGetProperty throws on other kinds.
    /// After the exact match, the first property that matches case-insensitively in document order
    /// wins; for example "Bot_Token" matches "bot_token".
    /// </summary>
    private static bool TryProperty(JsonElement parent, string name, out JsonElement value)
    {
        if (parent.TryGetProperty(name, out value))
        {
            return true;
        }
        foreach (var property in parent.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Copies, never moves, files from the program folder into the data folder, so the originals
    /// stay. Any failure is logged and never stops loading.
    /// </summary>
    private void TryMigrateLegacyFiles()
    {
        try
        {
            var appDir = AppContext.BaseDirectory;
            MigrateFileIfNeeded(Path.Combine(appDir, "game_monitor_history.json"), HistoryPath);
            MigrateFileIfNeeded(Path.Combine(appDir, "game_monitor.log"), LogPath);
            MigrateFileIfNeeded(Path.Combine(appDir, "game_monitor_crash.log"), AppPaths.CrashLogPath);

            var oldShots = Path.Combine(appDir, "screenshots");
            // Screenshots are copied only into an empty destination folder, and a file that fails
            // to copy is skipped.
            if (Directory.Exists(oldShots) && !Directory.EnumerateFileSystemEntries(AppPaths.ScreenshotDirectory).Any())
            {
                foreach (var file in Directory.EnumerateFiles(oldShots))
                {
                    try
                    {
                        File.Copy(file, Path.Combine(AppPaths.ScreenshotDirectory, Path.GetFileName(file)), false);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch (Exception ex)
        {
            CrashDiagnostics.Write("ConfigService.TryMigrateLegacyFiles", ex);
        }
    }

    private static void MigrateFileIfNeeded(string oldPath, string newPath)
    {
        // Only a missing destination with an existing source is migrated, so data already in the
        // new location always wins.
        if (File.Exists(newPath) || !File.Exists(oldPath))
        {
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(newPath)!);
        try
        {
            // No overwrite; a copy that fails, including one racing with a newly created
            // destination, is ignored.
            File.Copy(oldPath, newPath, false);
        }
        catch
        {
        }
    }

    private static AppConfig Normalize(AppConfig c) => Normalize(c, out _);

    /// <summary>
    /// A library that fails validation throws JsonException, so parsing treats it as a damaged
    /// config. identityChanged reports whether ConfigIdentity.EnsureUniqueIds changed any ids.
    /// </summary>
    private static AppConfig Normalize(AppConfig c, out bool identityChanged)
    {
        NormalizeSettings(c);
        ValidateLibrary(c.ImageTemplateLibrary);
        c.Profiles ??= [];
        foreach (var p in c.Profiles)
        {
            p.Windows ??= [];
            foreach (var ch in p.Windows)
            {
                ch.FreezeDetection ??= new FreezeConfig();
                ch.Indicators ??= [];
                foreach (var i in ch.Indicators)
                {
                    // A missing colour becomes [255, 0, 0], and shorter lists are padded with
                    // zeros; for example [10] becomes [10, 0, 0]. Longer lists are kept.
                    i.Color ??= [255, 0, 0];
                    while (i.Color.Count < 3) i.Color.Add(0);
                    // An image indicator without an assigned region gets an explicit 0×0 region.
                    // Other indicators only get a region when theirs is null.
                    if (ImageTriggerValidation.IsImage(i) && (!i.RegionAssigned || i.Region == null))
                    {
                        i.Region = new RegionConfig { Width = 0, Height = 0 };
                    }
                    else
                    {
                        i.Region ??= new RegionConfig();
                    }
                    i.Levels ??= [];
                    i.Comparison = IndicatorComparison.Normalize(i.Comparison, i.Type);
                }
            }
        }
        identityChanged = ConfigIdentity.EnsureUniqueIds(c);
        return c;
    }

    private static void NormalizeSettings(AppConfig c)
    {
        c.Telegram ??= new TelegramConfig();
        // Values outside the accepted minute set reset to 0; for example 7 becomes 0.
        if (c.Telegram.AlarmRepeatMinutes is not (0 or 1 or 3 or 5 or 10 or 15))
        {
            c.Telegram.AlarmRepeatMinutes = 0;
        }
        c.Telegram.Network ??= new TelegramNetworkConfig();
        c.Telegram.Network.Direct ??= new DirectTransportConfig();
        c.Telegram.Network.Socks5 ??= new Socks5TransportConfig();
        c.Telegram.Network.HttpProxy ??= new HttpProxyTransportConfig();
        c.Telegram.Network.Tor ??= new TorTransportConfig();
        c.Telegram.Network.CustomApi ??= new CustomApiTransportConfig();
        c.Monitor ??= new MonitorConfig();
        c.Ui ??= new UiConfig();
        c.Ui.Language = LocalizationService.NormalizeLanguage(c.Ui.Language);
        // NaN or infinite values become 5, and finite values are clamped to 1 through 3600; for
        // example 0.2 becomes 1.
        c.Monitor.CheckInterval = double.IsFinite(c.Monitor.CheckInterval)
            ? Math.Clamp(c.Monitor.CheckInterval, 1, 3600)
            : 5;
        c.Monitor.HistoryLimit = Math.Clamp(c.Monitor.HistoryLimit, 10, 2000);
        c.Monitor.GuiLogLines = Math.Clamp(c.Monitor.GuiLogLines, 100, 3000);
    }

    /// <summary>
    /// Both are null when no codec was supplied to the constructor.
    /// </summary>
    internal ImageTemplateStore? Templates { get; }
    internal ImageTemplateCache? TemplateCache { get; }

    private bool HasSavedImageData()
    {
        // Either folder existing counts as saved image data, and errors other than not-found
        // propagate.
        return ExistsOrThrow(Path.Combine(BaseDirectory, "Templates"))
            || ExistsOrThrow(Path.Combine(BaseDirectory, CompatibilityBackup));
    }

    private void PrepareImageCommit(
        ConfigPairSnapshot previous,
        AppConfig candidate,
        IReadOnlyList<ImageTemplateAsset>? assets)
    {
        // With no image indicators, supplied assets have nothing to belong to, so they are
        // rejected; otherwise there is nothing to check.
        var images = Images(candidate).ToArray();
        if (images.Length == 0)
        {
            if (assets is { Count: > 0 })
            {
                throw new ImageTemplateException(TemplateError.InvalidSettings);
            }
            return;
        }
        // Changes are judged against the saved config, so one must exist.
        if (previous.Config == null)
        {
            throw new ConfigRecoveryException();
        }

        var persisted = ParseConfig(ReadText(previous.Config), out _);
        // Old image indicators are keyed by indicator Id, case-insensitively, so each new
        // indicator can be matched to its saved form.
        var before = Images(persisted).ToDictionary(i => i.Id, StringComparer.OrdinalIgnoreCase);
        var byId = assets?.ToDictionary(a => a.Id) ?? [];
        var seen = new HashSet<Guid>();
        foreach (var indicator in images)
        {
            if (ImageTriggerValidation.TryId(indicator.ImageTrigger?.TemplateId, out var id))
            {
                seen.Add(id);
            }
            // Only new indicators, or ones whose image settings changed, are validated against the
            // store and the supplied assets. Unchanged ones are trusted as saved.
            if (!before.TryGetValue(indicator.Id, out var old) || !SameImageSettings(old, indicator))
            {
                if (Templates == null)
                {
                    throw new ImageTemplateException(TemplateError.Access);
                }
                var error = Templates.Validate(indicator, byId);
                if (error != TemplateError.None)
                {
                    throw new ImageTemplateException(error);
                }
            }
        }
        // Every supplied asset must be referenced by some image indicator, so a stray asset is
        // never published.
        if (byId.Keys.Any(id => !seen.Contains(id)))
        {
            throw new ImageTemplateException(TemplateError.InvalidId);
        }
        // First image save: nothing image-related has been persisted yet. If the existing
        // compatibility backup references templates, the save is refused. Otherwise the previous
        // pair is copied there without PNGs, unless the previous config has to be protected.
        if (before.Count == 0 && persisted.ImageTemplateLibrary == null)
        {
            var backupDirectory = Path.Combine(BaseDirectory, CompatibilityBackup);
            if (ImageTemplateStore.SafeDirectory(backupDirectory, false))
            {
                var ids = new HashSet<Guid>();
                ReadReferenceFile(Path.Combine(backupDirectory, "config.json"), ids);
                if (ids.Count != 0)
                {
                    throw new ConfigRecoveryException();
                }
            }
            else
            {
                if (ProtectPreviousConfig(previous.Config))
                {
                    throw new ConfigRecoveryException();
                }
                WriteImageBackup(backupDirectory, previous, []);
            }
        }
        // Assets are published only after every check passed, and still before the journal write
        // in InstallConfig.
        foreach (var asset in byId.Values)
        {
            Templates.Publish(asset);
        }
    }

    private static IEnumerable<IndicatorConfig> Images(AppConfig config)
    {
        // Expects a normalized config, since null collections would throw here.
        return config.Profiles.SelectMany(p => p.Windows).SelectMany(c => c.Indicators)
            .Where(ImageTriggerValidation.IsImage);
    }

    private static bool SameImageSettings(IndicatorConfig a, IndicatorConfig b)
    {
        // Turning a disabled indicator on counts as a change and forces revalidation, while
        // turning it off does not. Triggers are compared through their serialized JSON.
        return (!b.Enabled || a.Enabled)
            && a.Name == b.Name
            && a.Region.Left == b.Region.Left
            && a.Region.Top == b.Region.Top
            && a.Region.Width == b.Region.Width
            && a.Region.Height == b.Region.Height
            && JsonSerializer.Serialize(a.ImageTrigger, Options) == JsonSerializer.Serialize(b.ImageTrigger, Options);
    }

    /// <summary>
    /// Returns how many templates were removed, or an error key with zero. Nothing is touched while
    /// a pair write is pending, or if any referenced template fails to read or validate.
    /// </summary>
    internal (int Deleted, string? ErrorKey) QuarantineUnusedTemplates(DateTime utcNow)
    {
        lock (_installSync)
        {
            if (!_loaded || Templates == null)
            {
                return (0, "config-unavailable");
            }
            try
            {
                if (ExistsOrThrow(ConfigPath + ".pair.pending"))
                {
                    return (0, "config-recovery-pending");
                }
                var references = RecoveryReferences();
                foreach (var id in references)
                {
                    var access = Templates.ReadPng(id);
                    if (access.Bytes == null || Templates.CheckPng(access.Bytes) != TemplateError.None)
                    {
                        return (0, "referenced-template-unavailable");
                    }
                }
                // The cutoff passed to the store is utcNow minus 7 days.
                return (Templates.Quarantine(references, utcNow.AddDays(-7)), null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or System.ComponentModel.Win32Exception)
            {
                CrashDiagnostics.Write("ImageTemplate.Quarantine", ex.GetType().Name);
                return (0, "recovery-snapshot-unreadable");
            }
        }
    }

    /// <summary>
    /// Union of template ids from the active config, which must exist, the journal backup,
    /// config.json.bak and config.json.corrupt_* files in the base folder, and the compatibility
    /// backup. Any unreadable source throws.
    /// </summary>
    private HashSet<Guid> RecoveryReferences()
    {
        var ids = new HashSet<Guid>();
        CollectReferences(_journal.ReadActive().Config ?? throw new ConfigRecoveryException(), ids);
        var backup = _journal.ReadBackup()?.Config;
        if (backup != null)
        {
            CollectReferences(backup, ids);
        }
        // The pattern also matches temp and other files, so only the exact backup name and the
        // corrupt prefix are read.
        foreach (var path in Directory.EnumerateFiles(BaseDirectory, "config.json*"))
        {
            var name = Path.GetFileName(path);
            if (name == "config.json.bak" || name.StartsWith("config.json.corrupt_", StringComparison.OrdinalIgnoreCase))
            {
                ReadReferenceFile(path, ids);
            }
        }
        var directory = Path.Combine(BaseDirectory, CompatibilityBackup);
        if (ImageTemplateStore.SafeDirectory(directory, false))
        {
            ReadReferenceFile(Path.Combine(directory, "config.json"), ids);
        }
        return ids;
    }

    /// <summary>
    /// 32 × 1024 × 1024 = 33,554,432 bytes, applied to every reference document.
    /// </summary>
    private const int MaxReferenceDocumentBytes = 32 * 1024 * 1024;

    private static void ReadReferenceFile(string path, HashSet<Guid> ids)
    {
        // Directories and reparse points such as symbolic links are refused outright rather than
        // followed.
        if ((File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        {
            throw new ConfigRecoveryException();
        }
        CollectReferences(ImageTemplateStore.ReadBounded(path, MaxReferenceDocumentBytes).Bytes
            ?? throw new ConfigRecoveryException(), ids);
    }

    /// <summary>
    /// The document must also parse as a config whose image indicators all have valid settings;
    /// otherwise the whole operation is refused.
    /// </summary>
    private static void CollectReferences(byte[] content, HashSet<Guid> ids)
    {
        if (content.Length > MaxReferenceDocumentBytes) throw new ConfigRecoveryException();
        var json = ReadText(content);
        using var document = JsonDocument.Parse(json);
        if (Images(ParseConfig(json, out _)).Any(indicator =>
            ImageTriggerValidation.Settings(indicator, out _, out _) != TemplateError.None))
        {
            throw new ConfigRecoveryException();
        }
        // Visits the entire JSON tree, so any object carrying a valid template_id string counts,
        // whether it is an indicator or not.
        static void Walk(JsonElement value, HashSet<Guid> ids)
        {
            if (value.ValueKind == JsonValueKind.Array)
            {
                foreach (var child in value.EnumerateArray()) Walk(child, ids);
            }
            if (value.ValueKind != JsonValueKind.Object)
            {
                return;
            }
            foreach (var property in value.EnumerateObject())
            {
                if (property.Name.Equals("template_id", StringComparison.OrdinalIgnoreCase)
                    && property.Value.ValueKind == JsonValueKind.String
                    && ImageTriggerValidation.TryId(property.Value.GetString(), out var id))
                {
                    ids.Add(id);
                }
                Walk(property.Value, ids);
            }
        }
        Walk(document.RootElement, ids);
    }

    /// <summary>
    /// Refused while a pair write is pending, or when the active config is missing, unparseable, or
    /// still holds plaintext credentials.
    /// </summary>
    internal void BackupImageConfiguration(string destination)
    {
        lock (_installSync)
        {
            EnsureLoaded();
            if (ExistsOrThrow(ConfigPath + ".pair.pending"))
            {
                throw new ConfigRecoveryException();
            }
            var snapshot = _journal.ReadActive();
            if (snapshot.Config == null || ProtectPreviousConfig(snapshot.Config))
            {
                throw new ConfigRecoveryException();
            }
            var ids = new HashSet<Guid>();
            CollectReferences(snapshot.Config, ids);
            WriteImageBackup(Path.GetFullPath(destination), snapshot, ids);
        }
    }

    private void WriteImageBackup(string destination, ConfigPairSnapshot snapshot, IEnumerable<Guid> ids)
    {
        // The destination needs an existing parent that ImageTemplateStore.SafeDirectory accepts.
        var parent = Path.GetDirectoryName(destination)
            ?? throw new ArgumentException("Backup needs a parent directory.");
        if (!ImageTemplateStore.SafeDirectory(parent, false))
        {
            throw new DirectoryNotFoundException();
        }
        // Staging happens in a GUID-named sibling folder, so the final Directory.Move is a rename
        // within the same parent. That move throws if the destination already exists.
        var temporary = Path.Combine(parent, $".gm-template-backup-{Guid.NewGuid():N}");
        Directory.CreateDirectory(temporary);
        try
        {
            ConfigPairJournal.WriteStage(Path.Combine(temporary, "config.json"), snapshot.Config!, true);
            if (snapshot.Secrets is { } secrets)
            {
                ConfigPairJournal.WriteStage(Path.Combine(temporary, "secrets.dat"), secrets, true);
            }
            foreach (var id in ids)
            {
                // Each referenced PNG must read and pass the store's check, or the whole backup
                // fails before the move.
                var png = Templates?.ReadPng(id) ?? new TemplateAccess(TemplateError.Access, null);
                if (png.Bytes == null)
                {
                    throw new ImageTemplateException(png.Error);
                }
                var validation = Templates!.CheckPng(png.Bytes);
                if (validation != TemplateError.None)
                {
                    throw new ImageTemplateException(validation);
                }
                var templates = Path.Combine(temporary, "Templates");
                Directory.CreateDirectory(templates);
                ConfigPairJournal.WriteStage(Path.Combine(templates, id.ToString("N") + ".png"), png.Bytes, false);
            }
            Directory.Move(temporary, destination);
        }
        finally
        {
            // Only the files this method writes are deleted. Anything else left in the folder
            // makes Directory.Delete fail, and that failure is logged.
            if (Directory.Exists(temporary))
            {
                try
                {
                    var templates = Path.Combine(temporary, "Templates");
                    if (Directory.Exists(templates))
                    {
                        foreach (var file in Directory.EnumerateFiles(templates)) File.Delete(file);
                        Directory.Delete(templates);
                    }
                    File.Delete(Path.Combine(temporary, "config.json"));
                    File.Delete(Path.Combine(temporary, "secrets.dat"));
                    Directory.Delete(temporary);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    CrashDiagnostics.Write("ImageTemplate.BackupCleanup", ex.GetType().Name);
                }
            }
        }
    }

    internal const int TemplateNameLimit = 120;

    internal static string TemplateName(string name, Guid id, string language)
    {
        // Control characters are removed and whitespace trimmed before measuring.
        name = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (name.Length > TemplateNameLimit)
        {
            // The name is cut to 120 characters, or to 119 when character 119 is a high surrogate,
            // so a surrogate pair is never split.
            name = name[..(char.IsHighSurrogate(name[TemplateNameLimit - 1]) ? TemplateNameLimit - 1 : TemplateNameLimit)].TrimEnd();
        }
        // An empty name becomes a localized word plus the id's first 8 hex digits; "en" gives
        // "Template " followed by those digits.
        return name.Length > 0
            ? name : (language == "en" ? "Template" : "Эталон") + " " + id.ToString("N")[..8];
    }

    private static void ValidateLibrary(List<ImageTemplateEntry>? entries)
    {
        if (entries == null) return;
        var ids = new HashSet<Guid>();
        foreach (var entry in entries)
        {
            // Rejects null entries, ids that are invalid or duplicated, names that are blank,
            // longer than 120 characters or contain control characters, and sizes that are neither
            // 0×0 nor accepted by ImageTemplateStore.ValidSize.
            if (entry == null
                || !ImageTriggerValidation.TryId(entry.TemplateId, out var id)
                || !ids.Add(id)
                || string.IsNullOrWhiteSpace(entry.DisplayName)
                || entry.DisplayName.Length > TemplateNameLimit
                || entry.DisplayName.Any(char.IsControl)
                || !((entry.Width == 0 && entry.Height == 0)
                    || ImageTemplateStore.ValidSize(entry.Width, entry.Height)))
            {
                throw new JsonException("Invalid image template library.");
            }
        }
    }

    private List<ImageTemplateEntry> BuildLibrary(
        AppConfig candidate,
        List<ImageTemplateEntry>? persisted,
        IReadOnlyList<ImageTemplateAsset>? proposed)
    {
        if (Templates == null)
        {
            return candidate.ImageTemplateLibrary!;
        }
        // The on-disk list is reused until a new entry is needed, then copied. When persisted is
        // null and nothing new is referenced, null comes back.
        var library = persisted;
        var known = (persisted ?? []).Select(e => Guid.Parse(e.TemplateId)).ToHashSet();
        var proposedById = proposed?.ToDictionary(a => a.Id);
        var candidateById = (candidate.ImageTemplateLibrary ?? [])
            .ToDictionary(e => Guid.Parse(e.TemplateId));
        foreach (var indicator in Images(candidate))
        {
            // Ids already known are skipped, including repeats within this candidate, so each
            // template gets one entry.
            if (!ImageTriggerValidation.TryId(indicator.ImageTrigger?.TemplateId, out var id)
                || !known.Add(id))
            {
                continue;
            }
            if (ReferenceEquals(library, persisted))
            {
                library = [.. persisted ?? []];
            }
            // Display name precedence: the proposed asset's name, then the candidate's entry, then
            // the indicator name. The size comes from the asset, or else from the stored pixels.
            // For example, persisted [A] with a new proposed B yields [A, B].
            var proposedAsset = proposedById?.GetValueOrDefault(id);
            var hint = candidateById.GetValueOrDefault(id);
            var pixels = proposedAsset == null ? Templates.LoadPixels(id).Pixels : default;
            library.Add(new ImageTemplateEntry(
                id.ToString("N"),
                TemplateName(proposedAsset?.LibraryName ?? hint?.DisplayName ?? indicator.Name, id, candidate.Ui.Language),
                hint?.CreatedAt ?? (proposedAsset == null ? null : DateTimeOffset.UtcNow),
                proposedAsset?.Width ?? pixels.Width,
                proposedAsset?.Height ?? pixels.Height));
        }
        return library!;
    }

    internal void ChangeLibraryEntry(AppConfig current, Guid id, string? name)
    {
        lock (_installSync)
        {
            EnsureLoaded();
            var persisted = _journal.ReadActive();
            if (persisted.Config == null)
            {
                throw new ConfigRecoveryException();
            }
            // Edits apply to the freshly parsed on-disk config, not to current, so unsaved edits
            // in current are not written.
            var config = ParseConfig(ReadText(persisted.Config), out _);
            var library = config.ImageTemplateLibrary ?? throw new ImageTemplateException(TemplateError.InvalidId);
            var index = library.FindIndex(e => Guid.Parse(e.TemplateId) == id);
            if (index < 0)
            {
                throw new ImageTemplateException(TemplateError.InvalidId);
            }
            if (name == null)
            {
                // Removal is refused without a store, while the store holds the template, or while
                // any image indicator in the saved config uses it.
                if (Templates == null || Templates.IsHeld(id) || CountTemplateUses(config).ContainsKey(id))
                {
                    throw new InvalidOperationException("The image template is in use.");
                }
                library.RemoveAt(index);
            }
            else
            {
                library[index] = library[index] with
                {
                    DisplayName = TemplateName(name, id, current.Ui.Language)
                };
            }
            // No credentials and no image config are passed, so secrets.dat is kept and the
            // library is not rebuilt.
            InstallConfig(JsonSerializer.SerializeToUtf8Bytes(config, Options), ConfigWrite.Update, null);
            current.ImageTemplateLibrary = library;
        }
    }

    /// <summary>
    /// Counts image indicators per template id, skipping invalid ids; two indicators sharing one id
    /// give a count of 2.
    /// </summary>
    internal static Dictionary<Guid, int> CountTemplateUses(AppConfig config)
    {
        var usage = new Dictionary<Guid, int>();
        foreach (var indicator in Images(config))
        {
            if (ImageTriggerValidation.TryId(indicator.ImageTrigger?.TemplateId, out var id))
            {
                usage[id] = usage.GetValueOrDefault(id) + 1;
            }
        }
        return usage;
    }
}
