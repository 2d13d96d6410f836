/*
 * A minted speech token and the lease it holds until the session releases it.
 */
namespace SysaTo.Core.Interfaces;

public class SttTokenResult
{
    public string Token { get; set; } = string.Empty;
    public string LeaseId { get; set; } = string.Empty;
}
