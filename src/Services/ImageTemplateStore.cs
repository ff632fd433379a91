/*
 * Turns imported images into PNG template assets and keeps them as files named by a Guid under a
 * Templates folder inside the root. Imports pass through decoding, size limits, an opacity check,
 * BGR24 conversion, an information check by the matcher and PNG encoding, and return errors as
 * TemplateImport values rather than throwing. Publish and ExportPng write to a staging file first
 * and then move it into place. All access to the template folder goes through one lock, _gate,
 * which also guards a per-id hold count. Quarantine reads that hold count, so ids under an active
 * Hold are never moved.
 */
using System.IO;
using GameMonitor.Models;

namespace GameMonitor.Services;

internal sealed class ImageTemplateStore
{
  /// <summary>
  /// Caps the raw file that ImportFile reads: 8 * 1024 * 1024 = 8,388,608 bytes.
  /// </summary>
  internal const int MaxInputBytes = 8 * 1024 * 1024;
  /// <summary>
  /// Caps encoded PNGs, both after an import is encoded and when a stored template is read back: 96
  /// * 1024 = 98,304 bytes.
  /// </summary>
  internal const int MaxPngBytes = 96 * 1024;

  private string _root;
  private IImageTemplateCodec _codec;
  private Action<string>? _checkpoint;
  private readonly object _gate = new();
  /// <summary>
  /// Counts the live Hold leases for each id; an entry is removed when its count falls to zero, so
  /// ContainsKey alone means "held".
  /// </summary>
  private readonly Dictionary<Guid, int> _held = [];

  /// <summary>
  /// The optional checkpoint callback is called only by Publish, with "template-staged" and
  /// "template-published".
  /// </summary>
  public ImageTemplateStore(string root, IImageTemplateCodec codec, Action<string>? checkpoint = null)
  {
    _root = root;
    _codec = codec;
    _checkpoint = checkpoint;
  }

  internal string DirectoryPath => Path.Combine(_root, "Templates");

  /// <summary>
  /// Both sides must lie in 1..MaxTemplateDimension; a zero or negative side fails.
  /// </summary>
  internal static bool ValidSize(int width, int height) =>
    width is > 0 and <= ImageTemplateMatcher.MaxTemplateDimension
    && (height is > 0 and <= ImageTemplateMatcher.MaxTemplateDimension);

  internal TemplateImport ImportFile(
    string path,
    ImageComparisonMode mode,
    CancellationToken token = default)
  {
    token.ThrowIfCancellationRequested();
    // Read failures become a TemplateImport error; only cancellation throws.
    TemplateAccess access = ReadBounded(path, MaxInputBytes);
    return access.Bytes is null ? new TemplateImport(access.Error) : ImportBytes(access.Bytes, mode, token);
  }

  internal TemplateImport ImportBytes(
    byte[] bytes,
    ImageComparisonMode mode,
    CancellationToken token = default)
  {
    token.ThrowIfCancellationRequested();
    (TemplateError decode, MatchPixels source) = _codec.Decode(bytes, exact: false);
    // Imports decode with exact: false, while stored PNGs are always decoded with exact: true.
    return decode is not TemplateError.None ? new TemplateImport(decode) : ImportPixels(source, mode, token);
  }

  internal TemplateImport ImportPixels(
    MatchPixels source,
    ImageComparisonMode mode,
    CancellationToken token = default)
  {
    token.ThrowIfCancellationRequested();
    if (!source.IsValid)
      return new TemplateImport(TemplateError.Corrupt);
    if (!ValidSize(source.Width, source.Height))
      return new TemplateImport(TemplateError.TooLarge);
    // planar holds three planes of count bytes, one per channel; a 4x2 image gives count 8 and 24
    // bytes.
    int count = source.Width * source.Height;
    byte[] planar = new byte[count * 3];
    MatchRegion region = new(0, 0, source.Width, source.Height);
    // Converts the whole image in Color mode whatever the requested mode; requireOpaque makes a
    // false result mean transparency, reported as such.
    if (!ImageTemplateMatcher.ConvertRegion(
      source,
      region,
      ImageComparisonMode.Color,
      planar,
      token,
      requireOpaque: true))
    {
      return new TemplateImport(TemplateError.Transparency);
    }
    byte[] bgr = new byte[planar.Length];
    // Interleaves the planes: with count 8, pixel 2 channel 1 is read from planar[1*8+2] =
    // planar[10] and written to bgr[2*3+1] = bgr[7].
    for (int pixel = 0; pixel < count; pixel++)
    {
      for (int channel = 0; channel < 3; channel++)
        bgr[pixel * 3 + channel] = planar[channel * count + pixel];
    }
    // Stride is exactly width * 3, so rows have no padding.
    MatchPixels prepared = new(bgr, source.Width, source.Height, source.Width * 3, MatchPixelFormat.Bgr24);
    // The prepared template is only tested here; it is rebuilt from the PNG each time Prepare runs
    // later.
    if (ImageTemplateMatcher.Prepare(prepared, mode, token) is null)
      return new TemplateImport(TemplateError.LowInformation);
    try
    {
      // Only IOException, InvalidOperationException and NotSupportedException from encoding become
      // Corrupt; any other exception propagates.
      byte[] png = _codec.Encode(prepared);
      return png.Length > MaxPngBytes
        ? new TemplateImport(TemplateError.TooLarge)
        : new TemplateImport(
          TemplateError.None,
          new ImageTemplateAsset(Guid.NewGuid(), prepared, png));
    }
    catch (Exception exception) when (exception is IOException or InvalidOperationException or NotSupportedException)
    {
      return new TemplateImport(TemplateError.Corrupt);
    }
  }

