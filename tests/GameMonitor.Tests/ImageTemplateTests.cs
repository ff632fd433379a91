using GameMonitor.Models;
using GameMonitor.Services;

namespace GameMonitor.Tests;

[Collection(DataFolderCollection.Name)]
public sealed class ImageTemplateTests
{
    public ImageTemplateTests() => DataFolder.Reset();

    /// <summary>Stands in for the program's WPF codec: a width and height header, then Bgr24 rows.</summary>
    private sealed class RawCodec : IImageTemplateCodec
    {
        /// <summary>
        /// Accepts only an exact length of 8 + width·height·3 bytes. For 12×12 that is 8 + 432 =
        /// 440; any other length is Corrupt.
        /// </summary>
        public (TemplateError Error, MatchPixels Pixels) Decode(byte[] bytes, bool exact)
        {
            var (width, height) = (BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, 4));
            return bytes.Length == 8 + width * height * 3
                ? (TemplateError.None, new MatchPixels(bytes.AsMemory(8), width, height, width * 3, MatchPixelFormat.Bgr24))
                : (TemplateError.Corrupt, default);
        }

        /// <summary>
        /// Writes only Stride·Height bytes, leaving out any slack in the buffer.
        /// </summary>
        public byte[] Encode(MatchPixels pixels) =>
            [.. BitConverter.GetBytes(pixels.Width), .. BitConverter.GetBytes(pixels.Height), .. pixels.Data[..(pixels.Stride * pixels.Height)].ToArray()];
    }

    /// <summary>
    /// The same seed always gives the same 12×12 pixels (stride 36), so Noise(7) drawn into a frame
    /// matches a template made from Noise(7).
    /// </summary>
    private static MatchPixels Noise(int seed)
    {
        var data = new byte[12 * 12 * 3];
        new Random(seed).NextBytes(data);
        return new MatchPixels(data, 12, 12, 36, MatchPixelFormat.Bgr24);
    }

    /// <summary>Copies Bgr24 pixels into a BGRX frame of the harness's size.</summary>
    private static void Draw(byte[] frame, int left, int top, MatchPixels image)
    {
        // Each 3-byte pixel fills the first three bytes of a 4-byte BGRX slot. The fourth byte is
        // left as it is.
        for (var y = 0; y < image.Height; y++)
            for (var x = 0; x < image.Width; x++)
                image.Data.Span.Slice(y * image.Stride + x * 3, 3).CopyTo(frame.AsSpan(((top + y) * EngineHarness.Width + left + x) * 4));
    }

    [Fact]
    public void ImportedTemplateIsPublishedHeldLoadedBackAndQuarantinedOnceUnused()
    {
        var store = new ImageTemplateStore(AppPaths.RootDirectory, new RawCodec());
        var cache = new ImageTemplateCache(store, 16 * 1024 * 1024, 512);
        var flat = new MatchPixels(new byte[12 * 12 * 3], 12, 12, 36, MatchPixelFormat.Bgr24);
        // An all-zero image carries too little detail to be used as a template.
        Assert.Equal(TemplateError.LowInformation, store.ImportPixels(flat, ImageComparisonMode.Grayscale).Error);
        var used = store.ImportPixels(Noise(1), ImageComparisonMode.Grayscale).Asset!;
        var unused = store.ImportPixels(Noise(2), ImageComparisonMode.Color).Asset!;
        // An imported template stays invisible until it is published.
        Assert.Equal(TemplateError.Missing, cache.Get(used.Id, ImageComparisonMode.Grayscale, default).Error);

        store.Publish(used);
        // Publishing the same asset again is accepted.
        store.Publish(used);
        store.Publish(unused);
        // A stored template is never replaced by other bytes.
        Assert.Throws<ImageTemplateException>(() => store.Publish(new ImageTemplateAsset(used.Id, Noise(3), unused.Png.ToArray())));

        Assert.Equal(Noise(1).Data.ToArray(), store.LoadPixels(used.Id).Pixels.Data.ToArray());
        var template = cache.Get(used.Id, ImageComparisonMode.Grayscale, default).Template!;
        Assert.Equal((12, 12, 1), (template.Width, template.Height, cache.Size.Count));

        var references = new HashSet<Guid> { used.Id };
        // A cutoff one minute ahead makes the freshly written files old enough to quarantine.
        var cutoff = DateTime.UtcNow.AddMinutes(1);
        using (store.Hold(unused.Id))
            Assert.Equal(0, store.Quarantine(references, cutoff));
        Assert.Equal(1, store.Quarantine(references, cutoff));
        Assert.Equal(TemplateError.Missing, store.ReadPng(unused.Id).Error);
        Assert.Equal(TemplateError.None, store.ReadPng(used.Id).Error);
    }

    [Fact]
    public async Task PlacedTemplateIsConfirmedAndAlertedOnceAndItsRemovalIsConfirmed()
    {
        var store = new ImageTemplateStore(AppPaths.RootDirectory, new RawCodec());
        var asset = store.ImportPixels(Noise(7), ImageComparisonMode.Grayscale).Asset!;
        store.Publish(asset);
        var cache = new ImageTemplateCache(store, 16 * 1024 * 1024, 512);
        IndicatorConfig Trigger(string name, string mode, int matches, string text = "") => new()
        {
            Name = name, Type = "image_trigger", Region = new RegionConfig { Left = 20, Top = 10, Width = 60, Height = 40 },
            ImageTrigger = new ImageTriggerConfig { TemplateId = asset.Id.ToString("N"), TriggerMode = mode, RequiredMatches = matches, RequiredMisses = 2, NotificationText = text },
        };
        // Sign needs two matches before it alerts. Gone becomes present after one match and needs
        // two misses to count as gone.
        var sign = Trigger("Sign", "on_appear", 2, "Boss");
        var gone = Trigger("Gone", "on_disappear", 1);
        var hero = new GameCharacter { Nickname = "Hero", Indicators = [sign, gone] };

        var frame = new byte[EngineHarness.Width * EngineHarness.Height * 4];
        Draw(frame, 40, 20, Noise(7));
        var match = ImageTemplateMatcher.Match(new MatchPixels(frame, EngineHarness.Width, EngineHarness.Height, EngineHarness.Width * 4, MatchPixelFormat.Bgr32),
            new MatchRegion(20, 10, 60, 40), cache.Get(asset.Id, ImageComparisonMode.Grayscale, default).Template, 85);
        // Best is relative to the search region: 40 − 20 = 20 and 20 − 10 = 10. An exact copy
        // scores 100, above the 85 threshold.
        Assert.Equal((TemplateMatchStatus.Found, 100d, new MatchRegion(20, 10, 12, 12)), (match.Status, match.Similarity!.Value, match.Best!.Value));

        // The frames show the template only while this flag is set.
        var shown = false;
        await using var harness = new EngineHarness(EngineHarness.With(hero), cache) { Paint = f => { if (shown) Draw(f, 40, 20, Noise(7)); } };
        var steps = new List<string>();
        void Record() => steps.Add(string.Join(",", harness.TakeEvents().Select(e => $"{e.TelegramDetails!.Kind}:{e.TelegramDetails.Indicator}:{e.TelegramDetails.UserText}:{e.Title}"))
            + $" {harness.Engine.ReadImage(harness.Config.Profiles[0], hero, sign)!.Status}/{harness.Engine.ReadImage(harness.Config.Profiles[0], hero, gone)!.Status}");
        // Image triggers alert only while monitoring runs. The empty region is flat: no match at all.
        await harness.StartAsync();
        Record();
        // Three frames with the image, then two without. The third frame checks that the
        // appearance is alerted only once.
        foreach (var show in new[] { true, true, true, false, false })
        {
            shown = show;
            await harness.CheckAsync();
            Record();
        }
        // Resuming every paused character keeps the image states its pause stored.
        Assert.True(harness.Engine.SetCharacterPaused(hero.Id, true));
        harness.Engine.ClearCharacterPauses();
        // This frame sends no event, so the disappearance already reported is not reported again.
        await harness.CheckAsync();
        Record();
        Assert.Equal(
        [
            " Absent/WaitingForPresence",
            " Confirming/Present",
            "ImageAlarm:Sign:Boss:▧ Изображение обнаружено Present/Present",
            " Present/Present",
            " Confirming/ConfirmingDisappearance",
            "ImageDisappearance:Gone::▧ Изображение исчезло Absent/Absent",
            " Absent/ConfirmingDisappearance",
        ], steps);
    }
}
