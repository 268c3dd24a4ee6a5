// Stand-in for Oblerio's backend, which cannot be had here: an in-memory ASP.NET Core minimal API
// with only the endpoints that Api (src/Api.cs) calls. Sign-in, the language model and billing
// are plain stand-ins: any sign-in makes a new account, cleanup and command follow a few rules, and
// no payment is ever taken, so every account stays on the free plan.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BackendStub;

public sealed record Snippet(string Id, string Trigger, string Expansion);
public sealed record StyleExample(string Original, string Edited, double CreatedAt);
public sealed record RemoteLog(string Id, double At, int Words, double Seconds, string Tone, string Source);

public sealed class Account
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public string Code { get; } = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
    public double CreatedAt { get; } = Backend.Now();
    public required string Email { get; init; }
    public int Used;
    public string? Redeemed;
    /// <summary>The accounts that redeemed this one's referral code, deleted ones included.</summary>
    public List<string> Joined { get; } = new();
    public List<Snippet> Snippets = new();
    public List<StyleExample> Style { get; } = new();
    public List<RemoteLog> Logs { get; } = new();
}

public sealed class Store
{
    public Dictionary<string, Account> Accounts { get; } = new();
    public Dictionary<string, string> Tokens { get; } = new();
    public List<JsonElement> Telemetry { get; } = new();
}

public static class Backend
{
    public const int FreeWordsPerWeek = 2000;
    public const int MaxMonths = 12;
    private static readonly string[] Fillers = ["um", "uh", "er"];
    private static readonly char[] Punctuation = ['.', ',', '!', '?', ';', ':'];

    public sealed record TelemetryBatch(string? Platform, string? Version, List<JsonElement>? Events);
    public sealed record SnippetsBody(List<Snippet>? Snippets);
    public sealed record CleanupBody(string Text, bool KeepFillerWords, List<string>? Dictionary);
    public sealed record CommandBody(string Selection, string Instruction, List<string>? Dictionary);
    public sealed record SummaryBody(string? Transcript);
    public sealed record RedeemBody(string? Code);
    public sealed record StyleBody(string? Original, string? Edited);
    public sealed record LogsBody(List<RemoteLog>? Logs);
    public sealed record CheckoutBody(string? Plan);

    public static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d;

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var store = new Store();
        builder.Services.AddSingleton(store);
        var app = builder.Build();

        app.MapGet("/v1/health", () => Results.Ok(new { ok = true }));

        // The sign-in service's stand-in: every sign-in makes a new account and hands its token to
        // the loopback port that follows '~' in the state, as the browser is redirected there.
        IResult SignedIn(string provider, string? state)
        {
            if (state?.Split('~') is not [_, var port] || !int.TryParse(port, out _)) return Error(400, "invalid_state");
            var account = new Account { Email = $"{provider}-{Guid.NewGuid():N}"[..16] + "@example.com" };
            var token = Guid.NewGuid().ToString("N");
            lock (store) { store.Accounts[account.Id] = account; store.Tokens[token] = account.Id; }
            return Results.Redirect($"http://127.0.0.1:{port}/auth?state={Uri.EscapeDataString(state)}&token={token}");
        }
        app.MapGet("/v1/auth/google/start", (string? state) => SignedIn("google", state));
        app.MapPost("/v1/auth/apple/web", async (HttpRequest request) => SignedIn("apple", (await request.ReadFormAsync())["state"]));

        app.MapPost("/v1/telemetry", (TelemetryBatch batch) =>
        {
            if (batch.Events is not { Count: > 0 }) return Error(400, "no_events");
            lock (store) store.Telemetry.AddRange(batch.Events);
            return Results.Ok(new { accepted = batch.Events.Count });
        });

        // Everything else needs a bearer token that a sign-in handed out.
        var v1 = app.MapGroup("/v1").AddEndpointFilter(async (context, next) =>
        {
            var http = context.HttpContext;
            var header = http.Request.Headers.Authorization.ToString();
            lock (store)
            {
                if (!header.StartsWith("Bearer ") || !store.Tokens.TryGetValue(header[7..], out var id)) return Error(401, "signed_out");
                http.Items["account"] = store.Accounts[id];
            }
            return await next(context);
        });

        v1.MapGet("/me", (HttpContext http) => View(Caller(http)));
        v1.MapDelete("/me", (HttpContext http) =>
        {
            var account = Caller(http);
            lock (store)
            {
                store.Accounts.Remove(account.Id);
                foreach (var token in store.Tokens.Where(t => t.Value == account.Id).ToList()) store.Tokens.Remove(token.Key);
            }
            return Results.Ok(new { deleted = true });
        });

        v1.MapGet("/snippets", (HttpContext http) => new { snippets = Caller(http).Snippets });
        v1.MapPut("/snippets", (HttpContext http, SnippetsBody body) =>
        {
            var snippets = body.Snippets ?? new();
            if (snippets.Any(s => string.IsNullOrWhiteSpace(s.Trigger) || string.IsNullOrWhiteSpace(s.Expansion))) return Error(400, "invalid_snippet");
            Caller(http).Snippets = snippets;
            return Results.Ok(new { snippets });
        });

