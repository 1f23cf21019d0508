namespace TormeTec.Core;

/// <summary>
/// The languages Whisper transcribes, by the codes whisper.cpp knows them by, with their names in
/// the app's words; and the ones a computer's own languages point to.
/// </summary>
public static class TalkLanguages
{
    /// <summary>Every language Whisper's large-v3 models transcribe, by name.</summary>
    public static IReadOnlyList<(string Code, string Name)> All { get; } = new (string Code, string Name)[]
    {
        ("af", "Afrikaans"), ("sq", "Albanian"), ("am", "Amharic"), ("ar", "Arabic"),
        ("hy", "Armenian"), ("as", "Assamese"), ("az", "Azerbaijani"), ("ba", "Bashkir"),
        ("eu", "Basque"), ("be", "Belarusian"), ("bn", "Bengali"), ("bs", "Bosnian"),
        ("br", "Breton"), ("bg", "Bulgarian"), ("my", "Burmese"), ("yue", "Cantonese"),
        ("ca", "Catalan"), ("zh", "Chinese"), ("hr", "Croatian"), ("cs", "Czech"),
        ("da", "Danish"), ("nl", "Dutch"), ("en", "English"), ("et", "Estonian"),
        ("fo", "Faroese"), ("fi", "Finnish"), ("fr", "French"), ("gl", "Galician"),
        ("ka", "Georgian"), ("de", "German"), ("el", "Greek"), ("gu", "Gujarati"),
        ("ht", "Haitian Creole"), ("ha", "Hausa"), ("haw", "Hawaiian"), ("he", "Hebrew"),
        ("hi", "Hindi"), ("hu", "Hungarian"), ("is", "Icelandic"), ("id", "Indonesian"),
        ("it", "Italian"), ("ja", "Japanese"), ("jw", "Javanese"), ("kn", "Kannada"),
        ("kk", "Kazakh"), ("km", "Khmer"), ("ko", "Korean"), ("lo", "Lao"),
        ("la", "Latin"), ("lv", "Latvian"), ("ln", "Lingala"), ("lt", "Lithuanian"),
        ("lb", "Luxembourgish"), ("mk", "Macedonian"), ("mg", "Malagasy"), ("ms", "Malay"),
        ("ml", "Malayalam"), ("mt", "Maltese"), ("mi", "Maori"), ("mr", "Marathi"),
        ("mn", "Mongolian"), ("ne", "Nepali"), ("no", "Norwegian"), ("nn", "Norwegian Nynorsk"),
        ("oc", "Occitan"), ("ps", "Pashto"), ("fa", "Persian"), ("pl", "Polish"),
        ("pt", "Portuguese"), ("pa", "Punjabi"), ("ro", "Romanian"), ("ru", "Russian"),
        ("sa", "Sanskrit"), ("sr", "Serbian"), ("sn", "Shona"), ("sd", "Sindhi"),
        ("si", "Sinhala"), ("sk", "Slovak"), ("sl", "Slovenian"), ("so", "Somali"),
        ("es", "Spanish"), ("su", "Sundanese"), ("sw", "Swahili"), ("sv", "Swedish"),
        ("tl", "Tagalog"), ("tg", "Tajik"), ("ta", "Tamil"), ("tt", "Tatar"),
        ("te", "Telugu"), ("th", "Thai"), ("bo", "Tibetan"), ("tr", "Turkish"),
        ("tk", "Turkmen"), ("uk", "Ukrainian"), ("ur", "Urdu"), ("uz", "Uzbek"),
        ("vi", "Vietnamese"), ("cy", "Welsh"), ("yi", "Yiddish"), ("yo", "Yoruba"),
    };

    /// <summary>Windows' language codes that Whisper spells another way.</summary>
    private static readonly Dictionary<string, string> WhisperSpelling = new()
    {
        ["nb"] = "no",
        ["fil"] = "tl",
        ["jv"] = "jw",
        ["iw"] = "he",
        ["in"] = "id",
        ["ji"] = "yi",
    };

    /// <summary>Whether Whisper transcribes the language with this code.</summary>
    public static bool Knows(string code) => All.Any(l => l.Code == code);

    /// <summary>The language's name; the code itself when Whisper has no language by it.</summary>
    public static string NameOf(string code) => All.FirstOrDefault(l => l.Code == code).Name ?? code;

    /// <summary>
    /// The Whisper codes of the given languages (culture names such as "he-IL" or "en-US"), each
    /// once, in the order given, leaving out any Whisper does not transcribe.
    /// </summary>
    public static List<string> Candidates(IEnumerable<string> languages)
    {
        var codes = new List<string>();
        foreach (var language in languages)
        {
            var code = language.Split('-', '_')[0].ToLowerInvariant();
            code = WhisperSpelling.GetValueOrDefault(code, code);
            if (Knows(code) && !codes.Contains(code)) codes.Add(code);
        }
        return codes;
    }
}
