/*
 * Tests SubscriptionAccess against the local billing service held in the billing field, with each
 * "computer" being a data folder under a temporary root. Sign-in is an emailed code, a checkout
 * never grants access, and paid access moves between computers only by an explicit transfer. A
 * kept or offline status never grants access. Refusals surface as SubscriptionApiException with
 * the HTTP status the view maps. The last test builds and renders a transcript PDF with
 * RecordingPdfExport.Prepare and MigraDoc.
 */
using System.Net;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.Rendering;
using PdfSharpCore.Pdf.IO;
using Telranex.App;
using Telranex.Stubs;
using Xunit;

namespace Telranex.Tests;

public sealed class SubscriptionTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("telranex-billing-").FullName;
    /// <summary>
    /// billing supplies the Address that every SubscriptionAccess calls, and CodeSentTo reads back
    /// the code it issued for an email.
    /// </summary>
    private readonly BillingStandIn billing = new();

    public void Dispose()
    {
        billing.Dispose();
        Directory.Delete(root, recursive: true);
    }

    /// <summary>
    /// Two calls with the same name share one data folder, so the second instance reads what the
    /// first kept, as a restart would.
    /// </summary>
    private SubscriptionAccess Computer(string name) => new(Path.Combine(root, name), billing.Address);

    /// <summary>
    /// Signs in in two steps: request a challenge for the email, then verify it with the code
    /// billing recorded.
    /// </summary>
    private async Task<SubscriptionStatus> SignInAsync(SubscriptionAccess access, string email)
    {
        var challenge = await access.RequestCodeAsync(email, "en");
        return await access.VerifyCodeAsync(challenge, billing.CodeSentTo(email)!);
    }

    [Fact]
    public async Task NoAccessWithoutPaymentEvenSignedInOrAtCheckout()
    {
        var access = Computer("pc");
        // CheckCached reads only the kept copy, which is empty here, so there is no access.
        Assert.False(access.CheckCached().HasAccess);
        var fresh = await access.RefreshAsync();
        Assert.Equal((SubscriptionState.None, false, false, false), (fresh.State, fresh.HasAccess, fresh.IsSignedIn, fresh.IsOffline));

        var verified = await SignInAsync(access, "ana@example.com");
        Assert.True(verified.IsSignedIn);
        Assert.False(verified.HasAccess);
        Assert.Equal(SubscriptionState.None, verified.State);

        var link = await access.CreateCheckoutAsync("monthly", "en");
        Assert.NotNull(link);
        // Opening a checkout is not paying: the status waits, still without access, and the sign-in
        // is kept in the data folder for the next start.
        var waiting = await Computer("pc").RefreshAsync();
        // A new instance on the same folder sees Pending, with the attempt's plan and id, and
        // still no access.
        Assert.Equal((SubscriptionState.Pending, "monthly", link.AttemptId, false),
            (waiting.State, waiting.CheckoutPlan, waiting.CheckoutAttemptId, waiting.HasAccess));
        // Cancelling the attempt returns the state to None.
        var cancelled = await access.CancelCheckoutAsync(link.AttemptId);
        Assert.Equal(SubscriptionState.None, cancelled.State);
    }

    [Fact]
    public async Task PaidAccessHoldsOnOneComputerAndOnlyWhileTheServiceAnswers()
    {
        var first = Computer("first");
        await SignInAsync(first, "bo@example.com");
        // Payment is marked on the service side, and only the refresh that follows shows Active.
        billing.SetPaid("bo@example.com", "monthly");
        var paid = await first.RefreshAsync();
        Assert.Equal((SubscriptionState.Active, true, "monthly"), (paid.State, paid.HasAccess, paid.Plan));
        // An account that is already active gets no checkout link.
        Assert.Null(await first.CreateCheckoutAsync("monthly", "en"));

        // The same account on a second computer must move the access there first.
        var second = Computer("second");
        var elsewhere = await SignInAsync(second, "bo@example.com");
        // Signing in elsewhere reports TransferRequired. After the transfer the second computer
        // has access and the first one reports TransferRequired.
        Assert.Equal((SubscriptionState.TransferRequired, false), (elsewhere.State, elsewhere.HasAccess));
        Assert.True((await second.TransferAsync()).HasAccess);
        Assert.Equal(SubscriptionState.TransferRequired, (await first.RefreshAsync()).State);

        // The kept copy and an unreachable service give the last known state, never access.
        Assert.Equal((SubscriptionState.Active, false, true), (second.CheckCached().State, second.CheckCached().HasAccess, second.CheckCached().IsOffline));
        // With the service stopped, the refresh falls back to the kept Active state, marked
        // offline and without access.
        billing.Dispose();
        var down = await second.RefreshAsync();
        Assert.Equal((SubscriptionState.Active, false, true), (down.State, down.HasAccess, down.IsOffline));
        var failure = await Assert.ThrowsAsync<SubscriptionApiException>(() => second.CreatePortalAsync());
        // Nothing answered, so there is no status code and the exception counts as unavailable.
        Assert.Null(failure.StatusCode);
        Assert.True(failure.IsUnavailable);
    }

    [Fact]
    public async Task ServiceRefusalsCarryTheStatusCodesTheViewMaps()
    {
        var access = Computer("pc");
        var challenge = await access.RequestCodeAsync("cy@example.com", "en");
        // Refused awaits the call, requires a SubscriptionApiException and returns its StatusCode.
        async Task<HttpStatusCode?> Refused(Func<Task> call) =>
            (await Assert.ThrowsAsync<SubscriptionApiException>(call)).StatusCode;

        Assert.Equal(HttpStatusCode.BadRequest, await Refused(() => access.RequestCodeAsync("not an address", "en")));
        // A wrong code gives Unauthorized. Once the right code has been used, the same challenge
        // gives Gone.
        Assert.Equal(HttpStatusCode.Unauthorized, await Refused(() => access.VerifyCodeAsync(challenge, "000000x")));
        await access.VerifyCodeAsync(challenge, billing.CodeSentTo("cy@example.com")!);
        Assert.Equal(HttpStatusCode.Gone, await Refused(() => access.VerifyCodeAsync(challenge, "123456")));
        // The account here has no paid plan, and a plan change is refused with Conflict.
        Assert.Equal(HttpStatusCode.Conflict, await Refused(() => access.SchedulePlanChangeAsync("monthly")));
        Assert.Equal(HttpStatusCode.NotFound, await Refused(() => access.CancelCheckoutAsync("none")));
        // No address set: the service counts as unreachable.
        var unset = new SubscriptionAccess(Path.Combine(root, "unset"), null);
        Assert.True((await unset.RefreshAsync()).IsOffline);
        Assert.True((await Assert.ThrowsAsync<SubscriptionApiException>(() => unset.TransferAsync())).IsUnavailable);
    }

    /// <summary>
    /// Only no answer (null), 408 and 5xx codes count as unavailable; 404, 409 and 429 are
    /// refusals.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData(HttpStatusCode.RequestTimeout, true)]
    [InlineData(HttpStatusCode.InternalServerError, true)]
    [InlineData(HttpStatusCode.ServiceUnavailable, true)]
    [InlineData(HttpStatusCode.NotFound, false)]
    [InlineData(HttpStatusCode.TooManyRequests, false)]
    [InlineData(HttpStatusCode.Conflict, false)]
    internal void OnlyNoAnswerTimeoutsAndServerErrorsAreUnavailable(HttpStatusCode? code, bool unavailable) =>
        Assert.Equal(unavailable, new SubscriptionApiException(code).IsUnavailable);

    [Fact]
    public void TranscriptPdfIsWrittenWithItsPages()
    {
        // A 120-character word is longer than a line, so it forces the cutting checked below.
        var longWord = new string('x', 120);
        var turns = Enumerable.Range(0, 60).Select(i => ($"Laura 00:{i:D2}",
            $"Point {i}: we agreed the budget, the timeline and who writes the minutes. {longWord}")).ToList();
        var layout = RecordingPdfExport.Prepare("Weekly sync", "Transcript", turns: turns);
        // The word longer than a line is cut into pieces no longer than a line.
        var pieces = ((Paragraph)layout.Sections[0].Elements[1]).Elements.OfType<Text>().Select(text => text.Content).ToList();
        Assert.True(pieces.Count >= 4);
        Assert.Equal($" Point 0: we agreed the budget, the timeline and who writes the minutes. {longWord}", string.Concat(pieces));
        Assert.All(pieces.Skip(1), piece => Assert.True(piece.Length <= 35));

        // The branding step of Render reads the program's icon through WPF, which does not run
        // here, so the layout is rendered as Render does before it.
        var renderer = new PdfDocumentRenderer(true) { Document = layout };
        // Rendering and saving to disk, then opening the file for import, checks for at least
        // three pages and the document title.
        renderer.RenderDocument();
        var path = Path.Combine(root, "transcript.pdf");
        renderer.PdfDocument.Save(path);
        using var written = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        Assert.True(written.PageCount >= 3);
        Assert.Equal("Weekly sync", written.Info.Title);
    }
}