        // The language model's stand-in.
        v1.MapPost("/cleanup", (HttpContext http, CleanupBody body) =>
            Charged(Caller(http), body.Text, () => Clean(body.Text, body.KeepFillerWords, body.Dictionary)));
        v1.MapPost("/command", (HttpContext http, CommandBody body) => Charged(Caller(http), body.Selection, () =>
            body.Instruction.Contains("upper", StringComparison.OrdinalIgnoreCase) ? body.Selection.ToUpperInvariant()
            : body.Instruction.Contains("lower", StringComparison.OrdinalIgnoreCase) ? body.Selection.ToLowerInvariant()
            : Clean(body.Selection, false, body.Dictionary)));
        v1.MapPost("/summary", (SummaryBody body) =>
        {
            var sentences = Regex.Split(body.Transcript?.Trim() ?? "", @"(?<=[.!?])\s+").Where(s => s.Length > 0).ToList();
            if (sentences.Count == 0) return Error(400, "empty_transcript");
            var title = string.Join(' ', sentences[0].Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(5)).TrimEnd(Punctuation);
            return Results.Ok(new { title, text = string.Join(' ', sentences.Take(3)) });
        });

        v1.MapGet("/referral", (HttpContext http) =>
        {
            var account = Caller(http);
            lock (store) return new
            {
                code = account.Code, link = $"{Origin(http)}/r/{account.Code}", joined = account.Joined.Count,
                active = account.Joined.Count(store.Accounts.ContainsKey), monthsEarned = Math.Min(account.Joined.Count, MaxMonths),
                maxMonths = MaxMonths, daysBanked = 0, canRedeem = account.Redeemed == null,
            };
        });
        // Redeeming only counts the new account for the code's owner: it grants no plan.
        v1.MapPost("/referral/redeem", (HttpContext http, RedeemBody body) =>
        {
            var account = Caller(http);
            lock (store)
            {
                var owner = store.Accounts.Values.FirstOrDefault(a => a.Code.Equals(body.Code?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (owner == null) return Error(404, "invalid_code");
                if (owner == account) return Error(400, "own_code");
                if (account.Redeemed != null) return Error(409, "already_redeemed");
                account.Redeemed = owner.Code;
                owner.Joined.Add(account.Id);
            }
            return Results.Ok(new { account = View(account) });
        });

        v1.MapGet("/style", (HttpContext http) => new { examples = Caller(http).Style });
        v1.MapPost("/style", (HttpContext http, StyleBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Original) || string.IsNullOrWhiteSpace(body.Edited)) return Error(400, "invalid_example");
            var example = new StyleExample(body.Original, body.Edited, Now());
            Caller(http).Style.Add(example);
            return Results.Ok(example);
        });
        v1.MapDelete("/style", (HttpContext http) => { Caller(http).Style.Clear(); return new { cleared = true }; });

        v1.MapPost("/logs", (HttpContext http, LogsBody body) => { Caller(http).Logs.AddRange(body.Logs ?? []); return new { kept = Caller(http).Logs.Count }; });
        v1.MapDelete("/logs", (HttpContext http) => { Caller(http).Logs.Clear(); return new { cleared = true }; });
        v1.MapGet("/privacy", (HttpContext http) =>
        {
            var account = Caller(http);
            return new
            {
                email = account.Email, createdAt = account.CreatedAt, corrections = account.Style.Count, snippets = account.Snippets.Count,
                dictationLogs = account.Logs.Count, usageDays = account.Logs.Select(l => Math.Floor(l.At / 86400)).Distinct().Count(),
            };
        });

        // The billing service's stand-in: its pages are named on this stand-in and no payment is ever taken.
        v1.MapPost("/billing/checkout", (HttpContext http, CheckoutBody body) => new { url = $"{Origin(http)}/billing/checkout?plan={Uri.EscapeDataString(body.Plan ?? "")}" });
        v1.MapPost("/billing/portal", (HttpContext http) => new { url = $"{Origin(http)}/billing/portal" });

        return app;
    }

    private static Account Caller(HttpContext http) => (Account)http.Items["account"]!;

    private static string Origin(HttpContext http) => $"{http.Request.Scheme}://{http.Request.Host}";

    /// <summary>Counts the words sent against the free plan's weekly limit; past it, nothing is done.</summary>
    private static IResult Charged(Account account, string text, Func<string> result)
    {
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        lock (account)
        {
            if (account.Used + words > FreeWordsPerWeek) return Error(402, "quota_exceeded");
            account.Used += words;
        }
        return Results.Ok(new { text = result() });
    }

    /// <summary>Drops the filler words, writes dictionary words as the dictionary spells them, and makes one sentence.</summary>
    private static string Clean(string text, bool keepFillerWords, List<string>? dictionary)
    {
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => keepFillerWords || !Fillers.Contains(w.TrimEnd(Punctuation).ToLowerInvariant()))
            .Select(w =>
            {
                var bare = w.TrimEnd(Punctuation);
                return (dictionary?.FirstOrDefault(d => d.Equals(bare, StringComparison.OrdinalIgnoreCase)) ?? bare) + w[bare.Length..];
            });
        var cleaned = string.Join(' ', words);
        if (cleaned.Length == 0) return cleaned;
        cleaned = char.ToUpperInvariant(cleaned[0]) + cleaned[1..];
        return cleaned[^1] is '!' or '?' ? cleaned : cleaned.TrimEnd(Punctuation) + ".";
    }

    private static IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);

    private static object View(Account a) => new
    {
        id = a.Id, email = a.Email, plan = "free", planExpires = (double?)null,
        usage = new { used = a.Used, limit = FreeWordsPerWeek, period = "week" }, proSource = (string?)null,
    };
}
