namespace GameMonitor.Services;

internal enum MatchPixelFormat
{
    Bgr24,
    /// <summary>Four bytes a pixel; the fourth is ignored.</summary>
    Bgr32,
    Bgra32,
    Rgba32,
}

/// <summary>
/// A view of pixel rows. The data may be longer than the image (a pooled capture buffer), so
/// validity asks only that it holds every row. The default value is not valid.
/// </summary>
internal readonly record struct MatchPixels(ReadOnlyMemory<byte> Data, int Width, int Height, int Stride, MatchPixelFormat Format)
{
    public int BytesPerPixel => Format == MatchPixelFormat.Bgr24 ? 3 : 4;

    public bool IsValid =>
        Width > 0 && Height > 0 && Enum.IsDefined(Format) && Stride >= (long)Width * BytesPerPixel &&
        Data.Length >= (long)Stride * (Height - 1) + (long)Width * BytesPerPixel;
}

/// <summary>A rectangle of a pixel buffer; a match position is relative to the searched region.</summary>
internal readonly record struct MatchRegion(int X, int Y, int Width, int Height);

internal enum TemplateError
{
    None = 0,
    InvalidSettings,
    InvalidRegion,
    InvalidId,
    Missing,
    Access,
    TooLarge,
    UnsupportedFormat,
    Corrupt,
    Transparency,
    LowInformation,
    DoesNotFit,
}

internal enum ImageComparisonMode
{
    Grayscale = 0,
    Color,
}

internal enum TemplateMatchStatus
{
    Found,
    BelowThreshold,
    /// <summary>Every window of the region was flat: similarity 0 and no best match.</summary>
    NotFound,
    InvalidTemplate,
    InvalidInput,
    NumericalError,
}

internal enum ImageReadingStatus
{
    Waiting,
    Idle,
    Confirming,
    Present,
    Absent,
    /// <summary>A reverse-mode trigger that has not yet seen its image once.</summary>
    WaitingForPresence,
    ConfirmingDisappearance,
    BudgetSkipped,
    CaptureError,
    TemplateError,
    RecognitionError,
}

internal enum ImagePhase
{
    Region,
    Template,
    Match,
    State,
    Alert,
    Screenshot,
    Publication,
}

internal enum ImageAlertSuppression
{
    None = 0,
    AppearanceCooldown,
    RepeatCooldown,
    RepeatMuted,
    AbsenceCooldown,
}

internal enum CaptureStatus
{
    Invalid = 0,
    Valid,
    Failed,
}

internal enum IndicatorPreviewError
{
    Busy,
    WindowUnavailable,
    InvalidRegion,
    CaptureFailed,
}
