/*
 * Exports one game profile to a versioned JSON document and imports such a document back as a new,
 * disabled profile. Snapshot builds the document from live configuration and embeds the PNGs of
 * any image templates it references. WriteAsync serializes the document to a staging file and
 * moves it into place. ReadAsync reads a bounded file and checks its format and schema version
 * before full deserialization. Validate runs at each of these boundaries, so export, write, read
 * and import share one set of limits. PrepareImport stores embedded PNGs, reuses byte-identical
 * stored templates, and hands a template id remap to CreateImportedProfile, which assigns fresh
 * ids.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using GameMonitor.Models;

namespace GameMonitor.Services;

internal static class ProfileTransfer
{
    /// <summary>
    /// 2 MiB (2,097,152 bytes) caps both the serialized output and any file read back.
    /// </summary>
    internal const int MaxBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Schema 1 carries no templates, schema 2 embeds templates without names or dates, and schema
    /// 3 adds library display names; Validate ties each version to that template shape.
    /// </summary>
    private const string Format = "game-monitor-profiles";
    private const int Version = 1;
    private const int ImageVersion = 2;
    private const int LibraryVersion = 3;
    private const int MaxTemplates = 64;
    private const int MaxName = 120;
    private const int MaxCharacters = 500;
    private const int MaxIndicators = 5000;
    private const int MaxLevels = 32;
    private const int MaxTotalLevels = 10000;
    /// <summary>
    /// Used as both frame width and height when region validation checks bar and color-trigger
    /// regions.
    /// </summary>
    private const int MaxBounds = 32768;
    /// <summary>
    /// Strict reading: duplicate keys, unknown members, missing required constructor values and
    /// nulls in non-nullable members all fail deserialization; MaxDepth is also reused by Decode's
    /// pre-parse.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        AllowDuplicateProperties = false,
        MaxDepth = 16,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true
    };

    internal static ProfileTransferDocument Snapshot(GameProfile profile, IEnumerable<GameCharacter> ordered, MonitorConfig monitor, string appVersion, ImageTemplateStore? store = null,
        IReadOnlyList<ImageTemplateEntry>? library = null)
    {
        // Each field falls back separately to the monitor-wide setting when the profile has no
        // policy or no value, then is clamped; for example AlarmChecks 0 becomes 1 and Hysteresis
        // -5 becomes 0.
        var policy = profile.BarConfirmation;
        var confirmation = new TransferBarPolicy(
            Math.Max(1, policy?.AlarmChecks ?? monitor.RequiredLowChecks),
            Math.Max(1, policy?.RecoveryChecks ?? monitor.RequiredRecoveryChecks),
            Math.Max(0, policy?.Hysteresis ?? monitor.RecoveryHysteresisPercent));
        // Taking one past the limit detects overflow without enumerating a huge sequence: 501
        // characters is rejected. Sums use long so large counts cannot wrap.
        var characters = ordered.Take(MaxCharacters + 1).ToArray();
        if (characters.Length > MaxCharacters || characters.Sum(c => (long)c.Indicators.Count) > MaxIndicators)
            throw new ProfileTransferException(ProfileTransferError.Size);
        // Lazy query; each Any, Sum and Where below re-enumerates the materialized characters
        // array.
        var indicators = characters.SelectMany(c => c.Indicators);
        if (indicators.Any(i => i.Levels.Count > MaxLevels) || indicators.Sum(i => (long)i.Levels.Count) > MaxTotalLevels)
            throw new ProfileTransferException(ProfileTransferError.Size);
        // ParseId throws a Data error for any non-GUID id. Type is lowercased and Comparison
        // normalized so Validate's exact string matches accept them.
        var transferCharacters = characters.Select(c => new TransferCharacter(
            ParseId(c.Id), c.Nickname, c.Enabled,
            new TransferFreeze(c.FreezeDetection.Enabled, c.FreezeDetection.Seconds, c.FreezeDetection.MinimumChangePercent),
            c.Indicators.Select(i => new TransferIndicator(
                ParseId(i.Id), i.Name, i.Type.ToLowerInvariant(), i.Enabled, [.. i.Color], i.Tolerance,
                new TransferRegion(i.Region.Left, i.Region.Top, i.Region.Width, i.Region.Height),
                [.. i.Levels.Select(l => new TransferLevel(l.Name, l.Emoji, l.Threshold, l.Photo))],
                i.TriggerPercent, IndicatorComparison.Normalize(i.Comparison, i.Type), i.ImageTrigger)).ToArray())).ToArray();
        // Only image indicators pull templates into the document; with none, templates stays null.
        var referencedImages = indicators.Where(ImageTriggerValidation.IsImage).ToArray();
        var templates = referencedImages.Length == 0 ? null : ExportTemplates(referencedImages, store, library);
        // Version choice: no templates gives 1, templates without a library gives 2, templates
        // with a library gives 3. A library alone, with no image indicators, still yields 1.
        var document = new ProfileTransferDocument(Format, templates is null ? Version : library is null ? ImageVersion : LibraryVersion, appVersion,
            [new TransferProfile(ParseId(profile.Id), profile.Name, profile.Enabled, confirmation, transferCharacters)], templates);
        // Rechecks the built document so an export that could not be imported back fails here
        // instead of producing a file.
        Validate(document);
        return document;
    }

    internal static async Task WriteAsync(string destination, ProfileTransferDocument document)
    {
        Validate(document);
        byte[] bytes;
        // Serializer failures surface as a Serialization error rather than raw JSON exceptions.
        try { bytes = JsonSerializer.SerializeToUtf8Bytes(document, Json); }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        { throw new ProfileTransferException(ProfileTransferError.Serialization); }
        if (bytes.Length > MaxBytes) throw new ProfileTransferException(ProfileTransferError.Size);
        var path = Path.GetFullPath(destination);
        // The staging file sits in the destination directory, so the final File.Move is a rename
        // on the same volume; the random name avoids clashing with other writers.
        var staging = Path.Combine(Path.GetDirectoryName(path)!, $".game-monitor-{Guid.NewGuid():N}.tmp");
        var staged = false;
        try
        {
            // CreateNew refuses to reuse an existing file, and WriteThrough asks the OS to push
            // the bytes to disk before the move.
            await using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                // Set only once the staging file exists, so the cleanup below never deletes a file
                // this call did not create.
                staged = true;
                await stream.WriteAsync(bytes);
                await stream.FlushAsync();
            }
            // The two-argument File.Move does not overwrite, so an existing destination makes it
            // throw; the destination is left intact and the staging file is removed in finally.
            File.Move(staging, path);
            staged = false;
        }
        finally
        {
            // Cleanup errors are swallowed so any exception from the write or move is what the
            // caller sees.
            try { if (staged) File.Delete(staging); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    internal static async Task<ProfileTransferDocument> ReadAsync(string path)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var length = stream.Length;
        // The length is checked before allocating, so an oversized file never causes a large
        // buffer.
        if (length > MaxBytes) throw new ProfileTransferException(ProfileTransferError.Size);
        var bytes = new byte[(int)length];
        await stream.ReadExactlyAsync(bytes);
        // A further byte means the file grew after Length was read; it is reported as a Size error
        // instead of being silently truncated.
        if (stream.ReadByte() is not -1) throw new ProfileTransferException(ProfileTransferError.Size);
        var document = Decode(bytes);
        Validate(document);
        return document;
    }

    private static ProfileTransferDocument Decode(ReadOnlySpan<byte> bytes)
    {
        // Strips a UTF-8 byte order mark, three bytes, before parsing.
        if (bytes.StartsWith("\uFEFF"u8)) bytes = bytes[3..];
        // A lightweight pre-parse checks the header first, so a foreign JSON file reports Format
        // or Version instead of a generic deserialization failure.
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { MaxDepth = Json.MaxDepth });
        using var tree = JsonDocument.ParseValue(ref reader);
        if (tree.RootElement.ValueKind is not JsonValueKind.Object)
            throw new ProfileTransferException(ProfileTransferError.Format);
        if (!tree.RootElement.TryGetProperty("format", out var format) || format.ValueKind is not JsonValueKind.String ||
            format.GetString() is not Format)
            throw new ProfileTransferException(ProfileTransferError.Format);
        // schemaVersion must be an integral JSON number equal to 1, 2 or 3; 2.5 or "1" both fail
        // with a Version error.
        if (!tree.RootElement.TryGetProperty("schemaVersion", out var schema) || schema.ValueKind is not JsonValueKind.Number ||
            !schema.TryGetInt32(out var schemaVersion) || schemaVersion is not (Version or ImageVersion or LibraryVersion))
            throw new ProfileTransferException(ProfileTransferError.Version);
        return JsonSerializer.Deserialize<ProfileTransferDocument>(bytes, Json) ?? throw new ProfileTransferException(ProfileTransferError.Data);
    }

    /// <summary>
    /// Names are compared trimmed and case-insensitively. If "Raid" is taken, "Raid (2)" is tried,
    /// then "Raid (3)", until one is free.
    /// </summary>
    internal static string AvailableName(AppConfig current, string source)
    {
        var used = current.Profiles.Select(p => p.Name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var name = source.Trim();
        if (!used.Contains(name)) return name;
        for (var index = 2; ; index++)
        {
            var suffix = FormattableString.Invariant($" ({index})");
            // Truncates the base so base plus suffix stays within 120 characters: with suffix "
            // (2)" (4 characters) at most 116 are kept.
            var end = Math.Min(name.Length, MaxName - suffix.Length);
            // Steps back one character so truncation does not split a surrogate pair.
            if (char.IsHighSurrogate(name[end - 1])) end--;
            var candidate = name[..end].TrimEnd() + suffix;
            if (!used.Contains(candidate)) return candidate;
        }
    }

    internal static GameProfile CreateImportedProfile(AppConfig current, ProfileTransferDocument document, string name)
    {
        // Only schema 1 is accepted here: Validate forbids image triggers below schema 2, so the
        // empty template map is never consulted.
        if (document.SchemaVersion is not Version)
            throw new ProfileTransferException(ProfileTransferError.Version);
        return CreateImportedProfile(current, document, name, []);
    }

    /// <summary>
    /// Returns the new profile, the assets the caller still has to persist, and library entries
    /// keyed by final template id.
    /// </summary>
    internal static (GameProfile Profile, ImageTemplateAsset[] NewAssets, ImageTemplateEntry[] Metadata) PrepareImport(AppConfig current,
        ProfileTransferDocument document, string name, ImageTemplateStore? store)
    {
        Validate(document);
        if (document.Templates is null)
            return (CreateImportedProfile(current, document, name, []), [], []);
        if (store is null)
            throw new ProfileTransferException(ProfileTransferError.TemplateAccess);

        // Validate guarantees each embedded template is referenced by at least one image
        // indicator, so First() on this lookup always finds one.
        var indicators = document.Profiles[0].Characters.SelectMany(c => c.Indicators)
            .Where(i => i.Type is "image_trigger").ToLookup(i => ParseId(i.ImageTrigger!.TemplateId));
        var sourceAssets = new Dictionary<Guid, ImageTemplateAsset>();
        foreach (var template in document.Templates)
        {
            if (store.CheckPng(template.Png) is var error and not TemplateError.None)
                throw TemplateFailure(error);
            // The comparison mode for the import is taken from the first indicator referencing the
            // template.
            var mode = indicators[template.Id].First().ImageTrigger!.ComparisonMode == "color"
                ? ImageComparisonMode.Color : ImageComparisonMode.Grayscale;
            // ImportBytes gives the asset its own Id, which becomes the template's id if no stored
            // copy is reused.
            var imported = store.ImportBytes(template.Png, mode);
            if (imported.Asset is not { } asset)
                throw TemplateFailure(imported.Error);
            sourceAssets.Add(template.Id, asset);
        }

        // Groups the freshly imported assets by SHA-256 hex digest; its Count is the number of
        // distinct digests.
        var local = sourceAssets.Values.ToLookup(PngDigest);
        var existing = new Dictionary<string, (Guid Id, byte[] Png)>(StringComparer.Ordinal);
        // Candidates are every template referenced by any existing profile plus every library
        // entry; unparsable indicator ids become Guid.Empty and are dropped, and duplicates are
        // skipped.
        foreach (var id in current.Profiles.SelectMany(p => p.Windows).SelectMany(c => c.Indicators).Where(ImageTriggerValidation.IsImage)
            .Select(i => ImageTriggerValidation.TryId(i.ImageTrigger?.TemplateId, out var value) ? value : Guid.Empty)
            .Concat((current.ImageTemplateLibrary ?? []).Select(e => Guid.Parse(e.TemplateId))).Where(id => id != Guid.Empty).Distinct())
        {
            var png = store.ReadPng(id).Bytes;
            // Unreadable stored templates are simply not candidates for reuse.
            if (png is null) continue;
            var key = Convert.ToHexString(SHA256.HashData(png));
            // A stored template is recorded only when some imported asset has the same digest and
            // identical bytes, so a hash collision alone never merges templates; the first match
            // per digest wins.
            if (!existing.ContainsKey(key) && local[key].Any(a => a.Png.SequenceEqual(png)))
                existing.Add(key, (id, png));
            // Stops scanning once every distinct imported digest has a stored match.
            if (existing.Count == local.Count) break;
        }

        var remap = new Dictionary<Guid, Guid>();
        var newAssets = new List<ImageTemplateAsset>();
        // Each embedded template either maps to a matching stored id or keeps its new asset.
        // TryAdd makes later duplicates reuse the first new asset: two embedded templates with
        // identical bytes yield one new asset and both ids remap to it.
        foreach (var (sourceId, asset) in sourceAssets)
        {
            var digest = PngDigest(asset);
            if (existing.TryGetValue(digest, out var match) && asset.Png.SequenceEqual(match.Png))
                remap.Add(sourceId, match.Id);
            else
            {
                newAssets.Add(asset);
                remap.Add(sourceId, asset.Id);
                existing.TryAdd(digest, (asset.Id, asset.Png.ToArray()));
            }
        }

        // TryAdd keeps one entry per final id when several embedded templates collapse. The name
        // falls back to the first referencing indicator's name, and a missing CreatedAt becomes
        // the current UTC time.
        var metadata = new Dictionary<Guid, ImageTemplateEntry>();
        foreach (var template in document.Templates)
        {
            var templateId = remap[template.Id];
            var asset = sourceAssets[template.Id];
            metadata.TryAdd(templateId, new ImageTemplateEntry(templateId.ToString("N"),
                ConfigService.TemplateName(template.DisplayName ?? indicators[template.Id].First().Name, templateId, current.Ui.Language),
                template.CreatedAt ?? DateTimeOffset.UtcNow, asset.Width, asset.Height));
        }
        return (CreateImportedProfile(current, document, name, remap), [.. newAssets], [.. metadata.Values]);
    }

    /// <summary>
    /// Same uppercase hex SHA-256 form as the digests of stored PNGs, so keys from both sides
    /// compare equal.
    /// </summary>
    private static string PngDigest(ImageTemplateAsset asset) => Convert.ToHexString(SHA256.HashData(asset.Png));

    private static GameProfile CreateImportedProfile(AppConfig current, ProfileTransferDocument document, string name,
        Dictionary<Guid, Guid> templates)
    {
        Validate(document);
        var profile = document.Profiles[0];
        // The seen set is seeded with the document's own ids and all existing profile, character
        // and indicator ids, so generated ids collide with neither.
        var seen = new HashSet<Guid>();
        CollectIds(profile, seen);
        foreach (var existing in current.Profiles)
        {
            Reserve(existing.Id);
            foreach (var character in existing.Windows)
            {
                Reserve(character.Id);
                foreach (var indicator in character.Indicators) Reserve(indicator.Id);
            }
        }

        // The profile and every character are created disabled; indicator Enabled flags are kept.
        // Image triggers get their template id rewritten through the remap in "N" form, which
        // throws if an id is absent from the map.
        return new GameProfile
        {
            Id = Identity(),
            Name = name,
            Enabled = false,
            BarConfirmation = new BarConfirmationPolicy
            {
                AlarmChecks = profile.BarConfirmation.AlarmChecks,
                RecoveryChecks = profile.BarConfirmation.RecoveryChecks,
                Hysteresis = profile.BarConfirmation.Hysteresis
            },
            Windows = profile.Characters.Select(character => new GameCharacter
            {
                Id = Identity(),
                Nickname = character.Nickname,
                Enabled = false,
                FreezeDetection = new FreezeConfig
                {
                    Enabled = character.Freeze.Enabled,
                    Seconds = character.Freeze.Seconds,
                    MinimumChangePercent = character.Freeze.MinimumChangePercent
                },
                Indicators = character.Indicators.Select(indicator => new IndicatorConfig
                {
                    Id = Identity(),
                    Name = indicator.Name,
                    Type = indicator.Type,
                    Enabled = indicator.Enabled,
                    Color = [.. indicator.Color],
                    Tolerance = indicator.Tolerance,
                    TriggerPercent = indicator.TriggerPercent,
                    Comparison = indicator.Comparison,
                    ImageTrigger = indicator.ImageTrigger is null ? null :
                        indicator.ImageTrigger with { TemplateId = templates[ParseId(indicator.ImageTrigger.TemplateId)].ToString("N") },
                    Region = new RegionConfig
                    {
                        Left = indicator.Region.Left,
                        Top = indicator.Region.Top,
                        Width = indicator.Region.Width,
                        Height = indicator.Region.Height
                    },
                    Levels = [.. indicator.Levels.Select(level => new AlertLevel
                    {
                        Name = level.Name,
                        Emoji = level.Emoji,
                        Threshold = level.Threshold,
                        Photo = level.Photo
                    })]
                }).ToList()
            }).ToList()
        };

        void Reserve(string id) { if (Guid.TryParse(id, out var value)) seen.Add(value); }
        // Draws new GUIDs until one is not already in the seen set, then reserves it.
        string Identity() { Guid value; do value = Guid.NewGuid(); while (!seen.Add(value)); return value.ToString("N"); }
    }

    private static TransferTemplate[] ExportTemplates(IndicatorConfig[] images, ImageTemplateStore? store, IReadOnlyList<ImageTemplateEntry>? library)
    {
        if (store is null) throw new ProfileTransferException(ProfileTransferError.TemplateAccess);
        var templates = new Dictionary<Guid, TransferTemplate>();
        // Library metadata keyed by template GUID, used only to name exported templates for schema
        // 3.
        var metadata = library?.ToDictionary(e => Guid.Parse(e.TemplateId));
        var total = 0;
        foreach (var indicator in images)
        {
            // Validates the indicator's image settings and extracts its template id.
            if (ImageTriggerValidation.Settings(indicator, out var templateId, out _) is var error and not TemplateError.None)
                throw TemplateFailure(error);
            // A template shared by several indicators is read and exported once.
            if (!templates.ContainsKey(templateId))
            {
                var access = store.ReadPng(templateId);
                var png = access.Bytes;
                if (png is null) throw TemplateFailure(access.Error);
                if (store.CheckPng(png) is var pngError and not TemplateError.None)
                    throw TemplateFailure(pngError);
                total += png.Length;
                // Embedded PNG bytes are capped at 1,572,864 in total and at 64 distinct
                // templates; the count check runs before the 65th is added.
                if (total > 1536 * 1024 || templates.Count == MaxTemplates)
                    throw new ProfileTransferException(ProfileTransferError.Size);
                var modified = metadata?.GetValueOrDefault(templateId);
                // Names and dates are filled only when a library was given, matching schema 3;
                // otherwise both stay null as schema 2 requires. Names are built with the "en"
                // language.
                templates.Add(templateId, new TransferTemplate(templateId, png, metadata is null ? null :
                    ConfigService.TemplateName(modified?.DisplayName ?? indicator.Name, templateId, "en"), modified?.CreatedAt));
            }
        }
        return [.. templates.Values];
    }

    private static void Validate(ProfileTransferDocument document)
    {
        if (document.Format is not Format) throw new ProfileTransferException(ProfileTransferError.Format);
        if (document.SchemaVersion is not (Version or ImageVersion or LibraryVersion))
            throw new ProfileTransferException(ProfileTransferError.Version);
        // Schema 1 must carry no template list; later schemas need 1 to 64 templates.
        Require(document.SchemaVersion == Version ? document.Templates is null : document.Templates is { Length: > 0 and <= MaxTemplates },
            ProfileTransferError.Data);
        var pendingTemplates = new HashSet<Guid>();
        // AppVersion is limited to 64 characters, and the document must hold exactly one non-null
        // profile.
        Require(Text(document.AppVersion, MaxTemplates) && document.Profiles is [not null], ProfileTransferError.Data);
        var profile = document.Profiles[0];
        // Alarm and recovery checks must lie in 1..10000 and hysteresis in 0..100.
        Require(Text(profile.Name) && profile.BarConfirmation is { AlarmChecks: >= 1 and <= MaxTotalLevels,
                RecoveryChecks: >= 1 and <= MaxTotalLevels, Hysteresis: var hysteresis } &&
                Number(hysteresis, 100) && profile.Characters is not null, ProfileTransferError.Data);
        if (profile.Characters.Length > MaxCharacters) throw new ProfileTransferException(ProfileTransferError.Size);
        var totalIndicators = 0;
        var totalLevels = 0;
        foreach (var character in profile.Characters)
        {
            // Freeze seconds range from 1 to 31,536,000 and the change percentage from 0 to 100.
            Require(character is not null && Text(character.Nickname) &&
                    character.Freeze is { Seconds: >= 1 and <= 31_536_000, MinimumChangePercent: var frozen } &&
                    Number(frozen, 100) && character.Indicators is not null, ProfileTransferError.Data);
            totalIndicators += character.Indicators.Length;
            if (totalIndicators > MaxIndicators) throw new ProfileTransferException(ProfileTransferError.Size);
            foreach (var indicator in character.Indicators)
            {
                var hasType = indicator is not null && Text(indicator.Name)
                    && indicator.Type is "bar" or "color_trigger" or "image_trigger";
                var supportsComparison = hasType
                    && indicator!.Comparison is "less_or_equal" or "greater_or_equal";
                // Color needs exactly three components in 0..255, tolerance lies in 0..765, and
                // the trigger percent in 0..100.
                Require(supportsComparison && indicator!.Color is { Length: 3 } && indicator.Color.All(c => c is >= 0 and <= 255) &&
                        Number(indicator.Tolerance, 765) && Number(indicator.TriggerPercent, 100) &&
                        indicator.Region is not null && indicator.Levels is not null, ProfileTransferError.IndicatorSettings);
                // The region is copied into a RegionConfig so the shared validation helpers can
                // check it.
                var region = new RegionConfig { Left = indicator!.Region.Left, Top = indicator.Region.Top, Width = indicator.Region.Width, Height = indicator.Region.Height };
                if (indicator.Type == "image_trigger")
                {
                    // Image triggers are rejected in schema 1 documents.
                    Require(document.SchemaVersion >= ImageVersion, ProfileTransferError.Data);
                    if (ImageTriggerValidation.Settings(new IndicatorConfig { Type = indicator.Type, Name = indicator.Name, Region = region,
                        ImageTrigger = indicator.ImageTrigger }, out var templateId, out _) is var settingsError and not TemplateError.None)
                        throw TemplateFailure(settingsError);
                    // Every referenced template id is recorded and must be matched by an embedded
                    // template below.
                    pendingTemplates.Add(templateId);
                }
                else
                {
                    Require(indicator.ImageTrigger is null, ProfileTransferError.IndicatorSettings);
                    // Bar and color-trigger regions must fit a 32768 by 32768 frame; the flag
                    // marks the color-trigger case.
                    Require(IndicatorAnalysisRules.TryGetRegion(MaxBounds, MaxBounds, region, indicator.Type == "color_trigger",
                        out _), ProfileTransferError.IndicatorSettings);
                }
                totalLevels += indicator.Levels.Length;
                // At most 32 levels per indicator and 10,000 across the profile.
                if (indicator.Levels.Length > MaxLevels || totalLevels > MaxTotalLevels) throw new ProfileTransferException(ProfileTransferError.Size);
                // Each level needs a valid name, an emoji of up to 32 characters and a threshold
                // in 0..100.
                foreach (var level in indicator!.Levels) Require(level is not null && Text(level.Name) && Text(level.Emoji, MaxLevels) && Number(level.Threshold, 100), ProfileTransferError.IndicatorSettings);
            }
        }
        if (document.Templates is not null)
        {
            var size = 0;
            foreach (var template in document.Templates)
            {
                // Remove makes each template match an unclaimed referenced id, so an unreferenced
                // or repeated template id fails as TemplateLink.
                Require(template is not null && pendingTemplates.Remove(template.Id), ProfileTransferError.TemplateLink);
                Require(template!.Png is { Length: > 0 and <= ImageTemplateStore.MaxPngBytes }, ProfileTransferError.TemplateCorrupt);
                Require(document.SchemaVersion == LibraryVersion
                    ? Text(template.DisplayName) : template.DisplayName is null && template.CreatedAt is null, ProfileTransferError.Data);
                size += template.Png.Length;
                if (size > 1536 * 1024)
                    throw new ProfileTransferException(ProfileTransferError.Size);
            }
            // Any referenced id with no embedded template is a TemplateLink error.
            Require(pendingTemplates.Count == 0, ProfileTransferError.TemplateLink);
        }
        // A fresh set rejects empty ids and duplicates within the document.
        CollectIds(profile, []);
    }

    private static void CollectIds(TransferProfile profile, HashSet<Guid> seen)
    {
        // Empty ids are always a Data error; duplicates report the error given for that level.
        void Add(Guid id, ProfileTransferError duplicate)
        {
            Require(id != Guid.Empty, ProfileTransferError.Data);
            Require(seen.Add(id), duplicate);
        }
        // A duplicated profile id is a Data error, since the profile comes first and only clashes
        // with ids seeded by the caller.
        Add(profile.Id, ProfileTransferError.Data);
        foreach (var character in profile.Characters)
        {
            Add(character.Id, ProfileTransferError.DuplicateCharacter);
            foreach (var indicator in character.Indicators)
                Add(indicator.Id, ProfileTransferError.DuplicateIndicator);
        }
    }

    /// <summary>
    /// Maps template store errors to transfer errors; any unlisted error becomes IndicatorSettings.
    /// </summary>
    internal static ProfileTransferException TemplateFailure(TemplateError error) => new(error switch
    {
        TemplateError.InvalidId => ProfileTransferError.TemplateLink,
        TemplateError.Missing => ProfileTransferError.TemplateMissing,
        TemplateError.Access => ProfileTransferError.TemplateAccess,
        TemplateError.UnsupportedFormat or TemplateError.Corrupt or TemplateError.Transparency =>
            ProfileTransferError.TemplateCorrupt,
        TemplateError.TooLarge => ProfileTransferError.Size,
        _ => ProfileTransferError.IndicatorSettings
    });
    private static Guid ParseId(string text) => Guid.TryParse(text, out var value) ? value : throw new ProfileTransferException(ProfileTransferError.Data);
    /// <summary>
    /// Inclusive range check; NaN fails because both comparisons are false.
    /// </summary>
    private static bool Number(double value, double max) => value >= 0 && value <= max;
    /// <summary>
    /// Text must be non-blank, at most max characters and free of control characters.
    /// </summary>
    private static bool Text(string? value, int max = MaxName) => !string.IsNullOrWhiteSpace(value) && value.Length <= max &&
        !value.Any(char.IsControl);

    /// <summary>
    /// DoesNotReturnIf tells the nullability analysis that after a call the checked condition
    /// holds.
    /// </summary>
    private static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool valid, ProfileTransferError error = ProfileTransferError.Data)
    {
        if (!valid) throw new ProfileTransferException(error);
    }
}
