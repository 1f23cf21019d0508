using System.Text.Json;
using System.Text.Json.Nodes;
using TormeTec.Core;

namespace TormeTec.App.History;

/// <summary>
/// What a shot's picture shows, as words the search finds: the classifier's labels turned into words,
/// kept one file per shot beside history as the Mac keeps them (an array of words), and the everyday
/// words a search for them may use.
/// </summary>
static class ShotLabels
{
    /// <summary>A label below this confidence is a guess, and says nothing.</summary>
    const float Least = 0.12f;

    /// <summary>
    /// What nearly every screenshot is taken for: a screen, a page, a menu. Words every shot would
    /// carry find nothing, so they are left out.
    /// </summary>
    static readonly HashSet<string> Screens = new(StringComparer.OrdinalIgnoreCase)
    {
        "web site", "menu", "monitor", "screen", "television", "desktop computer", "notebook", "laptop",
        "home theater", "scoreboard", "envelope", "comic book", "crossword puzzle", "book jacket", "packet",
        "digital clock", "rule", "binder", "oscilloscope", "slide rule", "hand-held computer", "cellular telephone",
        "iPod", "remote control", "computer keyboard", "space bar", "typewriter keyboard", "mouse",
    };

    /// <summary>
    /// Scenery, by the first name of its ImageNet label, with the words a person uses for it. A picture
    /// that is scenery is found as a wallpaper too.
    /// </summary>
    static readonly Dictionary<string, string[]> Scenery = new(StringComparer.OrdinalIgnoreCase)
    {
        ["seashore"] = ["sea", "ocean", "beach"],
        ["sandbar"] = ["beach", "sand", "sea"],
        ["lakeside"] = ["lake", "water"],
        ["promontory"] = ["sea", "coast", "cliff"],
        ["cliff"] = ["rocks", "mountain"],
        ["alp"] = ["mountain", "snow"],
        ["valley"] = ["mountain", "hills"],
        ["volcano"] = ["mountain"],
        ["geyser"] = ["water"],
        ["coral reef"] = ["sea", "ocean", "reef"],
    };

    /// <summary>Words that name something green and growing; each is found by "tree" and "greenery".</summary>
    static readonly HashSet<string> Growing = new(StringComparer.OrdinalIgnoreCase)
    {
        "plant", "plants", "moss", "flowerpot", "vase", "daisy", "leaf", "leaves", "tree", "trees", "forest",
        "foliage", "fern", "grass", "bush", "hedge", "garden", "jungle", "greenery",
    };

    /// <summary>Words of the sea; each is found by the others.</summary>
    static readonly HashSet<string> Sea = new(StringComparer.OrdinalIgnoreCase) { "sea", "ocean", "seashore", "coast" };

    /// <summary>
    /// The classifier's answer as words: each label sure enough, by all its names, with what scenery is
    /// called, screens left out; best first, each word once.
    /// </summary>
    public static List<string> Words(IReadOnlyList<(string Label, float Confidence)> scores)
    {
        var words = new List<string>();
        bool scenic = false;
        void Add(string word)
        {
            if (!words.Contains(word, StringComparer.OrdinalIgnoreCase)) words.Add(word);
        }
        foreach (var (label, confidence) in scores.OrderByDescending(s => s.Confidence))
        {
            if (confidence < Least) continue;
            var names = label.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (names.Length == 0 || names.Any(Screens.Contains)) continue;
            foreach (var name in names) Add(name.ToLowerInvariant());
            if (Scenery.TryGetValue(names[0], out var plain))
            {
                scenic = true;
                foreach (var word in plain) Add(word);
            }
        }
        if (scenic)
        {
            Add("outdoor");
            Add("wallpaper");
        }
        return words;
    }

    /// <summary>
    /// The words with the everyday ones a search uses for them: a plant or moss is found by "tree",
    /// "trees" and "greenery" (ImageNet has no tree; a plant comes out as a flowerpot, a vase or a
    /// daisy), the sea by "ocean" and "sea". Rocks alone are no tree.
    /// </summary>
    public static List<string> PlainWords(IEnumerable<string> words)
    {
        var plain = new List<string>();
        void Add(string word)
        {
            if (!plain.Contains(word, StringComparer.OrdinalIgnoreCase)) plain.Add(word);
        }
        foreach (var word in words)
        {
            Add(word);
            if (Growing.Contains(word))
                foreach (var green in new[] { "tree", "trees", "greenery", "plant" }) Add(green);
            if (Sea.Contains(word))
                foreach (var sea in new[] { "sea", "ocean" }) Add(sea);
        }
        return plain;
    }

    /// <summary>The words as the file's text: a JSON array, spelled as the Mac spells it.</summary>
    public static string Write(IEnumerable<string> words) =>
        FoundationJson.Write(new JsonArray(words.Select(w => (JsonNode?)JsonValue.Create(w)).ToArray()),
            FoundationJson.NumberStyle.Encoder);

    /// <summary>The words read back from the file's text; null when it is not an array of words.</summary>
    public static List<string> Parse(string json)
    {
        try
        {
            if (JsonNode.Parse(json) is not JsonArray array) return null;
            var words = new List<string>();
            foreach (var node in array)
            {
                if (node is not JsonValue value || !value.TryGetValue(out string? word)) return null;
                words.Add(word);
            }
            return words;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}
