using System.Globalization;
namespace TormeTec.Core;

/// <summary>Ids for captures: the capture time to the second plus a short random suffix, so two
/// shots taken in the same second still get different ids. An id is never handed out twice, nor
/// one the caller reports as taken.</summary>
public sealed class HistoryIds
{
    private readonly Func<string> random;
    private readonly HashSet<string> given = [];
    private readonly Lock gate = new();

    public HistoryIds(Func<string>? random = null) =>
        this.random = random ?? (() => Guid.NewGuid().ToString("N")[..4].ToUpperInvariant());

    /// <summary>
    /// Tries a fresh suffix until the id was neither handed out here nor reported taken; every id
    /// given stays recorded for the life of this instance.
    /// </summary>
    public string Next(DateTime now, Func<string, bool> taken)
    {
        // Invariant culture keeps the digits and separators fixed whatever the user's locale.
        var clock = now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        lock (gate)
        {
            string id;
            do { id = clock + "-" + random(); }
            while (given.Contains(id) || taken(id));
            given.Add(id);
            return id;
        }
    }
}
