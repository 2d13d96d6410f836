/*
 * Runs a single-instance tray dictation app that records the microphone on a hold hotkey, a pin
 * hotkey or a tray click, streams the audio to a transcription service, and types the recognised
 * text into the focused application. Startup builds a host, resolves its singleton services,
 * builds the tray menu and subscribes to audio, transcript and hotkey events. A session goes from
 * StartListeningSession (sign-in check, token mint, connect) to StopListeningSession (paste,
 * flush, disconnect, lease release). Audio captured before the connection is ready waits in a
 * bounded queue, and transcript text accumulates under a lock. Shared flags keep a new start from
 * overlapping an unfinished stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SysaTo.Core;
using SysaTo.Core.Services;
using SysaTo.Core.Interfaces;

namespace SysaTo.UI
{
    public partial class App : Application
    {
        /// <summary>
        /// Guards _pendingAudio, which the audio callback fills while session start and stop drain
        /// or clear it.
        /// </summary>
        private readonly object _pendingAudioLock = new object();
        /// <summary>
        /// Holds audio chunks captured before the transcription connection is ready; they are sent
        /// in order once it connects, or during the stop.
        /// </summary>
        private readonly Queue<byte[]> _pendingAudio = new Queue<byte[]>();
        /// <summary>
        /// Finalized transcript segments of the current session, joined by single spaces; read and
        /// written only under _transcriptLock.
        /// </summary>
        private string _accumulatedTranscript = string.Empty;
        /// <summary>
        /// Latest interim hypothesis; it is replaced by each interim event and cleared when a final
        /// segment arrives.
        /// </summary>
        private string _currentInterim = string.Empty;
        private readonly object _transcriptLock = new object();
        
        /// <summary>
        /// Set only after the host has started, so it stays null during early startup and after a
        /// failed one.
        /// </summary>
        public static IServiceProvider? ServiceProvider { get; private set; }

        private IHost? _host;
        private TaskbarIcon? _notifyIcon;
        
        private IAudioService? _audioService;
        private ITranscriptionService? _transcriptionService;
        private IInputService? _inputService;
        private IGlobalHotkeyService? _hotkeyService;
        private IUpdateService? _updateService;
        private IAuthService? _authService;
        private ITokenService? _tokenService;
        /// <summary>
        /// Lease id returned by the token mint; the stop's background task releases it with the
        /// service and then clears it.
        /// </summary>
        private string? _currentLeaseId;

        private OverlayWindow? _overlayWindow;
        private ContextMenu? _trayContextMenu;
        private MenuItem? _checkUpdatesMenuItem;
        private MenuItem? _updateMenuItem;
        private UpdateInfo? _pendingUpdate;
        private bool _isCheckingForUpdates;
        private bool _isTranscriptionReady;
        /// <summary>
        /// Upper bound on queued pre-connection chunks; on the 321st chunk the oldest is dropped,
        /// so only the most recent 320 survive.
        /// </summary>
        private const int MaxPendingAudioChunks = 320;
        /// <summary>
        /// Cancels the pending auto-close countdown; replaced on every reset and disposed on
        /// cancel.
        /// </summary>
        private CancellationTokenSource? _transcriptInactivityCts;
        private bool _isExiting;
        private Mutex? _singleInstanceMutex;
        private const string SingleInstanceMutexName = @"Global\SysaTo.SingleInstance";
        /// <summary>
        /// True when release of the hold hotkey must not end the session (pin hotkey or tray
        /// click).
        /// </summary>
        private bool _isPinnedSession;
        /// <summary>
        /// Enables the silence countdown; only sessions started or converted by the pin hotkey turn
        /// it on.
        /// </summary>
        private bool _autoCloseOnInactivity;
        private int _currentAutoCloseDelaySeconds = VoiceSessionSettings.DefaultAutoCloseDelaySeconds;
        /// <summary>
        /// Background work of the last stop: awaited by the next start so a new connection never
        /// overlaps the old disconnect.
        /// </summary>
        private Task? _disconnectTask;
        private Task? _connectTask;
        /// <summary>
        /// 0 or 1, set through Interlocked; it stays 1 from the start of a stop until its
        /// disconnect task finishes, and starts bail out while it is 1.
        /// </summary>
        private int _stopInProgress;
        /// <summary>
        /// Raised by every stop. A start keeps the value it began with and, after each await, ends
        /// itself when it has changed, even if that stop has already finished.
        /// </summary>
        private int _sessionGeneration;
        /// <summary>
        /// Set when the hold hotkey is released before recording began, so the start path stops
        /// itself once connecting has begun.
        /// </summary>
        private volatile bool _hotkeyReleasedEarly;
        /// <summary>
        /// True from the start of StartListeningSession until it is ready or fails; it lets toggles
        /// and the pin hotkey treat a session that is still connecting as active.
        /// </summary>
        private volatile bool _sessionStarting;

        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            AppLogger.Info("App", "Startup — log at " + AppLogger.LogFilePath);

            // The named mutex is created already owned; if another process holds it,
            // isFirstInstance is false and this process only forwards its arguments and exits.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var isFirstInstance);
            if (!isFirstInstance)
            {
                string[] args = Environment.GetCommandLineArgs();
                if (args.Length > 1 && args[1].StartsWith("sysato://", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        using var pipeClient = new System.IO.Pipes.NamedPipeClientStream(
                            ".",
                            AuthService.PipeName,
                            System.IO.Pipes.PipeDirection.Out,
                            System.IO.Pipes.PipeOptions.CurrentUserOnly);
                        // Waits at most 3000 ms for the running instance's pipe server; any
                        // failure is swallowed so the second instance still exits quietly.
                        pipeClient.Connect(3000);
                        using (var writer = new System.IO.StreamWriter(pipeClient) { AutoFlush = true })
                        {
                            // Disposing the writer and the pipe ends the stream, and that lets the
                            // server's ReadToEndAsync return the whole URI.
                            writer.Write(args[1]);
                        }
                    }
                    catch { }
                }
                // The handle did not take ownership, so it is only disposed and nulled, and
                // Application_Exit skips releasing it.
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
                Shutdown(0);
                return;
            }

            // Every service is a singleton, so the event handlers wired below and the instances
            // stored in fields are the same objects the rest of the app resolves.
            try
            {
                // Initialize Dependency Injection
                _host = Host.CreateDefaultBuilder(e.Args)
                    .ConfigureServices((context, services) =>
                    {
                        services.AddSingleton<IAudioService, AudioService>();
                        services.AddSingleton<ITranscriptionService, AssemblyAITranscriptionService>();
                        services.AddSingleton<IInputService, NativeInputService>();
                        services.AddSingleton<IGlobalHotkeyService, GlobalHotkeyService>();
                        services.AddSingleton<IUpdateService, GitHubUpdateService>();
                        services.AddSingleton<IAuthService, AuthService>();
                        services.AddSingleton<ITokenService, SaaSTokenService>();
                        
                        // The MainWindow needs to be instantiated.
                        services.AddSingleton<MainWindow>();
                        // Transient, so each OpenSettings call gets a new SettingsWindow instance.
                        services.AddTransient<SettingsWindow>();
                    })
                    .Build();

                // The host must be started before ServiceProvider is published and services are
                // resolved.
                await _host.StartAsync();
                
                // Expose the services statically
                ServiceProvider = _host.Services;
                
                // Resolve services
                ResolveServices();

                // Initialize hidden UI parts
                InitializeTrayIcon();

                // Wire up events
                WireUpEvents();

                // Show main window and register hotkey
                var mainWindow = _host.Services.GetRequiredService<MainWindow>();
                // The main window is shown before the hotkey is registered because registration
                // needs its window handle.
                mainWindow.Show();

                var hwndHelper = new WindowInteropHelper(mainWindow);
                // Creates the Win32 handle if it does not exist yet, so Register always receives a
                // real HWND.
                hwndHelper.EnsureHandle();
                _hotkeyService?.Register(hwndHelper.Handle);
                StartProtocolPipeListener();
                // Fire-and-forget background check; it shows a balloon only when an update is
                // found, because showNoUpdateFeedback defaults to false.
                _ = CheckForUpdatesAsync();
            }
            catch (Exception ex)
            {
                // Any startup failure shows an error, stops the host within a 1-second timeout,
                // and shuts down with exit code -1.
                AppErrorHandler.ShowKnown(ex, "Erro na inicialização", "Não foi possível iniciar a SysaTo.");
                try
                {
                    if (_host != null)
                    {
                        await _host.StopAsync(TimeSpan.FromSeconds(1));
                        _host.Dispose();
                    }
                }
                catch
                {
                    // Best effort cleanup during failed startup.
                }

                Shutdown(-1);
            }
        }

        /// <summary>
        /// Requires _host to be built and started; each GetRequiredService throws if a registration
        /// is absent, so every field below ends up non-null.
        /// </summary>
        private void ResolveServices()
        {
            _audioService = _host!.Services.GetRequiredService<IAudioService>();
            _transcriptionService = _host.Services.GetRequiredService<ITranscriptionService>();
            _inputService = _host.Services.GetRequiredService<IInputService>();
            _hotkeyService = _host.Services.GetRequiredService<IGlobalHotkeyService>();
            _updateService = _host.Services.GetRequiredService<IUpdateService>();
            _authService = _host.Services.GetRequiredService<IAuthService>();
            _tokenService = _host.Services.GetRequiredService<ITokenService>();
        }

        /// <summary>
        /// Builds the tray icon and its context menu; it must run after ResolveServices because the
        /// account item reads _authService.
        /// </summary>
        private void InitializeTrayIcon()
        {
            _notifyIcon = new TaskbarIcon();
            
            // Set icon
            try
            {
                // Looks for the icon next to the executable and falls back to the generic
                // application icon if the file is absent or fails to load.
                var iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "favicon.ico");
                if (System.IO.File.Exists(iconPath))
                {
                    _notifyIcon.Icon = new System.Drawing.Icon(iconPath);
                }
                else
                {
                    _notifyIcon.Icon = System.Drawing.SystemIcons.Application; 
                }
            }
            catch
            {
                _notifyIcon.Icon = System.Drawing.SystemIcons.Application;
            }
            
            _notifyIcon.ToolTipText = "SysaTo";

            // Click (left) to toggle listening
            _notifyIcon.TrayLeftMouseUp += (s, e) => ToggleListening();

            // Context Menu (Right Click)
            var contextMenu = new ContextMenu();
            // FindResource throws if the style key cannot be found in the application resources.
            contextMenu.Style = (Style)FindResource("DarkContextMenuStyle");
            _trayContextMenu = contextMenu;
            
            var titleMenuItem = new MenuItem { 
                Header = "SysaTo", 
                IsEnabled = false, 
                Foreground = new SolidColorBrush(Color.FromRgb(255,255,255)), 
                FontWeight = FontWeights.Bold,
                Icon = new Image { 
                    Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://siteoforigin:,,,/Assets/favicon.ico")),
                    Width = 16,
                    Height = 16
                }
            };
            var settingsMenuItem = new MenuItem 
            { 
                Header = "Configurações",
                Icon = new System.Windows.Shapes.Path { 
                    Data = (System.Windows.Media.Geometry)FindResource("SettingsIcon"), 
                    Fill = System.Windows.Media.Brushes.LightGray, 
                    Stretch = Stretch.Uniform,
                    Width = 16,
                    Height = 16
                }
            };
            settingsMenuItem.Click += (s, e) => OpenSettings();
            
            var exitMenuItem = new MenuItem 
            { 
                Header = "Sair",
                Icon = new System.Windows.Shapes.Path { 
                    Data = (System.Windows.Media.Geometry)FindResource("ExitIcon"), 
                    Fill = System.Windows.Media.Brushes.LightGray, 
                    Stretch = Stretch.Uniform,
                    Width = 16,
                    Height = 16
                }
            };
            exitMenuItem.Click += (s, e) => ExitApplication();
            var versionMenuItem = new MenuItem
            {
                Header = $"Versão: v{GetCurrentAppVersionLabel()}",
                IsEnabled = false
            };
            _checkUpdatesMenuItem = new MenuItem
            {
                Header = "Verificar atualizações"
            };
            // A manual check passes showNoUpdateFeedback so the user also gets a balloon when
            // there is no update or when the check fails.
            _checkUpdatesMenuItem.Click += async (s, e) => await CheckForUpdatesAsync(showNoUpdateFeedback: true);
            
            contextMenu.Items.Add(titleMenuItem);
            contextMenu.Items.Add(new Separator { Style = (Style)FindResource("FullWidthSeparatorStyle") });
            contextMenu.Items.Add(versionMenuItem);
            contextMenu.Items.Add(new Separator { Style = (Style)FindResource("FullWidthSeparatorStyle") });

            // The header reflects the sign-in state at the moment the menu is built; either way a
            // click opens settings.
            var accountMenuItem = new MenuItem
            {
                Header = _authService?.IsAuthenticated == true
                    ? $"Conta ({_authService.UserEmail ?? "logado"})"
                    : "Fazer login",
                Icon = new System.Windows.Shapes.Path {
                    Data = Geometry.Parse("M12,4A4,4 0 0,1 16,8A4,4 0 0,1 12,12A4,4 0 0,1 8,8A4,4 0 0,1 12,4M12,14C16.42,14 20,15.79 20,18V20H4V18C4,15.79 7.58,14 12,14Z"),
                    Fill = Brushes.LightGray, Stretch = Stretch.Uniform, Width = 16, Height = 16
                }
            };
            accountMenuItem.Click += (s, e) => OpenSettings();
            contextMenu.Items.Add(accountMenuItem);

            contextMenu.Items.Add(settingsMenuItem);
            contextMenu.Items.Add(_checkUpdatesMenuItem);
            contextMenu.Items.Add(new Separator { Style = (Style)FindResource("FullWidthSeparatorStyle") });
            // Stays collapsed until CheckForUpdatesAsync finds an update and stores it in
            // _pendingUpdate.
            _updateMenuItem = new MenuItem
            {
                Header = "Atualização disponível!",
                Visibility = Visibility.Collapsed,
                Icon = new System.Windows.Shapes.Path {
                    Data = Geometry.Parse("M12,2A10,10 0 0,1 22,12A10,10 0 0,1 12,22A10,10 0 0,1 2,12A10,10 0 0,1 12,2M12,4A8,8 0 0,0 4,12A8,8 0 0,0 12,20A8,8 0 0,0 20,12A8,8 0 0,0 12,4M12,6L16,10H13V16H11V10H8L12,6Z"),
                    Fill = Brushes.LimeGreen, Stretch = Stretch.Uniform, Width = 16, Height = 16
                }
            };
            _updateMenuItem.Click += async (s, e) => await InstallPendingUpdateAsync();
            contextMenu.Items.Add(_updateMenuItem);
            contextMenu.Items.Add(new Separator { Style = (Style)FindResource("FullWidthSeparatorStyle") });
            contextMenu.Items.Add(exitMenuItem);

            _notifyIcon.ContextMenu = contextMenu;
        }

        /// <summary>
        /// Subscribes the session handlers; without this, hotkeys do nothing and recorded audio is
        /// never forwarded.
        /// </summary>
        private void WireUpEvents()
        {
            if (_audioService != null && _transcriptionService != null && _hotkeyService != null)
            {
                _audioService.AudioAvailable += OnAudioAvailable;
                _transcriptionService.TranscriptReceived += OnTranscriptReceived;
                _transcriptionService.InterimTranscriptReceived += OnInterimTranscriptReceived;
                _transcriptionService.ConnectionError += OnConnectionError;
                _hotkeyService.HotkeyPressed += OnHotkeyPressed;
                _hotkeyService.HotkeyReleased += OnHotkeyReleased;
                _hotkeyService.PinHotkeyPressed += OnPinHotkeyPressed;
            }
        }

        /// <summary>
        /// Hold-to-talk start: ignored while already recording, for example during a pinned
        /// session, and otherwise resets the mode flags so that release ends the session.
        /// </summary>
        private void OnHotkeyPressed(object? sender, EventArgs e)
        {
            if (_audioService?.IsRecording == true)
            {
                return;
            }

            _autoCloseOnInactivity = false;
            _isPinnedSession = false;
            _hotkeyReleasedEarly = false;
            StartListeningSession();
        }

        /// <summary>
        /// Release ends only a hold-to-talk session; pinned sessions ignore it.
        /// </summary>
        private void OnHotkeyReleased(object? sender, EventArgs e)
        {
            if (_isPinnedSession)
            {
                return;
            }

            // Release came before recording started: it is recorded as early, and
            // StartListeningSession stops itself right after it begins connecting.
            if (_audioService?.IsRecording != true)
            {
                _hotkeyReleasedEarly = true;
                return;
            }

            StopListeningSession();
        }

        /// <summary>
        /// Three outcomes: idle starts a pinned auto-closing session; an active hold-to-talk
        /// session is converted to pinned so releasing the key no longer stops it; an already
        /// pinned or still-starting session is stopped.
        /// </summary>
        private void OnPinHotkeyPressed(object? sender, EventArgs e)
        {
            if (_audioService?.IsRecording == true || _sessionStarting)
            {
                if (!_isPinnedSession && _audioService?.IsRecording == true)
                {
                    _autoCloseOnInactivity = true;
                    _isPinnedSession = true;
                    return;
                }

                _isPinnedSession = false;
                StopListeningSession();
                return;
            }

            _autoCloseOnInactivity = true;
            _isPinnedSession = true;
            StartListeningSession();
        }

        /// <summary>
        /// Tray click toggle: clicks during an overlay animation are ignored, and a start from here
        /// is pinned with auto-close off, so it runs until the next click or an overlay stop
        /// request.
        /// </summary>
        private void ToggleListening()
        {
            if (_overlayWindow?.IsTransitioning == true)
            {
                return;
            }

            if (_audioService?.IsRecording == true || _sessionStarting)
            {
                _isPinnedSession = false;
                StopListeningSession();
            }
            else
            {
                _autoCloseOnInactivity = false;
                _isPinnedSession = true;
                StartListeningSession();
            }
        }

        /// <summary>
        /// Clears _sessionStarting before showing both a tray balloon and a dialog, so later
        /// toggles see the session as inactive.
        /// </summary>
        private void ShowSessionError(string title, string message)
        {
            _sessionStarting = false;
            _notifyIcon?.ShowBalloonTip(title, message, BalloonIcon.Warning);
            AppErrorHandler.Show(title, message);
        }

        /// <summary>
        /// Async void with no awaiter: every failure is handled inside. Each await can let
        /// StopListeningSession run, so after each one the method checks _sessionGeneration and
        /// returns without cleanup, because the stop has already done it; only a lease minted after
        /// that stop is released here.
        /// </summary>
        private async void StartListeningSession()
        {
            if (!Dispatcher.CheckAccess())
            {
                // Re-posts itself to the UI thread at Send priority, because it touches the
                // overlay window and other UI objects.
                Dispatcher.BeginInvoke(new Action(StartListeningSession), System.Windows.Threading.DispatcherPriority.Send);
                return;
            }

            // A start is refused while a previous stop's disconnect task is still running.
            if (_stopInProgress == 1)
            {
                return;
            }

            // A transition is allowed only if it is the overlay's finishing animation; any other
            // animation in progress blocks the start.
            if (_overlayWindow?.IsTransitioning == true && _overlayWindow?.IsFinishing != true)
            {
                return;
            }

            _sessionStarting = true;
            var generation = _sessionGeneration;

            try
            {
                AppLogger.Info("Session", "StartListeningSession — begin");
                // Resets per-session state so text or audio from the previous session cannot leak
                // into this one.
                _isTranscriptionReady = false;
                  _accumulatedTranscript = string.Empty;
                  _currentInterim = string.Empty;
                ClearPendingAudio();

                // The model is fixed; the language is "multi" when the settings key is missing and
                // "pt-BR" when the key exists without a Language value.
                var model = "u3-rt-pro";
                var language = "multi";
                int autoCloseDelaySeconds = _currentAutoCloseDelaySeconds;

                try
                {
                    using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(VoiceSessionSettings.AppRegistryPath);
                    if (key != null)
                    {
                        model = "u3-rt-pro";
                        language = key.GetValue("Language") as string ?? "pt-BR";
                        // Only a DWORD registry value matches int; any other type keeps the
                        // current delay. Registry errors are swallowed and the defaults are kept.
                        if (key.GetValue(VoiceSessionSettings.AutoCloseDelayRegistryValueName) is int delay)
                        {
                            autoCloseDelaySeconds = VoiceSessionSettings.ClampAutoCloseDelaySeconds(delay);
                        }
                    }
                }
                catch { }

                _currentAutoCloseDelaySeconds = VoiceSessionSettings.ClampAutoCloseDelaySeconds(autoCloseDelaySeconds);

                AppLogger.Debug("Session", $"Auth check — IsAuthenticated={_authService!.IsAuthenticated}");
                if (_authService.IsAuthenticated == false)
                {
                    ShowSessionError(
                        "Login necessário", 
                        "Faça login nas configurações para usar a transcrição.\nClique com botão direito no ícone → Configurações.");
                    return;
                }

                // The overlay is created once and reused; later sessions only update its silence
                // delay.
                if (_overlayWindow == null)
                {
                    _overlayWindow = new OverlayWindow(_audioService!, _currentAutoCloseDelaySeconds);
                    _overlayWindow.RequestStop += OnOverlayRequestStop;
                }
                else
                {
                    _overlayWindow.SetAutoCloseSilenceSeconds(_currentAutoCloseDelaySeconds);
                }

                _overlayWindow.SetAutoCloseEnabled(_autoCloseOnInactivity);
                // The overlay and the microphone start before the network work, so speech during
                // token minting and connecting is queued in _pendingAudio because
                // _isTranscriptionReady is false.
                _overlayWindow.ShowAnimated();

                bool audioStarted = false;
                try
                {
                    _audioService!.StartRecording();
                    audioStarted = true;
                }
                catch
                {
                    // Driver may be in a bad state from the previous session — retry once.
                }

                // A single retry; if this second StartRecording throws, the general catch reports
                // it and stops the session.
                if (!audioStarted)
                {
                    _audioService!.StartRecording();
                }

                // Wait for the previous session's disconnect to finish before connecting again.
                if (_disconnectTask != null)
                {
                    try { await _disconnectTask; } catch { }
                    _disconnectTask = null;
                }

                if (generation != _sessionGeneration)
                {
                    _sessionStarting = false;
                    return;
                }

                AppLogger.Debug("Session", $"Calling GetAccessTokenAsync...");
                // The access token is needed to mint the speech token; a null result is classified
                // as a network problem or an expired sign-in from IsAuthenticated afterwards.
                var accessToken = await _authService.GetAccessTokenAsync();
                AppLogger.Debug("Session", $"GetAccessTokenAsync returned: {(accessToken != null ? "token OK" : "NULL")}, IsAuthenticated={_authService.IsAuthenticated}");

                if (generation != _sessionGeneration)
                {
                    _sessionStarting = false;
                    return;
                }

                if (accessToken == null)
                {
                    if (_authService.IsAuthenticated)
                    {
                        AppLogger.Warn("Session", "GetAccessTokenAsync returned null but IsAuthenticated=true — transient error");
                        ShowSessionError(
                            "Erro de conexão", 
                            "Não foi possível conectar ao servidor.\nVerifique sua internet e tente novamente.");
                    }
                    else
                    {
                        AppLogger.Warn("Session", "GetAccessTokenAsync returned null and IsAuthenticated=false — session expired");
                        ShowSessionError(
                            "Sessão expirada", 
                            "Sua sessão expirou. Faça login novamente nas Configurações.");
                    }
                    StopListeningSession();
                    return;
                }

                SttTokenResult sttResult;
                try
                {
                    sttResult = await _tokenService!.MintTokenAsync(accessToken);
                }
                catch (SttTokenException ex) when (ex.StatusCode == 402 && ex.ErrorCode == "free_limit_exceeded")
                {
                    AppLogger.Warn("Session", $"MintToken 402 free_limit_exceeded: {ex.Message}");
                    ShowSessionError(
                        "Limite gratuito atingido",
                        "Você usou seus 10 minutos gratuitos deste mês.\nAssine o plano Pro para transcrição ilimitada.");
                    StopListeningSession();
                    return;
                }
                catch (SttTokenException ex) when (ex.StatusCode == 402)
                {
                    AppLogger.Warn("Session", $"MintToken 402: {ex.Message}");
                    ShowSessionError(
                        "Assinatura necessária",
                        "Seu plano não permite transcrição no momento.\nAssine ou renove seu plano para continuar.");
                    StopListeningSession();
                    return;
                }
                catch (SttTokenException ex) when (ex.StatusCode == 409)
                {
                    AppLogger.Warn("Session", $"MintToken 409 conflict: {ex.Message}");
                    ShowSessionError(
                        "Conta em uso",
                        "Sua conta já está em uso em outro dispositivo.\n" +
                        "Aguarde o encerramento da outra sessão ou tente novamente em alguns minutos.");
                    StopListeningSession();
                    return;
                }
                catch (SttTokenException ex) when (ex.StatusCode == 429)
                {
                    AppLogger.Warn("Session", $"MintToken 429 rate limit: {ex.Message}");
                    ShowSessionError(
                        "Limite de requisições",
                        "Muitas tentativas. Aguarde um momento e tente novamente.");
                    StopListeningSession();
                    return;
                }

                if (generation != _sessionGeneration)
                {
                    _sessionStarting = false;
                    // The stop ran while minting and never saw this lease, so it is released here.
                    try { await _tokenService.ReleaseLeaseAsync(accessToken, sttResult.LeaseId); }
                    catch (Exception ex) { AppLogger.Error("Session", ex, "Lease release failed"); }
                    return;
                }
                // The lease id is stored at once so the stop's background task can release it
                // whatever happens next.
                _currentLeaseId = sttResult.LeaseId;

                AppLogger.Debug("Session", "Starting AssemblyAI connection...");
                // The task is stored before it is awaited so a concurrent stop can pick it up as
                // pendingConnect and wait for it before flushing and disconnecting.
                _connectTask = _transcriptionService!.ConnectAsync(sttResult.Token, model, language);
                var connectTask = _connectTask;
                // A hold hotkey released while the session was being set up ends it here; the
                // connect already started is handed over to the stop.
                if (_hotkeyReleasedEarly && !_isPinnedSession)
                {
                    _sessionStarting = false;
                    StopListeningSession();
                    return;
                }
                await connectTask;
                if (generation != _sessionGeneration)
                {
                    _sessionStarting = false;
                    return;
                }
                _connectTask = null;
                // The countdown starts even before any speech, so a silent pinned session still
                // closes.
                _sessionStarting = false;
                AppLogger.Info("Session", "Session fully ready — transcription active");
                ResetTranscriptInactivityTimer();

                // Sends the audio captured while connecting, oldest first; from then on
                // OnAudioAvailable sends chunks directly.
                await FlushPendingAudioAsync();
            }
            catch (OperationCanceledException)
            {
                AppLogger.Debug("Session", "StartListeningSession cancelled (OperationCanceledException)");
                _sessionStarting = false;
                // User cancelled — silently abort without error UI
                StopListeningSession();
            }
            catch (Exception ex)
            {
                _sessionStarting = false;
                AppLogger.Error("Session", ex, "StartListeningSession unhandled exception");
                AppErrorHandler.ShowKnown(ex, "Falha na captura/transcrição", "Não foi possível iniciar a captura e a transcrição de voz.");
                StopListeningSession();
            }
        }

        /// <summary>
        /// Before the connection is ready, chunks are queued up to MaxPendingAudioChunks with the
        /// oldest dropped; after that they go straight to the service. The check and the send are
        /// made under the lock that the flush sets readiness under, so no chunk overtakes a queued
        /// one.
        /// </summary>
        private void OnAudioAvailable(object? sender, byte[] buffer)
        {
            lock (_pendingAudioLock)
            {
                if (_isTranscriptionReady == false)
                {
                    _pendingAudio.Enqueue(buffer);
                    while (_pendingAudio.Count > MaxPendingAudioChunks)
                    {
                        _pendingAudio.Dequeue();
                    }
                    return;
                }

                _transcriptionService!.SendAudioAsync(buffer);
            }
        }

        /// <summary>
        /// A final segment is appended with one space and replaces the interim; for example
        /// accumulated "hello" plus final " world " gives "hello world". Each final also restarts
        /// the silence countdown.
        /// </summary>
        private void OnTranscriptReceived(object? sender, string transcript)
        {
            if (string.IsNullOrWhiteSpace(transcript))
                return;

            ResetTranscriptInactivityTimer();

            string preview;
            lock (_transcriptLock)
            {
                if (_accumulatedTranscript.Length > 0)
                {
                    _accumulatedTranscript += " ";
                }

                _accumulatedTranscript += transcript.Trim();
                _currentInterim = string.Empty;
                preview = _accumulatedTranscript;
            }

            _overlayWindow?.UpdateTranscriptPreview(preview);
        }

        /// <summary>
        /// The preview is the finalized text plus the latest interim; for example accumulated
        /// "hello world" and interim "how are" show "hello world how are". The interim is not
        /// stored permanently.
        /// </summary>
        private void OnInterimTranscriptReceived(object? sender, string transcript)
        {
            if (string.IsNullOrWhiteSpace(transcript)) return;
            ResetTranscriptInactivityTimer();

            string preview;
            lock (_transcriptLock)
            {
                _currentInterim = transcript.Trim();
                preview = _accumulatedTranscript.Length > 0
                    ? _accumulatedTranscript + " " + _currentInterim
                    : _currentInterim;
            }

            _overlayWindow?.UpdateTranscriptPreview(preview);
        }

        /// <summary>
        /// Read-only copy of both parts, taken under the lock so the pair is consistent.
        /// </summary>
        private (string FinalizedText, string InterimText) SnapshotTranscriptState()
        {
            lock (_transcriptLock)
            {
                return (_accumulatedTranscript.Trim(), (_currentInterim ?? string.Empty).Trim());
            }
        }

        /// <summary>
        /// Returns finalized and interim text joined by one space, or whichever is non-empty, and
        /// empties both so the same text cannot be returned twice.
        /// </summary>
        private string SnapshotAndClearTranscriptState()
        {
            lock (_transcriptLock)
            {
                var combined = _accumulatedTranscript.Trim();
                var interim = (_currentInterim ?? string.Empty).Trim();

                _accumulatedTranscript = string.Empty;
                _currentInterim = string.Empty;

                if (string.IsNullOrEmpty(combined))
                {
                    return interim;
                }

                if (string.IsNullOrEmpty(interim))
                {
                    return combined;
                }

                return combined + " " + interim;
            }
        }

        /// <summary>
        /// Same joining rule as SnapshotAndClearTranscriptState, but for values the caller already
        /// holds.
        /// </summary>
        private static string BuildCombinedText(string finalized, string interim)
        {
            if (string.IsNullOrEmpty(finalized)) return interim;
            if (string.IsNullOrEmpty(interim)) return finalized;
            return finalized + " " + interim;
        }

        /// <summary>
        /// Returns the part of <paramref name="candidate"/> that has not been pasted yet,
        /// using the longest overlap of whole words between the end of
        /// <paramref name="alreadyPasted"/> and the start of <paramref name="candidate"/>, and
        /// falls back to the full candidate if nothing overlaps.
        /// </summary>
        private static string ComputeIncrementalSuffix(string alreadyPasted, string candidate)
        {
            // Example: already "ok so", candidate "so then"; overlaps 5, 4 and 3 fail, overlap 2
            // ("so") matches, and "then" is returned. An already "hello world" with candidate "do
            // it" has no whole-word overlap (the shared "d" is only part of a word), so the whole
            // candidate is returned.
            string trimmedPasted = alreadyPasted.Trim();
            string trimmedCandidate = candidate.Trim();
            if (string.IsNullOrEmpty(trimmedCandidate)) return string.Empty;
            if (string.IsNullOrEmpty(trimmedPasted)) return trimmedCandidate;

            int maxOverlap = Math.Min(trimmedPasted.Length, trimmedCandidate.Length);
            for (int overlap = maxOverlap; overlap > 0; overlap--)
            {
                string alreadyTail = trimmedPasted.Substring(trimmedPasted.Length - overlap);
                string candidatePrefix = trimmedCandidate.Substring(0, overlap);
                if (string.Equals(alreadyTail, candidatePrefix, StringComparison.Ordinal)
                    && (overlap == trimmedPasted.Length || char.IsWhiteSpace(trimmedPasted[^(overlap + 1)]))
                    && (overlap == trimmedCandidate.Length || char.IsWhiteSpace(trimmedCandidate[overlap])))
                {
                    return trimmedCandidate.Substring(overlap).TrimStart();
                }
            }

            return trimmedCandidate;
        }

        /// <summary>
        /// Resolves a new transient window on every call, so repeated clicks can open several
        /// settings windows.
        /// </summary>
        private void OpenSettings()
        {
            var settingsWindow = _host!.Services.GetRequiredService<SettingsWindow>();
            settingsWindow.Show();
        }

        /// <summary>
        /// May be raised off the UI thread, so the stop and the dialog are queued on the
        /// dispatcher.
        /// </summary>
        private void OnConnectionError(object? sender, string errorMessage)
        {
            AppLogger.Error("Session", "WebSocket connection error: " + errorMessage);
            Dispatcher.BeginInvoke(() =>
            {
                StopListeningSession();
                AppErrorHandler.ShowKnown(
                    new Exception(errorMessage),
                    "Erro de conexão",
                    "A conexão com o serviço de transcrição foi encerrada: " + errorMessage);
            });
        }

        /// <summary>
        /// Idempotent: only the first caller proceeds until the background task resets
        /// _stopInProgress. Text finalized so far is pasted at once; interim text and late finals
        /// are pasted afterwards, minus any overlap with what was already typed.
        /// </summary>
        private void StopListeningSession()
        {
            if (Interlocked.Exchange(ref _stopInProgress, 1) == 1)
            {
                AppLogger.Debug("Session", "StopListeningSession skipped — already stopping");
                return;
            }
            AppLogger.Info("Session", "StopListeningSession — begin");
            _sessionGeneration++;
            _sessionStarting = false;
            _isTranscriptionReady = false;
            CancelTranscriptInactivityTimer();

            // Stop local microphone synchronously with the waveform so the overlay
            // animation matches the actual duration of user speech.
            _audioService?.StopRecording();

            List<byte[]> pendingChunks;
            lock (_pendingAudioLock)
            {
                // Takes the chunks captured before the connection became ready; they are sent in
                // the background task before disconnecting.
                pendingChunks = new List<byte[]>(_pendingAudio);
                _pendingAudio.Clear();
            }

            var pendingConnect = _connectTask;
            _connectTask = null;

            var (finalizedText, currentInterim) = SnapshotTranscriptState();
            var textToPasteNow = finalizedText;
            // Pending work means more text may still arrive, so the overlay shows a spinner
            // instead of hiding.
            var hasPendingWork = !string.IsNullOrEmpty(currentInterim)
                              || pendingChunks.Count > 0
                              || pendingConnect != null;

            // Clearing the state before pasting means anything SnapshotAndClearTranscriptState
            // returns later holds only finals that arrived after this point.
            Action finalizeUi = () =>
            {
                // Clear the transcript state so the finalized text is not pasted twice.
                SnapshotAndClearTranscriptState();
                _overlayWindow?.ClearTranscriptPreview();

                if (!string.IsNullOrWhiteSpace(textToPasteNow))
                {
                    // A trailing space is added so the next dictation does not run into this text.
                    _inputService!.SimulateTextEntry(textToPasteNow + " ");
                }

                if (hasPendingWork)
                {
                    _overlayWindow?.CollapseToSpinner();
                }
                else
                {
                    _overlayWindow?.StopSpinnerAndHide();
                }
            };

            // Invoke is synchronous, so the first paste is done before the background task starts.
            Dispatcher.Invoke(finalizeUi);

            _disconnectTask = Task.Run(async () =>
            {
                try
                {
                    // A connect still running is awaited so the buffered audio is sent on an open
                    // connection; its failure is ignored.
                    if (pendingConnect != null)
                    {
                        try { await pendingConnect; } catch { }
                    }

                    // Flush buffered audio chunks before disconnecting.
                    if (pendingChunks.Count > 0 && _transcriptionService != null)
                    {
                        foreach (var chunk in pendingChunks)
                        {
                            // The first failed send ends the flush, and the remaining chunks are
                            // dropped.
                            try { await _transcriptionService.SendAudioAsync(chunk); }
                            catch { break; }
                        }
                    }

                    try
                    {
                        await (_transcriptionService?.DisconnectAsync() ?? Task.CompletedTask);
                    }
                    catch { }

                    // The lease is released with a fresh access token; _currentLeaseId is cleared
                    // in finally, so a failed release is logged and not retried.
                    if (_currentLeaseId != null && _authService != null && _tokenService != null)
                    {
                        try
                        {
                            var accessToken = await _authService.GetAccessTokenAsync();
                            if (accessToken != null)
                            {
                                await _tokenService.ReleaseLeaseAsync(accessToken, _currentLeaseId);
                                AppLogger.Debug("Session", "Lease released successfully");
                            }
                            else
                            {
                                AppLogger.Warn("Session", "Could not release lease — no access token");
                            }
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Error("Session", ex, "Lease release failed");
                        }
                        finally
                        {
                            _currentLeaseId = null;
                        }
                    }

                    await Dispatcher.InvokeAsync(() =>
                    {
                        // finalText holds only finals that arrived after the first paste. If none
                        // arrived but an interim existed, the snapshot is rebuilt: "hello world"
                        // and interim "how are" give "hello world how are", and the suffix step
                        // pastes "how are".
                        var finalText = SnapshotAndClearTranscriptState();

                        if (string.IsNullOrWhiteSpace(finalText) && !string.IsNullOrWhiteSpace(currentInterim))
                        {
                            finalText = BuildCombinedText(finalizedText, currentInterim);
                        }

                        var textToPaste = ComputeIncrementalSuffix(textToPasteNow, finalText);

                        if (!string.IsNullOrWhiteSpace(textToPaste))
                        {
                            _inputService!.SimulateTextEntry(textToPaste + " ");
                        }

                        if (hasPendingWork)
                        {
                            _overlayWindow?.StopSpinnerAndHide();
                        }
                    });
                }
                finally
                {
                    AppLogger.Info("Session", "StopListeningSession — disconnect task done");
                    // Resetting the flag in finally lets the next start proceed even when this
                    // task throws.
                    Interlocked.Exchange(ref _stopInProgress, 0);
                }
            });
        }

        /// <summary>
        /// The overlay's stop request follows the same path as the hotkey and the tray click.
        /// </summary>
        private void OnOverlayRequestStop()
        {
            StopListeningSession();
        }

        private void DisposeOverlayWindow()
        {
            // Unsubscribes before closing so the closed window can no longer trigger a stop; runs
            // on the UI thread directly or is queued there.
            Action cleanup = () =>
            {
                if (_overlayWindow == null)
                {
                    return;
                }

                _overlayWindow.RequestStop -= OnOverlayRequestStop;
                _overlayWindow.Hide();
                _overlayWindow.Close();
                _overlayWindow = null;
            };

            if (Dispatcher.CheckAccess())
            {
                cleanup();
                return;
            }

            Dispatcher.BeginInvoke(cleanup);
        }

        /// <summary>
        /// Guarded by _isExiting, which also ends the pipe listener loop; the actual teardown is
        /// deferred to ApplicationIdle so the open context menu closes first.
        /// </summary>
        private void ExitApplication()
        {
            if (_isExiting)
            {
                return;
            }

            _isExiting = true;

            if (_trayContextMenu != null)
            {
                _trayContextMenu.IsOpen = false;
            }

            Dispatcher.BeginInvoke(FinalizeExit, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        private void FinalizeExit()
        {
            // Detach the context menu to avoid rendering issues
            if (_notifyIcon != null)
            {
                // The menu is detached before the icon is disposed, then the overlay is closed and
                // the process exits with code 0.
                _notifyIcon.ContextMenu = null;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }

            DisposeOverlayWindow();
            Environment.Exit(0);
        }

        /// <summary>
        /// Every call cancels the previous countdown, so the stop fires only after a full delay
        /// with no transcript events; with 6 s and last speech at 10 s, the stop comes at about 16
        /// s. It does nothing more when auto-close is off.
        /// </summary>
        private void ResetTranscriptInactivityTimer()
        {
            CancelTranscriptInactivityTimer();

            if (!_autoCloseOnInactivity)
            {
                return;
            }

            _transcriptInactivityCts = new CancellationTokenSource();
            var token = _transcriptInactivityCts.Token;

            _ = Task.Run(async () =>
            {
                try
                {
                    // The delay reads _currentAutoCloseDelaySeconds when the task runs, and the
                    // stop happens only if still recording, so an already stopped session is left
                    // alone.
                    await Task.Delay(TimeSpan.FromSeconds(_currentAutoCloseDelaySeconds), token);
                    if (!token.IsCancellationRequested)
                    {
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (_audioService?.IsRecording == true)
                            {
                                StopListeningSession();
                            }
                        });
                    }
                }
                catch (OperationCanceledException)
                {
                    // Usuário falou de novo antes do tempo, tudo ok.
                }
            }, token);
        }

        /// <summary>
        /// Cancelling makes the pending Task.Delay throw OperationCanceledException, which the
        /// timer task catches; a task that has not started yet never runs.
        /// </summary>
        private void CancelTranscriptInactivityTimer()
        {
            if (_transcriptInactivityCts == null)
            {
                return;
            }

            _transcriptInactivityCts.Cancel();
            _transcriptInactivityCts.Dispose();
            _transcriptInactivityCts = null;
        }

        /// <summary>
        /// Accepts one client at a time with the current user only; each connection delivers a
        /// single URI that is read to the end and passed to the auth service. Errors retry after
        /// 100 ms until exit.
        /// </summary>
        private void StartProtocolPipeListener()
        {
            _ = Task.Run(async () =>
            {
                while (!_isExiting)
                {
                    try
                    {
                        using var pipeServer = new System.IO.Pipes.NamedPipeServerStream(
                            AuthService.PipeName,
                            System.IO.Pipes.PipeDirection.In,
                            1,
                            System.IO.Pipes.PipeTransmissionMode.Byte,
                            System.IO.Pipes.PipeOptions.CurrentUserOnly);
                        
                        // Waits without a timeout; a new server instance is created for each
                        // connection because the using disposes it after every read.
                        await pipeServer.WaitForConnectionAsync();
                        using (var reader = new System.IO.StreamReader(pipeServer))
                        {
                            var uri = await reader.ReadToEndAsync();
                            if (!string.IsNullOrEmpty(uri))
                            {
                                _authService?.HandleProtocolUri(uri);
                            }
                        }
                    }
                    catch
                    {
                        if (_isExiting) break;
                        await Task.Delay(100);
                    }
                }
            });
        }

        /// <summary>
        /// Stops capture, connection, hotkeys and the tray icon, then releases the mutex, which
        /// must happen on the owning thread that created it during startup, and stops the host
        /// within one second.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            DisposeOverlayWindow();

            _isTranscriptionReady = false;
            ClearPendingAudio();
            CancelTranscriptInactivityTimer();
            _audioService?.StopRecording();
            _transcriptionService?.DisconnectAsync();
            
            ((IDisposable?)_hotkeyService)?.Dispose();
            _notifyIcon?.Dispose();
            
            if (_singleInstanceMutex != null)
            {
                _singleInstanceMutex.ReleaseMutex();
                _singleInstanceMutex.Dispose();
                _singleInstanceMutex = null;
            }

            if (_host != null)
            {
                using(_host)
                {
                    _host.StopAsync(TimeSpan.FromSeconds(1)).GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// Copies under the lock and sends outside it, because C# does not allow await inside a
        /// lock block.
        /// </summary>
        private async Task FlushPendingAudioAsync()
        {
            List<byte[]> pendingChunks;
            List<Task> sends;

            lock (_pendingAudioLock)
            {
                pendingChunks = new List<byte[]>(_pendingAudio);
                _pendingAudio.Clear();
                // The queued chunks are handed to the service, oldest first, in the same lock that
                // marks the session ready, so the service sends them before any later chunk.
                _isTranscriptionReady = true;
                sends = pendingChunks.ConvertAll(_transcriptionService!.SendAudioAsync);
            }

            await Task.WhenAll(sends);
        }

        private void ClearPendingAudio()
        {
            lock (_pendingAudioLock)
            {
                _pendingAudio.Clear();
            }
        }

        /// <summary>
        /// "1.4.2+abc" becomes "1.4.2"; without an informational version, Version 1.2 with Build -1
        /// gives "1.2.0" through Math.Max, and with no version at all the label reads
        /// "desconhecida".
        /// </summary>
        private static string GetCurrentAppVersionLabel()
        {
            var informationalVersion = System.Reflection.Assembly.GetEntryAssembly()?
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
                .InformationalVersion;

            if (!string.IsNullOrWhiteSpace(informationalVersion))
            {
                var plusIndex = informationalVersion.IndexOf('+');
                return plusIndex > 0 ? informationalVersion[..plusIndex] : informationalVersion;
            }

            var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
            if (version == null)
            {
                return "desconhecida";
            }

            return $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
        }

        /// <summary>
        /// Disables the item while downloading and waits 1500 ms after the balloon before exiting;
        /// on failure the item is re-enabled with its update label.
        /// </summary>
        private async Task InstallPendingUpdateAsync()
        {
            if (_pendingUpdate == null || _updateMenuItem == null)
            {
                return;
            }

            try
            {
                _updateMenuItem.IsEnabled = false;
                _updateMenuItem.Header = "Baixando atualização...";
                await _updateService!.DownloadAndInstallAsync(_pendingUpdate);

                _notifyIcon?.ShowBalloonTip(
                    "Atualizando...",
                    "O app será reiniciado automaticamente em instantes.",
                    BalloonIcon.Info);

                await Task.Delay(1500);
                ExitApplication();
            }
            catch (Exception ex)
            {
                _updateMenuItem.IsEnabled = true;
                _updateMenuItem.Header = $"Atualizar para v{_pendingUpdate?.Version}";
                AppErrorHandler.ShowKnown(ex, "Erro na atualização", "Não foi possível baixar a atualização.");
            }
        }

        /// <summary>
        /// The flag drops overlapping checks; menu changes go through the dispatcher. Balloons for
        /// "no update" and "failed" appear only on manual checks, while a found update always shows
        /// one.
        /// </summary>
        private async Task CheckForUpdatesAsync(bool showNoUpdateFeedback = false)
        {
            if (_isCheckingForUpdates)
            {
                return;
            }

            _isCheckingForUpdates = true;
            try
            {
                bool checkFailed = false;
                try
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (_checkUpdatesMenuItem != null)
                        {
                            _checkUpdatesMenuItem.IsEnabled = false;
                            _checkUpdatesMenuItem.Header = "Verificando atualizações...";
                        }
                    });

                    // A null result means no newer version; the update item is hidden again and
                    // any stored update is dropped.
                    var update = await _updateService!.CheckForUpdateAsync();

                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (update == null)
                        {
                            _pendingUpdate = null;
                            if (_updateMenuItem != null)
                            {
                                _updateMenuItem.Visibility = Visibility.Collapsed;
                            }

                            if (showNoUpdateFeedback)
                            {
                                _notifyIcon?.ShowBalloonTip(
                                    "Sem atualização",
                                    $"Você já está na versão v{GetCurrentAppVersionLabel()}.",
                                    BalloonIcon.Info);
                            }

                            return;
                        }

                        _pendingUpdate = update;

                        if (_updateMenuItem != null)
                        {
                            _updateMenuItem.IsEnabled = true;
                            _updateMenuItem.Header = $"Atualizar para v{update.Version}";
                            _updateMenuItem.Visibility = Visibility.Visible;
                        }

                        _notifyIcon?.ShowBalloonTip(
                            "Atualização disponível",
                            $"RenviNo Voice v{update.Version} está disponível. Clique com botão direito no ícone para atualizar.",
                            BalloonIcon.Info);
                    });
                }
                catch
                {
                    // Any failure, in the service call or in the UI updates, is only remembered
                    // here and reported below if the check was manual.
                    checkFailed = true;
                }

                if (checkFailed && showNoUpdateFeedback)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        _notifyIcon?.ShowBalloonTip(
                            "Erro ao verificar atualização",
                            "Não foi possível verificar atualizações agora.",
                            BalloonIcon.Warning);
                    });
                }
            }
            finally
            {
                // Runs whether the check succeeded or failed, so the menu item is always
                // re-enabled and relabelled.
                _isCheckingForUpdates = false;
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_checkUpdatesMenuItem != null)
                    {
                        _checkUpdatesMenuItem.IsEnabled = true;
                        _checkUpdatesMenuItem.Header = "Verificar atualizações";
                    }
                });
            }
        }
    }
}
