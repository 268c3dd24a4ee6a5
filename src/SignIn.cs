/*
 * Runs a browser sign-in and returns the signed-in account. Run listens on a loopback port, opens
 * StartUrl's Google or Apple page in the default browser, and accepts local connections one at a
 * time for up to five minutes. ReadQuery pulls the query from each request line and Respond
 * answers it with a small page, until a request carries the matching state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Oblerio
{
    /// <summary>
    /// Browser sign-in that shows the user WHO they are signing in with.
    /// Custom protocol handlers need a registered app identity and lose the focus race on Windows,
    /// so we listen on a random loopback port and let the backend's familiar web sign-in page take over.
    /// </summary>
    public static class SignIn
    {
        private const string AppleClientId = "YOUR_APPLE_CLIENT_ID";
        private static readonly string AppleRedirect = Api.BaseUrl + "/v1/auth/apple/web";

        /// <summary>Resolves with the signed-in account when the user finishes.</summary>
        public static async Task<Account> Run(SignInProvider provider, CancellationToken cancel)
        {
            // Port 0 lets the OS pick a free port, and the loopback address accepts only
            // connections from this machine.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // Format N writes the GUID as 32 hex digits with no dashes, so on port 51234 the
                // state is those digits, a tilde, then 51234. The return request must echo it
                // exactly.
                var state = $"{Guid.NewGuid():N}~{port}";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(StartUrl(provider, state)) { UseShellExecute = true });

                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                // Either the caller's token or the five-minute limit makes the pending accept or
                // read throw, and the finally block still stops the listener.
                timeout.CancelAfter(TimeSpan.FromMinutes(5));
                while (true)
                {
                    using var client = await listener.AcceptTcpClientAsync(timeout.Token);
                    var query = await ReadQuery(client, timeout.Token);
                    if (query == null) continue; // a preconnect, favicon, or stray request
                    // A request with any other state gets the failure page and the wait goes on,
                    // so a stray caller cannot end or hijack this sign-in.
                    if (query["state"] != state)
                    {
                        await Respond(client, false);
                        continue;
                    }
                    var token = query["token"];
                    await Respond(client, token != null);
                    // The failure page goes out before the throw, whose message is the request's
                    // error value or a default.
                    if (token == null) throw new InvalidOperationException(query["error"] ?? "Sign-in was cancelled.");
                    // The token is stored before Api.Me is awaited, and the account that call
                    // returns is Run's result.
                    Session.Token = token;
                    return await Api.Me();
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        private static string StartUrl(SignInProvider provider, string state)
        {
            // Google starts on the backend's own path with only the state. Any other provider
            // value goes to Apple's authorize page with a form-posted code plus id_token response.
            if (provider == SignInProvider.Google)
                return Api.BaseUrl + "/v1/auth/google/start?state=" + Uri.EscapeDataString(state);
            var query = new Dictionary<string, string>
            {
                ["client_id"] = AppleClientId,
                ["redirect_uri"] = AppleRedirect,
                ["response_type"] = "code id_token",
                ["response_mode"] = "form_post",
                ["scope"] = "email",
                ["state"] = state,
            };
            return "https://appleid.apple.com/auth/authorize?"
                 + string.Join("&", query.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
        }

        /// <summary>Reads the GET line only — Oblerio's own URL is all the browser ever sends here.</summary>
        private static async Task<System.Collections.Specialized.NameValueCollection?> ReadQuery(TcpClient client, CancellationToken cancel)
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, System.Text.Encoding.ASCII, leaveOpen: true);
            var parts = (await reader.ReadLineAsync(cancel))?.Split(' ');
            // For "GET /auth?state=x&token=y HTTP/1.1", parts[1] is "/auth?state=x&token=y". An
            // empty connection, a favicon request or any other path yields null.
            if (parts == null || parts.Length < 2 || !parts[1].StartsWith("/auth?", StringComparison.Ordinal)) return null;
            // Dropping the six characters of "/auth?" leaves "state=x&token=y", which
            // ParseQueryString splits and percent-decodes.
            return HttpUtility.ParseQueryString(parts[1][6..]);
        }

        private static async Task Respond(TcpClient client, bool success)
        {
            var body = System.Text.Encoding.UTF8.GetBytes(
                $"<!doctype html><meta charset=utf-8><title>Oblerio</title>" +
                $"<body style=\"font-family:Segoe UI,sans-serif;display:grid;place-items:center;height:90vh\">" +
                $"<div style=\"text-align:center\"><h2>{(success ? "Signed in" : "Not signed in")}</h2>" +
                $"<p>{(success ? "You're signed in to Oblerio. You can close this tab and go back to the app." : "Oblerio sign-in didn't finish. Close this tab and try again from the app.")}</p></div>");
            // Content-Length counts the UTF-8 bytes of the body, not its characters.
            var head = System.Text.Encoding.ASCII.GetBytes(
                $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            var stream = client.GetStream();
            await stream.WriteAsync(head);
            await stream.WriteAsync(body);
        }
    }
}
