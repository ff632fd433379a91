/*
 * Keeps one slot per character id, and each slot holds that character's live CharacterCheck or
 * null for a manual pause. A slot also holds image-trigger states stored during a pause and a
 * ScreenshotCooldown that every check made for the slot shares. Every read and change takes _sync,
 * so roster reads, config publication, pause toggles and guarded writes all see one consistent
 * roster. Callers capture a check through Current, Active or ReadRoster and later commit through
 * ApplyIfCurrent or TryUpdateWindow only if that same instance still owns the slot. A roster-wide
 * CancellationTokenSource is swapped whenever publication changes the roster or a pause starts or
 * ends, and ReadRoster hands out its token alongside the captured checks.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using GameMonitor.Models;

namespace GameMonitor.Services;

/// <summary>Authoritative mutable state for the active configuration roster.</summary>
internal sealed class CharacterSessions
{
    /// <summary>
    /// Media is created once per slot and passed to each CharacterCheck built for it, so the
    /// cooldown survives pauses and check replacement.
    /// </summary>
    private sealed class Slot
    {
        /// <summary>
        /// Null means a manual pause; any other value is the live check that guarded writes compare
        /// against.
        /// </summary>
        public CharacterCheck? Check;
        /// <summary>
        /// Filled only while Check is null, and handed to the next check on resume.
        /// </summary>
        public ConcurrentDictionary<string, ImageTriggerState>? PausedImages;
        public readonly ScreenshotCooldown Media = new();

        public Slot()
        {
            Check = new CharacterCheck(Media);
        }
    }

    private readonly object _sync = new();
    /// <summary>
    /// An absent key means the character is not in the roster; a key whose slot has a null Check
    /// means it is paused.
    /// </summary>
    private readonly Dictionary<string, Slot> _checks = new(StringComparer.Ordinal);
    /// <summary>
    /// Swapped by RenewRosterLifetime; ReadRoster returns its token with each snapshot.
    /// </summary>
    private CancellationTokenSource _rosterLifetime = new();

    /// <returns>The live check, or null when absent or manually paused.</returns>
    public CharacterCheck? Current(string id)
    {
        lock (_sync)
        {
            return _checks.GetValueOrDefault(id)?.Check;
        }
    }

    /// <summary>True when the roster has an explicit manual pause.</summary>
    public bool IsPaused(string id)
    {
        lock (_sync)
        {
            // An unknown id gives false, so only a character that is in the roster can report a
            // pause.
            return _checks.TryGetValue(id, out Slot? slot) && slot.Check is null;
        }
    }

    /// <returns>Non-null live checks at one roster instant.</returns>
    public CharacterCheck[] Active()
    {
        lock (_sync)
        {
            // OfType drops the null checks of paused slots.
            return _checks.Values.Select(static slot => slot.Check).OfType<CharacterCheck>().ToArray();
        }
    }

    /// <summary>Removes slots for characters no longer listed and creates slots for new ones.</summary>
    public void Synchronize(IEnumerable<string> ids)
    {
        // Built before the lock, so the caller's sequence is enumerated outside the critical
        // section; duplicate ids collapse.
        HashSet<string> roster = ids.ToHashSet(StringComparer.Ordinal);
        lock (_sync)
        {
            // Copied to an array because removing from _checks while enumerating its Keys would
            // throw.
            string[] removed = _checks.Keys.Where(id => !roster.Contains(id)).ToArray();
            foreach (string id in removed)
            {
                RemoveUnderLock(id);
            }
            foreach (string id in roster)
            {
                // TryAdd leaves existing slots untouched, including paused ones; only new ids get
                // a fresh live check.
                _checks.TryAdd(id, new Slot());
            }
        }
    }

    /// <summary>
    /// Reads the active roster and freezes its monitor checks under one lock.
    /// Saves, live retries, and removal cannot publish between the two steps.
    /// </summary>
    public (AppConfig Snapshot, CancellationToken Lifetime, (GameProfile Profile, GameCharacter Character, CharacterCheck Check)[] Targets)
        ReadRoster(Func<AppConfig> read)
    {
        lock (_sync)
        {
            // The read runs under the lock, so the returned config and checks describe the same
            // instant.
            AppConfig snapshot = read();
            var targets = new List<(GameProfile, GameCharacter, CharacterCheck)>();
            foreach (GameProfile profile in snapshot.Profiles.Where(p => p.Enabled))
            {
                foreach (GameCharacter character in profile.Windows.Where(c => c.Enabled))
                {
                    // Characters with no slot or a paused slot are skipped, as are disabled
                    // profiles and characters.
                    CharacterCheck? check = _checks.GetValueOrDefault(character.Id)?.Check;
                    if (check is not null)
                    {
                        targets.Add((profile, character, check));
                    }
                }
            }
            return (snapshot, _rosterLifetime.Token, targets.ToArray());
        }
    }

    /// <summary>
    /// Publishes a validated config and all coupled adjacent state as one
    /// observable operation. Adding a profile preserves every live check;
    /// editing or disabling a character replaces only that character's check;
    /// removing a character cancels and discards only its check. Unchanged
    /// rosters keep stable sessions across unrelated saves.
    /// </summary>
    public void Publish(Action publish, AppConfig previous, AppConfig next)
    {
        // Duplicate character ids in either config make ToDictionary throw here, before the lock
        // is taken, so nothing changes.
        Dictionary<string, (GameProfile Profile, GameCharacter Character)> before = previous.Profiles
            .SelectMany(p => p.Windows.Select(c => (Profile: p, Character: c)))
            .ToDictionary(item => item.Character.Id, StringComparer.Ordinal);
        Dictionary<string, (GameProfile Profile, GameCharacter Character)> after = next.Profiles
            .SelectMany(p => p.Windows.Select(c => (Profile: p, Character: c)))
            .ToDictionary(item => item.Character.Id, StringComparer.Ordinal);

        lock (_sync)
        {
            // Counts alone catch added ids, which the loop over before never visits.
            bool rosterChanged = before.Count != after.Count;
            foreach (var (id, snapshot) in before)
            {
                if (!after.TryGetValue(id, out var currentTarget))
                {
                    rosterChanged = true;
                    RemoveUnderLock(id);
                }
                else if (!ReferenceEquals(snapshot.Character, currentTarget.Character) ||
                         snapshot.Profile.Id != currentTarget.Profile.Id ||
                         snapshot.Profile.Enabled != currentTarget.Profile.Enabled ||
                         snapshot.Profile.Name != currentTarget.Profile.Name ||
                         !ReferenceEquals(snapshot.Profile.BarConfirmation, currentTarget.Profile.BarConfirmation))
                {
                    // The character is compared by reference, so a save that builds a new
                    // GameCharacter counts as an edit even if every field is equal. The profile is
                    // compared by Id, Enabled, Name and the BarConfirmation reference.
                    rosterChanged = true;
                    if (_checks.TryGetValue(id, out Slot? slot))
                    {
                        // States come from the live check, or from the paused store when the slot
                        // is paused.
                        ConcurrentDictionary<string, ImageTriggerState>? retained = RetainImages(
                            snapshot,
                            currentTarget,
                            slot.Check?.Images ?? slot.PausedImages);
                        if (slot.Check is { } displaced)
                        {
                            // The old check is retired and replaced by a fresh one that shares
                            // Media and carries the retained states when RetainImages returned any
                            // dictionary.
                            displaced.Retire();
                            slot.Check = retained is null
                                ? new CharacterCheck(slot.Media)
                                : new CharacterCheck(slot.Media) { Images = retained };
                        }
                        else
                        {
                            // A paused slot stays paused; only its stored states are filtered.
                            slot.PausedImages = retained;
                        }
                    }
                }
            }
            foreach (string id in after.Keys)
            {
                // Ids that are new in next get live slots; existing slots keep their checks.
                _checks.TryAdd(id, new Slot());
            }
            if (rosterChanged)
            {
                // Renewed before publish runs, and both run under the lock, so ReadRoster never
                // pairs the new config with the old token.
                RenewRosterLifetime();
            }
            publish();
        }
    }

    /// <summary>
    /// Preserves the existing image-trigger states across successful config
    /// saves while the window binding and the indicator's settings are
    /// unchanged. Indicators whose settings changed start without state.
    /// </summary>
    private static ConcurrentDictionary<string, ImageTriggerState>? RetainImages(
        (GameProfile Profile, GameCharacter Character) before,
        (GameProfile Profile, GameCharacter Character) after,
        ConcurrentDictionary<string, ImageTriggerState>? states)
    {
        // Any change to profile Id or Enabled, character Enabled, or the window binding drops
        // every state. For example, a new Hwnd returns null even if no indicator changed.
        if (states is null || states.IsEmpty ||
            before.Profile.Id != after.Profile.Id ||
            before.Profile.Enabled != after.Profile.Enabled ||
            before.Character.Enabled != after.Character.Enabled ||
            before.Character.Hwnd != after.Character.Hwnd ||
            before.Character.Pid != after.Character.Pid ||
            before.Character.Title != after.Character.Title ||
            before.Character.ClassName != after.Character.ClassName)
        {
            return null;
        }

        var retained = new ConcurrentDictionary<string, ImageTriggerState>(StringComparer.Ordinal);
        Dictionary<string, IndicatorConfig> priorIndicators = before.Character.Indicators
            .ToDictionary(indicator => indicator.Id, StringComparer.Ordinal);
        foreach (IndicatorConfig indicator in after.Character.Indicators)
        {
            // A state is kept only if the indicator is enabled before and after and has the same
            // Type (ignoring case), RegionAssigned, ImageTrigger and region. For example, a region
            // width changing from 40 to 41 drops that indicator's state.
            if (!indicator.Enabled ||
                !priorIndicators.TryGetValue(indicator.Id, out IndicatorConfig? priorIndicator) ||
                !priorIndicator.Enabled ||
                !indicator.Type.Equals(priorIndicator.Type, StringComparison.OrdinalIgnoreCase) ||
                indicator.RegionAssigned != priorIndicator.RegionAssigned ||
                indicator.ImageTrigger != priorIndicator.ImageTrigger ||
                !SameRegion(indicator.Region, priorIndicator.Region))
            {
                continue;
            }

            // The key is built from the new profile and character, matching what the replacement
            // check will use.
            string key = ConfigIdentity.IndicatorKey(after.Profile, after.Character, indicator);
            if (states.TryGetValue(key, out ImageTriggerState? state))
            {
                retained[key] = state.ResumeCopy();
            }
        }

        // May be empty; the caller still assigns it as Images rather than keeping the default.
        return retained;
    }

    private static bool SameRegion(RegionConfig? left, RegionConfig? right)
    {
        // Two null regions count as the same; one null and one set region do not.
        return ReferenceEquals(left, right) ||
            (left is not null && right is not null &&
             left.Left == right.Left && left.Top == right.Top &&
             left.Width == right.Width && left.Height == right.Height);
    }

    /// <returns>True when a manual pause was created or removed.</returns>
    public bool SetPaused(string id, bool paused)
    {
        lock (_sync)
        {
            // Returns false for an unknown id or when the slot is already in the requested state,
            // e.g. pausing a paused slot.
            if (!_checks.TryGetValue(id, out Slot? slot) || (slot.Check is null) == paused)
            {
                return false;
            }
            if (slot.Check is { } retiring)
            {
                retiring.Retire();
                // Stores the ResumeCopy of each state, keyed ordinally, before the check is
                // dropped.
                slot.PausedImages = new ConcurrentDictionary<string, ImageTriggerState>(
                    retiring.Images.Select(static entry =>
                        KeyValuePair.Create(entry.Key, entry.Value.ResumeCopy())),
                    StringComparer.Ordinal);
                slot.Check = null;
            }
            else
            {
                // Resuming builds a new check, so any check captured before the pause no longer
                // passes ApplyIfCurrent.
                slot.Check = slot.PausedImages is { } retained
                    ? new CharacterCheck(slot.Media) { Images = retained }
                    : new CharacterCheck(slot.Media);
                slot.PausedImages = null;
            }
            // Both pausing and resuming change the roster that ReadRoster reports, so the token is
            // swapped either way.
            RenewRosterLifetime();
            return true;
        }
    }

    /// <summary>Resumes every manually paused slot.</summary>
    public void ClearPauses()
    {
        lock (_sync)
        {
            // The token is swapped only if at least one slot is paused; with no pauses it is left
            // alone.
            if (_checks.Values.Any(slot => slot.Check is null))
            {
                RenewRosterLifetime();
            }
            foreach (Slot slot in _checks.Values)
            {
                // Like SetPaused's resume, a paused slot restarts with the image states it stored.
                slot.Check ??= slot.PausedImages is { } retained
                    ? new CharacterCheck(slot.Media) { Images = retained }
                    : new CharacterCheck(slot.Media);
                slot.PausedImages = null;
            }
        }
    }

    /// <summary>
    /// Commits publication side effects only while the captured check still
    /// owns the slot. Pause/remove/replace cannot slip between validation and
    /// immutable match publication.
    /// </summary>
    internal bool ApplyIfCurrent(string id, CharacterCheck check, Action apply)
    {
        lock (_sync)
        {
            // An absent or paused slot yields null, which never matches a non-null captured check.
            if (!ReferenceEquals(_checks.GetValueOrDefault(id)?.Check, check))
            {
                return false;
            }
            // apply runs while _sync is held.
            apply();
            return true;
        }
    }

    /// <summary>
    /// Drops paused stores and clears live checks' states, so every slot, including one resumed
    /// later, starts without image state.
    /// </summary>
    internal void ResetImages()
    {
        lock (_sync)
        {
            foreach (Slot slot in _checks.Values)
            {
                slot.PausedImages = null;
                slot.Check?.Images.Clear();
            }
        }
    }

    /// <summary>
    /// An unknown id is ignored.
    /// </summary>
    public void Remove(string id)
    {
        lock (_sync)
        {
            RemoveUnderLock(id);
        }
    }

    /// <summary>
    /// Revalidates slot ownership and writes the discovered window in one
    /// lock, closing the gap between capture and successful save/pause/remove.
    /// </summary>
    public bool TryUpdateWindow(GameCharacter character, CharacterCheck check, WindowInfo window)
    {
        lock (_sync)
        {
            if (!ReferenceEquals(_checks.GetValueOrDefault(character.Id)?.Check, check))
            {
                return false;
            }
            // Mutates the given GameCharacter in place under the lock, so CopyWindowBinding never
            // sees a partly written binding.
            character.Hwnd = window.Hwnd;
            character.Pid = window.Pid;
            character.Title = window.Title;
            character.ClassName = window.ClassName;
            // Stores a new array made from the ClientRect values.
            character.LastClientRect = window.ClientRect.ToArray();
            return true;
        }
    }

    /// <summary>
    /// Reads under the same lock as TryUpdateWindow. LastClientRect and Indicators are shared by
    /// reference with the source.
    /// </summary>
    public GameCharacter CopyWindowBinding(GameCharacter character)
    {
        lock (_sync)
        {
            return new GameCharacter
            {
                Id = character.Id,
                Nickname = character.Nickname,
                Enabled = character.Enabled,
                Hwnd = character.Hwnd,
                Pid = character.Pid,
                Title = character.Title,
                ClassName = character.ClassName,
                LastClientRect = character.LastClientRect,
                FreezeDetection = character.FreezeDetection,
                Indicators = character.Indicators,
            };
        }
    }

    private void RemoveUnderLock(string id)
    {
        // Retire runs only for a slot that existed and held a live check.
        if (_checks.Remove(id, out Slot? slot))
        {
            slot.Check?.Retire();
        }
    }

    /// <summary>
    /// The new source is installed before the old one is passed to CharacterCheck.Retire.
    /// </summary>
    private void RenewRosterLifetime()
    {
        CancellationTokenSource previous = _rosterLifetime;
        _rosterLifetime = new CancellationTokenSource();
        CharacterCheck.Retire(previous);
    }

    /// <summary>Cancels and discards every live attempt at application shutdown.</summary>
    public void RetireAll()
    {
        lock (_sync)
        {
            foreach (Slot slot in _checks.Values)
            {
                slot.Check?.Retire();
            }
            _checks.Clear();
            // _rosterLifetime is not replaced here, so later ReadRoster calls return the token of
            // the source just passed to Retire.
            CharacterCheck.Retire(_rosterLifetime);
        }
    }
}
