/*
 * Code-behind for a borderless modal error window. The constructor builds a private view model
 * that the XAML binds for title, message and details. UpdateContent rewrites both that model and
 * the window's own copies, so an open dialog can be reused. The copies back the Copy button, which
 * puts the most specific non-blank text on the clipboard. Dragging the header moves the window in
 * place of a title bar, and clicks on a button are skipped.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SysaTo.UI;

public partial class ErrorDialog : Window
{
    /// <summary>
    /// Plain copies of the shown text, kept beside the view model because Copy_Click reads these.
    /// UpdateContent must keep both in step.
    /// </summary>
    private string _dialogTitle;
    private string _dialogMessage;
    private string? _dialogDetails;
    private readonly ErrorDialogViewModel _viewModel;

    public ErrorDialog(string title, string message, string? details = null)
    {
        InitializeComponent();
        _dialogTitle = title;
        _dialogMessage = message;
        _dialogDetails = details;
        _viewModel = new ErrorDialogViewModel
        {
            DialogTitle = title,
            Message = message,
            Details = details
        };
        DataContext = _viewModel;
    }

    /// <summary>
    /// OK reports true to the ShowDialog caller, while the header's close button reports false.
    /// </summary>
    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Priority is details, then message, then title. For example, with details null and
        // message "x", "x" is copied.
        var contentToCopy = !string.IsNullOrWhiteSpace(_dialogDetails)
            ? _dialogDetails
            : !string.IsNullOrWhiteSpace(_dialogMessage)
                ? _dialogMessage
                : _dialogTitle;

        Clipboard.SetText(contentToCopy);
    }

    public void UpdateContent(string title, string message, string? details)
    {
        _dialogTitle = title;
        _dialogMessage = message;
        _dialogDetails = details;
        _viewModel.DialogTitle = title;
        _viewModel.Message = message;
        _viewModel.Details = details;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks that start inside a button are left to that button, so pressing the close button
        // does not begin a drag.
        if (IsClickOnButton(e.OriginalSource as DependencyObject))
            return;

        if (e.ButtonState == MouseButtonState.Pressed)
        {
            // DragMove requires the left button to be held down when it is called, hence the state
            // check.
            DragMove();
        }
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element, and any ButtonBase ancestor counts as a
    /// button hit. A null source returns false.
    /// </summary>
    private static bool IsClickOnButton(DependencyObject? source)
    {
        while (source != null)
        {
            if (source is ButtonBase)
                return true;
            source = VisualTreeHelper.GetParent(source);
        }

        return false;
    }

    /// <summary>
    /// Raises change notifications so bindings refresh when UpdateContent reassigns properties on a
    /// dialog already on screen.
    /// </summary>
    private sealed class ErrorDialogViewModel : INotifyPropertyChanged
    {
        private string _dialogTitle = string.Empty;
        private string _message = string.Empty;
        private string? _details;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string DialogTitle
        {
            get => _dialogTitle;
            set => SetField(ref _dialogTitle, value);
        }

        public string Message
        {
            get => _message;
            set => SetField(ref _message, value);
        }

        public string? Details
        {
            get => _details;
            set
            {
                // DetailsVisibility is computed, so its change is announced here, only when
                // Details actually changes. Going from null to text shows the details box.
                if (SetField(ref _details, value))
                {
                    OnPropertyChanged(nameof(DetailsVisibility));
                }
            }
        }

        public Visibility DetailsVisibility => string.IsNullOrWhiteSpace(Details) ? Visibility.Collapsed : Visibility.Visible;

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Equal values raise nothing and return false, so setting the same text again causes
            // no binding refresh.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged(string? propertyName)
        {
            if (propertyName is null)
                return;

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
