/*
 * Types text into the window that has the keyboard focus.
 */
namespace SysaTo.Core.Interfaces;

public interface IInputService
{
    void SimulateTextEntry(string text);
}
