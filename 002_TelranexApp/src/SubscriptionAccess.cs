using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Telranex.App;

/// <summary>
/// Talks to the Telranex billing service at the address it is given (the program's, fixed in App);
/// with none, the service counts as unreachable. This computer's id, the sign-in and the service's
/// last answer are kept in the data folder. Access comes only from the service's own answer: the
/// kept copy, and any status given while the service can't be reached, carry none.
/// </summary>
internal sealed class SubscriptionAccess
{
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string cachePath;
    private readonly Uri? service;
    private Cache cache;

    public SubscriptionAccess(string dataDirectory, string? serviceAddress)
    {
        cachePath = Path.Combine(dataDirectory, "subscription.json");
        service = Uri.TryCreate(serviceAddress?.TrimEnd('/') + "/", UriKind.Absolute, out var address) &&
            address.Scheme is "http" or "https" ? address : null;
        cache = Load() ?? new Cache(Guid.NewGuid().ToString("N"), null, default);
    }

    /// <summary>The last status the service gave, as last known: offline and without access.</summary>
    public SubscriptionStatus CheckCached() => cache.Status with { HasAccess = false, IsOffline = true };

    public async Task<SubscriptionStatus> RefreshAsync(CancellationToken cancellation = default)
    {
        try { return await StatusAsync("status", [], cancellation).ConfigureAwait(false); }
        catch (SubscriptionApiException exception) when (exception.IsUnavailable) { return CheckCached(); }
    }

    /// <summary>Mails a one-time code to the address; the challenge it returns goes with the code.</summary>
    public async Task<string> RequestCodeAsync(string email, string language, CancellationToken cancellation = default)
    {
        var reply = await PostAsync("email/code", new() { ["email"] = email, ["language"] = language }, cancellation)
            .ConfigureAwait(false);
        return (string?)reply["challenge"] ?? throw new SubscriptionApiException();
    }

    public Task<SubscriptionStatus> VerifyCodeAsync(string challenge, string code, CancellationToken cancellation = default) =>
        StatusAsync("email/verify", new() { ["challenge"] = challenge, ["code"] = code }, cancellation);

    /// <summary>A checkout link for the plan, or null when the service opens none (access exists).</summary>
    public async Task<StripeLink?> CreateCheckoutAsync(string plan, string language, CancellationToken cancellation = default)
    {
        var reply = await PostAsync("checkout", new() { ["plan"] = plan, ["language"] = language }, cancellation)
            .ConfigureAwait(false);
        return (string?)reply["url"] is { } url
            ? new StripeLink(new Uri(url), (string?)reply["attemptId"] ?? throw new SubscriptionApiException())
            : null;
    }

    public Task<SubscriptionStatus> CancelCheckoutAsync(string attempt, CancellationToken cancellation = default) =>
        StatusAsync("checkout/cancel", new() { ["attemptId"] = attempt }, cancellation);

    public async Task<Uri> CreatePortalAsync(CancellationToken cancellation = default)
    {
        var reply = await PostAsync("portal", [], cancellation).ConfigureAwait(false);
        return (string?)reply["url"] is { } url ? new Uri(url) : throw new SubscriptionApiException();
    }

    /// <summary>Moves the subscription's access to this computer.</summary>
    public Task<SubscriptionStatus> TransferAsync(CancellationToken cancellation = default) =>
        StatusAsync("transfer", [], cancellation);

    public Task<SubscriptionStatus> SchedulePlanChangeAsync(string plan, CancellationToken cancellation = default) =>
        StatusAsync("plan/schedule", new() { ["plan"] = plan }, cancellation);

    public Task<SubscriptionStatus> CancelPlanChangeAsync(CancellationToken cancellation = default) =>
        StatusAsync("plan/cancel", [], cancellation);

    /// <summary>
    /// Posts the request with this computer's id and the sign-in; a reply carrying a token signs in.
    /// The status answered is kept for CheckCached.
    /// </summary>
    private async Task<SubscriptionStatus> StatusAsync(string path, JsonObject body, CancellationToken cancellation)
    {
        var reply = await PostAsync(path, body, cancellation).ConfigureAwait(false);
        var status = reply.Deserialize<SubscriptionStatus>(Json) with { IsOffline = false };
        cache = cache with { Token = (string?)reply["token"] ?? cache.Token, Status = status };
        await AtomicFiles.WriteTextAsync(cachePath, JsonSerializer.Serialize(cache, Json), CancellationToken.None)
            .ConfigureAwait(false);
        return status;
    }

    /// <summary>
    /// A reply other than success throws with its status code; no address, no answer, a timeout or
    /// an unreadable answer throws without one, which counts as unavailable.
    /// </summary>
    private async Task<JsonObject> PostAsync(string path, JsonObject body, CancellationToken cancellation)
    {
        if (service is null) throw new SubscriptionApiException();
        body["device"] = cache.Device;
        body["token"] = cache.Token;
        try
        {
            using var response = await Http.PostAsJsonAsync(new Uri(service, path), body, Json, cancellation)
                .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) throw new SubscriptionApiException(response.StatusCode);
            return await response.Content.ReadFromJsonAsync<JsonObject>(Json, cancellation).ConfigureAwait(false)
                ?? throw new SubscriptionApiException();
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException ||
            exception is TaskCanceledException && !cancellation.IsCancellationRequested)
        {
            throw new SubscriptionApiException();
        }
    }

    private Cache? Load()
    {
        try { return JsonSerializer.Deserialize<Cache>(File.ReadAllText(cachePath), Json); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private sealed record Cache(string Device, string? Token, SubscriptionStatus Status);
}
