namespace TormeTec.Core;

/// <summary>The projects list in the order the user arranged, the ones never arranged last and in their own order.</summary>
public static class ProjectOrder {
    public const string Key = "rail.order";

    public static List<string> Ordered(IReadOnlyList<string> ids, IReadOnlyList<string> order) {
        Dictionary<string, int> rank = new(StringComparer.Ordinal);
        for (int i = 0; i < order.Count; i++) {
            // A repeated id keeps its first position.
            rank.TryAdd(order[i], i);
        }
        // Ids never arranged rank last and keep their given order. Arranged ids not in ids are
        // ignored.
        return ids.Select((id, at) => (id, at, rank: rank.TryGetValue(id, out int r) ? r : int.MaxValue))
            .OrderBy(x => x.rank).ThenBy(x => x.at).Select(x => x.id).ToList();
    }

    /// <summary>The slot a dragged tile's centre is over.</summary>
    public static int Slot(double tileTop, double firstTop, double tile, double step, int count) {
        // Example: first top 0, step 50, tile 40, tile top 70 gives centre 90, slot 1.
        return count <= 0 ? 0 : Math.Clamp((int)Math.Floor((tileTop + tile / 2 - firstTop) / step), 0, count - 1);
    }

    public static List<string> PutFirst(IReadOnlyList<string> order, string id) {
        return [id, .. order.Where(x => x != id)];
    }

    public static List<string> Move(IReadOnlyList<string> ids, int from, int to) {
        List<string> moved = [.. ids];
        if (from < 0 || from >= moved.Count) {
            return moved;
        }

        string id = moved[from];
        moved.RemoveAt(from);
        // Clamping against the shortened list lets a large target append.
        moved.Insert(Math.Clamp(to, 0, moved.Count), id);
        return moved;
    }
}
