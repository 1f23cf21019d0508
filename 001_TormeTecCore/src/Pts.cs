namespace TormeTec.Core;

/// <summary>
/// Some points: a polygon's vertex list, a wire cap's path — each is a
/// <see cref="Pts"/>, a read-only list that compares by its points in order.
/// </summary>
public sealed class Pts : IReadOnlyList<Pt>, IEquatable<Pts>
{
    private readonly Pt[] items;
    /// <summary>
    /// The points are copied, so later changes to the source are not seen.
    /// </summary>
    public Pts(IEnumerable<Pt> points) => items = points.ToArray();
    public Pt this[int index] => items[index];
    public int Count => items.Length;
    public IEnumerator<Pt> GetEnumerator() => ((IEnumerable<Pt>)items).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    public bool Equals(Pts? other) => other is not null && items.AsSpan().SequenceEqual(other.items);
    public override bool Equals(object? obj) => Equals(obj as Pts);
    /// <summary>
    /// Only the length and first point are hashed; lists that are Equal agree on both, and an empty
    /// list hashes to 0.
    /// </summary>
    public override int GetHashCode() => items.Length > 0 ? HashCode.Combine(items.Length, items[0]) : 0;
}
