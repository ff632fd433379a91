/*
 * Turns a stream of template-match similarity scores into debounced alert edges and a published
 * reading for one image indicator, and validates and stages the settings and template those scores
 * depend on. ImageTriggerState receives one score per frame through Observe. Observe counts
 * consecutive matches and misses against a hysteresis band and returns true when an alert should
 * be sent. Interrupt, ResumeCopy and MarkReconciled adjust that state around capture outages,
 * process restarts and recovery. ImageTriggerValidation checks an indicator's settings, region and
 * template ID in a fixed order, with TemplateCatalog supplying each error's text, while
 * ImageTriggerDraft keeps a store hold on whichever template the editor points at.
 */
using System.IO;
using System.Text.Json;
using GameMonitor.Models;

namespace GameMonitor.Services;

/// <summary>Durable edge state for one image indicator.</summary>
internal sealed class ImageTriggerState
{
    /// <summary>
    /// Run lengths of consecutive frames toward the next presence edge (_matches) and absence or
    /// dismissal edge (_misses), compared with RequiredMatches and RequiredMisses.
    /// </summary>
    private int _matches;
    private int _misses;
    private volatile ImageReading _reading = new(ImageReadingStatus.Waiting, null, false, null);
    private bool _present;
    /// <summary>
    /// Marks a remembered presence that has not been re-proven since an interruption or restart;
    /// while set, repeats are withheld and the reading shows Confirming.
    /// </summary>
    private bool _needsFreshPresence;
    private bool _absent;
    /// <summary>
    /// Arms reverse modes when RequireInitialPresence is set; this class only ever sets it, never
    /// clears it.
    /// </summary>
    private bool _hasSeenPresence;
    /// <summary>
    /// Set after an interruption or restart, and also by a single matching frame during a settled
    /// absence; while set, the absence is not treated as settled.
    /// </summary>
    private bool _needsFreshAbsence;
    /// <summary>
    /// Timestamp from TimeProvider.GetTimestamp of the last alert or reconciliation; null means the
    /// cooldown is already satisfied.
    /// </summary>
    private long? _lastAlert;
    /// <summary>
    /// Mode seen by the latest Observe call; Interrupt relies on it, so it reflects the previous
    /// config until the next frame arrives.
    /// </summary>
    private bool _reverse;
    internal long? FailedTemplateAt { get; set; }
    internal TelegramNoticeKind LastAlarmKind { get; private set; } = TelegramNoticeKind.ImageAlarm;
    internal ImageReading Reading => _reading;
    internal TelegramAlertDelivery? CurrentDelivery { get; private set; }
    internal ImageAlertSuppression LastSuppression { get; private set; }

    internal void Interrupt(ImageReadingStatus status)
    {
        // Counters restart so no run straddles the outage, and any confirmed presence or absence
        // must be re-proven before it repeats or counts as settled.
        _matches = _misses = 0;
        _needsFreshPresence = _present;
        _needsFreshAbsence = _absent;
        // A newly unreadable capture cannot honestly vouch for the last
        // matching frame. Keep the template and completed outbox record for
        // recovery, but retire the outage-period audit and resend after
        // stability has been proven again.
        if (_reverse) CurrentDelivery?.InvalidateReplay();
        // The score is cleared; in reverse modes the alarm flag is forced off, otherwise it keeps
        // showing _present.
        Publish(status, null, _reverse ? false : null);
    }

