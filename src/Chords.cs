using System;
using System.Runtime.InteropServices;

namespace ObreTec;

// Chords of two modifiers, by their OS Generic codes (Shift 16, Ctrl 17, Alt 18, Win 91).
// A chord code sits above every key code, so it never equals a plain key or 0.
internal static class Chords
{
    private const uint ChordFlag = 0x10000;

    public static uint GenericOf(uint vk) => vk switch
    {
        16 or 160 or 161 => 16,
        17 or 162 or 163 => 17,
        18 or 164 or 165 => 18,
        91 or 92 => 91,
        _ => 0,
    };

    /// <summary>
    /// The smaller generic goes first, so either order gives the same code.
    /// </summary>
    public static uint Code(uint a, uint b) => ChordFlag | Math.Min(a, b) << 8 | Math.Max(a, b);

    public static bool IsChord(uint code) => (code & ChordFlag) != 0;

    public static (uint, uint) Parts(uint code) => ((code >> 8) & 0xFF, code & 0xFF);

    // Windows answers 16, 17 and 18 for either side; Win has no generic key, so both are asked.
    public static bool IsDown(uint generic) =>
        Down(generic) || (generic == 91 && Down(92));

    private static bool Down(uint vk) => (GetAsyncKeyState((int)vk) & 0x8000) != 0;

    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
}
