/*
 * Pairs a Telegram UI action with an optional character and page, and classifies the action:
 * whether it takes a screenshot, whether it pauses characters, and which command lane it runs on.
 */
namespace GameMonitor.Services;

internal readonly record struct TelegramUiTarget(TelegramUiAction Action, Guid Character = default, int Page = 0) {
    internal bool IsScreenshot => Action is TelegramUiAction.DesktopShot or TelegramUiAction.CharacterShot;
    internal bool PausesCharacters => Action is TelegramUiAction.PauseAll or TelegramUiAction.Pause;
    /// <summary>
    /// State-changing actions go to State, and checks and screenshots go to Long. Any other action
    /// falls to Fast.
    /// </summary>
    internal TelegramCommandLane Lane => Action switch {
        TelegramUiAction.Start or TelegramUiAction.ResumeAll or TelegramUiAction.PauseAll or TelegramUiAction.Resume or
        TelegramUiAction.Pause or TelegramUiAction.SetNotifications or TelegramUiAction.Stop => TelegramCommandLane.State,
        TelegramUiAction.Check or TelegramUiAction.DesktopShot or TelegramUiAction.CharacterShot => TelegramCommandLane.Long,
        _ => TelegramCommandLane.Fast
    };
}
