/*
 * Builds an unsaved copy of a character by round-tripping it through JSON. It then clears the
 * copy's window binding, gives the copy and each of its indicators fresh ids, and picks a nickname
 * unused across all profiles.
 */
using System.Text.Json;

namespace GameMonitor.Models;

internal static class CharacterCloning
{
    public static GameCharacter CreateDraft(AppConfig config, GameCharacter source, string copySuffix)
    {
        var copy = JsonSerializer.Deserialize<GameCharacter>(JsonSerializer.Serialize(source))!;
        copy.Id = ConfigIdentity.NewId();
        copy.Hwnd = 0;
        copy.Pid = 0;
        copy.Title = "";
        copy.ClassName = "";
        copy.LastClientRect = null;
        foreach (var indicator in copy.Indicators) indicator.Id = ConfigIdentity.NewId();
        var names = config.Profiles.SelectMany(p => p.Windows).Select(c => c.Nickname)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var baseNick = source.Nickname + " (" + copySuffix + ")";
        copy.Nickname = baseNick;
        // If "Hero (copy)" is taken, tries "Hero (copy) 2", then "Hero (copy) 3", comparing names
        // case-insensitively.
        for (var i = 2; names.Contains(copy.Nickname); i++) copy.Nickname = $"{baseNick} {i}";
        return copy;
    }
}
