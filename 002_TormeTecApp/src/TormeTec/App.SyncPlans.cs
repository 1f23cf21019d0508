namespace TormeTec.App;

public partial class App
{
    /// <summary>The words of the last toast the app showed, so a check can ask what the person was told.
    /// <see cref="Toast"/> sets it with every toast, and a check clears it before the step it watches.</summary>
    public static string? LastToast { get; set; }
}
