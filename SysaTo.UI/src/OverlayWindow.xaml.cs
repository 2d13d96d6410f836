/*
 * A borderless, always-on-top pill sits centred above the bottom of the work area, grows wider
 * while dictating, and shrinks back without ever taking activation. Audio buffers are reduced to a
 * decibel level and compared against an adaptive noise floor. Each detected speech burst extends a
 * short "speech active" deadline, which a ~30 FPS timer reads to pulse four bars. Each burst also
 * restarts a silence timer that raises RequestStop when auto-close is on. Open and close
 * animations share a 220 ms transition lock, and a hide requested inside the lock is stored and
 * replayed when it ends. Finishing runs CollapseToSpinner and then StopSpinnerAndHide, and a later
 * ShowAnimated cancels any spinner still running.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Input;
using SysaTo.Core.Interfaces;

namespace SysaTo.UI
{
    public partial class OverlayWindow : Window
    {
        private readonly IAudioService _audioService;
        private const double CollapsedWidth = 54;
        private const double MaxExpandedWidth = 250;
        /// <summary>
        /// Target width for the open animation, recomputed by UpdatePosition from the current work
        /// area, so it can be smaller than MaxExpandedWidth on a narrow screen.
        /// </summary>
        private double _expandedWidth = MaxExpandedWidth;
        private readonly DispatcherTimer _silenceTimer;
        private readonly DispatcherTimer _visualTimer;
        private readonly DispatcherTimer _transitionTimer;
        /// <summary>
        /// Set while the close animation runs, so transcript updates and the open-completion
        /// handler leave the content hidden.
        /// </summary>
        private bool _isClosingAnimation;
        private bool _isOpenAnimated;
        /// <summary>
        /// Records a HideAnimated call made during the transition lock; the transition timer tick
        /// replays it.
        /// </summary>
        private bool _pendingHideRequested;
        private bool _autoCloseEnabled;
        private bool _isFinishing;
        /// <summary>
        /// Holds the running spin so ShowAnimated and StopSpinnerAndHide can stop it and reset the
        /// angle to 0.
        /// </summary>
        private Storyboard? _spinStoryboard;

        private static readonly TimeSpan OpenExpandDuration = TimeSpan.FromMilliseconds(170);
        private static readonly TimeSpan CloseCollapseDuration = TimeSpan.FromMilliseconds(140);
        /// <summary>
        /// Longer than both the 170 ms open and 140 ms close animations, so a new show or hide
        /// cannot start mid-animation.
        /// </summary>
        private static readonly TimeSpan TransitionLockDuration = TimeSpan.FromMilliseconds(220);

        /// <summary>
        /// Raised both by a click on the pill and by the silence timer expiring; the window itself
        /// never hides in response.
        /// </summary>
        public event Action? RequestStop;

        public bool IsTransitioning { get; private set; }

        public bool IsFinishing => _isFinishing;

        /// <summary>
        /// Reference times for each bar's cosine cycle; all are set to the same instant, and the
        /// differing BarDurations make the bars drift apart.
        /// </summary>
        private readonly DateTime[] _barStartTimes = new DateTime[4];
        /// <summary>
        /// Speech counts as active until this UTC time; MinValue means no speech has been heard
        /// yet.
        /// </summary>
        private DateTime _speechActiveUntilUtc = DateTime.MinValue;
        private double _noiseFloorDb = -56.0;
        /// <summary>
        /// Win32 values for the extended-style index, the no-activate extended style, the
        /// SetWindowPos flags and the topmost insert-after handle.
        /// </summary>
        private const int GwlExStyle = -20;
        private const int WsExNoActivate = 0x08000000;
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoActivate = 0x0010;
        private const uint SwpNoOwnerZOrder = 0x0200;
        private static readonly IntPtr HwndTopmost = new(-1);
        private static readonly double[] BarDurations = { 0.8, 1.1, 0.9, 1.2 };

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW", SetLastError = true)]
        private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// The delay goes through SetAutoCloseSilenceSeconds, so it is sanitised the same way as
        /// later changes.
        /// </summary>
        public OverlayWindow(IAudioService audioService, int autoCloseSilenceSeconds = VoiceSessionSettings.DefaultAutoCloseDelaySeconds)
        {
            InitializeComponent();
            _audioService = audioService;
            // SourceInitialized is the first point where the native handle exists, so the
            // no-activate style is applied there, before the window is ever shown.
            SourceInitialized += (_, _) => ApplyNoActivateStyle();
            Loaded += OverlayWindow_Loaded;
            SizeChanged += OverlayWindow_SizeChanged;
            // Re-asserts topmost each time the window becomes visible, because another topmost
            // window may have been raised above it while it was hidden.
            IsVisibleChanged += (_, _) =>
            {
                if (IsVisible)
                {
                    EnforceTopMostNoActivate();
                }
            };
            // Unsubscribed in OnClosed; until then the service keeps this window reachable through
            // the handler.
            _audioService.AudioAvailable += OnAudioAvailable;

            _silenceTimer = new DispatcherTimer();
            // Must run after the timer is created, because it writes the timer's Interval.
            SetAutoCloseSilenceSeconds(autoCloseSilenceSeconds);
            // One-shot: stops itself before raising RequestStop, so a single silent stretch
            // requests only one stop.
            _silenceTimer.Tick += (s, e) =>
            {
                _silenceTimer.Stop();
                RequestStop?.Invoke();
            };

            for (int i = 0; i < _barStartTimes.Length; i++)
            {
                _barStartTimes[i] = DateTime.UtcNow;
            }

            _visualTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(33) // ~30 FPS
            };
            _visualTimer.Tick += (_, _) => UpdateVisualizerFrame();
            // Runs from construction onwards; CollapseToSpinner and StopSpinnerAndHide stop it,
            // and ShowAnimated starts it again.
            _visualTimer.Start();

            _transitionTimer = new DispatcherTimer();
            // Ends the transition lock and replays a hide that was deferred during it.
            _transitionTimer.Tick += (_, _) =>
            {
                _transitionTimer.Stop();
                IsTransitioning = false;

                if (_pendingHideRequested)
                {
                    _pendingHideRequested = false;
                    HideAnimated();
                }
            };
        }

        public void SetAutoCloseSilenceSeconds(int seconds)
        {
            var sanitized = VoiceSessionSettings.ClampAutoCloseDelaySeconds(seconds);
            _silenceTimer.Interval = TimeSpan.FromSeconds(sanitized);
        }

        /// <summary>
        /// Stop followed by Start restarts the full interval, so enabling auto-close begins a fresh
        /// silence countdown instead of continuing an old one.
        /// </summary>
        public void SetAutoCloseEnabled(bool enabled)
        {
            _autoCloseEnabled = enabled;
            if (enabled)
            {
                _silenceTimer.Stop();
                _silenceTimer.Start();
            }
            else
            {
                _silenceTimer.Stop();
            }
        }

        private void OverlayWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UpdatePosition();
            EnforceTopMostNoActivate();
        }

        private void OverlayWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePosition();
            EnforceTopMostNoActivate();
        }

        /// <summary>
        /// Does nothing while locked or already open and visible, so repeated calls during
        /// dictation do not restart the animation.
        /// </summary>
        public void ShowAnimated()
        {
            if (IsTransitioning || (_isOpenAnimated && IsVisible))
            {
                return;
            }

            // A show that arrives while the spinner runs cancels finishing and returns the logo to
            // upright before expanding.
            if (_isFinishing)
            {
                _isFinishing = false;
                _spinStoryboard?.Stop();
                _spinStoryboard = null;
                LogoRotation.Angle = 0;
            }

            // Resetear subtítulo al iniciar
            TranscriptText.Text = "";
            TranscriptBubble.Visibility = Visibility.Collapsed;
            TranscriptBubble.Opacity = 0;

            // Starts the lock and clears any hide left from before, so this open cannot be cut
            // short by a stale request.
            IsTransitioning = true;
            _pendingHideRequested = false;
            _transitionTimer.Stop();
            _transitionTimer.Interval = TransitionLockDuration;
            _transitionTimer.Start();
            _isClosingAnimation = false;
            _isOpenAnimated = true;

            // Estado inicial compacto
            Width = CollapsedWidth;
            Opacity = 1;
            IslandShadow.Opacity = 0.2;
            ExpandedContent.Opacity = 0;
            LogoImage.Margin = new Thickness(12, 0, 0, 0);
            IslandBorder.CornerRadius = new CornerRadius(27);

            if (!_visualTimer.IsEnabled)
            {
                _visualTimer.Start();
            }

            // Also refreshes _expandedWidth, which the width animation below uses as its target.
            UpdatePosition();

            if (!IsVisible)
            {
                Show();
            }

            EnforceTopMostNoActivate();

            // Animar solo ancho/logo (sin separador) en una unica pasada.
            var widthAnimation = new DoubleAnimation
            {
                From = CollapsedWidth,
                To = _expandedWidth,
                BeginTime = TimeSpan.Zero,
                Duration = OpenExpandDuration,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // If a hide started before the expansion finished, the content stays transparent
            // instead of flashing back in.
            widthAnimation.Completed += (_, _) =>
            {
                if (_isOpenAnimated && !_isClosingAnimation && IsVisible)
                {
                    ExpandedContent.Opacity = 1;
                }
            };

            BeginAnimation(WidthProperty, widthAnimation);

            LogoImage.BeginAnimation(MarginProperty, new ThicknessAnimation
            {
                From = new Thickness(12, 0, 0, 0),
                To = new Thickness(20, 0, 0, 0),
                BeginTime = TimeSpan.Zero,
                Duration = OpenExpandDuration,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        }

        /// <summary>
        /// Ignored when already hidden or already closing; during the lock the request is only
        /// recorded.
        /// </summary>
        public void HideAnimated()
        {
            if (!IsVisible || _isClosingAnimation)
            {
                return;
            }

            if (IsTransitioning)
            {
                _pendingHideRequested = true;
                return;
            }

            IsTransitioning = true;
            _transitionTimer.Stop();
            _transitionTimer.Interval = TransitionLockDuration;
            _transitionTimer.Start();

            _isClosingAnimation = true;
            _isOpenAnimated = false;
            ExpandedContent.Opacity = 0;

            // Starts from the current Width, which may still be part-way through an open
            // animation.
            var widthAnimation = new DoubleAnimation
            {
                From = Width,
                To = CollapsedWidth,
                BeginTime = TimeSpan.Zero,
                Duration = CloseCollapseDuration,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            // Hides first and then resets size, opacity and every flag, so the next ShowAnimated
            // starts from the compact state.
            widthAnimation.Completed += (_, _) =>
            {
                Hide();
                Width = CollapsedWidth;
                Opacity = 1;
                IslandShadow.Opacity = 0.2;
                ExpandedContent.Opacity = 0;
                _isClosingAnimation = false;
                IsTransitioning = false;
                _pendingHideRequested = false;
                _transitionTimer.Stop();
            };

            BeginAnimation(WidthProperty, widthAnimation);

            LogoImage.BeginAnimation(MarginProperty, new ThicknessAnimation
            {
                From = new Thickness(20, 0, 0, 0),
                To = new Thickness(12, 0, 0, 0),
                BeginTime = TimeSpan.Zero,
                Duration = CloseCollapseDuration,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            });
        }

        private void OverlayInteraction_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Marks the click handled so it does not bubble further; stopping is left to
            // RequestStop's subscribers.
            e.Handled = true;
            RequestStop?.Invoke();
        }

        /// <summary>
        /// Uses synchronous Invoke when called off the UI thread, so callers return only after the
        /// finishing state is set.
        /// </summary>
        public void CollapseToSpinner()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(CollapseToSpinner);
                return;
            }

            // Repeated calls keep the spin already running instead of stacking a second
            // storyboard.
            if (_isFinishing)
            {
                return; // Ya estamos en modo spinner
            }

            _isFinishing = true;
            // The pill is no longer open, so a later ShowAnimated expands it again.
            _isOpenAnimated = false;

            // Ocultar subtítulo y contenido expandido
            TranscriptBubble.Visibility = Visibility.Collapsed;
            TranscriptBubble.Opacity = 0;
            ExpandedContent.Opacity = 0;

            // Detener timers
            _silenceTimer.Stop();
            _visualTimer.Stop();

            // Animar solo ancho/logo
            var widthAnimation = new DoubleAnimation
            {
                To = CollapsedWidth,
                Duration = CloseCollapseDuration,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            // The animation has no From, so it shrinks from whatever width the pill currently has.
            BeginAnimation(WidthProperty, widthAnimation);

            LogoImage.BeginAnimation(MarginProperty, new ThicknessAnimation
            {
                To = new Thickness(12, 0, 0, 0),
                Duration = CloseCollapseDuration,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            });

            // Iniciar rotación del icono
            var spinAnimation = new DoubleAnimation
            {
                From = 0,
                To = 180,
                Duration = TimeSpan.FromMilliseconds(600),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            // Starts as the first half ends, so one 1200 ms cycle turns 0→180 accelerating and
            // then 180→360 decelerating, which makes the repeat seamless at 360/0.
            var reverseSpin = new DoubleAnimation
            {
                From = 180,
                To = 360,
                Duration = TimeSpan.FromMilliseconds(600),
                BeginTime = TimeSpan.FromMilliseconds(600),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            _spinStoryboard = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };

            var rotations = new[] { spinAnimation, reverseSpin };
            foreach (var anim in rotations)
            {
                Storyboard.SetTarget(anim, LogoImage);
                // The path resolves to the logo's RotateTransform, so the storyboard drives
                // LogoRotation.Angle.
                Storyboard.SetTargetProperty(anim, new PropertyPath("(UIElement.RenderTransform).(RotateTransform.Angle)"));
                _spinStoryboard.Children.Add(anim);
            }

            _spinStoryboard.Begin();
        }

        /// <summary>
        /// Hides at once without animating and resets every flag, the lock and the spinner, leaving
        /// the same state as a completed HideAnimated.
        /// </summary>
        public void StopSpinnerAndHide()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(StopSpinnerAndHide);
                return;
            }

            _isFinishing = false;

            // Detener timers
            _silenceTimer.Stop();
            _visualTimer.Stop();

            // Detener spinner
            if (_spinStoryboard != null)
            {
                _spinStoryboard.Stop();
                _spinStoryboard = null;
            }
            LogoRotation.Angle = 0;

            // Resetear estados
            Hide();
            Width = CollapsedWidth;
            Opacity = 1;
            IslandShadow.Opacity = 0.2;
            ExpandedContent.Opacity = 0;
            _isClosingAnimation = false;
            _isOpenAnimated = false;
            IsTransitioning = false;
            _pendingHideRequested = false;
            _transitionTimer.Stop();
        }

        public void UpdateTranscriptPreview(string text)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Queues the update asynchronously off the UI thread, so the caller never waits on
                // the UI.
                Dispatcher.BeginInvoke(UpdateTranscriptPreview, text);
                return;
            }

            // Text arriving after finishing or closing began is dropped, so a late result cannot
            // reopen the bubble.
            if (_isFinishing || _isClosingAnimation)
            {
                return;
            }

            TranscriptText.Text = text;

            // Mostrar burbuja si no está visible
            if (TranscriptBubble.Visibility != Visibility.Visible)
            {
                TranscriptBubble.Visibility = Visibility.Visible;
                TranscriptBubble.Opacity = 1;
            }

            // Forzar que el contenedor calcule su nueva altura
            UpdateLayout();
            // Runs after the forced layout pass, so ActualHeight already includes the bubble. Top
            // then moves up by the bubble's height, keeping the pill's bottom edge in place.
            UpdatePosition();
            EnforceTopMostNoActivate();
        }

        public void ClearTranscriptPreview()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(ClearTranscriptPreview);
                return;
            }

            TranscriptText.Text = "";
            TranscriptBubble.Visibility = Visibility.Collapsed;
            TranscriptBubble.Opacity = 0;

            // Forces layout so the reduced height is known before Top is recomputed.
            UpdateLayout();
            UpdatePosition();
        }

        private void UpdatePosition()
        {
            var workArea = SystemParameters.WorkArea;
            // For example, a 1920-wide work area gives min(250, 1574) = 250, while a 280-wide one
            // gives min(250, 230) = 230.
            _expandedWidth = Math.Min(MaxExpandedWidth, Math.Round(workArea.Width * 0.82, 0));
            // Centres using the current Width, so during an animation it centres the width at that
            // moment; for example, (1920 − 54) / 2 = 933.
            Left = workArea.Left + (workArea.Width - Width) / 2;

            // Calculamos la altura de forma robusta para que siempre quede arriba de la barra de desarrollo.
            double currentHeight = double.IsNaN(Height) ? ActualHeight : Height;
            // Keeps the pill's bottom 50 px above the work area's bottom edge; for example, a
            // bottom of 1040 and a height of 54 give Top = 936.
            Top = workArea.Bottom - currentHeight - 50;
        }

        private void OnAudioAvailable(object? sender, byte[] buffer)
        {
            double sumSquares = 0;
            // Treats the buffer as 16-bit signed samples, two bytes each.
            int sampleCount = buffer.Length / 2;

            for (int i = 0; i < buffer.Length; i += 2)
            {
                double sample = BitConverter.ToInt16(buffer, i) / 32768.0;
                sumSquares += sample * sample;
            }

            // The Max guards against division by zero on an empty buffer, and the 1e-9 floor turns
            // silence into −180 dB instead of −∞.
            double rms = Math.Sqrt(sumSquares / Math.Max(sampleCount, 1));
            // Converts to dBFS; for example, an RMS of 0.5 gives about −6 dB and an RMS of 0.001
            // gives −60 dB.
            double levelDb = 20.0 * Math.Log10(Math.Max(rms, 1e-9));

            // A slow moving average, about 1.5% per buffer, so brief speech barely lifts the floor
            // while steady background noise raises it over time.
            _noiseFloorDb = (_noiseFloorDb * 0.985) + (levelDb * 0.015);
            // Speech must be 6 dB above the floor and never below −48 dB; the initial −56 floor
            // gives −48, and a floor of −40 gives −34.
            double speechThresholdDb = Math.Max(-48.0, _noiseFloorDb + 6.0);
            bool speechDetected = levelDb > speechThresholdDb;

            if (speechDetected)
            {
                // A 380 ms hold keeps the bars moving across short gaps between words.
                _speechActiveUntilUtc = DateTime.UtcNow.AddMilliseconds(380);

                if (_autoCloseEnabled)
                {
                    _silenceTimer.Stop();
                    _silenceTimer.Start();
                }
            }
        }

        private void UpdateVisualizerFrame()
        {
            // Reads only the deadline set by the audio handler, so the bars respond to the most
            // recent speech burst.
            bool speechActive = DateTime.UtcNow <= _speechActiveUntilUtc;

            UpdateBar(Bar1, 0, speechActive);
            UpdateBar(Bar2, 1, speechActive);
            UpdateBar(Bar3, 2, speechActive);
            UpdateBar(Bar4, 3, speechActive);
        }

        /// <summary>
        /// While speech is active the height follows a cosine pulse from 7.2 to 20, and otherwise
        /// it rests at 4.
        /// </summary>
        private void UpdateBar(Rectangle bar, int index, bool speechActive)
        {
            if (!speechActive)
            {
                bar.Height = 4;
                return;
            }

            double elapsedSeconds = (DateTime.UtcNow - _barStartTimes[index]).TotalSeconds;
            double duration = BarDurations[index];
            double phase = (elapsedSeconds % duration) / duration;
            // For example, Bar1 (0.8 s) after 1.0 s has phase 0.25, pulse 0.5, normalized 0.6 and
            // height 13.6.
            double pulse = 0.5 - (0.5 * Math.Cos(phase * 2 * Math.PI));
            double normalized = 0.2 + (0.8 * pulse);

            // Rango sutil solo durante habla real.
            bar.Height = 4 + (16 * normalized);
        }

        /// <summary>
        /// Stops the timers and detaches from the audio service, so no handler runs on this window
        /// after it closes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _silenceTimer.Stop();
            _transitionTimer.Stop();
            _visualTimer.Stop();
            _audioService.AudioAvailable -= OnAudioAvailable;
            base.OnClosed(e);
        }

        private void ApplyNoActivateStyle()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            var exStyle = GetWindowLongPtr(hwnd, GwlExStyle);
            // OR keeps the existing extended style bits and only adds no-activate, so clicks reach
            // the pill without stealing focus from the app being typed into.
            var updatedStyle = exStyle.ToInt64() | WsExNoActivate;
            SetWindowLongPtr(hwnd, GwlExStyle, new IntPtr(updatedStyle));
            // When called from SourceInitialized this returns early, because the window is not yet
            // loaded; the Loaded handler applies it afterwards.
            EnforceTopMostNoActivate();
        }

        private void EnforceTopMostNoActivate()
        {
            // Before Loaded the handle or the layout may not be ready, so callers later in the
            // lifecycle apply the call instead.
            if (!IsLoaded)
            {
                return;
            }

            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            // Zero position and size are ignored because of NoMove and NoSize; the call only
            // raises the window to topmost without activating it.
            SetWindowPos(
                hwnd,
                HwndTopmost,
                0,
                0,
                0,
                0,
                SwpNoMove | SwpNoSize | SwpNoActivate | SwpNoOwnerZOrder);
        }
    }

    /// <summary>
    /// A positive int gives Collapsed, and zero, negative or non-int values give Visible; for
    /// example, 5 gives Collapsed and 0 gives Visible.
    /// </summary>
    public class InverseLengthToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int length && length > 0)
            {
                return Visibility.Collapsed;
            }
            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only; a two-way binding through this converter throws.
            throw new NotSupportedException();
        }
    }
}
