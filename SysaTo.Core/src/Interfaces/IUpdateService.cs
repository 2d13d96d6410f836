/*
 * Finds a newer release of the program and installs it.
 */
namespace SysaTo.Core.Interfaces;

public interface IUpdateService
{
    /// <summary>Returns the newer release, or null when the program is up to date.</summary>
    Task<UpdateInfo?> CheckForUpdateAsync();
    Task DownloadAndInstallAsync(UpdateInfo update);
}
