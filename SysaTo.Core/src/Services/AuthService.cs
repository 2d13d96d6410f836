/*
 * Signs a user in by one of two paths and keeps them signed in. LoginAsync opens the browser with
 * a PKCE authorize request and waits for HandleProtocolUri to hand back the code, while
 * SendOtpAsync and VerifyOtpAsync sign in with an emailed code and then make the same authorize
 * request over plain HTTP. Both paths end in ExchangeCodeForTokensAsync and ProcessTokenResponse,
 * which set the in-memory access token, its expiry and the refresh token, and persist the refresh
 * token and email. IsAuthenticated depends on the refresh token alone; GetAccessTokenAsync serves
 * the cached access token or calls RefreshTokenAsync, which logs out when the server rejects the
 * refresh token. LoginAsync and HandleProtocolUri share _loginTcs and _expectedState, so a
 * callback only counts while a login is waiting.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SysaTo.Core.Interfaces;

namespace SysaTo.Core.Services;

/// <summary>
/// Client-side authentication service for RenviNo Voice Desktop.
///
/// Flow (Browser OAuth2 PKCE):
///   1. LoginAsync() generates a PKCE challenge and opens the system browser
///      to the SaaS authorize endpoint. The user signs in there.
///   2. On success, the browser is redirected to sysato://auth/callback?code=...
///   3. Windows launches a new instance of the app with that URL as an argument,
///      which is delivered to the existing instance.
///   4. HandleProtocolUri() receives the code, validates state and hands the code
///      to LoginAsync(), which calls ExchangeCodeForTokensAsync() to complete the
///      PKCE exchange.
///
/// Flow (Email OTP — legacy fallback, kept for future use):
///   SendOtpAsync → VerifyOtpAsync (uses cookie-based Better Auth session)
/// </summary>
public class AuthService : IAuthService, IDisposable
{
    /// <summary>
    /// Per-user registry key under HKCU holding the DPAPI-protected refresh token and the email;
    /// ClearStoredTokens deletes the whole key.
    /// </summary>
    private const string RegistryPath = @"Software\SysaTo\Auth";

    // The SaaS base URL; SYSATO_AUTH_URL points it elsewhere (SaaSTokenService uses the same).
    internal static string AuthBaseUrl =>
        Environment.GetEnvironmentVariable("SYSATO_AUTH_URL") ?? "https://voice.example";

    // The client ID registered as a Better Auth OAuth2 client.
    private static string ClientId => "YOUR_CLIENT_ID";
    /// <summary>
    /// offline_access asks for a refresh token, which the signed-in state depends on; openid adds
    /// identity claims to the token.
    /// </summary>
    private const string Scopes = "openid offline_access";

    /// <summary>
    /// Matches the registry key name written by RegisterProtocolHandler.
    /// </summary>
    public const string ProtocolScheme = "sysato";
    public const string PipeName = "SysaTo.Auth";

    /// <summary>
    /// Held only in memory and null after startup, so the first GetAccessTokenAsync of a session
    /// always refreshes.
    /// </summary>
    private string? _accessToken;
    private string? _refreshToken;
    private string? _userEmail;
    /// <summary>
    /// UTC instant; MinValue means no usable token, so the validity check in GetAccessTokenAsync
    /// fails.
    /// </summary>
    private DateTime _accessTokenExpiresAt = DateTime.MinValue;

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Set by LoginAsync for the length of one wait; HandleProtocolUri resolves it with the code,
    /// and the timeout resolves it with null.
    /// </summary>
    private TaskCompletionSource<string?>? _loginTcs;
    /// <summary>
    /// Null when no browser login is pending, which makes HandleProtocolUri ignore every callback
    /// because a parsed state is never null.
    /// </summary>
    private string? _expectedState;

    /// <summary>
    /// Starts with an empty handler so it can be raised without a null check; raised with true
    /// after each successful token response and with false on logout.
    /// </summary>
    public event EventHandler<bool> AuthStateChanged = (_, _) => { };

    /// <summary>
    /// A user restored from the registry counts as signed in before any access token exists or the
    /// server has been asked.
    /// </summary>
    public bool IsAuthenticated => _refreshToken != null;
    public string? UserEmail => _userEmail;

    // ─── Constructor ──────────────────────────────────────────────────────

    public AuthService()
    {
        // The 15-second timeout covers every request on this shared client; a timeout surfaces as
        // TaskCanceledException, which SendOtpAsync maps to TIMEOUT.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // Every request sent through this client carries the service's own base URL as Origin; the
        // separate client in VerifyOtpAsync does not get this header.
        _httpClient.DefaultRequestHeaders.Add("Origin", AuthBaseUrl);
        // Restores the refresh token and email so IsAuthenticated is already known when the log
        // line below runs.
        LoadStoredTokens();
        AppLogger.Info("Auth", $"AuthService initialised — IsAuthenticated={IsAuthenticated}, email={_userEmail ?? "(none)"}");
    }

    // ─── OAuth2 PKCE Login ────────────────────────────────────────────────

    /// <summary>
    /// Initiates the OAuth2 PKCE login flow.
    /// 1. Registers the sysato:// protocol handler.
    /// 2. Opens the authorize URL in the system browser.
    /// 3. Waits (up to 5 minutes) for HandleProtocolUri() to deliver the code.
    /// 4. Exchanges the code for tokens.
    /// Returns true on success.
    /// </summary>
    public async Task<bool> LoginAsync()
    {
        // Any exception, including a failure to start the browser, is logged and turns into false.
        try
        {
            // Generate PKCE parameters
            var codeVerifier = GenerateCodeVerifier();
            // The challenge goes to the browser; the verifier stays in this method's locals until
            // the token exchange.
            var codeChallenge = GenerateCodeChallenge(codeVerifier);
            // 32 random bytes encode to 43 URL-safe characters, cut to 32.
            var state = GenerateRandomString(32);

            // Sent in the authorize URL and again in the token exchange, where the two values have
            // to match.
            var redirectUri = $"{AuthBaseUrl}/auth/callback";

            // Store state and create a TaskCompletionSource so the protocol
            // handler can resolve the login flow later.
            _expectedState = state;
            // Created before the browser opens so that a callback arriving quickly already has
            // something to resolve.
            var loginTcs = _loginTcs = new TaskCompletionSource<string?>();

            // Ensure the sysato:// protocol handler is registered in HKCU.
            RegisterProtocolHandler();

            // Open browser to authorize endpoint
            var authorizeUrl = $"{AuthBaseUrl}/api/auth/oauth2/authorize" +
                $"?response_type=code" +
                $"&client_id={Uri.EscapeDataString(ClientId)}" +
                $"&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
                $"&scope={Uri.EscapeDataString(Scopes)}" +
                $"&state={Uri.EscapeDataString(state)}" +
                $"&code_challenge={Uri.EscapeDataString(codeChallenge)}" +
                $"&code_challenge_method=S256";

            // UseShellExecute hands the URL to the shell, which opens it in the default browser
            // instead of trying to run it as a program.
            Process.Start(new ProcessStartInfo(authorizeUrl) { UseShellExecute = true });

            // Wait for the protocol handler to deliver the authorization code.
            // Timeout after 5 minutes to avoid leaving a hanging task.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            // On timeout this login's own source resolves with null rather than being cancelled,
            // so the await below returns instead of throwing.
            cts.Token.Register(() => loginTcs.TrySetResult(null));

            // The resolved value is the authorization code passed in by HandleProtocolUri, which
            // is why it goes straight into the exchange.
            var callbackUrl = await loginTcs.Task;
            // Cleared after the wait so callbacks that arrive late or twice find no matching state
            // and are dropped; a later login that replaced them keeps its own.
            if (_loginTcs == loginTcs)
            {
                _loginTcs = null;
                _expectedState = null;
            }

            if (callbackUrl == null)
                return false; // timed out

            return await ExchangeCodeForTokensAsync(callbackUrl, codeVerifier, redirectUri);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Auth", ex, "Login failed");
            return false;
        }
    }

    public void HandleProtocolUri(string uri)
    {
        try
        {
            var queryIndex = uri.IndexOf('?');
            if (queryIndex < 0) return;

            var queryString = uri.Substring(queryIndex + 1);
            var parameters = queryString.Split('&');

            string? code = null;
            string? state = null;

            foreach (var param in parameters)
            {
                // Splitting at the first '=' only keeps any '=' inside a value; a parameter
                // repeated later overwrites the earlier one.
                var parts = param.Split('=', 2);
                if (parts.Length == 2)
                {
                    if (parts[0] == "code") code = Uri.UnescapeDataString(parts[1]);
                    else if (parts[0] == "state") state = Uri.UnescapeDataString(parts[1]);
                }
            }

            // The state check ties the callback to this login's request; callbacks with other or
            // missing state are dropped silently.
            if (code != null && state != null && state == _expectedState)
            {
                // Signal the pending LoginAsync() call
                _loginTcs?.TrySetResult(code);
            }
        }
        catch (Exception ex)
        {
            // Errors are only logged; the pending login keeps waiting until its timeout.
            AppLogger.Error("Auth", ex, "HandleProtocolUri failed");
        }
    }

    /// <summary>
    /// Registers the sysato:// protocol in HKCU (no elevation required).
    /// Windows will then launch a new instance with the URI when the browser follows it.
    /// </summary>
    public static void RegisterProtocolHandler()
    {
        // Runs on every browser login; CreateSubKey opens an existing key and SetValue overwrites,
        // so the command is rewritten with the current executable path.
        try
        {
            // ProcessPath can be null, in which case a bare file name is written instead of a full
            // path.
            var exePath = Environment.ProcessPath ?? "SysaTo.exe";
            using var protocolKey = Registry.CurrentUser.CreateSubKey(
                @"Software\Classes\sysato");
            protocolKey.SetValue("", "URL:sysato");
            // The empty URL Protocol value is what marks the key as a URL scheme handler for the
            // shell.
            protocolKey.SetValue("URL Protocol", "");
            using var iconKey = protocolKey.CreateSubKey("DefaultIcon");
            // Icon resource index 1 inside the executable.
            iconKey.SetValue("", $"\"{exePath}\",1");
            using var cmdKey = protocolKey.CreateSubKey(@"shell\open\command");
            // %1 is replaced with the full callback URI, quoted so that spaces keep it a single
            // argument.
            cmdKey.SetValue("", $"\"{exePath}\" \"%1\"");
        }
        catch (Exception ex)
        {
            // Failures are only logged; LoginAsync still opens the browser afterwards.
            AppLogger.Error("Auth", ex, "RegisterProtocolHandler failed");
        }
    }

    // ─── OTP Flow (fallback) ──────────────────────────────────────────────

    /// <summary>
    /// Step 1: Send a 6-digit OTP to the given email address.
    /// Returns null on success, or an error key string on failure.
    /// </summary>
    public async Task<string?> SendOtpAsync(string email)
    {
        // Each failure maps to a fixed key for the caller; success is null.
        try
        {
            var body = JsonConvert.SerializeObject(new
            {
                email,
                type = "sign-in",
            });

            var request = new HttpRequestMessage(HttpMethod.Post,
                $"{AuthBaseUrl}/api/auth/email-otp/send-verification-otp");
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);

            // Only the status code is checked; the body of a failed response is not read.
            if (!response.IsSuccessStatusCode)
                return "OTP_SEND_FAILED";

            return null;
        }
        catch (TaskCanceledException)
        {
            return "TIMEOUT";
        }
        catch (HttpRequestException)
        {
            return "CONNECTION_ERROR";
        }
        catch
        {
            // Any other exception is swallowed without logging.
            return "UNEXPECTED_ERROR";
        }
    }

    /// <summary>
    /// Step 2 (last): Verify email + OTP and obtain access/refresh tokens.
    /// Returns null on success, or an error key string on failure.
    /// </summary>
    public async Task<string?> VerifyOtpAsync(string email, string otp)
    {
        try
        {
            // Use a custom handler that stops at the first redirect so we can
            // capture the Location header without following it.
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = true,
            };
            // The separate handler keeps its own cookie jar, so the session cookie set by the
            // sign-in response is sent automatically on the authorize request below. Both handler
            // and client are disposed when the method returns.
            using var flowClient = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };

            // ── 2a. Verify OTP and obtain session cookie ───────────────────
            var body = JsonConvert.SerializeObject(new { email, otp });
            var verifyRequest = new HttpRequestMessage(
                HttpMethod.Post,
                $"{AuthBaseUrl}/api/auth/sign-in/email-otp")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };

            var verifyResponse = await flowClient.SendAsync(verifyRequest);
            // A failed sign-in returns the server's "code" field when the body is JSON with one,
            // otherwise OTP_INVALID.
            if (!verifyResponse.IsSuccessStatusCode)
            {
                // Try to extract a message from the response body
                try
                {
                    var errBody = await verifyResponse.Content.ReadAsStringAsync();
                    var errObj = JsonConvert.DeserializeObject<JObject>(errBody);
                    var msg = errObj?["code"]?.Value<string>();
                    if (!string.IsNullOrEmpty(msg))
                        return msg;
                }
                catch { }
                return "OTP_INVALID";
            }

            // Store email now only; tokens come at the end of the flow.
            _userEmail = email;

            // ── 2b. Kick off OAuth2 authorize to obtain the auth code ──────
            var codeVerifier = GenerateCodeVerifier();
            // A new PKCE pair per verification; the verifier stays local for the exchange in step
            // 2c.
            var codeChallenge = GenerateCodeChallenge(codeVerifier);
            var state = GenerateRandomString(32);
            var redirectUri = $"{AuthBaseUrl}/auth/callback";

            var authorizeUrl =
                $"{AuthBaseUrl}/api/auth/oauth2/authorize" +
                $"?response_type=code" +
                $"&client_id={Uri.EscapeDataString(ClientId)}" +
                $"&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
                $"&scope={Uri.EscapeDataString(Scopes)}" +
                $"&state={Uri.EscapeDataString(state)}" +
                $"&code_challenge={Uri.EscapeDataString(codeChallenge)}" +
                $"&code_challenge_method=S256";

            // Call authorize directly (no browser) without following the redirect.
            var authorizeResponse = await flowClient.GetAsync(authorizeUrl);
            // Only a redirect carries the code in Location; any other status, such as 200 or 401,
            // ends the flow.
            if (authorizeResponse.StatusCode != HttpStatusCode.Found &&
                authorizeResponse.StatusCode != HttpStatusCode.Moved)
            {
                // Something went wrong — the authorize call should always 302.
                return "AUTH_FLOW_FAILED";
            }

            // Extract ?code= from the Location header.
            var location = authorizeResponse.Headers.Location?.ToString();
            // A quick filter only: a Location holding just "error_code=" passes it, but the loop
            // below then finds no exact code key.
            if (location == null || !location.Contains("code="))
                return "AUTH_FLOW_FAILED";

            string? authCode = null;
            var qi = location.IndexOf('?');
            if (qi >= 0)
            {
                foreach (var part in location.Substring(qi + 1).Split('&'))
                {
                    var kv = part.Split('=', 2);
                    // The first exact code key wins, and its value is unescaped the same way as in
                    // HandleProtocolUri.
                    if (kv.Length == 2 && kv[0] == "code")
                    {
                        authCode = Uri.UnescapeDataString(kv[1]);
                        break;
                    }
                }
            }

            if (authCode == null)
                return "AUTH_FLOW_FAILED";

            // ── 2c. Exchange the auth code for tokens ──────────────────────
            var exchanged = await ExchangeCodeForTokensAsync(authCode, codeVerifier, redirectUri);
            // Tokens, expiry and the email from the token are set inside the exchange; on failure
            // only the _userEmail set above remains.
            return exchanged ? null : "TOKEN_EXCHANGE_FAILED";
        }
        catch (TaskCanceledException)
        {
            return "TIMEOUT";
        }
        catch (HttpRequestException)
        {
            return "CONNECTION_ERROR";
        }
        catch (Exception ex)
        {
            // This is the only branch here that logs.
            AppLogger.Error("Auth", ex, "VerifyOtp failed");
            return "UNEXPECTED_ERROR";
        }
    }

    // ─── Logout ───────────────────────────────────────────────────────────

    public async Task LogoutAsync()
    {
        // Memory and registry are cleared before the event is raised with false, so handlers
        // already see IsAuthenticated as false.
        AppLogger.Warn("Auth", $"Logout — clearing credentials for {_userEmail ?? "(unknown)"}");
        _accessToken = null;
        _accessTokenExpiresAt = DateTime.MinValue;
        _refreshToken = null;
        _userEmail = null;
        ClearStoredTokens();
        AuthStateChanged(this, false);
        // Completes synchronously and makes no server call; the await only keeps the async
        // signature.
        await Task.CompletedTask;
    }

    // ─── Token access ─────────────────────────────────────────────────────

    public async Task<string?> GetAccessTokenAsync()
    {
        AppLogger.Debug("Auth", $"GetAccessTokenAsync — IsAuthenticated={IsAuthenticated}, hasAccessToken={_accessToken != null}, expiresAt={_accessTokenExpiresAt:O}");
        // Without a refresh token there is nothing to renew from, so null is returned without a
        // network call.
        if (!IsAuthenticated)
            return null;

        if (_accessToken != null)
        {
            // Treat the token as expired 30 s early to avoid using it mid-flight.
            var isValid = _accessTokenExpiresAt > DateTime.UtcNow.AddSeconds(30);
            if (isValid)
            {
                AppLogger.Debug("Auth", "Access token still valid, returning cached");
                return _accessToken;
            }
        }

        AppLogger.Info("Auth", "Access token expired/missing, refreshing...");
        // Example: a token issued with expires_in 3600 is served from cache for about 59.5
        // minutes, and then this refresh runs on the next call.
        var refreshed = await RefreshTokenAsync();
        AppLogger.Info("Auth", $"Refresh result: {refreshed}, IsAuthenticated after: {IsAuthenticated}");
        // A failed refresh returns null. After a rejection the user has also been logged out,
        // while after a server error the refresh token survives for the next attempt.
        return refreshed ? _accessToken : null;
    }

    // ─── Account status ───────────────────────────────────────────────────

    public async Task<AccountStatus?> GetAccountStatusAsync()
    {
        // Goes through GetAccessTokenAsync, so this call may itself refresh or log out.
        var token = await GetAccessTokenAsync();
        if (token == null)
            return null;

        try
        {
            var request = new HttpRequestMessage(HttpMethod.Get,
                $"{AuthBaseUrl}/api/account/status");
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            var response = await _httpClient.SendAsync(request);
            // Any non-success status, including 401, returns null without a retry or refresh.
            if (!response.IsSuccessStatusCode)
                return null;

            var json = await response.Content.ReadAsStringAsync();
            var obj = JsonConvert.DeserializeObject<JObject>(json);
            if (obj == null) return null;

            // Missing fields fall back to "unknown" and 0, so a partial body still yields a
            // status.
            return new AccountStatus
            {
                Status = obj["status"]?.Value<string>() ?? "unknown",
                Plan = obj["plan"]?.Value<string>() ?? "unknown",
                TrialDaysRemaining = obj["trialDaysRemaining"]?.Value<int>() ?? 0,
            };
        }
        catch
        {
            // Parse errors and network errors both end as null, the same result as being signed
            // out.
            return null;
        }
    }

    // ─── Private: PKCE token exchange ────────────────────────────────────

    private async Task<bool> ExchangeCodeForTokensAsync(string code, string codeVerifier, string redirectUri)
    {
        AppLogger.Debug("Auth", "Exchanging authorization code for tokens...");

        // The OAuth2 token endpoint expects application/x-www-form-urlencoded
        var formData = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirectUri,
            ["client_id"] = ClientId,
            ["code_verifier"] = codeVerifier,
        });

        // Not wrapped in try; exceptions reach the caller's catch in LoginAsync or VerifyOtpAsync.
        var response = await _httpClient.PostAsync($"{AuthBaseUrl}/api/auth/oauth2/token", formData);
        if (!response.IsSuccessStatusCode)
        {
            var errContent = await response.Content.ReadAsStringAsync();
            AppLogger.HttpResponse("Auth", "POST", $"{AuthBaseUrl}/api/auth/oauth2/token", (int)response.StatusCode, errContent);
            // The error body is logged, and the session fields are left as they were.
            return false;
        }

        var json = await response.Content.ReadAsStringAsync();
        AppLogger.Info("Auth", "Token exchange successful");
        return ProcessTokenResponse(json);
    }

    private async Task<bool> RefreshTokenAsync()
    {
        if (_refreshToken == null)
            return false;

        try
        {
            // Sends the current refresh token; a rotated one in the response is taken over in
            // ProcessTokenResponse.
            var formData = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = _refreshToken,
                ["client_id"] = ClientId,
            });

            AppLogger.Debug("Auth", $"Refreshing token at {AuthBaseUrl}/api/auth/oauth2/token");
            var response = await _httpClient.PostAsync($"{AuthBaseUrl}/api/auth/oauth2/token", formData);
            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                var errBody = await response.Content.ReadAsStringAsync();
                AppLogger.HttpResponse("Auth", "POST", $"{AuthBaseUrl}/api/auth/oauth2/token", status, errBody);

                // Only clear the session when the refresh token is definitively
                // invalid or expired. Transient 5xx errors are treated as
                // temporary — the current token may still be usable.
                bool tokenInvalid = status == 401 || status == 403
                    || (status == 400 && (
                        errBody.Contains("invalid_grant", StringComparison.OrdinalIgnoreCase)
                        || errBody.Contains("session not found", StringComparison.OrdinalIgnoreCase)));

                // Example: 400 with invalid_grant in the body logs out, while 400 without those
                // phrases, or 503, only returns false.
                if (tokenInvalid)
                {
                    AppLogger.Warn("Auth", $"Refresh token rejected (HTTP {status}) — logging out");
                    // LogoutAsync raises AuthStateChanged with false before this method returns
                    // false.
                    await LogoutAsync();
                }

                return false;
            }

            var json = await response.Content.ReadAsStringAsync();
            AppLogger.Info("Auth", "Token refresh successful");
            return ProcessTokenResponse(json);
        }
        catch (Exception ex)
        {
            // Network errors and timeouts keep the refresh token, so the next call tries again.
            AppLogger.Error("Auth", ex, "Token refresh failed");
            return false;
        }
    }

    /// <summary>
    /// Turns a token endpoint body into session state: cached access token, expiry, a possibly
    /// rotated refresh token and the email, then raises the event with true.
    /// </summary>
    private bool ProcessTokenResponse(string json)
    {
        try
        {
            var obj = JsonConvert.DeserializeObject<JObject>(json);
            if (obj == null) return false;

            // Assigned before the null check, so a body without access_token also drops the
            // previously cached token.
            _accessToken = obj["access_token"]?.Value<string>();
            var refreshToken = obj["refresh_token"]?.Value<string>();
            // 3600 seconds is used when expires_in is absent.
            var expiresIn = obj["expires_in"]?.Value<int>() ?? 3600;

            if (_accessToken == null)
                return false;

            // Update if we got a new refresh token (token rotation)
            if (refreshToken != null)
            {
                // Responses without refresh_token keep the current one.
                _refreshToken = refreshToken;
                StoreTokens();
            }

            // Computed in UTC to match the DateTime.UtcNow comparison in GetAccessTokenAsync.
            _accessTokenExpiresAt = DateTime.UtcNow.AddSeconds(expiresIn);

            // Extract email from the JWT access token.
            TryExtractEmailFromJwt(_accessToken);
            // Persist the (possibly newly extracted) email alongside the tokens.
            StoreTokens();

            // Raised on every successful refresh, not only on the first sign-in.
            AuthStateChanged(this, true);
            return true;
        }
        catch
        {
            // Malformed JSON or a non-integer expires_in gives false; fields assigned before the
            // failure stay set.
            return false;
        }
    }

    /// <summary>
    /// Decodes the JWT payload (without signature verification) and sets
    /// _userEmail from the "email" claim.
    /// </summary>
    private void TryExtractEmailFromJwt(string jwt)
    {
        try
        {
            // A JWT is header.payload.signature; only the payload segment is read.
            var parts = jwt.Split('.');
            if (parts.Length < 2) return;

            // Base-64url → base-64 → bytes → UTF-8 string
            var payload = parts[1];
            // Restores the standard Base64 characters and padding. Example: a payload of length 10
            // (10 % 4 = 2) gets "==" to reach 12. A remainder of 1 is never valid, and
            // FromBase64String throws, which is caught below.
            payload = payload.Replace('-', '+').Replace('_', '/');
            switch (payload.Length % 4)
            {
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }

            var bytes = Convert.FromBase64String(payload);
            var json = Encoding.UTF8.GetString(bytes);
            var obj = JsonConvert.DeserializeObject<JObject>(json);
            // A payload without email sets _userEmail to null, replacing any email set earlier,
            // such as the one from VerifyOtpAsync.
            _userEmail = obj?["email"]?.Value<string>();
        }
        catch
        {
            // Silently ignore — email claim is optional
        }
    }

    // ─── Credential storage ───────────────────────────────────────────────

    private void StoreTokens()
    {
        // Registry and DPAPI errors are swallowed; the in-memory session is unaffected.
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            if (key == null) return;

            if (_refreshToken != null)
            {
                // With CurrentUser scope, only the same Windows user account can decrypt the
                // value; no extra entropy is passed.
                var encrypted = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(_refreshToken), null, DataProtectionScope.CurrentUser);
                key.SetValue("RefreshToken", Convert.ToBase64String(encrypted));
            }

            // A null email leaves any stored value in place rather than deleting it.
            if (_userEmail != null)
                key.SetValue("UserEmail", _userEmail);
        }
        catch { }
    }

    private void LoadStoredTokens()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            // No key means no stored sign-in, and the fields stay null.
            if (key == null) return;

            var encrypted = key.GetValue("RefreshToken") as string;
            if (encrypted != null)
            {
                // Throws if the value cannot be decrypted by this user or is not valid Base64; the
                // catch then drops both fields, so the app starts signed out.
                var bytes = ProtectedData.Unprotect(
                    Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser);
                _refreshToken = Encoding.UTF8.GetString(bytes);
            }

            _userEmail = key.GetValue("UserEmail") as string;
        }
        catch
        {
            _refreshToken = null;
            _userEmail = null;
        }
    }

    private void ClearStoredTokens()
    {
        try
        {
            // Deletes the key and every value under it; an absent key is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, throwOnMissingSubKey: false);
        }
        catch { }
    }

    // ─── PKCE helpers ─────────────────────────────────────────────────────

    private static string GenerateCodeVerifier()
    {
        // 32 random bytes give a 43-character URL-safe verifier.
        var bytes = new byte[32];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return Base64UrlEncode(bytes);
    }

    private static string GenerateCodeChallenge(string codeVerifier)
    {
        using var sha256 = SHA256.Create();
        // SHA-256 of the verifier's ASCII bytes, Base64url-encoded, is the S256 challenge named in
        // the authorize URL; the 32-byte hash also encodes to 43 characters.
        var hash = sha256.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier));
        return Base64UrlEncode(hash);
    }

    private static string GenerateRandomString(int length)
    {
        var bytes = new byte[length];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        // Base64url of n bytes is about 4n/3 characters, so the cut to length never runs past the
        // end: 32 bytes give 43 characters, of which the first 32 are kept.
        return Base64UrlEncode(bytes)[..length];
    }

    /// <summary>
    /// Converts to URL-safe Base64 without padding. Example: 32 bytes give 44 standard characters
    /// ending in one '=', which is trimmed to leave 43.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes)
        => Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    // ─── IDisposable ──────────────────────────────────────────────────────

    public void Dispose()
    {
        // Disposes only the shared client; the per-call client in VerifyOtpAsync disposes itself.
        _httpClient.Dispose();
    }
}
