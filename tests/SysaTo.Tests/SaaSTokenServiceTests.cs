/*
 * Tests SaaSTokenService minting speech tokens with a signed-in user's access token: one lease per
 * user at a time, freed by release, and refusals thrown as SttTokenException carrying the HTTP
 * status and error code.
 */
using SysaTo.Core.Interfaces;
using SysaTo.Core.Services;
using Xunit;

namespace SysaTo.Tests;

[Collection("StandIn")]
public class SaaSTokenServiceTests
{
    [Fact]
    public async Task OneLeaseAtATime()
    {
        await using var server = await StandIn.StartAsync();
        var auth = await server.SignInAsync("davi@example.com");
        var access = (await auth.GetAccessTokenAsync())!;
        var tokens = new SaaSTokenService();

        var first = await tokens.MintTokenAsync(access);
        Assert.NotEmpty(first.Token);
        // The first lease is still held, so a second mint is refused with 409 and "lease_active".
        var conflict = await Assert.ThrowsAsync<SttTokenException>(() => tokens.MintTokenAsync(access));
        Assert.Equal(409, conflict.StatusCode);
        Assert.Equal("lease_active", conflict.ErrorCode);

        await tokens.ReleaseLeaseAsync(access, first.LeaseId);
        // Once released, a new lease can be taken and its token differs from the first.
        var second = await tokens.MintTokenAsync(access);
        Assert.NotEqual(first.Token, second.Token);
        // A lease released twice is refused, and the refusal throws for App to log.
        await Assert.ThrowsAsync<SttTokenException>(() => tokens.ReleaseLeaseAsync(access, first.LeaseId));
    }

    [Fact]
    public async Task RefusedSignInNamesTheStatusTheErrorDialogReads()
    {
        await using var server = await StandIn.StartAsync();

        var refused = await Assert.ThrowsAsync<SttTokenException>(() => new SaaSTokenService().MintTokenAsync("expired"));

        Assert.Equal(401, refused.StatusCode);
        // The message carries the status text checked here.
        Assert.Contains("status code 401", refused.Message);
    }
}
