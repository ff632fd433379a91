using System;
using System.Security.Cryptography;
using System.Text.Json;

using GameMonitor.Models;

namespace GameMonitor.Services;

/// <summary>
/// Exception thrown when a transfer fails with a specific error category.
/// </summary>
internal sealed class ProfileTransferException : Exception
{
    /// <summary>
    /// Failure category carried with the exception; read-only after construction.
    /// </summary>
    public ProfileTransferError Error { get; }

    public ProfileTransferException(ProfileTransferError error) : base($"Profile transfer failed: {error}.") => Error = error;
}
