using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>The Contact pane, checked without ever leaving this machine.</summary>
internal static class ContactChecks
{
    /// <summary>
    /// Opens the pane, checks that Send stays off until there is a plausible address,
    /// and then sends twice against a stubbed poster - once to see a failure, once to read
    /// what would have gone out.
    /// </summary>
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        // Holds the last body the stub was handed. It stays null if no send reached it, and every
        // check that reads it then fails.
        string? posted = null;
        var answer = 204;
        // The stub stands in for the real poster for the whole run. The finally below clears it
        // even when a check throws.
        SettingsWindow.ContactPostOverride = body =>
        {
            posted = body;
            return System.Threading.Tasks.Task.FromResult<int?>(answer);
        };
        try
        {
            var pane = new SettingsWindow.ContactPane();
            pane.Email.Text = "nope";
            pane.Message.Text = "The arrow lands a little left of where I let go.";
            check("contact: Send stays off without a real email", () => !pane.Send.IsEnabled);

            pane.Email.Text = "tester@site.example";
            check("contact: Send lights up with an email and a message", () => pane.Send.IsEnabled);

            // The stub reads answer each time it is called, so changing it here changes what the
            // next send gets back.
            answer = 500; // to something that will not take it.
            var sending = pane.SendNow();
            check("contact: a failure says so and keeps the message",
                () => sending.IsCompleted && pane.Failed.Visibility == Visibility.Visible && !pane.IsSent && pane.Message.Text.Length > 0);

            answer = 204;
            sending = pane.SendNow();
            // This is read right after the second send. A body that is missing or is not a JSON
            // object reads as null.
            var body = posted is null ? null : System.Text.Json.Nodes.JsonNode.Parse(posted) as JsonObject;
            check("contact: posts email, message, app, Windows (" + (string?)body?["os"] + ")",
                () => sending.IsCompleted && (string?)body?["email"] == "tester@site.example" && (string?)body?["source"] == "app"
                      && ((string?)body?["os"] ?? "").StartsWith("Windows ", StringComparison.Ordinal) && (string?)body?["website"] == ""
                      && (string?)body?["app"] == SettingsWindow.VersionAndBuild
                      // The version comes first, and the build is not left at zero.
                      && ((string?)body?["app"] ?? "").StartsWith(SettingsWindow.MailVersion, StringComparison.Ordinal)
                      && !((string?)body?["app"] ?? "").EndsWith("(0)", StringComparison.Ordinal));
            check("contact: thanks, clears the message, remembers the email",
                () => pane.IsSent && pane.Message.Text is "" && Prefs.ReportContact == "tester@site.example");
        }
        finally
        {
            // Cleared here, so no later caller is handed this run's stub.
            SettingsWindow.ContactPostOverride = null;
        }
    }
}
