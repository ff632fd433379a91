using GameMonitor.Models;
using GameMonitor.Services;

namespace GameMonitor.Tests;

public sealed class ImageTriggerDraftTests
{
    /// <summary>
    /// The editor's template stays held (so the quarantine skips it) exactly while it is the
    /// draft's choice, and the choice is what the indicator will be saved with.
    /// </summary>
    [Fact]
    public void HoldsOnlyTheChosenTemplateUntilDisposed()
    {
        var store = new ImageTemplateStore(Path.GetTempPath(), null!);
        Guid saved = Guid.NewGuid(), staged = Guid.NewGuid();
        var indicator = new IndicatorConfig { Type = "image_trigger", ImageTrigger = new ImageTriggerConfig { TemplateId = saved.ToString("N") } };
        using (var draft = new ImageTriggerDraft(indicator, store))
        {
            Assert.True(store.IsHeld(saved));
            var asset = new ImageTemplateAsset(staged, new MatchPixels(new byte[3], 1, 1, 3, MatchPixelFormat.Bgr24), []);
            draft.Replace(asset);
            Assert.Same(asset, draft.Replacement);
            Assert.Equal(staged.ToString("N"), draft.Indicator.ImageTrigger!.TemplateId);
            Assert.False(store.IsHeld(saved));

            draft.Select(saved);
            Assert.Null(draft.Replacement);
            Assert.True(store.IsHeld(saved));
            Assert.False(store.IsHeld(staged));

            draft.ClearTemplate();
            Assert.Null(draft.Indicator.ImageTrigger!.TemplateId);
            Assert.False(store.IsHeld(saved));
            draft.Select(staged);
        }
        Assert.False(store.IsHeld(staged));
    }
}
