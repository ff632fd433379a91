/*
 * Groups a status with an optional similarity, alarm flag, last alert time, delivery, best match
 * region and search time.
 */
namespace GameMonitor.Services;

internal sealed record ImageReading(
  ImageReadingStatus Status,
  double? Similarity = null,
  bool Alarm = false,
  DateTimeOffset? LastAlert = null,
  TelegramAlertDelivery? Delivery = null,
  MatchRegion? Best = null,
  TimeSpan? SearchTime = null);