    internal bool Observe(
        double score,
        ImageTriggerConfig config,
        TimeProvider clock,
        bool running,
        bool allowRepeat = true,
        bool muted = false)
    {
        LastSuppression = ImageAlertSuppression.None;
        long now = clock.GetTimestamp();
        // due is true before any alert; e.g. with CooldownSeconds 60 and the last alert 45 s ago
        // it is false.
        bool due = _lastAlert is not { } last ||
                   clock.GetElapsedTime(last, now) >= TimeSpan.FromSeconds(config.CooldownSeconds);
        _reverse = ImageTriggerConfig.IsReverseMode(config.TriggerMode);
        if (_reverse)
            return ObserveReverse(score, config, clock, running, allowRepeat, muted, now, due);
        bool fire = false;
        TelegramNoticeKind noticeKind = TelegramNoticeKind.ImageAlarm;
        // The match and dismiss thresholds form a deliberate hysteresis band;
        // this supports animated game art without reacting to one dropped frame.
        var visual = ImageReadingStatus.Absent;
        if (_present)
        {
            // A present template is dismissed only by a score more than 0.03 below MatchThreshold;
            // with 0.85, a score of 0.83 still counts as present and 0.81 is a miss.
            if (score < config.MatchThreshold - 0.03)
            {
                _matches = 0;
                _misses++;
                if (_misses >= config.RequiredMisses)
                {
                    _present = _needsFreshPresence = false;
                    _misses = 0;
                    // Leaving presence drops the delivery so the next appearance starts a new one.
                    CurrentDelivery?.InvalidateReplay();
                    CurrentDelivery = null;
                }
                else visual = ImageReadingStatus.Confirming;
            }
            else
            {
                _misses = 0;
                // After an interruption only full-threshold scores rebuild the run; band scores
                // keep presence without proving it.
                if (_needsFreshPresence && score >= config.MatchThreshold)
                {
                    _matches++;
                    if (_matches >= config.RequiredMatches)
                    {
                        _needsFreshPresence = false;
                        _matches = 0;
                    }
                }
                visual = _needsFreshPresence ? ImageReadingStatus.Confirming : ImageReadingStatus.Present;
                // while_present repeats on each due frame once presence is proven; when it does
                // not, the suppression reason is recorded.
                if (running && allowRepeat && !_needsFreshPresence &&
                    score >= config.MatchThreshold && config.TriggerMode == "while_present")
                {
                    if (!due)
                        LastSuppression = ImageAlertSuppression.RepeatCooldown;
                    else if (muted)
                        LastSuppression = ImageAlertSuppression.RepeatMuted;
                    else
                    {
                        fire = true;
                        noticeKind = TelegramNoticeKind.ImagePresenceRepeat;
                    }
                }
            }
        }
        else if (score >= config.MatchThreshold)
        {
            _matches++;
            if (_matches >= config.RequiredMatches)
            {
                _matches = 0;
                _present = true;
                visual = ImageReadingStatus.Present;
                // The appearance edge is consumed even when not running or cooling down, so a
                // missed appearance is not alerted later while the template stays visible.
                fire = running && due;
                if (running && !due) LastSuppression = ImageAlertSuppression.AppearanceCooldown;
            }
            else visual = ImageReadingStatus.Confirming;
        }
        else _matches = 0;
        if (fire)
        {
            LastAlarmKind = noticeKind;
            _lastAlert = now;
            // An alert builds a new reading stamped with local time rather than going through
            // Publish, which would keep the previous LastAlert stamp.
            _reading = new(visual, score, _present, clock.GetLocalNow());
        }
        else Publish(visual, score);
        return fire;
    }

