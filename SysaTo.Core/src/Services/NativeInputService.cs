/*
 * Types text into the window that has the keyboard focus with user32 SendInput. Each UTF-16 unit
 * goes as a Unicode key press and release (KEYEVENTF_UNICODE), so accents and any other character
 * arrive as they are whatever the keyboard layout; a line break goes as the Enter key.
 */
using System.Runtime.InteropServices;
using SysaTo.Core.Interfaces;

namespace SysaTo.Core.Services;

public class NativeInputService : IInputService
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventFKeyUp = 0x0002;
    private const uint KeyEventFUnicode = 0x0004;
    private const ushort VkReturn = 0x0D;

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Data;
    }

    /// <summary>
    /// The mouse member is the largest, so it sets the size that SendInput checks against cbSize.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeybdInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int Dx;
        public int Dy;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeybdInput
    {
        public ushort Vk;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, Input[] pInputs, int cbSize);

    public void SimulateTextEntry(string text)
    {
        if (string.IsNullOrEmpty(text)) return;

        var inputs = new List<Input>(text.Length * 2);
        foreach (var ch in text.Replace("\r\n", "\n").Replace('\r', '\n'))
        {
            if (ch == '\n')
            {
                inputs.Add(Key(VkReturn, '\0', 0));
                inputs.Add(Key(VkReturn, '\0', KeyEventFKeyUp));
            }
            else
            {
                inputs.Add(Key(0, ch, KeyEventFUnicode));
                inputs.Add(Key(0, ch, KeyEventFUnicode | KeyEventFKeyUp));
            }
        }

        var sent = SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<Input>());
        // Fewer events than asked means another input source blocked them (e.g. a UIPI boundary).
        if (sent != inputs.Count)
            AppLogger.Warn("Input", $"SendInput sent {sent} of {inputs.Count} events (error {Marshal.GetLastWin32Error()})");
    }

    private static Input Key(ushort vk, char scan, uint flags) => new()
    {
        Type = InputKeyboard,
        Data = new InputUnion { Keyboard = new KeybdInput { Vk = vk, Scan = scan, Flags = flags } },
    };
}
