/*
 * Declares the lanes Telegram commands are sorted into, plus value snapshots of the notification
 * settings and the outgoing queue state.
 */
using System.Threading.Channels;
using GameMonitor.Models;

namespace GameMonitor.Services;

internal enum TelegramCommandLane { State, Fast, Long }
internal readonly record struct TelegramNotificationState(long Epoch, bool Muted, TimeSpan? Remaining, bool Enabled, long? ResumeEpoch = null, long Recipient = 0);
internal readonly record struct TelegramQueueSnapshot(int? Pending, int Capacity, long Dropped, bool SenderRunning, bool PollerRunning, bool Enabled);
