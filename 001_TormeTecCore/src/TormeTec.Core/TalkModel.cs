namespace TormeTec.Core;

/// <summary>
/// A Whisper speech model one can pick for talk: the whisper.cpp file published on Hugging Face,
/// its exact size and SHA-256, so a download can be checked against the published one.
/// </summary>
public sealed record TalkModel(string Id, string Title, string File, long Bytes, string Sha256)
{
    /// <summary>Quantised large-v3 turbo: near large-v3's accuracy, on an ordinary PC.</summary>
    public static TalkModel Standard { get; } = new("large-v3-turbo-q5_0", "Standard",
        "ggml-large-v3-turbo-q5_0.bin", 574_041_195,
        "394221709cd5ad1f40c46e6031ca61bce88931e6e088c188294c6d5a55ffa7e2");

    /// <summary>Large-v3 at full precision: the most accurate, and the slowest.</summary>
    public static TalkModel MostAccurate { get; } = new("large-v3", "Most accurate",
        "ggml-large-v3.bin", 3_095_033_483,
        "64d182b440b98d5203c4f9bd541544d84c605196c4f7b845dfa11fb23594d1e2");

    /// <summary>Every model one can pick, in the order the settings list them.</summary>
    public static IReadOnlyList<TalkModel> All { get; } = [Standard, MostAccurate];

    /// <summary>The model with this ID; the standard one when no model has it.</summary>
    public static TalkModel FromId(string id) => All.FirstOrDefault(m => m.Id == id) ?? Standard;

    /// <summary>Where the file is downloaded from.</summary>
    public string Url => "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/" + File;

    /// <summary>The download's size in words, such as "574 MB".</summary>
    public string SizeText => SyncClient.Bytes(Bytes);
}
