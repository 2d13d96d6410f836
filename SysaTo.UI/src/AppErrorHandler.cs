/*
 * Routes application errors to a single modal error dialog. ShowKnown logs the exception, matches
 * its lowercased message against known failure text and picks a plain title and message. Show then
 * moves onto the UI dispatcher and either refreshes the dialog already on screen or opens a new
 * one. The static dialog reference is the shared state that keeps at most one dialog open.
 */
using System.Windows;
using System.Windows.Threading;
using SysaTo.Core;

namespace SysaTo.UI;

internal static class AppErrorHandler
{
    /// <summary>
    /// Dialog now on screen, or null. It is read and written only inside the dispatcher callback in
    /// Show, and the dialog's Closed handler clears it.
    /// </summary>
    private static ErrorDialog? _currentDialog;

    public static void ShowMissingApiKey(Window? owner = null)
    {
        Show(
            "Chave RenviNo não configurada",
            "Você precisa configurar a chave RenviNo para usar a SysaTo.\nAbra as Configurações e preencha o campo de chave.",
            owner: owner);
    }

    /// <summary>
    /// The checks run in order and the first match wins, so a message containing both
    /// "unauthorized" and "waveinopen" is shown as an expired session. Only the fallback passes the
    /// raw message as details, so the known cases show no details box.
    /// </summary>
    public static void ShowKnown(Exception ex, string fallbackTitle, string fallbackMessage, Window? owner = null)
    {
        AppLogger.Error("ErrorHandler", ex, fallbackTitle);

        // A null message becomes empty, matches no rule and falls through to the fallback.
        var raw = (ex.Message ?? string.Empty).Trim();
        var lower = raw.ToLowerInvariant();

        if (lower.Contains("status code '401'") || lower.Contains("status code 401") || lower.Contains("unauthorized"))
        {
            Show("Sessão expirada", "Sua sessão expirou. Faça login novamente nas Configurações.", owner: owner);
            return;
        }

        if (lower.Contains("baddeviceid") || lower.Contains("waveinopen") || lower.Contains("nenhum microfone"))
        {
            Show("Microfone indisponível", "Não foi possível iniciar a captura de áudio. Verifique se há um microfone conectado e definido como dispositivo de entrada no Windows.", owner: owner);
            return;
        }

        // Both substrings are required, so a missing-file error for any other file goes to the
        // fallback.
        if (lower.Contains("could not find file") && lower.Contains("favicon.ico"))
        {
            Show("Arquivo de ícone não encontrado", "O arquivo de ícone não foi localizado no pacote da aplicação. Gere o publish novamente e tente instalar de novo.", owner: owner);
            return;
        }

        Show(fallbackTitle, fallbackMessage, raw, owner: owner);
    }

    public static void Show(string title, string message, string? details = null, Window? owner = null)
    {
        // Invoke runs synchronously and ShowDialog blocks inside it, so a call that opens a new
        // dialog returns only after the user dismisses it. A call that only updates an open dialog
        // returns at once.
        Application.Current.Dispatcher.Invoke(() =>
        {
            // A second error while one is visible replaces its text instead of stacking another
            // modal window. The owner argument is not applied in this branch.
            if (_currentDialog != null && _currentDialog.IsVisible)
            {
                _currentDialog.UpdateContent(title, message, details);
                _currentDialog.Activate();
                return;
            }

            var dialog = new ErrorDialog(title, message, details);
            _currentDialog = dialog;
            dialog.Closed += (_, _) =>
            {
                // The field is cleared only while it still points at this dialog, so a Closed
                // event from a dialog that was since replaced leaves the newer reference in place.
                if (ReferenceEquals(_currentDialog, dialog))
                    _currentDialog = null;
            };
            if (owner != null)
            {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            dialog.ShowDialog();
        });
    }
}
