using GameMonitor.Models;

namespace GameMonitor.Services;

/// <summary>
/// Prepared templates by id and comparison mode, least recently used first out. Stored templates
/// never change under an id, so an entry never goes stale.
/// </summary>
internal sealed class ImageTemplateCache(ImageTemplateStore store, int maxBytes, int maxEntries)
{
    private readonly object _sync = new();
    private readonly LinkedList<(Guid Id, ImageComparisonMode Mode, ImageTemplateMatcher.Template Template)> _entries = new();
    private int _bytes;

    public (int Count, int Bytes) Size
    {
        get { lock (_sync) return (_entries.Count, _bytes); }
    }

    /// <summary>Failures are not cached, so a template that appears later is found then.</summary>
    public (TemplateError Error, ImageTemplateMatcher.Template? Template) Get(Guid id, ImageComparisonMode mode, CancellationToken token)
    {
        lock (_sync)
        {
            for (var node = _entries.First; node is not null; node = node.Next)
            {
                if (node.Value.Id != id || node.Value.Mode != mode) continue;
                _entries.Remove(node);
                _entries.AddFirst(node);
                return (TemplateError.None, node.Value.Template);
            }
        }
        // Preparing reads and decodes the file, so it runs outside the lock.
        var prepared = store.Prepare(id, mode, token);
        if (prepared.Template is not { } template) return prepared;
        lock (_sync)
        {
            if (!_entries.Any(e => e.Id == id && e.Mode == mode))
            {
                _entries.AddFirst((id, mode, template));
                _bytes += template.DataBytes;
                while (_entries.Count > 0 && (_bytes > maxBytes || _entries.Count > maxEntries)) RemoveLast();
            }
        }
        return prepared;
    }

    /// <summary>Drops every template that no image indicator of <paramref name="config"/> uses.</summary>
    public void RetainOnly(AppConfig config)
    {
        var used = new HashSet<(Guid, ImageComparisonMode)>();
        foreach (var indicator in config.Profiles.SelectMany(p => p.Windows).SelectMany(c => c.Indicators))
            if (ImageTriggerValidation.Settings(indicator, out var id, out var mode) == TemplateError.None) used.Add((id, mode));
        lock (_sync)
        {
            for (var node = _entries.First; node is not null;)
            {
                var next = node.Next;
                if (!used.Contains((node.Value.Id, node.Value.Mode)))
                {
                    _bytes -= node.Value.Template.DataBytes;
                    _entries.Remove(node);
                }
                node = next;
            }
        }
    }

    private void RemoveLast()
    {
        _bytes -= _entries.Last!.Value.Template.DataBytes;
        _entries.RemoveLast();
    }
}
