/*
 * Starts the stand-in server in-process on 127.0.0.1 and points the program's settings at it.
 * The settings are environment variables, so every test that uses it is in one collection and
 * runs alone. FakeOpener is the "browser": an xdg-open script first on PATH that writes down what
 * the shell was asked to open.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SysaTo.Core.Services;
using SysaTo.StandIn;
using Xunit;

namespace SysaTo.Tests;

[CollectionDefinition("StandIn", DisableParallelization = true)]
public class StandInCollection;

public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandIn(WebApplication app) => _app = app;

    public string BaseUrl => _app.Urls.First();
    public int Port => new Uri(BaseUrl).Port;
    public StandInState State => _app.Services.GetRequiredService<StandInState>();

    public static async Task<StandIn> StartAsync(int port = 0, params string[] args)
    {
        var app = StandInServer.Create(["--urls", $"http://127.0.0.1:{port}", .. args]);
        await app.StartAsync();
        var standIn = new StandIn(app);
        Environment.SetEnvironmentVariable("SYSATO_AUTH_URL", standIn.BaseUrl);
        Environment.SetEnvironmentVariable("SYSATO_STT_URL", "ws" + standIn.BaseUrl[4..] + "/v3/ws");
        Environment.SetEnvironmentVariable("SYSATO_UPDATE_URL", standIn.BaseUrl + "/releases/latest");
        return standIn;
    }

    /// <summary>Signs in through the e-mail code, reading the code the stand-in "sent".</summary>
    public async Task<AuthService> SignInAsync(string email)
    {
        var auth = new AuthService();
        Assert.Null(await auth.SendOtpAsync(email));
        Assert.Null(await auth.VerifyOtpAsync(email, State.Codes[email].Code));
        return auth;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

public static class FakeOpener
{
    private static readonly string Folder = Directory.CreateTempSubdirectory("sysato-opener").FullName;
    private static readonly string LogPath = Path.Combine(Folder, "opened.txt");

    static FakeOpener()
    {
        var script = Path.Combine(Folder, "xdg-open");
        File.WriteAllText(script, $"#!/bin/sh\nprintf '%s\\n' \"$1\" >> '{LogPath}'\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", Folder + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public static void Clear() => File.Delete(LogPath);

    public static async Task<string> WaitForOpenedAsync()
    {
        for (var i = 0; i < 100 && !File.Exists(LogPath); i++)
            await Task.Delay(50);
        return File.ReadAllLines(LogPath).Single();
    }
}
