using SysaTo.Core.Services;
using Xunit;

namespace SysaTo.Tests;

[Collection("StandIn")]
public class AuthServiceTests
{
    [Fact]
    public async Task EmailCodeSignInGivesTokenAndFreePlan()
    {
        await using var server = await StandIn.StartAsync();
        var auth = new AuthService();

        Assert.Null(await auth.SendOtpAsync("ana@example.com"));
        var code = server.State.Codes["ana@example.com"].Code;
        // Picks a guess that differs from the real code whatever it is: 111111 when the code is
        // 000000, otherwise 000000.
        var wrong = code == "000000" ? "111111" : "000000";
        // A wrong code returns an error string and leaves the user signed out, while a right one
        // returns null.
        Assert.Equal("INVALID_OTP", await auth.VerifyOtpAsync("ana@example.com", wrong));
        Assert.False(auth.IsAuthenticated);

        Assert.Null(await auth.VerifyOtpAsync("ana@example.com", code));
        Assert.True(auth.IsAuthenticated);
        Assert.Equal("ana@example.com", auth.UserEmail);
        var token = await auth.GetAccessTokenAsync();
        Assert.NotNull(token);
        // A second call while the token is still fresh returns the same value.
        Assert.Equal(token, await auth.GetAccessTokenAsync());

        var status = await auth.GetAccountStatusAsync();
        // A new account reports the free plan with an inactive status.
        Assert.Equal("free", status?.Plan);
        Assert.Equal("inactive", status?.Status);

        await auth.LogoutAsync();
        Assert.False(auth.IsAuthenticated);
        Assert.Null(await auth.GetAccessTokenAsync());
    }

    [Fact]
    public async Task ExpiredAccessTokenIsRefreshedAndARejectedRefreshSignsOut()
    {
        AuthService auth;
        int port;
        string? first;
        // Access tokens that live 1 s are already stale for AuthService, which renews 30 s early.
        await using (var server = await StandIn.StartAsync(0, "--access-token-seconds", "1"))
        {
            port = server.Port;
            auth = await server.SignInAsync("bia@example.com");
            first = await auth.GetAccessTokenAsync();
            Assert.NotNull(first);
            // With a 1-second lifetime every call renews, so two calls in a row give different
            // tokens.
            Assert.NotEqual(first, await auth.GetAccessTokenAsync());
            Assert.True(auth.IsAuthenticated);
        }

        // A restarted stand-in knows no refresh token, so it answers invalid_grant.
        await using var restarted = await StandIn.StartAsync(port);
        // The renewal is refused, so no token comes back and the user is signed out.
        Assert.Null(await auth.GetAccessTokenAsync());
        Assert.False(auth.IsAuthenticated);
    }

    [Fact]
    public async Task BrowserSignInCompletesOnTheCallbackWithItsState()
    {
        await using var server = await StandIn.StartAsync();
        FakeOpener.Clear();
        var auth = new AuthService();

        // Not awaited: the sign-in stays pending until a callback carrying its state arrives.
        var login = auth.LoginAsync();
        var authorizeUrl = await FakeOpener.WaitForOpenedAsync();

        // The browser: the e-mail page's form, then the callback page's redirect to sysato://.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var afterForm = await browser.GetAsync(authorizeUrl + "&email=caio%40example.com");
        var afterCallback = await browser.GetAsync(afterForm.Headers.Location);
        var link = afterCallback.Headers.Location!.ToString();
        Assert.StartsWith("sysato://auth/callback?code=", link);

        // Prefixing the state value makes it mismatch, so this callback must be ignored; the 200
        // ms pause gives a wrong completion time to show.
        auth.HandleProtocolUri(link.Replace("state=", "state=other"));
        await Task.Delay(200);
        Assert.False(login.IsCompleted);

        auth.HandleProtocolUri(link);
        Assert.True(await login);
        Assert.True(auth.IsAuthenticated);
        Assert.Equal("caio@example.com", auth.UserEmail);
    }
}
