/*
 * Pairs a check time with per-character status and returns a character's entry only for the
 * caller's current session, which hides results from an earlier session.
 */
using System;
using System.Collections.Generic;

namespace GameMonitor.Services;

internal sealed record MonitorStatusFrame(
    DateTimeOffset CheckedAt,
    IReadOnlyDictionary<string, CharacterMonitorStatus> Characters)
{
    internal CharacterMonitorStatus For(string characterId, CharacterCheck currentSession)
    {
        var status = Characters?.GetValueOrDefault(characterId);
        // A null Characters map, an unknown id or a session mismatch all yield null.
        return status is null || status.Session != currentSession ? null : status;
    }
}

internal sealed record CharacterMonitorStatus(
    CharacterCheck Session,
    bool? WindowFound,
    DateTimeOffset? LastSuccessful,
    IReadOnlyDictionary<string, IndicatorMonitorStatus> Indicators);
