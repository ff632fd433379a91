using System.Security.Cryptography;
using System.Text.Json;
using GameMonitor.Models;

namespace GameMonitor.Services;

/// <summary>The five credentials kept out of config.json.</summary>
internal sealed class SecretPayload
{
    public string BotToken { get; set; } = "";
    public string SocksUsername { get; set; } = "";
    public string SocksPassword { get; set; } = "";
    public string HttpUsername { get; set; } = "";
    public string HttpPassword { get; set; } = "";

    public bool IsEmpty => BotToken.Length == 0 && SocksUsername.Length == 0 && SocksPassword.Length == 0
        && HttpUsername.Length == 0 && HttpPassword.Length == 0;
}

/// <summary>
/// secrets.dat holds the payload as JSON protected with DPAPI for the current Windows user.
/// </summary>
internal sealed class SecretStore
{
    private static readonly byte[] Entropy = "GameMonitor.secrets.v1"u8.ToArray();

    public bool Exists => File.Exists(AppPaths.SecretsPath);

    public static SecretPayload Capture(AppConfig config) => new()
    {
        BotToken = config.Telegram.BotToken ?? "",
        SocksUsername = config.Telegram.Network.Socks5.Username ?? "",
        SocksPassword = config.Telegram.Network.Socks5.Password ?? "",
        HttpUsername = config.Telegram.Network.HttpProxy.Username ?? "",
        HttpPassword = config.Telegram.Network.HttpProxy.Password ?? "",
    };

    public static byte[] Encrypt(SecretPayload payload) =>
        ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(payload), Entropy, DataProtectionScope.CurrentUser);

    /// <summary>
    /// Returns null instead of throwing when the bytes cannot be unprotected or read, for example
    /// when they were written by another user or computer.
    /// </summary>
    public static SecretPayload? Decode(byte[] protectedBytes)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<SecretPayload>(
                ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser));
            return payload is null ? null : new SecretPayload
            {
                BotToken = payload.BotToken ?? "",
                SocksUsername = payload.SocksUsername ?? "",
                SocksPassword = payload.SocksPassword ?? "",
                HttpUsername = payload.HttpUsername ?? "",
                HttpPassword = payload.HttpPassword ?? "",
            };
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or IOException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    public static bool Matches(SecretPayload left, SecretPayload right) =>
        left.BotToken == right.BotToken && left.SocksUsername == right.SocksUsername && left.SocksPassword == right.SocksPassword
        && left.HttpUsername == right.HttpUsername && left.HttpPassword == right.HttpPassword;

    /// <summary>True when a credential stored before is empty in the update.</summary>
    public static bool RemovesCredential(SecretPayload previous, SecretPayload next) =>
        Removed(previous.BotToken, next.BotToken) || Removed(previous.SocksUsername, next.SocksUsername)
        || Removed(previous.SocksPassword, next.SocksPassword) || Removed(previous.HttpUsername, next.HttpUsername)
        || Removed(previous.HttpPassword, next.HttpPassword);

    private static bool Removed(string before, string after) => before.Length > 0 && after.Length == 0;

    public static void Apply(SecretPayload payload, AppConfig config)
    {
        config.Telegram.BotToken = payload.BotToken;
        config.Telegram.Network.Socks5.Username = payload.SocksUsername;
        config.Telegram.Network.Socks5.Password = payload.SocksPassword;
        config.Telegram.Network.HttpProxy.Username = payload.HttpUsername;
        config.Telegram.Network.HttpProxy.Password = payload.HttpPassword;
    }
}
