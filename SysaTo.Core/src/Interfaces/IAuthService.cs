/*
 * The signed-in user as App and SettingsWindow see it: e-mail code sign-in, the access token, the
 * account status, the browser callback and sign-out.
 */
namespace SysaTo.Core.Interfaces;

public interface IAuthService
{
    bool IsAuthenticated { get; }
    string? UserEmail { get; }
    Task<string?> SendOtpAsync(string email);
    Task<string?> VerifyOtpAsync(string email, string otp);
    Task<string?> GetAccessTokenAsync();
    Task<AccountStatus?> GetAccountStatusAsync();
    void HandleProtocolUri(string uri);
    Task LogoutAsync();
}
