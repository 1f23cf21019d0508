using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>
/// Which cards the Drawings filter keeps, and which of its tiles say Draft.
/// </summary>
public static class DraftTiles
{
    /// <summary>
    /// What a draft's tile says.
    /// </summary>
    public const string Pill = "Draft";

    /// <summary>
    /// With feedback on, only a shared draft counts; otherwise a card whose marks are known to be
    /// absent counts too. Unknown marks (null) never make it a draft.
    /// </summary>
    public static bool IsDraft(bool feedback, bool sharedDraft, bool? hasMarks) =>
        feedback ? sharedDraft : sharedDraft || hasMarks == false;

    /// <summary>
    /// Whether a markup has anything drawn: its items, or ink of a kind this
    /// build does not know (<see cref="Markup.Unknown"/>).
    /// </summary>
    public static bool HasMarks(Markup m) => m.Items.Count > 0 || m.Unknown is not null;

    /// <summary>
    /// The same rule for a canvas read as JSON: true when its markup has items.
    /// A canvas of any other shape has none.
    /// </summary>
    public static bool HasMarks(string canvasJson)
        => JsonNode.Parse(canvasJson) is JsonObject root && root["markup"] is JsonObject markup && markup["items"] is JsonArray items && items.Count > 0;

    /// <summary>
    /// What the Drawings filter has learned, per file: each answer is kept with
    /// the stamp it was decided at, and answers only for that stamp.
    /// </summary>
    public sealed class MarksCache
    {
        /// <summary>How many files have an answer.</summary>
        public int Count => known.Count;

        /// <summary>
        /// A stale stamp gives null, the same as no answer at all, so the caller has to decide
        /// again.
        /// </summary>
        public bool? Get(string id, long stamp) =>
            known.TryGetValue(id, out var r) && r.Stamp == stamp ? r.Marks : null;

        /// <returns>
        /// Whether the answer changed, so a caller saves only when there is
        /// something new to write.
        /// </returns>
        public bool Set(string id, long stamp, bool marks)
        {
            // The same stamp and the same answer are no change, so nothing needs saving.
            if (known.TryGetValue(id, out var r) && r.Stamp == stamp && r.Marks == marks)
            {
                return false;
            }
            known[id] = (stamp, marks);
            return true;
        }

        /// <summary>What is already decided for a file, whatever its stamp, or null when nothing is.</summary>
        public bool? Any(string id) => known.TryGetValue(id, out var r) ? r.Marks : null;

        /// <summary>A card that is gone takes the record too.</summary>
        public void Forget(string id) => known.Remove(id);

        /// <summary>Written one file per line for reading back.</summary>
        public string Write()
        {
            var text = new StringBuilder();
            // Ordinal order by id, so the same answers always write the same text.
            foreach (var (id, (stamp, marks)) in known.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                text.Append(id).Append('\t').Append(stamp.ToString(CultureInfo.InvariantCulture))
                    .Append('\t').Append(marks ? '1' : '0').Append('\n');
            }
            return text.ToString();
        }

        /// <summary>
        /// Lines it does not understand are skipped.
        /// </summary>
        public static MarksCache Read(string text)
        {
            var cache = new MarksCache();
            foreach (var line in text.Split('\n'))
            {
                var cells = line.TrimEnd('\r').Split('\t');
                // A line needs exactly three cells: a non-empty id, an integer stamp, and "0" or
                // "1". The empty piece after a final '\n' fails this and is dropped.
                if (cells.Length == 3
                    && cells[0].Length > 0
                    && long.TryParse(cells[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var stamp)
                    && cells[2] is "0" or "1")
                {
                    // When an id appears twice, the later line wins.
                    cache.known[cells[0]] = (stamp, cells[2] == "1");
                }
            }
            return cache;
        }

        /// <summary>
        /// Ids are compared ordinally, so ids that differ only in case are different files.
        /// </summary>
        private readonly Dictionary<string, (long Stamp, bool Marks)> known = new(StringComparer.Ordinal);
    }
}
