/*
 * View models that present live monitoring state for characters, indicators and profile filter
 * options to WPF bindings. Each setter raises change notifications both for itself and for the
 * computed text properties derived from it. IndicatorRuntimeViewModel caches a frozen brush built
 * from its source config, and ShowImage maps an image reading into Value, an alarm flag, a state
 * label and a multi-line details string.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using GameMonitor.Infrastructure;
using GameMonitor.Models;
using GameMonitor.Services;

namespace GameMonitor.ViewModels;

public sealed class CharacterRuntimeViewModel : ObservableObject
{
    private bool _windowFound;
    private bool _isPaused;
    public GameProfile Profile { get; }
    public GameCharacter Character { get; }
    public string Nickname => Character.Nickname;
    public string ProfileName => Profile.Name;
    public string WindowTitle => Character.Title;

    /// <summary>
    /// WindowStatus and PauseAction are computed from this flag, so they are re-raised only when
    /// SetProperty reports an actual change.
    /// </summary>
    public bool IsPaused
    {
        get => _isPaused;
        set
        {
            if (SetProperty(ref _isPaused, value))
            {
                Raise(nameof(WindowStatus));
                Raise(nameof(PauseAction));
            }
        }
    }

    public string PauseAction
    {
        get => LocalizationService.T(IsPaused ? "Возобновить" : "Пауза");
    }

    public bool WindowFound
    {
        get => _windowFound;
        set
        {
            if (SetProperty(ref _windowFound, value)) Raise(nameof(WindowStatus));
        }
    }

    /// <summary>
    /// Pause wins over window state, so a paused character shows the pause text even when its
    /// window is missing.
    /// </summary>
    public string WindowStatus => IsPaused
        ? LocalizationService.T("На паузе")
        : WindowFound
            ? "ONLINE"
            : LocalizationService.T("⚠ ОКНО НЕ НАЙДЕНО");
    public ObservableCollection<IndicatorRuntimeViewModel> Indicators { get; } = [];

    public CharacterRuntimeViewModel(GameProfile p, GameCharacter c)
    {
        Profile = p;
        Character = c;
    }
}

public sealed class IndicatorRuntimeViewModel : ObservableObject
{
    private GameMonitor.Models.IndicatorConfig? _source;
    private Brush _indicatorBrush = Brushes.HotPink;
    private bool _imageAlarm;
    private string _imageDetails = "";

    /// <summary>
    /// Compared by reference; the brush is rebuilt once per assignment and cached, and only
    /// IndicatorBrush and IsImage are notified.
    /// </summary>
    public GameMonitor.Models.IndicatorConfig? Source
    {
        get => _source;
        set
        {
            if (_source == value) return;
            _source = value;
            _indicatorBrush = CreateIndicatorBrush(value);
            Raise(nameof(IndicatorBrush));
            Raise(nameof(IsImage));
        }
    }

    public Brush IndicatorBrush => _indicatorBrush;

    public bool IsImage => Source is not null && ImageTriggerValidation.IsImage(Source);

    public bool ImageAlarm
    {
        get => _imageAlarm;
        private set => SetProperty(ref _imageAlarm, value);
    }

    public string ImageDetails
    {
        get => _imageDetails;
        private set => SetProperty(ref _imageDetails, value);
    }

    public string Name { get; set; } = "";
    private double? _value;
    public double? Value
    {
        get => _value;
        set
        {
            // ValueText and ProgressValue derive from Value, so both are re-raised on change.
            if (SetProperty(ref _value, value))
            {
                Raise(nameof(ValueText));
                Raise(nameof(ProgressValue));
            }
        }
    }
    /// <summary>
    /// One decimal place in the current culture, for example 87.46 gives "87.5%"; null gives "--"
    /// and a progress value of 0.
    /// </summary>
    public string ValueText => Value is { } value ? $"{value:F1}%" : "--";
    public double ProgressValue => Value ?? 0.0;
    private string _state = LocalizationService.T("Норма");
    public string State
    {
        get => _state;
        set => SetProperty(ref _state, value);
    }

    internal void ShowImage(ImageReading? reading, bool paused, bool enabled, bool windowFound)
    {
        var active = enabled && !paused;
        // Disabled or paused indicators show no value. Otherwise similarity is scaled by 100, so
        // 0.873 becomes 87.3.
        Value = active ? reading?.Similarity is { } similarity ? similarity * 100.0 : null : null;
        // An alarm is shown only together with a similarity value.
        ImageAlarm = active && reading?.Alarm == true && Value is not null;
        // Disabled is checked before paused; a null reading or an unlisted status falls to the
        // waiting text, which depends on windowFound.
        State = LocalizationService.T(!enabled ? "Индикатор отключён"
            : paused ? "На паузе"
            : reading?.Status switch
            {
                ImageReadingStatus.Present => "Изображение обнаружено",
                ImageReadingStatus.Absent => "Изображение не обнаружено",
                ImageReadingStatus.Confirming => "Подтверждение",
                ImageReadingStatus.WaitingForPresence => "Ожидание первого обнаружения",
                ImageReadingStatus.ConfirmingDisappearance => "Подтверждение исчезновения",
                ImageReadingStatus.CaptureError => "Ошибка захвата",
                ImageReadingStatus.TemplateError => "Ошибка шаблона",
                ImageReadingStatus.RecognitionError => "Ошибка распознавания",
                ImageReadingStatus.BudgetSkipped => "Проверка отложена",
                _ => windowFound ? "Ожидание" : "Ожидание окна",
            });
        var similarityText = Value is null ? ""
            : $" · {LocalizationService.T("Сходство")}: {ValueText}";
        // Only the key is chosen here and it is translated when appended; no delivery or an
        // unknown stage adds nothing.
        var deliveryText = reading?.Delivery?.Stage switch
        {
            TelegramDeliveryStage.Queued => "В очереди Telegram",
            TelegramDeliveryStage.Accepted => "Принято Telegram",
            TelegramDeliveryStage.Failed => "Ошибка доставки Telegram",
            TelegramDeliveryStage.Unsent => "Уведомление не отправлено",
            TelegramDeliveryStage.Generated => "Тревога сформирована",
            _ => null,
        };
        var timeText = active && reading?.SearchTime is { } searchTime
            ? $"\n{LocalizationService.T("Поиск")}: {searchTime.TotalMilliseconds:F1} ms" : "";
        var regionText = active && reading?.Best is { } region
            ? $" · {LocalizationService.T("Область поиска")} ({region.X}, {region.Y})" : "";
        // Search time and region appear only while active, but the last alert time is appended
        // even when paused or disabled.
        ImageDetails = $"{State}{similarityText}{timeText}{regionText}"
            + (reading?.LastAlert is { } lastAlert
                ? $"\n{LocalizationService.T("Последняя тревога")}: {lastAlert:G}"
                : "")
            + (deliveryText is null ? "" : "\n" + LocalizationService.T(deliveryText));
    }

    private static Brush CreateIndicatorBrush(GameMonitor.Models.IndicatorConfig? indicator)
    {
        // Fewer than three components falls back to HotPink; each channel is clamped before the
        // byte cast, so 300 becomes 255 and -5 becomes 0.
        if (indicator?.Color is not { Count: >= 3 })
            return Brushes.HotPink;

        var color = indicator.Color;
        var brush = new SolidColorBrush(Color.FromRgb(
            (byte)Math.Clamp(color[0], 0, 255),
            (byte)Math.Clamp(color[1], 0, 255),
            (byte)Math.Clamp(color[2], 0, 255)));
        brush.Freeze();
        return brush;
    }
}

/// <summary>
/// Id stays fixed while Label can be replaced internally with notification, so a bound label
/// updates in place.
/// </summary>
public sealed class ProfileFilterOption : ObservableObject
{
    private string _label;
    public ProfileFilterOption(string id, string label)
    {
        Id = id;
        _label = label;
    }

    public string Id { get; }
    public string Label
    {
        get => _label;
        internal set => SetProperty(ref _label, value);
    }
}
