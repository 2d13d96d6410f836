/*
 * Checks the GitHub releases API for a newer version of the program and installs it. The latest
 * release's tag (v1.4.2 → 1.4.2) is compared with the program's own version, the one the tray's
 * version item shows; a newer one comes back with its installer asset. DownloadAndInstallAsync
 * saves that asset in the temp folder and starts it, and the caller then exits so that the
 * installer can replace the program.
 */
using System.Diagnostics;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SysaTo.Core.Interfaces;

namespace SysaTo.Core.Services;

public class GitHubUpdateService : IUpdateService
{
    private const string Tag = "Update";

    // The latest-release address; SYSATO_UPDATE_URL points it elsewhere.
    private static string LatestReleaseUrl =>
        Environment.GetEnvironmentVariable("SYSATO_UPDATE_URL")
        ?? "https://api.github.com/repos/YOUR_OWNER/YOUR_REPO/releases/latest";

    private readonly HttpClient _httpClient;

    public GitHubUpdateService()
    {
        _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // GitHub refuses API requests without a User-Agent.
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("SysaTo-Updater");
    }

    /// <summary>
    /// The version every project of the program is built with ("1.4.2+abc" gives 1.4.2).
    /// </summary>
    private static Version CurrentVersion
    {
        get
        {
            var label = typeof(GitHubUpdateService).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
            return Version.Parse(label.Split('+')[0]);
        }
    }

    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        // A failed request throws, so a manual check can report it.
        var json = await _httpClient.GetStringAsync(LatestReleaseUrl);
        var release = JsonConvert.DeserializeObject<JObject>(json);
        var tag = release?["tag_name"]?.Value<string>() ?? throw new InvalidDataException("Release sem tag_name.");
        var version = Version.Parse(tag.TrimStart('v', 'V'));
        AppLogger.Info(Tag, $"Latest release {tag}, current {CurrentVersion}");
        if (version <= CurrentVersion)
            return null;

        // The installer is the first .exe or .msi asset of the release.
        var asset = (release["assets"] as JArray)?.FirstOrDefault(a =>
            a["name"]?.Value<string>() is string name &&
            (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)))
            ?? throw new InvalidDataException($"A versão {tag} não tem instalador.");

        return new UpdateInfo
        {
            Version = version.ToString(),
            AssetName = asset["name"]!.Value<string>()!,
            DownloadUrl = asset["browser_download_url"]?.Value<string>() ?? throw new InvalidDataException("Instalador sem endereço."),
        };
    }

    public async Task DownloadAndInstallAsync(UpdateInfo update)
    {
        var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(update.AssetName));
        AppLogger.Info(Tag, $"Downloading {update.DownloadUrl} → {path}");
        using (var response = await _httpClient.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            await using var file = File.Create(path);
            await response.Content.CopyToAsync(file);
        }

        // The shell starts the installer (an .msi through its registered handler).
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
