namespace TormeTec.App.Pdf;

/// <summary>
/// Which pages of a document are picked for import, the page the keyboard is on, and where a
/// Shift-click's run starts. Every page starts picked.
/// </summary>
internal sealed class PdfPicks
{
    private readonly SortedSet<int> picked = [];

    public PdfPicks(int count)
    {
        Count = count;
        for (int i = 0; i < count; i++) picked.Add(i);
    }

    /// <summary>How many pages there are to pick from.</summary>
    public int Count { get; }

    /// <summary>The pages picked.</summary>
    public IReadOnlyCollection<int> Picked => picked;

    /// <summary>The pages picked, first page first.</summary>
    public List<int> Sorted => [.. picked];

    /// <summary>The page the keyboard is on.</summary>
    public int Focus { get; set; }

    /// <summary>Where a Shift-click's run starts: the page last clicked.</summary>
    public int? Anchor { get; set; }

    /// <summary>The picks changed.</summary>
    public event Action? Changed;

    public bool Contains(int page) => picked.Contains(page);

    /// <summary>Picks every page.</summary>
    public void All() => Set(Enumerable.Range(0, Count));

    /// <summary>Picks none.</summary>
    public void None() => Set([]);

    /// <summary>Picks exactly these pages; ones out of range are left out.</summary>
    public void Set(IEnumerable<int> pages)
    {
        var wanted = pages.Where(p => p >= 0 && p < Count).ToHashSet();
        if (picked.SetEquals(wanted)) return;
        picked.Clear();
        picked.UnionWith(wanted);
        Changed?.Invoke();
    }

    /// <summary>Picks the page, or takes it out when it was picked.</summary>
    public void Toggle(int page)
    {
        if (page < 0 || page >= Count) return;
        if (!picked.Remove(page)) picked.Add(page);
        Changed?.Invoke();
    }
}
