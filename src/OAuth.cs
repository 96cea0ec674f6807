/*
 * Runs a browser sign-in using the OAuth authorization-code flow with PKCE, catching the redirect
 * on a loopback TCP listener, then exchanging the code for tokens and checking the ID token's
 * RS256 signature and claims before it builds an Account. Connect drives the flow: it opens the
 * browser, waits in ReceiveCallback for a request whose state matches, posts the code through
 * ReadJson, and then validates identity against the fetched key set. Refresh and
 * ReadRenewedAccount renew a saved Account with the refresh-token grant and carry its identity
 * fields forward. All HTTP calls share one HttpClient that does not follow redirects.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;

/// <summary>Browser sign-in to a ChatGPT plan through a loopback callback.</summary>
internal static class OAuth
{
    private const string ChatIssuer = "https://auth.openai.com";
    private const string ChatResource = "https://api.openai.com/v1";
    private const string TokenEndpoint = "https://auth.openai.com/api/accounts/oauth/token";
    private const string CallbackPath = "/auth/callback";

    /// <summary>
    /// Read once when the type initializes; Connect and Refresh throw SignInException before doing
    /// any work when it is false.
    /// </summary>
    internal static readonly bool PlanConnectionAvailable = Program.IsPrivateChatGPTPreview;
    /// <summary>
    /// Current UTC time in Unix seconds, used for token expiry and for the iat/exp checks in
    /// ValidateChatToken.
    /// </summary>
    internal static long Now { get { return System.DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

    private static readonly HttpClient Http = CreateHttpClient();

    private static HttpClient CreateHttpClient()
    {
        // Redirects are not followed, so a 3xx from the token or key endpoint reaches ReadJson as
        // a non-success status and becomes a SignInException.
        var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        http.Timeout = TimeSpan.FromSeconds(25);
        return http;
    }

    internal static void OpenBrowser(string url)
    {
        // UseShellExecute hands the URL to the shell, which opens it in the default browser.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }

    internal static async Task<Account> Connect(
        string clientId, Account previous, LocalAccounts store,
        CancellationToken cancellation)
    {
        if (!PlanConnectionAvailable) throw new SignInException("Use ChatGPT web chat or connect a supported provider API key.");

        // Each value is 32 random bytes in unpadded base64url, which gives 43 characters.
        string state = RandomText();
        string verifier = RandomText();
        string nonce = RandomText();
        string challenge;
        // The S256 challenge is the base64url SHA-256 of the ASCII verifier; the verifier itself
        // is sent only later, in the token request.
        using (var sha = SHA256.Create()) challenge = Encode(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        var values = new Dictionary<string, string>
        {
            { "client_id", clientId },
            { "response_type", "code" },
            { "state", state },
            { "code_challenge", challenge },
            { "code_challenge_method", "S256" },
            { "scope", "openid profile email offline_access resource.invoke chatgpt.tokens.use.direct" },
            { "nonce", nonce },
            { "resource", ChatResource }
        };
        // With this client id, registration is dynamic: the callback must supply a new client id,
        // and that id replaces clientId for the token exchange and the audience check.
        bool dynamic = clientId == "dynamic_agent_client";
        // The host id is created once as a random urn:uuid, then saved and reused by later
        // sign-ins.
        string host = store.Read<string>("host");
        if (host == null)
        {
            host = "urn:uuid:" + Guid.NewGuid();
            store.Save("host", host);
        }
        values.Add("ext_agent_host_id", host);
        if (dynamic) values.Add("agent_name_hint", "OutNet");
        else if (previous != null && !previous.PlanEnabled) values.Add("prompt", "consent");
        // Port 0 lets the OS pick a free port, and ExclusiveAddressUse has to be set before Start
        // binds the socket.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.ExclusiveAddressUse = true;
        listener.Start();
        string redirect;
        NameValueCollection query;
        try
        {
            // The redirect uses the port that was actually bound, and the same string is sent
            // again in the token form, where it must match.
            redirect = string.Format("http://127.0.0.1:{0}{1}",
                ((IPEndPoint)listener.LocalEndpoint).Port, CallbackPath);
            values.Add("redirect_uri", redirect);
            OpenBrowser("https://auth.openai.com/api/accounts/authorize?" + string.Join("&",
                values.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)).ToArray()));
            // The finally stops the listener whether the callback succeeds, throws or is
            // cancelled.
            query = await ReceiveCallback(listener, state, cancellation).ConfigureAwait(false);
        }
        finally { listener.Stop(); }
        // ReceiveCallback returns only when exactly one of code or error is present, so an error
        // here means no code came back.
        if (query["error"] != null) throw new SignInException("The provider declined or canceled sign-in (" + SafeError(query["error"]) + ").");
        if (dynamic)
        {
            // The id must be "oaiapp_" followed by 1 to 200 letters, digits, underscores or
            // hyphens; \A and \z anchor the whole string, so a trailing newline fails.
            clientId = query["client_id"];
            if (string.IsNullOrEmpty(clientId) ||
                !Regex.IsMatch(clientId, "\\Aoaiapp_[A-Za-z0-9_-]{1,200}\\z"))
                throw new SignInException("ChatGPT did not return a valid registration ID. Try again.");
            store.Save("chat-registration", clientId);
        }
        else if (query["client_id"] != null && query["client_id"] != clientId)
            throw new SignInException("ChatGPT returned a different registration. Try again.");
        var form = new Dictionary<string, string>
        {
            { "grant_type", "authorization_code" },
            { "client_id", clientId }, { "code", query["code"] }, { "code_verifier", verifier },
            { "redirect_uri", redirect }, { "resource", ChatResource }
        };
        var tokens = await ReadJson(TokenEndpoint, form, cancellation).ConfigureAwait(false);
        // A missing id_token is not rejected here, but ValidateChatToken turns null into one
        // segment and throws.
        string access = Required(tokens, "access_token"), id = Get(tokens, "id_token");
        // The audience is the client id actually used, which is the dynamic one when that path
        // ran, and the nonce must match the one sent in the authorize request.
        var identity = await VerifyChatIdentity(id, clientId, nonce, cancellation).ConfigureAwait(false);
        string subject = Required(identity, "sub");
        // A reconnect must return the same subject as the saved account; to switch accounts, the
        // user must disconnect first.
        if (previous != null && previous.Subject != subject)
            throw new SignInException("ChatGPT returned a different account. Disconnect first to switch accounts.");
        // ExpiresAt is measured from the moment of the exchange, and PlanEnabled reflects the
        // scope that was actually granted, not the scope that was requested.
        return new Account { ClientId = clientId, Subject = subject,
            Name = Get(identity, "name"), Email = Get(identity, "email"),
            AccessToken = access, IdToken = id, RefreshToken = Get(tokens, "refresh_token"),
            ExpiresAt = Expiry(tokens, Now), EarliestRefreshAt = RefreshTime(tokens),
            PlanEnabled = HasPlanScope(Get(tokens, "scope")) };
    }

    /// <summary>
    /// Only client ids with the "oaiapp_" prefix count, so an account still holding the dynamic
    /// placeholder id is treated as not refreshable.
    /// </summary>
    internal static bool HasRefreshToken(Account saved)
    { return saved != null && !string.IsNullOrWhiteSpace(saved.RefreshToken)
        && !string.IsNullOrWhiteSpace(saved.ClientId) && saved.ClientId.StartsWith("oaiapp_", StringComparison.Ordinal); }

    internal static async Task<Account> Refresh(Account saved, CancellationToken cancellation)
    {
        if (!PlanConnectionAvailable) throw new SignInException("ChatGPT plan authorization is unavailable.");
        var form = new Dictionary<string, string>
        {
            { "grant_type", "refresh_token" }, { "client_id", saved.ClientId }, { "refresh_token", saved.RefreshToken },
            { "resource", ChatResource }
        };
        var tokens = await ReadJson(TokenEndpoint, form, cancellation).ConfigureAwait(false);
        return ReadRenewedAccount(saved, tokens, Now);
    }

    /// <summary>
    /// A refresh returns no newly verified identity, so subject, name, email and ID token are
    /// copied from the saved account. A response without a rotated refresh_token throws. When scope
    /// is absent, PlanEnabled keeps its old value; when present, it is recomputed, so a reply with
    /// scope "openid" turns it off.
    /// </summary>
    internal static Account ReadRenewedAccount(Account saved, Dictionary<string, object> tokens, long now)
    {
        string scope = Get(tokens, "scope");
        return new Account {
            ClientId = saved.ClientId, Subject = saved.Subject,
            Name = saved.Name, Email = saved.Email, IdToken = saved.IdToken,
            AccessToken = Required(tokens, "access_token"),
            RefreshToken = Required(tokens, "refresh_token"),
            ExpiresAt = Expiry(tokens, now), EarliestRefreshAt = RefreshTime(tokens),
            PlanEnabled = scope == null ? saved.PlanEnabled : HasPlanScope(scope) };
    }

    private static bool HasPlanScope(string scope)
    {
        // Matches whole space-separated tokens: "openid chatgpt.tokens.use.direct" is true, while
        // "chatgpt.tokens.use.direct.x" is false.
        return (scope ?? "").Split(new[] { ' ' }).Contains("chatgpt.tokens.use.direct");
    }

    private static long Expiry(Dictionary<string, object> tokens, long now)
    {
        // A missing or non-integer value reads as 0 and fails; the upper bound is 365 days in
        // seconds. With expires_in 3600 and now 1000, the result is 4600.
        long seconds = Number(tokens, "expires_in");
        if (seconds <= 0 || seconds > 31536000) throw new SignInException("OpenAI returned an invalid session expiry.");
        return now + seconds;
    }

    private static long RefreshTime(Dictionary<string, object> tokens)
    {
        // Accepts a positive number taken as Unix seconds, or a date string parsed as UTC when it
        // has no offset; if both fail, the result is 0.
        long seconds = Number(tokens, "earliest_refresh_at");
        if (seconds > 0) return seconds;
        DateTimeOffset instant;
        return DateTimeOffset.TryParse(Get(tokens, "earliest_refresh_at"), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out instant) ? instant.ToUnixTimeSeconds() : 0L;
    }

    /// <summary>
    /// Accepts connections one at a time and answers each one; wrong requests get 404 or 400 and
    /// the loop keeps waiting, so it returns only a valid callback or throws.
    /// </summary>
    internal static async Task<NameValueCollection> ReceiveCallback(TcpListener listener,
        string state, CancellationToken cancellation)
    {
        // Stopping the listener on cancellation makes a pending accept throw, and the catches
        // below turn that into OperationCanceledException.
        using (cancellation.Register(listener.Stop))
        {
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                TcpClient client;
                // Accept failures are rethrown as cancellation when it was requested; otherwise
                // they propagate and end the sign-in.
                try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (SocketException) { cancellation.ThrowIfCancellationRequested(); throw; }
                catch (ObjectDisposedException) { cancellation.ThrowIfCancellationRequested(); throw; }
                catch (InvalidOperationException) { cancellation.ThrowIfCancellationRequested(); throw; }
                // Closing the client on cancellation interrupts a blocking read on this
                // connection.
                using (client)
                using (cancellation.Register(client.Close))
                {
                    // IOException from timeouts or resets and UriFormatException from a malformed
                    // target drop this connection and keep the loop waiting.
                    try
                    {
                    // The 1.5-second socket timeouts, together with the 2-second cap in
                    // ReadRequestTarget, bound how long one slow connection can block the loop.
                    client.ReceiveTimeout = 1500;
                    client.SendTimeout = 1500;
                    using (var stream = client.GetStream())
                    {
                        string target = ReadRequestTarget(stream);
                        // Only targets that start with a single slash are turned into a URI;
                        // anything else leaves uri null and gets a 404.
                        Uri uri = target != null && target.StartsWith("/") && !target.StartsWith("//")
                            ? new Uri("http://127.0.0.1" + target) : null;
                        bool callbackPath = uri != null && uri.AbsolutePath == CallbackPath;
                        var query = callbackPath ? HttpUtility.ParseQueryString(uri.Query) : null;
                        // Success needs exactly one non-empty state equal to ours, exactly one
                        // code with no error or exactly one error with no code, and any client_id
                        // given exactly once. For example, "?state=S&code=a&code=b" fails, because
                        // Single returns null for the repeated code, so the reply is 400.
                        bool success = callbackPath && Single(query, "state") == state
                            && ((Single(query, "code") != null && query["error"] == null)
                                || (Single(query, "error") != null && query["code"] == null))
                            && (query["client_id"] == null || Single(query, "client_id") != null);
                        string status = success ? "200 OK" : callbackPath ? "400 Bad Request" : "404 Not Found";
                        string body = success ? "Return to OutNet to see the sign-in result."
                            : "This request did not match an active sign-in.";
                        // Content-Length uses body.Length, which equals the byte count because
                        // both bodies are ASCII.
                        byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" +
                            "Content-Type: text/plain; charset=utf-8\r\n" +
                            "Cache-Control: no-store\r\n" +
                            "Referrer-Policy: no-referrer\r\n" +
                            "X-Content-Type-Options: nosniff\r\n" +
                            "Content-Length: " + body.Length + "\r\n" +
                            "Connection: close\r\n\r\n" + body);
                        // A failed write is ignored, so a valid callback is still returned even if
                        // the browser has gone.
                        try { stream.Write(response, 0, response.Length); } catch (IOException) { }
                        if (success) return query;
                    }
                    }
                    catch (IOException) { }
                    catch (ObjectDisposedException) { cancellation.ThrowIfCancellationRequested(); throw; }
                    catch (UriFormatException) { }
                }
            }
        }
    }

    /// <summary>
    /// Reads one byte at a time until the blank line that ends the headers, stopping at 32768 bytes
    /// or 2 seconds, and returns the target only from a three-part request line such as "GET
    /// /auth/callback?code=x HTTP/1.1". The clock is checked only between reads, so a read stalled
    /// by the socket timeout throws IOException instead.
    /// </summary>
    private static string ReadRequestTarget(Stream stream)
    {
        var request = new StringBuilder(); var timer = Stopwatch.StartNew();
        while (request.Length < 32768 && timer.ElapsedMilliseconds < 2000)
        {
            int value = stream.ReadByte();
            // End of stream before the headers finish yields null, which ReceiveCallback answers
            // with 404.
            if (value < 0) return null;
            request.Append((char)value); int ending = request.Length;
            if (ending >= 4 && request[ending - 4] == '\r' && request[ending - 3] == '\n' && request[ending - 2] == '\r' && request[ending - 1] == '\n')
            {
                // Only GET reaches the HttpUtility parser below.
                string[] line = request.ToString().Substring(0, request.ToString().IndexOf("\r\n", StringComparison.Ordinal)).Split(' ');
                return line.Length == 3 && line[0] == "GET" ? line[1] : null;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns null when the key is absent, repeated or empty, so duplicate parameters fail every
    /// check that relies on it.
    /// </summary>
    private static string Single(NameValueCollection query, string key)
    {
        string[] values = query.GetValues(key);
        return values == null || values.Length != 1 || values[0].Length == 0 ? null : values[0];
    }

    private static async Task<Dictionary<string, object>> VerifyChatIdentity(string token, string audience,
        string nonce, CancellationToken cancellation)
    {
        // The key set is fetched with a GET, because the form is null, each time this runs.
        return ValidateChatToken(token, audience, nonce, await ReadJson("https://auth.openai.com/.well-known/jwks.json",
            null, cancellation).ConfigureAwait(false));
    }

    internal static Dictionary<string, object> ValidateChatToken(string token, string audience,
        string nonce, Dictionary<string, object> keys)
    {
        var failure = new SignInException("ChatGPT did not return a verifiable identity. Try signing in again.");
        // Base64url segments are decoded by Decode, and a segment with an invalid length makes
        // Convert throw FormatException.
        string[] parts = (token ?? "").Split(new[] { '.' });
        if (parts.Length != 3) throw failure;
        var header = Parse(Encoding.UTF8.GetString(Decode(parts[0])));
        string keyId = Get(header, "kid");
        // The header must name RS256 and carry a kid before any key is looked up.
        if (Get(header, "alg") != "RS256" || string.IsNullOrEmpty(keyId)) throw failure;
        object set;
        if (!keys.TryGetValue("keys", out set) || !(set is object[])) throw failure;
        // The first key in the set that matches kid, kty RSA, alg RS256 and use sig is used; with
        // none, the token fails.
        var jwk = ((object[])set).OfType<Dictionary<string, object>>()
            .FirstOrDefault(candidate => Get(candidate, "kid") == keyId && Get(candidate, "kty") == "RSA"
                && Get(candidate, "alg") == "RS256" && Get(candidate, "use") == "sig");
        if (jwk == null) throw failure;
        using (var key = new RSACryptoServiceProvider(new CspParameters(24)))
        using (var sha = SHA256.Create())
        {
            key.PersistKeyInCsp = false;
            key.ImportParameters(new RSAParameters { Modulus = Decode(Required(jwk, "n")), Exponent = Decode(Required(jwk, "e")) });
            // The signature covers the ASCII header and payload segments exactly as received, and
            // VerifyHash on this provider checks PKCS#1 v1.5 over the SHA-256 hash.
            byte[] hash = sha.ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            if (!key.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA256"), Decode(parts[2]))) throw failure;
        }
        // Claims are parsed only after the signature has verified.
        var data = Parse(Encoding.UTF8.GetString(Decode(parts[1])));
        long issued = Number(data, "iat"), expires = Number(data, "exp");
        object value;
        data.TryGetValue("aud", out value);
        var audiences = value as object[];
        // A string aud must equal the audience. An array must contain it and either have one
        // element or carry azp equal to the audience, so aud ["a","b"] without azp is rejected.
        bool matchingAudience = Get(data, "aud") == audience
            || (audiences != null && audiences.Contains(audience) && (audiences.Length == 1 || Get(data, "azp") == audience));
        string actor = Get(data, "azp");
        // A missing iat reads as 0 and fails. iat may be up to 60 seconds ahead of local time, exp
        // must be in the future and after iat, and sub must be non-blank.
        if (!matchingAudience || (actor != null && actor != audience)
            || Get(data, "iss") != ChatIssuer || Get(data, "nonce") != nonce
            || issued <= 0 || issued > Now + 60 || expires <= Now || expires <= issued
            || string.IsNullOrWhiteSpace(Get(data, "sub"))) throw failure;
        return data;
    }

    private static async Task<Dictionary<string, object>> ReadJson(string url, Dictionary<string, string> form, CancellationToken cancellation)
    {
        // A null form means GET; otherwise the form is POSTed URL-encoded.
        using (var request = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, url))
        {
            if (form != null) request.Content = new FormUrlEncodedContent(form);
            using (var response = await Http.SendAsync(request, cancellation).ConfigureAwait(false))
            {
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (response.IsSuccessStatusCode) return Parse(text);
                // For a failed response, the error code is taken from a string "error" or from
                // error.code, and any body that cannot be parsed leaves it null.
                string code = null;
                try
                {
                    var data = Parse(text);
                    code = Get(data, "error");
                    object detail;
                    if (code == null && data.TryGetValue("error", out detail) && detail is Dictionary<string, object>)
                        code = Get((Dictionary<string, object>)detail, "code");
                }
                catch (SignInException) { }          // non-JSON error body
                catch (ArgumentException) { }        // JavaScriptSerializer
                catch (InvalidOperationException) { }
                // Network, local-clock, server, and proxy failures can be
                // transient. Only the exact OAuth grant declarations below may
                // end a ChatGPT renewal locally.
                string grant;
                // A refresh grant answered below 500 with a recognized code becomes
                // ChatRenewalRejectedException; every other failure stays a generic
                // SignInException that names the status.
                if ((int)response.StatusCode < 500 && form != null
                    && form.TryGetValue("grant_type", out grant) && grant == "refresh_token")
                {
                    string rejected = RenewalRejection(code);
                    if (rejected != null) throw new ChatRenewalRejectedException(rejected);
                }
                throw new SignInException("The provider returned HTTP " + (int)response.StatusCode + (code == null ? "." : " (" + SafeError(code) + ")."));
            }
        }
    }

    internal static string RenewalRejection(string code)
    {
        // RFC 6749: invalid_grant covers an expired or revoked grant;
        // invalid_client means the registration itself must be replaced.
        // Do not erase local evidence for rate limits, service errors,
        // transport interruption, or machine-clock mistakes.
        switch (code)
        {
            case "invalid_grant":
            case "invalid_refresh_token":
            case "token_expired":
            case "refresh_token_expired":
            case "refresh_token_invalidated":
            case "refresh_token_reused":
                return "OpenAI ended the saved Analysis session. Reconnect ChatGPT to continue.";
            case "invalid_client":
                return "OpenAI rejected this app registration. Disconnect and connect ChatGPT again.";
            default:
                return null;
        }
    }

    private static Dictionary<string, object> Parse(string json)
    {
        // JSON that is not an object, such as an array or a number, casts to null and throws.
        var obj = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
        if (obj == null) throw new SignInException("The provider returned an unexpected response.");
        return obj;
    }

    /// <summary>
    /// Non-string values, such as numbers or arrays, read as null, so an array aud gives null here.
    /// </summary>
    internal static string Get(Dictionary<string, object> data, string key)
    { object value; return data.TryGetValue(key, out value) ? value as string : null; }

    private static string Required(Dictionary<string, object> data, string key)
    {
        string value = Get(data, key);
        // Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(value)) throw new SignInException("The provider omitted a required sign-in field.");
        return value;
    }

    /// <summary>
    /// Goes through an invariant string, so both the number 3600 and the string "3600" parse, while
    /// 3600.5 or a missing key gives 0.
    /// </summary>
    private static long Number(Dictionary<string, object> data, string key)
    { object value; long parsed; return data.TryGetValue(key, out value) && long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0; }

    private static string SafeError(string value)
    {
        // Only these known OAuth codes are echoed; any other provider text is replaced so it never
        // appears in a message.
        switch (value)
        {
            case "access_denied":
            case "invalid_grant":
            case "invalid_client":
            case "invalid_scope":
            case "unauthorized_client":
            case "user_cancelled_login":
            case "user_cancelled_authorize":
                return value;
            default:
                return "sign-in error";
        }
    }

    private static string RandomText()
    { var bytes = new byte[32]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes); return Encode(bytes); }
    /// <summary>
    /// Standard base64 made URL-safe: padding is trimmed, '+' becomes '-' and '/' becomes '_'.
    /// </summary>
    private static string Encode(byte[] bytes)
    { return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    /// <summary>
    /// Reverses Encode and pads back to a multiple of 4, so a 43-character value gets one '=' and
    /// becomes 44.
    /// </summary>
    private static byte[] Decode(string value)
    { return Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/').PadRight((value.Length + 3) / 4 * 4, '=')); }
}
