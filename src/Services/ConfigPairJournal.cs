using System.Security.Cryptography;
using System.Text.Json;
using GameMonitor.Models;

namespace GameMonitor.Services;

internal enum ConfigWrite
{
    Update,
    Restore,
}

/// <summary>
/// Installs config.json and secrets.dat as one pair. The pair about to be installed is first
/// written to config.json.pair.pending; an install cut short is finished from that record the
/// next time the pair is read. Before an update the previous valid pair is kept as
/// config.json.bak and secrets.dat.bak; a damaged or replaced-by-restore config is kept aside as
/// config.json.corrupt_&lt;time&gt;.
/// </summary>
internal sealed class ConfigPairJournal
{
    private const int EnvelopeVersion = 1;
    private readonly string _configPath, _secretsPath, _pendingPath;
    private readonly Action<string>? _checkpoint;

    public ConfigPairJournal(string configPath, string secretsPath, Action<string>? checkpoint)
    {
        _configPath = configPath;
        _secretsPath = secretsPath;
        _pendingPath = configPath + ".pair.pending";
        _checkpoint = checkpoint;
    }

    /// <summary>The active pair; an absent file reads as null.</summary>
    public ConfigPairSnapshot ReadActive()
    {
        if (File.Exists(_pendingPath)) FinishPending();
        return new ConfigPairSnapshot(ReadOrNull(_configPath)!, ReadOrNull(_secretsPath)!);
    }

    /// <summary>The pair kept before the last update, or null when there is none.</summary>
    public ConfigPairSnapshot? ReadBackup() =>
        ReadOrNull(_configPath + ".bak") is { } config ? new ConfigPairSnapshot(config, ReadOrNull(_secretsPath + ".bak")!) : null;

    /// <summary>
    /// Installs <paramref name="config"/>, and <paramref name="secrets"/> when
    /// <paramref name="writeSecrets"/> is set (null deletes secrets.dat). A failure that leaves the
    /// pair in doubt throws ConfigRecoveryException.
    /// </summary>
    public void Save(byte[] config, ConfigPairSnapshot previous, byte[]? secrets, bool writeSecrets,
        ConfigWrite mode, bool protectPrevious, bool removesSecret)
    {
        var next = new ConfigPairSnapshot(config, (writeSecrets ? secrets : previous.Secrets)!);
        try
        {
            if (previous.Config is { } old)
            {
                if (mode == ConfigWrite.Restore || protectPrevious && !IsJson(old))
                    WriteReplacing($"{_configPath}.corrupt_{DateTime.UtcNow:yyyyMMddHHmmssfff}", old);
                else
                {
                    WriteReplacing(_configPath + ".bak", old);
                    // A removed credential must not come back from the backup.
                    if (previous.Secrets is { } kept && !removesSecret) WriteReplacing(_secretsPath + ".bak", kept);
                    else File.Delete(_secretsPath + ".bak");
                }
            }
            var payload = JsonSerializer.SerializeToUtf8Bytes(next);
            WriteReplacing(_pendingPath, JsonSerializer.SerializeToUtf8Bytes(
                new ConfigPairEnvelope(EnvelopeVersion, payload, SHA256.HashData(payload))));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The active pair is untouched until the pending record exists.
            File.Delete(_pendingPath);
            throw;
        }
        _checkpoint?.Invoke("pair-pending");
        try
        {
            Install(next);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CrashDiagnostics.Write("ConfigPairJournal.Save", ex);
            throw new ConfigRecoveryException();
        }
    }

    /// <summary>Writes a new file and flushes it; config and secrets are flushed through to the disk.</summary>
    public static void WriteStage(string path, byte[] content, bool sensitive)
    {
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096,
            sensitive ? FileOptions.WriteThrough : FileOptions.None);
        stream.Write(content);
        stream.Flush(sensitive);
    }

    private void FinishPending()
    {
        ConfigPairSnapshot? pending = null;
        try
        {
            var envelope = JsonSerializer.Deserialize<ConfigPairEnvelope>(File.ReadAllBytes(_pendingPath));
            if (envelope is { Version: EnvelopeVersion, Payload: { } payload, Digest: { } digest }
                && SHA256.HashData(payload).AsSpan().SequenceEqual(digest))
                pending = JsonSerializer.Deserialize<ConfigPairSnapshot>(payload);
        }
        catch (JsonException)
        {
        }
        if (pending?.Config is null) throw new ConfigRecoveryException();
        Install(pending);
    }

    private void Install(ConfigPairSnapshot pair)
    {
        WriteReplacing(_configPath, pair.Config);
        if (pair.Secrets is { } secrets) WriteReplacing(_secretsPath, secrets);
        else File.Delete(_secretsPath);
        _checkpoint?.Invoke("pair-installed");
        File.Delete(_pendingPath);
    }

    /// <summary>Writes beside the target and moves over it, so readers see the old or the new file.</summary>
    private static void WriteReplacing(string path, byte[] content)
    {
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            WriteStage(temporary, content, true);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    private static byte[]? ReadOrNull(string path)
    {
        try
        {
            return File.ReadAllBytes(path);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }

    private static bool IsJson(byte[] content)
    {
        try
        {
            using var _ = JsonDocument.Parse(new StreamReader(new MemoryStream(content)).ReadToEnd());
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