    private bool ObserveReverse(
        double score,
        ImageTriggerConfig config,
        TimeProvider clock,
        bool running,
        bool allowRepeat,
        bool muted,
        long now,
        bool due)
    {
        // A process that is absent when monitoring starts is not a game
        // shutdown. Until its template has been seen once, reverse modes stay
        // on their safe waiting state and never notify.
        bool armed = _hasSeenPresence || !config.RequireInitialPresence;
        TelegramNoticeKind noticeKind = TelegramNoticeKind.ImageAbsence;
        bool fire = false;
        ImageReadingStatus visual;
        bool triggerActive;
        if (score >= config.MatchThreshold)
        {
            _misses = 0;
            // Presence re-arms a later absence only after the visual state has
            // been seen once. One lost capture frame remains absorbed by
            // RequiredMisses without acknowledging the previous notification.
            if (_absent && !_needsFreshAbsence)
            {
                // _absent itself stays set until RequiredMatches frames confirm presence, so if
                // the score drops again the absence is re-proven by misses without a second alert.
                _needsFreshAbsence = true;
                CurrentDelivery?.InvalidateReplay();
            }
            if (!_present)
            {
                _matches++;
                if (_matches >= config.RequiredMatches)
                {
                    _matches = 0;
                    _present = _hasSeenPresence = true;
                    _absent = _needsFreshAbsence = false;
                    CurrentDelivery?.InvalidateReplay();
                    CurrentDelivery = null;
                }
            }
            visual = _present ? ImageReadingStatus.Present : ImageReadingStatus.Confirming;
        }
        else if (score < config.MatchThreshold - 0.03)
        {
            _matches = 0;
            // Misses count only while absence is unconfirmed or needs re-proving. With
            // RequiredMisses 2 after a confirmed presence, the first low frame shows
            // ConfirmingDisappearance and the second confirms absence and picks
            // ImageDisappearance.
            if (!_absent || _needsFreshAbsence)
            {
                _misses++;
                if (_misses >= config.RequiredMisses)
                {
                    _misses = 0;
                    // The absence edge is used up even when unarmed, stopped or cooling down, so
                    // one disappearance alerts at most once. ImageAbsence marks an absence with
                    // no confirmed presence before it.
                    if (!_absent && armed && running)
                    {
                        noticeKind = _present ? TelegramNoticeKind.ImageDisappearance :
                            TelegramNoticeKind.ImageAbsence;
                        if (due) fire = true;
                        else LastSuppression = ImageAlertSuppression.AbsenceCooldown;
                    }
                    _present = _needsFreshAbsence = false;
                    _absent = true;
                }
            }
            // while_absent repeats only on frames that neither fired nor recorded a suppression
            // for the absence edge itself.
            if (armed && _absent && !_needsFreshAbsence &&
                !fire && running && allowRepeat &&
                LastSuppression == ImageAlertSuppression.None &&
                config.TriggerMode == "while_absent")
            {
                if (!due)
                    LastSuppression = ImageAlertSuppression.RepeatCooldown;
                else if (muted)
                    LastSuppression = ImageAlertSuppression.RepeatMuted;
                else
                {
                    fire = true;
                    noticeKind = TelegramNoticeKind.ImageAbsenceRepeat;
                }
            }
            visual = !armed ? ImageReadingStatus.WaitingForPresence :
                _absent && !_needsFreshAbsence ? ImageReadingStatus.Absent :
                ImageReadingStatus.ConfirmingDisappearance;
        }
        else
        {
            // Band scores build neither presence nor absence; both runs restart.
            _matches = _misses = 0;
            visual = _present ? ImageReadingStatus.Present :
                !armed ? ImageReadingStatus.WaitingForPresence :
                _absent ? ImageReadingStatus.Absent : ImageReadingStatus.Idle;
        }
        // In reverse modes the alarm flag reports a settled, armed absence rather than _present.
        triggerActive = armed && _absent && !_needsFreshAbsence;
        if (fire)
        {
            LastAlarmKind = noticeKind;
            _lastAlert = now;
            _reading = new(visual, score, triggerActive, clock.GetLocalNow());
        }
        else Publish(visual, score, triggerActive);
        return fire;
    }

    /// <summary>A new-process state honestly begins as it would at startup.</summary>
    internal ImageTriggerState ResumeCopy() => new()
    {
        _present = _present,
        _reverse = _reverse,
        _needsFreshPresence = _present,
        _absent = _absent,
        _needsFreshAbsence = _absent,
        _hasSeenPresence = _hasSeenPresence,
        _lastAlert = _lastAlert,
        LastAlarmKind = LastAlarmKind,
        CurrentDelivery = CurrentDelivery,
        _reading = new(ImageReadingStatus.Idle, null, false, Reading.LastAlert, Reading.Delivery)
    };

