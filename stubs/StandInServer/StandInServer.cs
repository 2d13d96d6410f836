/*
 * Stand-in for the product's sign-in and billing server: the paths that AuthService and
 * SaaSTokenService call, kept in memory. It is plain, not a rebuilt service, and answers as an
 * unpaid account on the free plan.
 *   - e-mail codes: a 6-digit code per address, printed on the console in place of an e-mail; a
 *     wrong code answers INVALID_OTP, three wrong tries TOO_MANY_ATTEMPTS, an old one OTP_EXPIRED;
 *     a right one sets the session cookie;
 *   - OAuth2 with PKCE (S256): authorize with the session cookie, or after a one-field e-mail page;
 *     /auth/callback hands the code on to sysato://; token exchange and refresh with rotation;
 *   - JWT-shaped access tokens (HMAC-signed, with the e-mail claim) for /api/account/status and
 *     for the speech token mint, which holds one open lease per user and the free plan's monthly
 *     minutes, counted from the audio that the speech endpoint receives.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SysaTo.StandIn;

public static class StandInServer
{
    public const string SessionCookie = "standin_session";
    public const double FreeSecondsPerMonth = 10 * 60;

    /// <summary>
    /// Builds the server. Settings, from the command line: --urls, --releases (the folder of
    /// installers) and --access-token-seconds (the access tokens' lifetime, 3600 unless given).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] == null)
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var state = new StandInState(builder.Configuration.GetValue("access-token-seconds", 3600));
        builder.Services.AddSingleton(state);

        var app = builder.Build();
        app.UseWebSockets();
        MapAuth(app, state);
        MapBilling(app, state);
        SpeechEndpoint.Map(app, state);
        ReleaseEndpoints.Map(app, builder.Configuration["releases"]);
        return app;
    }

    private static IResult Error(int status, string key, string code) =>
        Results.Json(new Dictionary<string, string> { [key] = code, ["message"] = code }, statusCode: status);

    private static void MapAuth(WebApplication app, StandInState state)
    {
        app.MapPost("/api/auth/email-otp/send-verification-otp", async (HttpRequest request) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
            var email = body.TryGetProperty("email", out var e) ? e.GetString() : null;
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
                return Error(400, "code", "INVALID_EMAIL");
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            state.Codes[email] = new PendingCode(code, DateTime.UtcNow);
            // The stand-in's e-mail: the code goes to the console.
            Console.WriteLine($"[stand-in] sign-in code for {email}: {code}");
            return Results.Json(new { success = true });
        });

        app.MapPost("/api/auth/sign-in/email-otp", async (HttpContext context) =>
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(context.Request.Body);
            var email = body.TryGetProperty("email", out var e) ? e.GetString() ?? "" : "";
            var otp = body.TryGetProperty("otp", out var o) ? o.GetString() : null;
            if (!state.Codes.TryGetValue(email, out var pending))
                return Error(400, "code", "INVALID_OTP");
            if (DateTime.UtcNow - pending.IssuedAt > StandInState.CodeLifetime)
            {
                state.Codes.TryRemove(email, out _);
                return Error(400, "code", "OTP_EXPIRED");
            }
            if (pending.WrongTries >= 3)
                return Error(403, "code", "TOO_MANY_ATTEMPTS");
            if (otp != pending.Code)
            {
                pending.WrongTries++;
                return Error(400, "code", "INVALID_OTP");
            }
            state.Codes.TryRemove(email, out _);
            var session = state.NewSession(email);
            context.Response.Cookies.Append(SessionCookie, session, new CookieOptions { HttpOnly = true, Path = "/" });
            return Results.Json(new { token = session, user = new { email } });
        });

        app.MapGet("/api/auth/oauth2/authorize", (HttpContext context) =>
        {
            var query = context.Request.Query;
            if (query["response_type"] != "code" || string.IsNullOrEmpty(query["client_id"])
                || string.IsNullOrEmpty(query["redirect_uri"]) || string.IsNullOrEmpty(query["code_challenge"])
                || query["code_challenge_method"] != "S256")
                return Error(400, "error", "invalid_request");

            string? email = null;
            if (context.Request.Cookies.TryGetValue(SessionCookie, out var session))
                state.Sessions.TryGetValue(session, out email);
            if (email == null && query["email"].ToString() is { Length: > 0 } typed && typed.Contains('@'))
            {
                email = typed;
                context.Response.Cookies.Append(SessionCookie, state.NewSession(email), new CookieOptions { HttpOnly = true, Path = "/" });
            }
            if (email == null)
                return Results.Content(EmailPage(query), "text/html; charset=utf-8");

            var code = StandInState.RandomToken();
            state.AuthCodes[code] = new AuthCode(email, query["code_challenge"]!, query["redirect_uri"]!,
                query["client_id"]!, DateTime.UtcNow.AddMinutes(10));
            var redirect = query["redirect_uri"].ToString();
            return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") +
                $"code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(query["state"].ToString())}");
        });

        // The registered redirect page: it hands the code and state on to the program's link.
        app.MapGet("/auth/callback", (HttpRequest request) =>
            Results.Redirect("sysato://auth/callback" + request.QueryString));

        app.MapPost("/api/auth/oauth2/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string? email = null;
            if (form["grant_type"] == "authorization_code")
            {
                if (state.AuthCodes.TryRemove(form["code"].ToString(), out var code)
                    && code.ExpiresAt > DateTime.UtcNow
                    && code.RedirectUri == form["redirect_uri"] && code.ClientId == form["client_id"]
                    && StandInState.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))) == code.Challenge)
                    email = code.Email;
            }
            else if (form["grant_type"] == "refresh_token")
            {
                // Rotation: a refresh token works once, and the answer carries the next one.
                state.RefreshTokens.TryRemove(form["refresh_token"].ToString(), out email);
            }
            else
            {
                return Error(400, "error", "unsupported_grant_type");
            }
            if (email == null)
                return Error(400, "error", "invalid_grant");

            var refreshToken = StandInState.RandomToken();
            state.RefreshTokens[refreshToken] = email;
            return Results.Json(new Dictionary<string, object>
            {
                ["access_token"] = state.IssueAccessToken(email),
                ["token_type"] = "Bearer",
                ["expires_in"] = state.AccessTokenSeconds,
                ["refresh_token"] = refreshToken,
                ["scope"] = "openid offline_access",
            });
        });
    }

    private static string EmailPage(IQueryCollection query)
    {
        var hidden = string.Concat(query.Where(p => p.Key != "email").Select(p =>
            $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(p.Key)}\" value=\"{WebUtility.HtmlEncode(p.Value.ToString())}\">"));
        return "<!doctype html><html><body><h1>Entrar</h1><form method=\"get\">" + hidden +
               "<label>E-mail <input type=\"email\" name=\"email\" required></label> <button>Continuar</button></form></body></html>";
    }

    private static void MapBilling(WebApplication app, StandInState state)
    {
        app.MapGet("/api/account/status", (HttpRequest request) =>
            state.UserFromBearer(request) == null
                ? Error(401, "error", "unauthorized")
                : Results.Json(new { status = "inactive", plan = "free", trialDaysRemaining = 0 }));

        app.MapPost("/api/stt/token", (HttpRequest request) =>
        {
            var email = state.UserFromBearer(request);
            if (email == null)
                return Error(401, "error", "unauthorized");
            lock (state)
            {
                if (state.SecondsUsed.GetValueOrDefault(email) >= FreeSecondsPerMonth)
                    return Error(402, "error", "free_limit_exceeded");
                if (state.Leases.Values.Contains(email))
                    return Error(409, "error", "lease_active");
                var leaseId = StandInState.RandomToken();
                var token = StandInState.RandomToken();
                state.Leases[leaseId] = email;
                state.SpeechTokens[token] = new SpeechToken(email, DateTime.UtcNow.AddMinutes(5));
                return Results.Json(new { token, leaseId, expiresIn = 300 });
            }
        });

        app.MapPost("/api/stt/release", async (HttpRequest request) =>
        {
            var email = state.UserFromBearer(request);
            if (email == null)
                return Error(401, "error", "unauthorized");
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
            var leaseId = body.TryGetProperty("leaseId", out var l) ? l.GetString() ?? "" : "";
            lock (state)
            {
                if (!state.Leases.TryGetValue(leaseId, out var owner) || owner != email)
                    return Error(404, "error", "lease_not_found");
                state.Leases.TryRemove(leaseId, out _);
            }
            return Results.Json(new { released = true });
        });
    }
}

public sealed class PendingCode(string code, DateTime issuedAt)
{
    public string Code { get; } = code;
    public DateTime IssuedAt { get; } = issuedAt;
    public int WrongTries { get; set; }
}

public sealed record AuthCode(string Email, string Challenge, string RedirectUri, string ClientId, DateTime ExpiresAt);

public sealed record SpeechToken(string Email, DateTime ExpiresAt);

/// <summary>Everything the stand-in remembers, in memory only: a restart forgets it all.</summary>
public sealed class StandInState(int accessTokenSeconds)
{
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);
    private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);

    public int AccessTokenSeconds { get; } = accessTokenSeconds;
    public ConcurrentDictionary<string, PendingCode> Codes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, string> Sessions { get; } = new();
    public ConcurrentDictionary<string, AuthCode> AuthCodes { get; } = new();
    public ConcurrentDictionary<string, string> RefreshTokens { get; } = new();
    /// <summary>Open leases: lease id → user.</summary>
    public ConcurrentDictionary<string, string> Leases { get; } = new();
    /// <summary>Minted speech tokens not used yet.</summary>
    public ConcurrentDictionary<string, SpeechToken> SpeechTokens { get; } = new();
    /// <summary>Seconds of audio each user has streamed.</summary>
    public ConcurrentDictionary<string, double> SecondsUsed { get; } = new();

    public static string RandomToken() => Base64Url(RandomNumberGenerator.GetBytes(24));

    public static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public string NewSession(string email)
    {
        var session = RandomToken();
        Sessions[session] = email;
        return session;
    }

    public string IssueAccessToken(string email)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new
        {
            sub = email, email, iat = now, exp = now + AccessTokenSeconds, jti = RandomToken(),
        }));
        return $"{header}.{payload}.{Sign(header + "." + payload)}";
    }

    /// <summary>The user of a valid, unexpired Bearer token, else null.</summary>
    public string? UserFromBearer(HttpRequest request)
    {
        var auth = request.Headers.Authorization.ToString();
        var parts = auth.StartsWith("Bearer ") ? auth[7..].Split('.') : [];
        if (parts.Length != 3 || Sign(parts[0] + "." + parts[1]) != parts[2])
            return null;
        var payload = parts[1].Replace('-', '+').Replace('_', '/');
        var claims = JsonSerializer.Deserialize<JsonElement>(Convert.FromBase64String(payload.PadRight((payload.Length + 3) / 4 * 4, '=')));
        return claims.GetProperty("exp").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            ? claims.GetProperty("email").GetString()
            : null;
    }

    private string Sign(string data) => Base64Url(HMACSHA256.HashData(_signingKey, Encoding.ASCII.GetBytes(data)));
}
