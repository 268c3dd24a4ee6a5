// Stand-in for Oblerio's backend, which cannot be had here: an in-memory ASP.NET Core minimal API
// with only the endpoints that Api (src/MacApp.cs) calls. Sign-in is a plain stand-in: any sign-in
// makes a new account on the free plan.
using System.Text.Json;

namespace BackendStub;

public sealed record Snippet(string Id, string Trigger, string Expansion);

public sealed class Account
{
    public string Id { get; } = Guid.NewGuid().ToString("N");
    public required string Email { get; init; }
    public int Used;
    public List<Snippet> Snippets = new();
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

    public sealed record TelemetryBatch(string? Platform, string? Version, List<JsonElement>? Events);
    public sealed record SnippetsBody(List<Snippet>? Snippets);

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

        return app;
    }

    private static Account Caller(HttpContext http) => (Account)http.Items["account"]!;

    private static IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);

    private static object View(Account a) => new
    {
        id = a.Id, email = a.Email, plan = "free", planExpires = (double?)null,
        usage = new { used = a.Used, limit = FreeWordsPerWeek, period = "week" }, proSource = (string?)null,
    };
}
