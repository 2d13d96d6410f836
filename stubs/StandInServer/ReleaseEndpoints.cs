/*
 * Stand-in for the GitHub releases API that GitHubUpdateService reads: /releases/latest answers in
 * GitHub's shape for the newest installer (.exe or .msi with a version such as 1.4.2 in its name)
 * in the folder named when the stand-in starts, and /releases/download/{name} serves the file.
 * No folder, or no installer in it, answers 404 as GitHub does for a repository without releases.
 */
using System.Text.RegularExpressions;

namespace SysaTo.StandIn;

public static class ReleaseEndpoints
{
    private static readonly Regex VersionInName = new(@"(\d+\.\d+\.\d+)", RegexOptions.Compiled);

    public static void Map(WebApplication app, string? folder)
    {
        app.MapGet("/releases/latest", (HttpRequest request) =>
        {
            var newest = Installers(folder).OrderByDescending(i => i.Version).FirstOrDefault();
            if (newest.Path == null)
                return Results.Json(new { message = "Not Found" }, statusCode: 404);

            var name = Path.GetFileName(newest.Path);
            return Results.Json(new
            {
                tag_name = "v" + newest.Version,
                name = "v" + newest.Version,
                assets = new[]
                {
                    new
                    {
                        name,
                        size = new FileInfo(newest.Path).Length,
                        browser_download_url = $"{request.Scheme}://{request.Host}/releases/download/{Uri.EscapeDataString(name)}",
                    },
                },
            });
        });

        app.MapGet("/releases/download/{name}", (string name) =>
        {
            var installer = Installers(folder).FirstOrDefault(i => Path.GetFileName(i.Path) == name);
            return installer.Path == null
                ? Results.NotFound()
                : Results.File(installer.Path, "application/octet-stream", name);
        });
    }

    private static IEnumerable<(string Path, Version Version)> Installers(string? folder)
    {
        if (folder == null || !Directory.Exists(folder))
            yield break;
        foreach (var path in Directory.EnumerateFiles(folder))
        {
            var match = VersionInName.Match(Path.GetFileName(path));
            if (match.Success && (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)))
                yield return (Path.GetFullPath(path), Version.Parse(match.Value));
        }
    }
}