  /// <summary>
  /// Reads the stored PNG by id, then hands it to the private overload for decoding and
  /// preparation.
  /// </summary>
  internal (TemplateError Error, ImageTemplateMatcher.Template? Template) Prepare(
    Guid id,
    ImageComparisonMode mode,
    CancellationToken token)
  {
    token.ThrowIfCancellationRequested();
    TemplateAccess access = ReadPng(id);
    return access.Bytes is null ? (access.Error, null) : Prepare(access.Bytes, mode, token);
  }

  internal TemplateError CheckPng(byte[] bytes) => _codec.Decode(bytes, exact: true).Error;

  /// <summary>
  /// A staged asset with the same id is decoded instead of the file, so a draft can be loaded
  /// before it is published.
  /// </summary>
  internal (TemplateError Error, MatchPixels Pixels) LoadPixels(Guid id, ImageTemplateAsset? staged = null)
  {
    if (staged is not null && staged.Id == id)
      return _codec.Decode(staged.Png.ToArray(), exact: true);
    TemplateAccess access = ReadPng(id);
    return access.Bytes is null ? (access.Error, default) : _codec.Decode(access.Bytes, exact: true);
  }

  private (TemplateError Error, ImageTemplateMatcher.Template? Template) Prepare(
    byte[] bytes,
    ImageComparisonMode mode,
    CancellationToken token)
  {
    (TemplateError decode, MatchPixels source) = _codec.Decode(bytes, exact: true);
    if (decode is not TemplateError.None)
      return (decode, null);
    ImageTemplateMatcher.Template? template = ImageTemplateMatcher.Prepare(source, mode, token);
    return template is null ? (TemplateError.LowInformation, null) : (TemplateError.None, template);
  }

  /// <summary>
  /// Checks the indicator settings first. A pending draft with the configured id takes precedence
  /// over the stored file, and the prepared template's size is then checked against the indicator's
  /// region.
  /// </summary>
  internal TemplateError Validate(IndicatorConfig indicator, IReadOnlyDictionary<Guid, ImageTemplateAsset> pending)
  {
    TemplateError settings = ImageTriggerValidation.Settings(indicator, out Guid id, out ImageComparisonMode mode);
    if (settings is not TemplateError.None)
      return settings;
    (TemplateError error, ImageTemplateMatcher.Template? template) = pending.TryGetValue(id, out ImageTemplateAsset? draft)
      ? Prepare(draft.Png.ToArray(), mode, CancellationToken.None)
      : Prepare(id, mode, CancellationToken.None);
    return template is null
      ? error
      : ImageTriggerValidation.Fit(indicator.Region, template.Width, template.Height);
  }

  internal TemplateAccess ReadPng(Guid id)
  {
    // Guid.Empty is rejected before any disk access.
    if (id == Guid.Empty)
      return new TemplateAccess(TemplateError.InvalidId);
    // Monitor locks are reentrant, so Publish can call this while it already holds _gate.
    lock (_gate)
    {
      try
      {
        // The file name is the id in 32-digit "N" form plus ".png". A path that is a directory or
        // reparse point gives Access, an absent file makes GetAttributes throw
        // FileNotFoundException, which maps to Missing, and an ImageTemplateException from
        // SafeDirectory is not caught here.
        return !SafeDirectory(DirectoryPath, create: false)
          ? new TemplateAccess(TemplateError.Missing)
          : File.GetAttributes(Path.Combine(DirectoryPath, id.ToString("N") + ".png")) is var a
            && (a & (FileAttributes.Directory | FileAttributes.ReparsePoint)) is not 0
              ? new TemplateAccess(TemplateError.Access)
              : ReadBounded(Path.Combine(DirectoryPath, id.ToString("N") + ".png"), MaxPngBytes);
      }
      catch (FileNotFoundException)
      {
        return new TemplateAccess(TemplateError.Missing);
      }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
      {
        return new TemplateAccess(TemplateError.Access);
      }
    }
  }

