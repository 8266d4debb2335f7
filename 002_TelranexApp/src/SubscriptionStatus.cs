namespace Telranex.App;

/// <summary>Desktop entitlement snapshot loaded from local or cached server truth.</summary>
internal readonly record struct SubscriptionStatus(
    SubscriptionState State = SubscriptionState.None,
    bool HasAccess = false,
    DateTimeOffset? PaidThrough = null,
    bool CancelAtPeriodEnd = false,
    bool IsOffline = false,
    bool IsSignedIn = false,
    bool HasSubscriptionHistory = false,
    string? CheckoutPlan = null,
    bool CanPurchase = false,
    string? Plan = null,
    DateTimeOffset? BillingCycleEndsAt = null,
    string? ScheduledPlan = null,
    DateTimeOffset? ScheduledPlanAt = null,
    bool CanChangePlan = false,
    string? CheckoutAttemptId = null);

/// <summary>A single-use checkout link returned by the server.</summary>
internal sealed record StripeLink(Uri Url, string AttemptId);

/// <summary>Raised when the server or transport cannot answer a checkout or portal request.</summary>
internal sealed class SubscriptionApiException(System.Net.HttpStatusCode? statusCode = null)
    : Exception("The Telranex billing request could not be completed.")
{
    /// <summary>
    /// Null means the request never got an HTTP response.
    /// </summary>
    public System.Net.HttpStatusCode? StatusCode { get; } = statusCode;

    /// <summary>
    /// Counts as unavailable when no status code exists (transport failure, no response), on a 408
    /// timeout, or on any 5xx; enum ordering makes the &gt;= test cover 500 and above. A 4xx such
    /// as 404 is not unavailable.
    /// </summary>
    public bool IsUnavailable => StatusCode is null or System.Net.HttpStatusCode.RequestTimeout or >= System.Net.HttpStatusCode.InternalServerError;
}

/// <summary>The subscription's state as the billing service reports it.</summary>
internal enum SubscriptionState { None, Active, Expired, PastDue, Pending, Suspended, TransferRequired }
