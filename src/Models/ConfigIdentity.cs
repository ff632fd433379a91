namespace GameMonitor.Models;

internal static class ConfigIdentity
{
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Issues new ids for blank, unreadable, empty and repeated ids of profiles, characters and
    /// indicators, which share one set. Reports whether any id had to change.
    /// </summary>
    public static bool EnsureUniqueIds(AppConfig config)
    {
        var seen = new HashSet<Guid>();
        var changed = false;
        string Unique(string id)
        {
            if (Guid.TryParse(id, out var parsed) && parsed != Guid.Empty && seen.Add(parsed)) return id;
            changed = true;
            Guid fresh;
            do fresh = Guid.NewGuid(); while (!seen.Add(fresh));
            return fresh.ToString("N");
        }
        foreach (var profile in config.Profiles)
        {
            profile.Id = Unique(profile.Id);
            foreach (var character in profile.Windows)
            {
                character.Id = Unique(character.Id);
                foreach (var indicator in character.Indicators) indicator.Id = Unique(indicator.Id);
            }
        }
        return changed;
    }

    public static string IndicatorKey(GameProfile profile, GameCharacter character, IndicatorConfig indicator) =>
        profile.Id + "/" + character.Id + "/" + indicator.Id;
}

internal static class IndicatorComparison
{
    private const string LessOrEqual = "less_or_equal";
    private const string GreaterOrEqual = "greater_or_equal";

    /// <summary>
    /// Returns one of the two stored comparisons; anything else falls back to the type's own:
    /// greater or equal for a colour trigger, less or equal otherwise.
    /// </summary>
    public static string Normalize(string? comparison, string? type) =>
        string.Equals(comparison, LessOrEqual, StringComparison.OrdinalIgnoreCase) ? LessOrEqual
        : string.Equals(comparison, GreaterOrEqual, StringComparison.OrdinalIgnoreCase) ? GreaterOrEqual
        : string.Equals(type, "color_trigger", StringComparison.OrdinalIgnoreCase) ? GreaterOrEqual : LessOrEqual;

    public static string Symbol(string? comparison) => comparison == GreaterOrEqual ? "≥" : "≤";

    public static bool Matches(double value, double threshold, string? comparison) =>
        comparison == GreaterOrEqual ? value >= threshold : value <= threshold;
}