  /// <summary>
  /// Same id with identical bytes returns at once. Any other existing state, such as different
  /// bytes, an oversize file or an access error, throws Access, so a stored id is never replaced.
  /// </summary>
  internal void Publish(ImageTemplateAsset asset)
  {
    lock (_gate)
    {
      TemplateAccess existing = ReadPng(asset.Id);
      if (existing.Bytes is { } bytes && asset.Png.SequenceEqual(bytes))
        return;
      if (existing.Error is not TemplateError.Missing)
        throw new ImageTemplateException(TemplateError.Access);
      SafeDirectory(DirectoryPath, create: true);
      // The ".stage-" prefix and ".tmp" extension match the stale-file pattern that Quarantine
      // sweeps.
      string stage = Path.Combine(DirectoryPath, ".stage-" + Guid.NewGuid().ToString("N") + ".tmp");
      string final = Path.Combine(DirectoryPath, asset.Id.ToString("N") + ".png");
      try
      {
        // CreateNew fails if the staging name already exists rather than reusing the file.
        using (FileStream stream = new(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
          stream.Write(asset.Png);
          stream.Flush(flushToDisk: true);
        }
        _checkpoint?.Invoke("template-staged");
        // Reads the staged file back and compares it byte for byte before it becomes visible under
        // its final name.
        TemplateAccess reread = ReadBounded(stage, MaxPngBytes);
        if (reread.Bytes is not { } written || !asset.Png.SequenceEqual(written))
          throw new ImageTemplateException(TemplateError.Corrupt);
        // Without overwrite, Move throws if the final name appeared meanwhile.
        File.Move(stage, final);
        _checkpoint?.Invoke("template-published");
      }
      finally
      {
        // After a successful move the staging name no longer exists, and File.Delete on a missing
        // file does nothing.
        try { File.Delete(stage); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
      }
    }
  }

  /// <summary>
  /// Holds on the same id stack; each lease's Dispose undoes exactly one increment.
  /// </summary>
  internal IDisposable Hold(Guid id)
  {
    lock (_gate)
      _held[id] = _held.GetValueOrDefault(id) + 1;
    return new HoldLease(this, id);
  }

  internal bool IsHeld(Guid id)
  {
    lock (_gate)
      return _held.ContainsKey(id);
  }

  internal void ExportPng(Guid id, ImageTemplateAsset? draft, string destination, bool overwrite)
  {
    using IDisposable _ = Hold(id);
    TemplateAccess access = draft is not null && draft.Id == id
      ? new TemplateAccess(TemplateError.None, draft.Png.ToArray())
      : ReadPng(id);
    if (access.Bytes is not { } bytes)
      throw new ImageTemplateException(access.Error);
    TemplateError decode = CheckPng(bytes);
    if (decode is not TemplateError.None)
      throw new ImageTemplateException(decode);
    // The destination must end in .png, in any case, and must lie outside the root. The trailing
    // separator keeps a sibling such as root + "2" from matching the prefix.
    string full = Path.GetFullPath(destination);
    if (!Path.GetExtension(full).Equals(".png", StringComparison.OrdinalIgnoreCase))
      throw new ImageTemplateException(TemplateError.UnsupportedFormat);
    string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_root)) + Path.DirectorySeparatorChar;
    if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
      throw new ImageTemplateException(TemplateError.Access);
    string parent = Path.GetDirectoryName(full) ?? throw new ImageTemplateException(TemplateError.Access);
    // Walks every ancestor up to the volume root. A missing one throws DirectoryNotFoundException,
    // and one that is not a plain directory throws Access from SafeDirectory.
    for (DirectoryInfo? current = new(parent); current is not null; current = current.Parent)
    {
      if (!SafeDirectory(current.FullName, create: false))
        throw new DirectoryNotFoundException();
    }
    if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) is not 0)
      throw new ImageTemplateException(TemplateError.Access);
    // Staging in the destination folder keeps the final Move on the same volume.
    string stage = Path.Combine(parent, $".gm-png-{Guid.NewGuid():N}.tmp");
    bool incomplete = false;
    try
    {
      using (FileStream stream = new(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None))
      {
        // Set only after CreateNew succeeds, so a file that already held the staging name is never
        // deleted.
        incomplete = true;
        stream.Write(bytes);
        stream.Flush(flushToDisk: true);
      }
      // With overwrite false and an existing destination, Move throws and the finally block
      // removes the staged copy.
      File.Move(stage, full, overwrite);
      incomplete = false;
    }
    finally
    {
      if (incomplete)
      {
        try { File.Delete(stage); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
      }
    }
  }

  /// <summary>
  /// Returns how many files were moved. Only top-level files of the template folder are scanned,
  /// and files written at or after cutoff, compared with LastWriteTimeUtc, are kept.
  /// </summary>
  internal int Quarantine(ISet<Guid> references, DateTime cutoff)
  {
    lock (_gate)
    {
      if (!SafeDirectory(DirectoryPath, create: false))
        return 0;
      int moved = 0;
      string quarantine = Path.Combine(DirectoryPath, "Quarantine");
      DirectoryInfo directory = new(DirectoryPath);
      foreach (FileInfo candidate in directory.EnumerateFiles())
      {
        if ((candidate.Attributes & FileAttributes.ReparsePoint) is not 0)
          continue;
        if (candidate.LastWriteTimeUtc >= cutoff)
          continue;
        // Only .png files whose name parses as an id that is neither referenced nor held are
        // moved; other files stay.
        bool template = candidate.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
          && ImageTriggerValidation.TryId(Path.GetFileNameWithoutExtension(candidate.Name), out Guid id)
          && !references.Contains(id) && !_held.ContainsKey(id);
        // stage is true for every file to move: an eligible template or a leftover Publish staging
        // file.
        bool stage = template
          || (candidate.Name.StartsWith(".stage-", StringComparison.Ordinal) && candidate.Extension == ".tmp");
        if (!stage)
          continue;
        SafeDirectory(quarantine, create: true);
        File.Move(candidate.FullName, Path.Combine(quarantine, candidate.Name));
        moved++;
      }
      return moved;
    }
  }

  /// <summary>
  /// Returns true for an existing real directory and false when it is missing and create is false.
  /// Throws Access when the path is a file or a reparse point; with create set, a missing path is
  /// created first, so false cannot occur.
  /// </summary>
  internal static bool SafeDirectory(string path, bool create)
  {
    if (create)
      Directory.CreateDirectory(path);
    try
    {
      FileAttributes attributes = File.GetAttributes(path);
      // Masks both bits and requires exactly Directory: a plain file yields 0, and a linked
      // directory yields both bits.
      if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) is not FileAttributes.Directory)
        throw new ImageTemplateException(TemplateError.Access);
      return true;
    }
    catch (FileNotFoundException) when (!create)
    {
      return false;
    }
    catch (DirectoryNotFoundException) when (!create)
    {
      return false;
    }
  }

  // One no-retry handle: a race that grows the file is detected after the
  // allowance read rather than by a second filesystem operation.
  internal static TemplateAccess ReadBounded(string path, int limit)
  {
    try
    {
      using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
      // Length is checked before allocating, so an oversize file is never read.
      if (stream.Length > limit)
        return new TemplateAccess(TemplateError.TooLarge);
      byte[] bytes = new byte[(int)stream.Length];
      stream.ReadExactly(bytes);
      return stream.ReadByte() is -1
        ? new TemplateAccess(TemplateError.None, bytes)
        : new TemplateAccess(TemplateError.TooLarge);
    }
    catch (FileNotFoundException)
    {
      return new TemplateAccess(TemplateError.Missing);
    }
    catch (DirectoryNotFoundException)
    {
      return new TemplateAccess(TemplateError.Missing);
    }
    catch (EndOfStreamException)
    {
      // A file that shrinks after Length is taken makes ReadExactly throw, which maps to Corrupt.
      return new TemplateAccess(TemplateError.Corrupt);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
    {
      return new TemplateAccess(TemplateError.Access);
    }
  }

  /// <summary>
  /// Interlocked.Exchange empties _owner on the first Dispose, so later calls return without
  /// touching the count.
  /// </summary>
  private sealed class HoldLease(ImageTemplateStore owner, Guid id) : IDisposable
  {
    private readonly Guid _id = id;
    private ImageTemplateStore? _owner = owner;

    public void Dispose()
    {
      ImageTemplateStore? owner = Interlocked.Exchange(ref _owner, null);
      if (owner is null)
        return;
      lock (owner._gate)
      {
        // The entry is removed at 1 instead of being kept at 0, so IsHeld and Quarantine can rely
        // on ContainsKey.
        if (owner._held[_id] is 1)
          owner._held.Remove(_id);
        else
          owner._held[_id]--;
      }
    }
  }
}
