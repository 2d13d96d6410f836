/*
 * The system-wide hold-to-talk key (pressed and released) and the pin key, registered against the
 * program's main window.
 */
namespace SysaTo.Core.Interfaces;

public interface IGlobalHotkeyService
{
    event EventHandler HotkeyPressed;
    event EventHandler HotkeyReleased;
    event EventHandler PinHotkeyPressed;
    void Register(IntPtr hwnd);
}
