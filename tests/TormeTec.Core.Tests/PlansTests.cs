/*
 * Drives PlanClient over PlanStandIn, whose Replies map each op to a status and a JSON body and
 * whose Sent list keeps each request, to check that only the service's reply makes a plan paid. A
 * checkout closed unpaid leaves the plan free, a Pro reply after the page closes lands as
 * Subscribed, and a failing checkout sets Problem and keeps the plan. CheckoutPage.From is checked
 * on its own.
 */
using System.Text.Json.Nodes;

namespace TormeTec.Core.Tests;

/// <summary>Core job 9: plans through PlanClient over the plan service's stand-in. Only the service makes a plan paid.</summary>
public class PlansTests
{
    static (PlanClient Client, PlanStandIn Service) SignedIn()
    {
        var service = new PlanStandIn();
        service.Replies["get"] = (200, PlanSamples.Personal());
        service.Replies["checkout"] = (200, new JsonObject { ["url"] = "https://checkout.test/s/1" });
        // The plan cache lives in this local and is read and written only through the two
        // callbacks PlanClient is given.
        string? cache = null;
        return (new PlanClient(service, () => "token", () => cache, c => cache = c), service);
    }

    [Fact]
    public async Task ACheckoutClosedUnpaidLeavesThePlanFree()
    {
        var (client, service) = SignedIn();
        await client.Refresh();
        Assert.True(client.Info!.IsFree);

        // The callback gets the page to show and a title, and returns how the page was left; here
        // the page is a hosted one, closed without paying.
        await client.Checkout("pro", "year", null, (page, title) =>
        {
            Assert.IsType<CheckoutPage.Hosted>(page);
            return Task.FromResult(CheckoutOutcome.Closed);
        });

        Assert.IsType<PlanMoment.NotPaid>(client.Landed);
        Assert.True(client.Info!.IsFree);
        Assert.False(client.Info.IsPaying);
        // Sent[0] is the refresh's request, so Sent[1] is the checkout, carrying the token from
        // the token callback.
        Assert.Equal("checkout", service.Sent[1]["op"]!.GetValue<string>());
        Assert.Equal("token", service.Sent[1]["token"]?.GetValue<string>());
    }

    [Fact]
    public async Task WhenTheServiceSaysProAfterTheCheckoutItIsWelcomed()
    {
        var (client, service) = SignedIn();
        await client.Refresh();
        var said = await client.Checkout("pro", "year", null, (_, _) =>
        {
            // Swapping the get reply while the page is open makes the plan read after it closes
            // come back as Pro.
            service.Replies["get"] = (200, PlanSamples.Pro());
            return Task.FromResult(CheckoutOutcome.Closed);
        });

        Assert.IsType<PlanMoment.Subscribed>(client.Landed);
        Assert.True(client.Info!.IsPaying);
        Assert.Equal("Welcome to Pro. Thank you!", said);
    }

    [Fact]
    public async Task AFailingServiceSaysWhyAndKeepsThePlan()
    {
        var (client, service) = SignedIn();
        await client.Refresh();
        service.Replies["checkout"] = (500, new JsonObject { ["error"] = "down" });
        // The callback says Paid, yet the 500 reply leaves the plan free, so the client's outcome
        // alone never makes a plan paid.
        await client.Checkout("pro", "year", null, (_, _) => Task.FromResult(CheckoutOutcome.Paid));
        Assert.NotNull(client.Problem);
        Assert.True(client.Info!.IsFree);
    }

    [Fact]
    public void CheckoutPagesAreEmbeddedOrHttpsOnly()
    {
        Assert.IsType<CheckoutPage.Embedded>(CheckoutPage.From(new JsonObject { ["client_secret"] = "cs_1", ["publishable_key"] = "pk_test" }));
        // A key of "sk_test" and a plain http url both give no page.
        Assert.Null(CheckoutPage.From(new JsonObject { ["client_secret"] = "cs_1", ["publishable_key"] = "sk_test" }));
        Assert.Null(CheckoutPage.From(new JsonObject { ["url"] = "http://checkout.test/s/1" }));
    }
}
