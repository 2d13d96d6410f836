/*
 * Drives the settings window. The account section runs a two-step e-mail sign-in, and the general
 * section reads and writes the auto-close delay and the start-with-Windows entry under the current
 * user's registry hive. The auth service is resolved once and may be null, in which case the
 * account actions do nothing. _otpSent and _otpEmail record which sign-in step is active, and
 * ResetToEmailStep clears them whenever the form returns to the e-mail step. Settings are copied
 * into the controls when the window is built and are written back only on Save; Cancel and the
 * close button discard edits.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using SysaTo.Core.Interfaces;

namespace SysaTo.UI
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Value name used under the Run key; LoadSettings treats the mere presence of this value
        /// as autostart being on.
        /// </summary>
        private const string RegistryKeyName = "SysaTo";
        private readonly IAuthService? _authService;
        /// <summary>
        /// True once a code has been sent, so the shared button's next click verifies the code
        /// instead of sending another.
        /// </summary>
        private bool _otpSent;
        /// <summary>
        /// Address the code was sent to; verify and resend use this stored value rather than
        /// re-reading EmailBox.
        /// </summary>
        private string? _otpEmail;

        public SettingsWindow()
        {
            InitializeComponent();
            // If the icon file is missing or unreadable, the window keeps its default icon rather
            // than failing to open.
            try
            {
                string favPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "favicon.ico");
                if (File.Exists(favPath))
                    this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(favPath));
            }
            catch { /* best-effort */ }
            // Null when there is no provider or no IAuthService is registered; each handler checks
            // for that before using it.
            _authService = App.ServiceProvider?.GetService<IAuthService>();
            LoadSettings();
            // Not awaited, so the window shows at once and the account text is filled in when the
            // call finishes.
            _ = LoadAccountStatusAsync();
        }

        /// <summary>
        /// Sets up the account section for the signed-out or signed-in state; when signed in it
        /// first shows the e-mail, then replaces it with plan and status once the account request
        /// returns.
        /// </summary>
        private async Task LoadAccountStatusAsync()
        {
            if (_authService == null || !_authService.IsAuthenticated)
            {
                AccountStatusText.Text = "Não conectado";
                LoginLogoutButton.Content = "Enviar código";
                LoginPanel.Visibility = Visibility.Visible;
                ResetToEmailStep();
                return;
            }

            LoginLogoutButton.Content = "Sair da conta";
            LoginPanel.Visibility = Visibility.Collapsed;
            AccountStatusText.Text = "Logado como " + (_authService.UserEmail ?? "...");

            try
            {
                var account = await _authService.GetAccountStatusAsync();
                if (account != null)
                {
                    // Known plan codes get a display name, e.g. "pro" becomes Pro; any other code
                    // is shown exactly as received.
                    var planDisplay = account.Plan switch
                    {
                        "pro" => "Pro",
                        "free" => "Gratuito",
                        _ => account.Plan
                    };
                    // Example: trialing with 3 days left gives " (Trial — 3 dias restantes)";
                    // trialing with 0 days, or any status other than inactive, gives no suffix.
                    var statusDisplay = account.Status == "trialing" && account.TrialDaysRemaining > 0
                        ? $" (Trial — {account.TrialDaysRemaining} dias restantes)"
                        : account.Status == "inactive"
                            ? " — Gratuito (10 min/mês)"
                            : string.Empty;
                    AccountStatusText.Text = _authService.UserEmail + " — " + planDisplay + statusDisplay;
                }
            }
            catch { /* silent — keep basic display */ }
        }

        /// <summary>
        /// Returns the form to the e-mail step and drops the pending code state; EmailBox keeps its
        /// text so the address need not be retyped.
        /// </summary>
        private void ResetToEmailStep()
        {
            _otpSent = false;
            _otpEmail = null;
            EmailStep.Visibility = Visibility.Visible;
            OtpStep.Visibility = Visibility.Collapsed;
            OtpBox.Text = string.Empty;
            LoginErrorText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// One button runs three actions chosen by state: sign out when authenticated, send a code
        /// while _otpSent is false, otherwise verify the entered code.
        /// </summary>
        private async void LoginLogoutButton_Click(object sender, RoutedEventArgs e)
        {
            if (_authService == null) return;

            if (_authService.IsAuthenticated)
            {
                await _authService.LogoutAsync();
                AccountStatusText.Text = "Não conectado";
                LoginLogoutButton.Content = "Enviar código";
                LoginPanel.Visibility = Visibility.Visible;
                ResetToEmailStep();
            }
            else if (!_otpSent)
            {
                // Step 1: send OTP
                var email = EmailBox.Text.Trim();
                // Only a minimal check: any non-empty text containing @ is sent.
                if (string.IsNullOrEmpty(email) || !email.Contains('@'))
                {
                    LoginErrorText.Text = "Insira um e-mail válido.";
                    LoginErrorText.Visibility = Visibility.Visible;
                    return;
                }

                // The button stays disabled during the call, so repeated clicks cannot start a
                // second send.
                LoginLogoutButton.IsEnabled = false;
                LoginLogoutButton.Content = "Enviando...";
                LoginErrorText.Visibility = Visibility.Collapsed;

                // A null result means success; any other string is an error code that
                // TranslateError turns into a message.
                var err = await _authService.SendOtpAsync(email);

                LoginLogoutButton.IsEnabled = true;

                if (err == null)
                {
                    _otpSent = true;
                    _otpEmail = email;
                    EmailStep.Visibility = Visibility.Collapsed;
                    OtpStep.Visibility = Visibility.Visible;
                    LoginLogoutButton.Content = "Entrar";
                    OtpBox.Focus();
                }
                else
                {
                    LoginLogoutButton.Content = "Enviar código";
                    LoginErrorText.Text = TranslateError(err);
                    LoginErrorText.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // Step 2: verify OTP
                var token = OtpBox.Text.Trim();
                if (string.IsNullOrEmpty(token))
                {
                    LoginErrorText.Text = "Insira o código recebido.";
                    LoginErrorText.Visibility = Visibility.Visible;
                    return;
                }

                LoginLogoutButton.IsEnabled = false;
                LoginLogoutButton.Content = "Verificando...";
                LoginErrorText.Visibility = Visibility.Collapsed;

                // _otpEmail is set in the same branch that sets _otpSent, so it is non-null here.
                var loginErr = await _authService.VerifyOtpAsync(_otpEmail!, token);

                LoginLogoutButton.IsEnabled = true;

                if (loginErr == null)
                {
                    LoginLogoutButton.Content = "Sair da conta";
                    LoginPanel.Visibility = Visibility.Collapsed;
                    // Clears the code step so that a later sign-out starts from the e-mail step;
                    // the status reload then fills in the account text.
                    ResetToEmailStep();
                    _ = LoadAccountStatusAsync();
                }
                else
                {
                    LoginLogoutButton.Content = "Entrar";
                    LoginErrorText.Text = TranslateError(loginErr);
                    LoginErrorText.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Resends to the stored address, so it acts only after a successful first send; the link
        /// is disabled until the call returns.
        /// </summary>
        private async void ResendLink_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_authService == null || string.IsNullOrEmpty(_otpEmail)) return;
            ResendLink.IsEnabled = false;
            ResendLink.Text = "Reenviando...";
            LoginErrorText.Visibility = Visibility.Collapsed;

            var err = await _authService.SendOtpAsync(_otpEmail);

            ResendLink.IsEnabled = true;
            ResendLink.Text = "Reenviar código";

            if (err != null)
            {
                LoginErrorText.Text = TranslateError(err);
                LoginErrorText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Maps service error codes to messages; any code not listed gets the generic retry
        /// message.
        /// </summary>
        private static string TranslateError(string code) => code switch
        {
            "TIMEOUT" => "Tempo esgotado. Verifique sua conexão.",
            "CONNECTION_ERROR" => "Erro de conexão. Verifique sua internet.",
            "TOO_MANY_ATTEMPTS" => "Muitas tentativas. Solicite um novo código.",
            "OTP_EXPIRED" => "Código expirado. Solicite um novo.",
            _ => "Erro ao processar. Tente novamente."
        };

        /// <summary>
        /// Shows the stored delay unclamped, falling back to 6 when the key or value is missing or
        /// not stored as an integer.
        /// </summary>
        private void LoadSettings()
        {
            using (var appKey = Registry.CurrentUser.OpenSubKey(VoiceSessionSettings.AppRegistryPath, false))
            {
                AutoCloseDelayBox.Text = (appKey?.GetValue(VoiceSessionSettings.AutoCloseDelayRegistryValueName) as int? ?? VoiceSessionSettings.DefaultAutoCloseDelaySeconds).ToString();
            }

            // Check registry for startup
            using (var key = Registry.CurrentUser.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false))
            {
                // Only the value's presence is checked, not whether its path points to this
                // executable.
                StartWithWindowsCheck.IsChecked = key?.GetValue(RegistryKeyName) != null;
            }
        }

        /// <summary>
        /// The window closes only if both registry writes succeed; any exception keeps it open and
        /// shows an error instead.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // CreateSubKey opens the key or creates it, so the first save works before any
                // settings exist.
                using (var appKey = Registry.CurrentUser.CreateSubKey(VoiceSessionSettings.AppRegistryPath))
                {
                    if (appKey == null)
                        throw new InvalidOperationException("Não foi possível abrir a chave de registro das configurações.");

                    // The text is parsed and clamped before it is stored, e.g. "90" is saved as 60
                    // and "abc" as 6.
                    appKey.SetValue(
                        VoiceSessionSettings.AutoCloseDelayRegistryValueName,
                        VoiceSessionSettings.ParseAutoCloseDelaySeconds(AutoCloseDelayBox.Text),
                        RegistryValueKind.DWord);
                }

                using (var startupKey = Registry.CurrentUser.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (startupKey == null)
                        throw new InvalidOperationException("Não foi possível abrir a chave de inicialização do Windows.");

                    if (StartWithWindowsCheck.IsChecked == true)
                    {
                        var exePath = Environment.ProcessPath
                            ?? throw new InvalidOperationException("Caminho do executável não disponível.");
                        // Appends .exe when the process path lacks that extension.
                        if (!exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                            exePath += ".exe";
                        // The path is quoted so that one containing spaces is read as a single
                        // command.
                        startupKey.SetValue(RegistryKeyName, $"\"{exePath}\"");
                    }
                    else
                    {
                        // Passing false suppresses the exception when no entry exists, so
                        // unchecking works even if autostart was never set.
                        startupKey.DeleteValue(RegistryKeyName, false);
                    }
                }

                Close();
            }
            catch (Exception ex)
            {
                AppErrorHandler.ShowKnown(
                    ex,
                    "Erro ao salvar configurações",
                    "Não foi possível salvar suas configurações.",
                    this);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