    /// <summary>
    /// Tells whether the live score agrees with a settled state strongly enough to adopt it without
    /// alerting: forward modes need confirmed presence, no pending misses and a full-threshold
    /// score.
    /// </summary>
    internal bool ReadyToReconcile(ImageTriggerConfig options, double score)
    {
        if (!ImageTriggerConfig.IsReverseMode(options.TriggerMode))
            return _present && !_needsFreshPresence && _misses == 0 &&
                   score >= options.MatchThreshold;
        return _absent && !_needsFreshAbsence &&
               (_hasSeenPresence || !options.RequireInitialPresence) &&
               // Reconciling into the match/dismiss hysteresis band would
               // either fabricate reverse presence or reset the true absence.
               // The supervisor waits for the next objective frame instead.
               score < options.MatchThreshold - 0.03;
    }

    /// <summary>A bounded recovery captured current state but must not alert.</summary>
    internal void MarkReconciled(TimeProvider clock) =>
        _lastAlert = clock.GetTimestamp();

    /// <summary>
    /// Publish clears Best and SearchTime, so these must be set after the frame's Observe call or
    /// they are lost.
    /// </summary>
    internal void SetSearchDetails(MatchRegion? match, TimeSpan elapsed) =>
        _reading = _reading with { Best = match, SearchTime = elapsed };

    /// <summary>
    /// The delivery is kept on the state, where replay invalidation reaches it, and on the reading,
    /// which ResumeCopy carries forward.
    /// </summary>
    internal void SetDelivery(TelegramAlertDelivery delivery)
    {
        CurrentDelivery = delivery;
        _reading = _reading with { Delivery = delivery };
    }

    /// <summary>
    /// Publish keeps LastAlert and Delivery from the previous reading; Alarm defaults to _present
    /// when no override is passed.
    /// </summary>
    private void Publish(
        ImageReadingStatus status,
        double? score,
        bool? alarm = null) =>
        _reading = _reading with
        {
            Status = status,
            Similarity = score,
            Alarm = alarm ?? _present,
            Best = null,
            SearchTime = null
        };
}

/// <summary>
/// Exposes the error code alongside the catalog text as its message.
/// </summary>
internal sealed class ImageTemplateException(TemplateError error)
    : IOException(TemplateCatalog.Description(error))
{
    internal TemplateError Error { get; } = error;
}

/// <summary>
/// The texts are Map keys; callers translate them.
/// </summary>
internal static class TemplateCatalog
{
    internal const string InvalidRegionMessage = "Проверьте размер области и её положение внутри видимой части игрового окна. Выберите область заново.";

    /// <summary>
    /// InvalidId and Missing share one text; any error without its own arm, including
    /// InvalidSettings, falls to the last text, whose ranges mirror the checks in
    /// ImageTriggerValidation.Settings.
    /// </summary>
    internal static string Description(TemplateError error) => error switch{TemplateError.InvalidRegion=>InvalidRegionMessage,TemplateError.InvalidId or TemplateError.Missing=>"Загрузите изображение или захватите его с экрана.",TemplateError.Access=>"Нет доступа к файлу изображения.",
        TemplateError.TooLarge=>"Изображение превышает предел 128 × 128 пикселей или 8 МиБ.",TemplateError.UnsupportedFormat=>"Поддерживаются изображения PNG, JPEG и BMP.",TemplateError.Corrupt=>"Файл изображения повреждён.",
        TemplateError.Transparency=>"Выберите изображение без прозрачности.",TemplateError.LowInformation=>"В эталоне мало различимых деталей для выбранного режима.",TemplateError.DoesNotFit=>"Эталон больше области поиска.",
        _=>"Проверьте сходство (50–100%), интервал (1–86400 с) и число подтверждений (1–60)."};
}

