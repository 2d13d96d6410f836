using System.Reflection;
using SysaTo.Core.Services;
using Xunit;

namespace SysaTo.Tests;

[Collection("StandIn")]
public class GitHubUpdateServiceTests
{
    /// <summary>
    /// Drops any build suffix after "+", e.g. "1.4.2+abc" parses as 1.4.2.
    /// </summary>
    private static readonly Version Current = Version.Parse(typeof(GitHubUpdateService).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0]);

    [Fact]
    public async Task NewerReleaseIsDownloadedAndStarted()
    {
        var folder = Directory.CreateTempSubdirectory("sysato-releases").FullName;
        // One build newer than the current version, e.g. 1.4.2 becomes 1.4.3.
        var newer = new Version(Current.Major, Current.Minor, Current.Build + 1);
        var installer = Path.Combine(folder, $"SysaTo-Setup-{newer}.exe");
        File.WriteAllBytes(installer, [0x4D, 0x5A, 1, 2, 3]);
        // The current version sits beside the newer one, so the check must pick the higher.
        File.WriteAllBytes(Path.Combine(folder, $"SysaTo-Setup-{Current}.exe"), [0]);
        await using var server = await StandIn.StartAsync(0, "--releases", folder);
        FakeOpener.Clear();
        var updates = new GitHubUpdateService();

        var update = await updates.CheckForUpdateAsync();
        Assert.Equal(newer.ToString(), update?.Version);

        await updates.DownloadAndInstallAsync(update!);
        var started = await FakeOpener.WaitForOpenedAsync();
        // The installer is saved in the temp folder under its release name and opened through the
        // shell, which FakeOpener records.
        Assert.Equal(Path.Combine(Path.GetTempPath(), Path.GetFileName(installer)), started);
        Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(started));
    }

    [Fact]
    public async Task SameVersionGivesNullAndNoReleaseThrows()
    {
        var folder = Directory.CreateTempSubdirectory("sysato-releases").FullName;
        await using var server = await StandIn.StartAsync(0, "--releases", folder);
        var updates = new GitHubUpdateService();

        // An empty folder gives no latest release, and the check throws.
        await Assert.ThrowsAsync<HttpRequestException>(updates.CheckForUpdateAsync);

        File.WriteAllBytes(Path.Combine(folder, $"SysaTo-Setup-{Current}.exe"), [0]);
        // A release equal to the current version means no update.
        Assert.Null(await updates.CheckForUpdateAsync());
    }
}
