namespace TormeTec.App;

public partial class App
{
    /// <summary>The words the capsule said last, whether said or toasted; null before anything was.</summary>
    internal static string? LastSaid => Capsule.Last?.Text;
}
