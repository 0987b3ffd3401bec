using System.Runtime.InteropServices;

namespace ObreTec;

// Releasing Win after a Win chord would open the Start menu; a key event of the unassigned
// virtual key 0xE8 in between keeps it closed.
internal static class StartMenuMask
{
    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x2;
    private const ushort MaskVk = 0xE8;

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// INPUT is a union; MOUSEINPUT, its largest member, is 8 bytes longer than KEYBDINPUT on
    /// both x86 and x64, so the padding gives Windows' size, which SendInput checks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint type;
        public KEYBDINPUT ki;
        private uint _pad0, _pad1;
    }

    public static void Send()
    {
        INPUT[] inputs =
        [
            new() { type = INPUT_KEYBOARD, ki = new() { wVk = MaskVk } },
            new() { type = INPUT_KEYBOARD, ki = new() { wVk = MaskVk, dwFlags = KEYEVENTF_KEYUP } },
        ];
        SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
    }

    [DllImport("user32.dll")]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);
}
