/*
 * Holds the fixed wording of the new-project flow (naming, website, invitations, the
 * create-or-join choice and the join step) and builds the few lines that depend on live values.
 * Primary picks the action label from the step index, whether the URL is empty and the invitee
 * count. Made and MadeTipBody turn the invitee list and the moved-shot count into sentences,
 * asking InviteRows.People for the people phrase and leaving it out when that returns null.
 * Nothing keeps state, so the calls can come in any order.
 */
namespace TormeTec.Core;

// The words the new-project flow shows, in one place so the wizard and the
// one-time tip shown once a project is made cannot drift apart.
public static class ProjectWizardText
{
	public const string Pill = "New project";
	public const string NameTitle = "Name your project";
	public const string NameBody = "Shots about it stay together. You can rename it any time.";
	public const string NamePlaceholder = "Checkout redesign";
	public const string NameMissing = "Give your project a name";
	public const string UrlTitle = "What’s your project’s website address or URL?";
	public const string UrlBody = "The site or web app it’s about. Its icon becomes the project’s picture.";
	public const string UrlPlaceholder = "stripe.com";
	public const string UrlNone = "Type an address like stripe.com or linear.app/team";
	public const string UrlInvalid = "That isn’t a web address yet. Try something like stripe.com";
	public const string UrlFoundLater = "You can change it later by right-clicking the project.";
	public const string PeopleTitle = "Invite your team";
	public const string PeopleBody = "Each gets an email invitation to see and mark up its shots.";
	public const string SignedOut = "Connect with Google at the top of the sidebar to invite people. The project is just yours for now, and you can invite people from its tile later.";
	public const string Optional = "OPTIONAL";
	public const string AddAnother = "Add another user";
	public const string Cancel = "Cancel";
	public const string Back = "Back";
	public const string Next = "Next";
	public const string Skip = "Skip";
	public const string Creating = "Creating…";
	public const string Joining = "Joining…";
	// The two doors the add-project menu opens.
	public const string ChoiceTitle = "Start a project";
	public const string ChoiceBody = "Make a new one, or join one you were invited to.";
	public const string CreateCard = "Create a project";
	public const string CreateCardLine = "Start fresh: name it, add its site and invite your team.";
	public const string JoinCard = "Join a project";
	public const string JoinCardLine = "Have an invitation link? Paste it to join.";
	// The join step.
	public const string JoinTitle = "Join a project";
	public const string JoinBody = "Paste the invitation link from the email, or from the person who shared it.";
	public const string LinkPlaceholder = "https://invite.example/join/abc123";
	public const string LinkNone = "The link looks like invite.example/join/abc123";
	public const string LinkSignedOut = "Connect with Google at the top of the sidebar to join.";
	public const string LinkInvalid = "That isn’t an invitation link yet. It looks like invite.example/join/abc123";
	public const string LinkChecking = "Checking the link…";
	public const string LinkFound = "Invitation found. Join whenever you’re ready.";
	public const string LinkAlreadyIn = "You’re in this project already.";
	public const string LinkNoProject = "This link doesn’t open a project. Check that you copied all of it.";
	// The badges.
	public const string LinkBadge = "Join link found";
	public const string ProBadge = "Pro";

	// The status lines while the site's icon is looked up.
	public static string UrlLooking(string host) => "Looking for " + host + "’s icon…";
	public static string UrlFound(string host) => "Found " + host + "’s icon. It’s the project’s picture now.";
	/// <summary>
	/// The host is spliced in exactly as passed, so the caller decides which form of the address
	/// appears.
	/// </summary>
	public static string UrlMissing(string host) => host + " has no icon to use, so the letters stay. You can pick a picture later.";

	// The moving toast, singular for one.
	public static string MovingPill(int n) => n == 1 ? "Moving 1 screenshot" : $"Moving {n} screenshots";

	// The step's primary action: Next until the last step, Create project after,
	// with the count when people were entered.
	public static string Primary(int step, bool urlEmpty, int invitees)
		=> step switch
		{
			0 => Next,
			1 => urlEmpty ? Skip : Next,
			_ => invitees == 0 ? "Create project" : $"Create & invite {invitees}",
		};

	// For the Made view's fact line, truthful about what happened.
	public static string Made(string name, System.Collections.Generic.IReadOnlyList<string> invited, int moved)
	{
		// A null from People counts as nobody invited; every branch below then drops the invited
		// clause.
		var people = InviteRows.People(invited);
		// Moved shots take the lead and the invitees are appended after a period: moved 3 and name
		// Checkout give "3 shots moved to Checkout", while moved 1 gives "Moved to Checkout".
		if (moved > 0)
			return (moved == 1 ? "Moved to " + name : $"{moved} shots moved to {name}") + (people == null ? "" : ". " + people + " invited");
		// The verb follows invited.Count, not the phrase People built, so one address gives "is"
		// and two give "are".
		if (people != null) return $"{name} is ready. {people} {(invited.Count == 1 ? "is" : "are")} invited";
		// With no shots moved and nobody invited, the line says how new shots reach the project
		// instead.
		return "New shots go into " + name + " while it is chosen";
	}

	// The one-time tip the wizard finishes with.
	public static string MadeTipTitle(string name) => "You made " + name;
	/// <summary>
	/// Builds the tip's body from three fixed-order parts: the location sentence, the shots
	/// sentence, then the invitees sentence when there is one.
	/// </summary>
	public static string MadeTipBody(System.Collections.Generic.IReadOnlyList<string> invited, int moved)
	{
		var means = "It lives here, on the left.";
		// Only 0 and 1 have their own wording; any other value, negatives included, takes the
		// plural with the number, so 4 gives " Your 4 shots are in it."
		means += moved switch { 0 => " New shots go into it while it’s chosen.", 1 => " Your shot is in it.", _ => $" Your {moved} shots are in it." };
		var people = InviteRows.People(invited);
		// As in Made, the agreement comes from the list count, and a null phrase adds nothing.
		if (people != null) means += $" {people} {(invited.Count == 1 ? "is" : "are")} invited.";
		return means;
	}
}