internal static class ImageTriggerValidation
{
    internal static bool IsImage(IndicatorConfig indicator) =>
        string.Equals(indicator.Type, "image_trigger", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the 32-digit hexadecimal "N" form is accepted and Guid.Empty is refused; on failure id
    /// is Guid.Empty.
    /// </summary>
    internal static bool TryId(string value, out Guid id) =>
        Guid.TryParseExact(value, "N", out id) && id != Guid.Empty;

    internal static TemplateError Settings(
        IndicatorConfig indicator,
        out Guid id,
        out ImageComparisonMode mode)
    {
        var options = indicator.ImageTrigger;
        mode = ImageComparisonMode.Grayscale;
        id = default;
        // Checks run settings first, then region, then template ID, so only the first failing
        // group is reported. String values are matched case-sensitively, and a NaN MatchThreshold
        // fails the range pattern.
        if (!IsImage(indicator) || options is null ||
            options?.Unreadable.HasValue == true ||
            string.IsNullOrWhiteSpace(indicator.Name) || indicator.Name.Length > 120 ||
            options.ComparisonMode is not ("grayscale" or "color") ||
            options.TriggerMode is not ("on_appear" or "while_present" or "on_disappear" or "while_absent") ||
            options.MatchThreshold is not (>= 0.5 and <= 1) ||
            options.CooldownSeconds is < 1 or > 86_400 ||
            options.RequiredMatches is < 1 or > 60 ||
            options.RequiredMisses is < 1 or > 60 ||
            options.NotificationText is null || options.NotificationText.Length > 512)
            return TemplateError.InvalidSettings;
        // Edges are summed in long so Left + Width cannot overflow; e.g. Left 32,000 with Width
        // 1,000 gives 33,000 and is rejected.
        if (!indicator.RegionAssigned || indicator.Region is not { Width: > 0 and <= ImageTemplateMatcher.MaxSearchWidth, Height: > 0 and <= ImageTemplateMatcher.MaxSearchHeight } region ||
            region.Left is < -32_768 or > 32_768 || region.Top is < -32_768 or > 32_768 ||
            (long)region.Left + region.Width > 32_768 || (long)region.Top + region.Height > 32_768)
            return TemplateError.InvalidRegion;
        // A malformed template ID must not erase the user's settings; the
        // watcher supplies its preserved pending value for a correction.
        if (!TryId(options.TemplateId, out id))
            return TemplateError.InvalidId;
        // mode stays Grayscale on every failure path.
        mode = options.ComparisonMode == "color" ?
            ImageComparisonMode.Color : ImageComparisonMode.Grayscale;
        return TemplateError.None;
    }

    /// <summary>
    /// A template equal to the region in a dimension still fits.
    /// </summary>
    internal static TemplateError Fit(RegionConfig region, int width, int height) =>
        width > region.Width || height > region.Height
            ? TemplateError.DoesNotFit : TemplateError.None;
}

/// <summary>
/// The image editor's template choice. The chosen template is held in the store, so the
/// quarantine cannot move it while the editor is open; a replacement is staged and published only
/// when the indicator is saved.
/// </summary>
internal sealed class ImageTriggerDraft : IDisposable
{
    private readonly ImageTemplateStore _store;
    private IDisposable? _hold;

    internal ImageTriggerDraft(IndicatorConfig? indicator, ImageTemplateStore store)
    {
        _store = store;
        Indicator = indicator ?? new IndicatorConfig { Id = ConfigIdentity.NewId(), Type = "image_trigger" };
        // A missing or malformed TemplateId takes no hold.
        if (ImageTriggerValidation.TryId(Indicator.ImageTrigger?.TemplateId, out var id)) _hold = store.Hold(id);
    }

    internal IndicatorConfig Indicator { get; }
    internal ImageTemplateAsset? Replacement { get; private set; }

    internal void Replace(ImageTemplateAsset asset)
    {
        // Use clears Replacement, so the asset must be recorded after it.
        Use(asset.Id);
        Replacement = asset;
    }

    internal void Select(Guid id) => Use(id);

    internal void ClearTemplate() => Use(null);

    public void Dispose()
    {
        _hold?.Dispose();
        _hold = null;
    }

    private void Use(Guid? id)
    {
        var previous = _hold;
        // The new hold is taken before the previous one is released, so reselecting the current
        // template never leaves it unheld in between.
        _hold = id is { } held ? _store.Hold(held) : null;
        previous?.Dispose();
        Replacement = null;
        // The config record is replaced through with, starting from a default config when none
        // exists; clearing writes a null TemplateId.
        Indicator.ImageTrigger = (Indicator.ImageTrigger ?? new ImageTriggerConfig()) with { TemplateId = id?.ToString("N") };
    }
}
