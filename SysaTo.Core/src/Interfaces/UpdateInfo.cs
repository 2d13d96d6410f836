/*
 * A newer release: the version the tray menu shows and the installer to download.
 */
namespace SysaTo.Core.Interfaces;

public class UpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string AssetName { get; set; } = string.Empty;
}
