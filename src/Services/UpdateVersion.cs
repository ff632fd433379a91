/*
 * Parses semantic-version strings such as "v1.2.3-beta.1+build" into a numeric core plus a
 * prerelease flag, so the result can be compared with a stable release.
 */
using System.Text.RegularExpressions;

namespace GameMonitor.Services;

internal readonly partial record struct UpdateVersion(Version Number, bool Prerelease)
{
    internal static bool TryParse(string? text, out UpdateVersion version)
    {
        version = default;
        // Null, empty and over-128-character inputs are rejected before the regex runs.
        if (text is null || text.Length is 0 or > 128) return false;
        var match = SemanticVersion().Match(text);
        if (!match.Success || !Version.TryParse(match.Groups[1].Value, out var number)) return false;
        var prerelease = match.Groups[2];
        // Numeric prerelease identifiers with leading zeros, such as "01", are rejected.
        if (prerelease.Success && prerelease.Value.Split('.').Any(identifier =>
            identifier.Length > 1 && identifier[0] is '0' && identifier.All(char.IsAsciiDigit)))
            return false;
        version = new UpdateVersion(number, prerelease.Success);
        return true;
    }

    /// <summary>
    /// 1.2.3-rc is older than stable 1.2.3, while 1.2.3 without a prerelease tag is not.
    /// </summary>
    internal bool IsOlderThanStable(UpdateVersion stable) =>
        stable.Number > Number || stable.Number == Number && Prerelease;

    [GeneratedRegex(@"\Av?((?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*)\.(?:0|[1-9][0-9]*))(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex SemanticVersion();
}
