using System.IO;

namespace GameMonitor.Services;

/// <summary>Redacted recovery error. Inner exceptions stay in the diagnostic log.</summary>
internal sealed class ConfigRecoveryException : IOException
{
    /// <summary>
    /// The fixed message carries no paths or details from the failure.
    /// </summary>
    public ConfigRecoveryException()
        : base("The configuration and secrets could not be recovered safely.")
    {
    }
}
