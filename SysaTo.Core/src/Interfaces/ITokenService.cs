/*
 * Short-lived speech tokens: each dictation session mints one under a lease and releases the lease
 * when it ends.
 */
namespace SysaTo.Core.Interfaces;

public interface ITokenService
{
    /// <summary>Throws SttTokenException when the server refuses.</summary>
    Task<SttTokenResult> MintTokenAsync(string accessToken);
    Task ReleaseLeaseAsync(string accessToken, string leaseId);
}
