/*
 * Data shapes for a step-by-step diagnostic run: a session lists its step names, reports each
 * ProbeStep through a callback while running, and returns one overall ProbeState.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GameMonitor.Services;

internal sealed record ProbeStep(
    string Name,
    ProbeState State,
    string Detail = "",
    TimeSpan Duration = default,
    int? HttpStatus = null);

/// <summary>
/// IsCurrent lets a caller check whether the session still applies.
/// </summary>
internal sealed record TelegramDiagnosticSession(
    string Mode,
    bool UsesProxy,
    IReadOnlyList<string> Steps,
    Func<bool> IsCurrent,
    Func<Action<ProbeStep>, CancellationToken, Task<ProbeState>> Run);

/// <summary>Pending is the default: a step that has not run yet.</summary>
internal enum ProbeState
{
    Pending = 0,
    Running,
    Success,
    Warning,
    Failed,
    Skipped,
    Cancelled,
}
