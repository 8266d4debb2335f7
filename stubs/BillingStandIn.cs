// Stand-in for the Telranex billing service (outside the project, not rebuilt): a plain HTTP
// service on 127.0.0.1 answering SubscriptionAccess's requests. No one has paid, so nothing it
// answers grants access; only a test's own call to SetPaid marks an email as paid.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Telranex.Stubs;

internal sealed class BillingStandIn : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly object gate = new();
    private readonly Dictionary<string, (string Email, string Code)> challenges = [];
    private readonly Dictionary<string, string> tokens = [], mailbox = [];
    private readonly Dictionary<string, (string Id, string Plan)> checkouts = [];
    private readonly Dictionary<string, Paid> paid = [];

    public string Address { get; }

    public BillingStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(Address);
        listener.Start();
        _ = ServeAsync();
    }

    /// <summary>The last code mailed to the address.</summary>
    public string? CodeSentTo(string email) { lock (gate) return mailbox.GetValueOrDefault(email); }

    /// <summary>Marks the email as paid for the plan; only a test calls this.</summary>
    public void SetPaid(string email, string plan) { lock (gate) paid[email] = new Paid { Plan = plan }; }

    public void Dispose() => listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException) { return; }
            var ask = JsonNode.Parse(context.Request.InputStream) as JsonObject ?? [];
            int code;
            JsonObject? reply;
            lock (gate) (code, reply) = Answer(context.Request.Url!.AbsolutePath, ask);
            context.Response.StatusCode = code;
            if (reply is not null) context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(reply));
            context.Response.Close();
        }
    }

    private (int, JsonObject?) Answer(string path, JsonObject ask)
    {
        var device = (string?)ask["device"] ?? "";
        var email = (string?)ask["token"] is { } token ? tokens.GetValueOrDefault(token) : null;
        var account = email is null ? null : paid.GetValueOrDefault(email);
        switch (path)
        {
            case "/status":
                return (200, Status(email, device));
            case "/email/code":
                if ((string?)ask["email"] is not { } address || !address.Contains('@')) return (400, null);
                var challenge = Guid.NewGuid().ToString("N");
                challenges[challenge] = (address, mailbox[address] = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"));
                return (200, new() { ["challenge"] = challenge });
            case "/email/verify":
                if (!challenges.TryGetValue((string?)ask["challenge"] ?? "", out var sent)) return (410, null);
                if ((string?)ask["code"] != sent.Code) return (401, null);
                challenges.Remove((string)ask["challenge"]!);
                var issued = Guid.NewGuid().ToString("N");
                tokens[issued] = sent.Email;
                var verified = Status(sent.Email, device);
                verified["token"] = issued;
                return (200, verified);
        }
        if (email is null) return (401, null);
        switch (path)
        {
            case "/checkout" when account is null:
                var id = Guid.NewGuid().ToString("N");
                checkouts[email] = (id, (string?)ask["plan"] ?? "");
                return (200, new() { ["url"] = Address + "pay/" + id, ["attemptId"] = id });
            case "/checkout":
                return (200, []);
            case "/checkout/cancel":
                if (!checkouts.TryGetValue(email, out var open) || open.Id != (string?)ask["attemptId"]) return (404, null);
                checkouts.Remove(email);
                return (200, Status(email, device));
            case "/portal" when account is not null:
                return (200, new() { ["url"] = Address + "portal" });
            case "/transfer" when account is not null:
                account.Device = device;
                return (200, Status(email, device));
            case "/plan/schedule" when account is { Plan: "yearly", Scheduled: null } && (string?)ask["plan"] == "monthly":
                account.Scheduled = "monthly";
                return (200, Status(email, device));
            case "/plan/cancel" when account is { Scheduled: not null }:
                account.Scheduled = null;
                return (200, Status(email, device));
            case "/portal" or "/transfer" or "/plan/schedule" or "/plan/cancel":
                return (409, null);
        }
        return (404, null);
    }

    /// <summary>
    /// Signed out: nothing. Unpaid: no access, buying allowed, pending while a checkout is open.
    /// Paid: access on the computer that first asks or moved it there, elsewhere a transfer.
    /// </summary>
    private JsonObject Status(string? email, string device)
    {
        if (email is null) return new() { ["state"] = "None" };
        if (!paid.TryGetValue(email, out var account))
            return checkouts.TryGetValue(email, out var open)
                ? new() { ["state"] = "Pending", ["isSignedIn"] = true, ["checkoutPlan"] = open.Plan, ["checkoutAttemptId"] = open.Id }
                : new() { ["state"] = "None", ["isSignedIn"] = true, ["canPurchase"] = true };
        account.Device ??= device;
        var here = account.Device == device;
        return new()
        {
            ["state"] = here ? "Active" : "TransferRequired", ["hasAccess"] = here, ["isSignedIn"] = true,
            ["hasSubscriptionHistory"] = true, ["plan"] = account.Plan, ["scheduledPlan"] = account.Scheduled,
        };
    }

    private sealed class Paid
    {
        public required string Plan;
        public string? Device, Scheduled;
    }
}
