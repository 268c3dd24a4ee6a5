/*
 * Wraps the backend's endpoints in static methods that share one HttpClient and the token in
 * Session.Token. Most calls go through Send, which adds a bearer header when a token exists,
 * serializes the body, applies a per-call timeout, and either deserializes the reply or throws
 * ApiException, clearing the token on 401. WarmUp and SendTelemetry use the client directly and
 * skip that handling.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Oblerio;

/// <summary>
/// The message holds only the numeric status, e.g. "Request failed (402)."; Code is the reply's
/// string "error" field, or null when there was none.
/// </summary>
public sealed class ApiException(HttpStatusCode status, string? code)
    : Exception($"Request failed ({(int)status}).")
{
    public HttpStatusCode Status { get; } = status;
    public string? Code { get; } = code;
    public bool QuotaExceeded => Status == HttpStatusCode.PaymentRequired;
    public bool SignedOut => Status == HttpStatusCode.Unauthorized;
}

public static class Api
{
    /// <summary>
    /// Read once when the class initializes, so changing the variable later has no effect.
    /// </summary>
    public static readonly string BaseUrl = Environment.GetEnvironmentVariable("OBLERIO_API_URL") ?? "https://api.dictation.example";

    /// <summary>
    /// The client timeout is disabled because each call passes its own cancellation token;
    /// HttpClient's default 100-second limit would otherwise cut off Summary's 180 seconds.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(BaseUrl),
        Timeout = Timeout.InfiniteTimeSpan,
    };

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; nulls are omitted, so Cleanup
    /// with app null sends no app key.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static async Task<T> Send<T>(
        HttpMethod method, string path, object? body = null, int timeoutSeconds = 45)
    {
        using var request = new HttpRequestMessage(method, path);
        if (Session.Token is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = JsonContent.Create(body, options: Json);

        // SendAsync buffers the whole body by default, so this limit also covers the download;
        // expiry throws a cancellation exception, not ApiException.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        using var response = await Http.SendAsync(request, timeout.Token);
        if (response.IsSuccessStatusCode)
            return (await response.Content.ReadFromJsonAsync<T>(Json))!;

        string? code = null;
        // A body that is not JSON with a string error property throws inside the try and leaves
        // code null.
        try { code = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString(); }
        catch { }
        // Later calls then go out without an Authorization header.
        if (response.StatusCode == HttpStatusCode.Unauthorized) Session.Token = null;
        throw new ApiException(response.StatusCode, code);
    }

    public static Task<Account> Me() => Send<Account>(HttpMethod.Get, "/v1/me");

    /// Wake the backend early so the first real request after sign-in or dictation
    /// does not pay cold-start time.
    public static void WarmUp() => _ = Task.Run(async () =>
    {
        // Runs on the thread pool, sends no token, gives up after 10 seconds, disposes the
        // response unread and ignores any failure.
        try { using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)); using (await Http.GetAsync("/v1/health", timeout.Token)) { } }
        catch { }
    });

    /// Send one analytics event whose loss has no user-visible consequence.
    public static async Task SendTelemetry(object body)
    {
        // Bypasses Send: no bearer header is attached, a 401 leaves the session alone, and a
        // failed status throws HttpRequestException instead of ApiException.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/v1/telemetry")
        {
            Content = JsonContent.Create(body, options: Json),
        };
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var response = await Http.SendAsync(request, timeout.Token);
        response.EnsureSuccessStatusCode();
    }

    private sealed record CleanupReply(string Text);

    /// <summary>
    /// The tone enum's name is lowercased, history is always an empty array, and only the reply's
    /// Text reaches the caller.
    /// </summary>
    public static async Task<string> Cleanup(
        string text, Tone tone, bool keepFillerWords, IReadOnlyList<string> dictionary,
        string? app = null, bool matchApp = false, string? language = null) =>
        (await Send<CleanupReply>(HttpMethod.Post, "/v1/cleanup", new
        {
            text,
            tone = tone.ToString().ToLowerInvariant(),
            keepFillerWords,
            dictionary,
            history = Array.Empty<object>(),
            app,
            matchApp,
            language,
        })).Text;

    private sealed record TitleReply(string Title);

    private sealed record SnippetsReply(List<Snippet> Snippets);

    public static async Task<List<Snippet>> Snippets() =>
        (await Send<SnippetsReply>(HttpMethod.Get, "/v1/snippets")).Snippets;

    /// <summary>
    /// The whole list is replaced with PUT, and the list from the reply is returned rather than the
    /// one passed in.
    /// </summary>
    public static async Task<List<Snippet>> SaveSnippets(IReadOnlyList<Snippet> snippets) =>
        (await Send<SnippetsReply>(HttpMethod.Put, "/v1/snippets", new { snippets })).Snippets;

    /// <summary>
    /// Allowed 180 seconds instead of the default 45.
    /// </summary>
    public static Task<Summary> Summary(string transcript, string? language) =>
        Send<Summary>(HttpMethod.Post, "/v1/summary", new { transcript, language }, timeoutSeconds: 180);

    public static async Task<string> Command(string selection, string instruction, IReadOnlyList<string> dictionary, string? app) =>
        (await Send<CleanupReply>(HttpMethod.Post, "/v1/command", new { selection, instruction, dictionary, app })).Text;

    private sealed record UrlReply(string Url);

    private sealed record RedeemReply(Account Account);

    public static Task<Referral> Referral() => Send<Referral>(HttpMethod.Get, "/v1/referral");

    public static async Task<Account> RedeemReferral(string code) =>
        (await Send<RedeemReply>(HttpMethod.Post, "/v1/referral/redeem", new { code })).Account;

    private sealed record StyleReply(List<StyleExample> Examples);

    public static async Task<List<StyleExample>> StyleExamples() =>
        (await Send<StyleReply>(HttpMethod.Get, "/v1/style")).Examples;

    /// <summary>
    /// Send is used only for its status handling; the parsed reply is discarded.
    /// </summary>
    public static async Task SaveStyle(string original, string edited) =>
        await Send<JsonElement>(HttpMethod.Post, "/v1/style", new { original, edited });

    public static async Task ClearStyle() =>
        await Send<JsonElement>(HttpMethod.Delete, "/v1/style");

    public static async Task UploadLogs(IReadOnlyList<RemoteLog> logs) =>
        await Send<JsonElement>(HttpMethod.Post, "/v1/logs", new { logs });

    /// GET /v1/privacy. Falls back to "nothing stored" on 404, which is what an
    /// older backend without this endpoint returns.
    public static async Task<Privacy> GetPrivacy()
    {
        try { return await Send<Privacy>(HttpMethod.Get, "/v1/privacy"); }
        catch (ApiException ex) when (ex.Status == HttpStatusCode.NotFound)
        {
            // Any other ApiException, or a timeout, still reaches the caller.
            return new Privacy(null, 0, 0, 0, 0, 0);
        }
    }

    public static async Task ClearLogs() =>
        await Send<JsonElement>(HttpMethod.Delete, "/v1/logs");

    /// Delete the signed-in account on the backend.
    public static async Task DeleteAccount() =>
        await Send<JsonElement>(HttpMethod.Delete, "/v1/me");

    public static async Task<string> CheckoutUrl(string plan) =>
        (await Send<UrlReply>(HttpMethod.Post, "/v1/billing/checkout", new { plan })).Url;

    public static async Task<string> BillingPortalUrl() =>
        (await Send<UrlReply>(HttpMethod.Post, "/v1/billing/portal", new { })).Url;
}
