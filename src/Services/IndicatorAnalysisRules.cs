/*
 * Pure threshold and region rules used in indicator analysis: ordering and choosing alert levels
 * for a comparison, the recovery threshold under hysteresis, and fitting a region inside a frame.
 */
namespace GameMonitor.Services;

/// <summary>Portable indicator policy shared by capture and action evaluation.</summary>
internal static class IndicatorAnalysisRules
{
    /// <summary>
    /// Only greater_or_equal orders thresholds high to low; e.g. levels 20 and 50 at value 60
    /// select 50, the strictest level that matches.
    /// </summary>
    public static IOrderedEnumerable<GameMonitor.Models.AlertLevel> OrderLevels(
        IEnumerable<GameMonitor.Models.AlertLevel> levels,
        string comparison) =>
        comparison == "greater_or_equal"
            ? levels.OrderByDescending(level => level.Threshold)
            : levels.OrderBy(level => level.Threshold);

    public static GameMonitor.Models.AlertLevel? SelectBarLevel(
        IEnumerable<GameMonitor.Models.AlertLevel> levels,
        double value,
        string comparison) =>
        OrderLevels(levels, comparison).FirstOrDefault(level =>
            GameMonitor.Models.IndicatorComparison.Matches(
                value, level.Threshold, comparison));

    /// <summary>
    /// Negative hysteresis counts as zero and the result stays within 0–100; threshold 10 with
    /// hysteresis 15 gives 0.
    /// </summary>
    public static double RecoveryBoundary(
        double threshold,
        string comparison,
        double hysteresis) =>
        comparison == "greater_or_equal"
            ? Math.Max(0, threshold - Math.Max(0, hysteresis))
            : Math.Min(100, threshold + Math.Max(0, hysteresis));

    public static bool TryGetRegion(
        int width,
        int height,
        GameMonitor.Models.RegionConfig region,
        bool colorTrigger,
        out GameMonitor.Models.RectI area)
    {
        area = default;
        long right = (long)region.Left + region.Width;
        long bottom = (long)region.Top + region.Height;
        // Bars need at least 3×2 pixels and color triggers 1×1; area takes right and bottom edges,
        // not sizes.
        if (region.Left < 0 || region.Top < 0 ||
            region.Width < (colorTrigger ? 1 : 3) ||
            region.Height < (colorTrigger ? 1 : 2) ||
            right > width || bottom > height)
            return false;
        area = new(region.Left, region.Top, (int)right, (int)bottom);
        return true;
    }
}
