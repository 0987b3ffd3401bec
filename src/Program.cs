/*
 * Runs the keyboard helper. The main thread installs a low-level keyboard hook and pumps messages
 * so that the hook is called, while a background thread reads JSON requests line by line from
 * stdin. Each key-down from a real key goes to CaptureMode first, which may swallow it; otherwise
 * it goes on to GestureEngine, and injected keys skip capture. Requests replace the gesture
 * shortcuts, arm or disarm capture, or start a context lookup. Results and logs go out through
 * IPC, and the process exits once stdin closes.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace ObreTec;

internal sealed class HelperRequest
{
    [JsonPropertyName("type")] public string Type { get; set; }
    [JsonPropertyName("shortcuts")] public ShortcutSpec[] Shortcuts { get; set; }
    /// <summary>
    /// Defaults apply when a request omits the field, so a setShortcuts request without holdMs uses
    /// 200 ms.
    /// </summary>
    [JsonPropertyName("holdMs")] public int HoldMs { get; set; } = 200;
    [JsonPropertyName("doubleTapMs")] public int DoubleTapMs { get; set; } = 300;
    [JsonPropertyName("text")] public string Text { get; set; }
    [JsonPropertyName("restoreClipboard")] public bool RestoreClipboard { get; set; } = true;
    [JsonPropertyName("requestId")] public int RequestId { get; set; }
    [JsonPropertyName("maxChars")] public int MaxChars { get; set; } = 120;
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("timeoutMs")] public int TimeoutMs { get; set; } = 15_000;
    [JsonPropertyName("deviceId")] public string DeviceId { get; set; }
}

internal sealed class ShortcutSpec
{
    [JsonPropertyName("id")] public string Id { get; set; }
    /// <summary>
    /// GestureEngine matches key events against this code, which may also be a chord code that it
    /// recognises through Chords.IsChord.
    /// </summary>
    [JsonPropertyName("keyCode")] public uint KeyCode { get; set; }
    /// <summary>
    /// GestureEngine.UpdateShortcuts drops a spec with a null id or with null or empty gestures.
    /// </summary>
    [JsonPropertyName("gestures")] public string[] Gestures { get; set; }
}

internal static class Program
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_SYSKEYUP = 0x0105;
    private const int LLKHF_INJECTED = 0x10;

    private delegate nint HookProc(int nCode, nint wParam, nint lParam);

    /// <summary>
    /// Mirrors the Win32 structure that lParam points to in a low-level keyboard hook, so the field
    /// order must match.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public int flags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int x;
        public int y;
        public uint lPrivate;
    }

    /// <summary>
    /// Gestures and Capture are called from both the hook thread and the request reader, and each
    /// locks its own state.
    /// </summary>
    private static readonly GestureEngine Gestures = new();
    private static readonly CaptureMode Capture = new();
    private static readonly ContextService Context = new();
    // Held in a field so the delegate Windows calls is never collected.
    private static readonly HookProc Hook = OnKey;

    private static void Main()
    {
        // The hook runs on this thread, which must pump messages for it to be called.
        SetWindowsHookExW(WH_KEYBOARD_LL, Hook, NativeLibrary.GetMainProgramHandle(), 0);
        IPC.Send(new ReadyEvent("ready", typeof(Program).Assembly.GetName().Version.ToString(3)),
            JsonCtx.Default.ReadyEvent);
        // As a background thread it never keeps the process alive by itself; ReadRequests ends the
        // process on its own.
        new Thread(ReadRequests) { IsBackground = true }.Start();
        // GetMessageW returns 0 on WM_QUIT and -1 on error, so either result ends the loop and
        // Main.
        while (GetMessageW(out MSG _, 0, 0, 0) > 0)
        {
        }
    }

    private static nint OnKey(int nCode, nint wParam, nint lParam)
    {
        // A negative nCode means the event must be passed on untouched.
        if (nCode >= 0)
        {
            KBDLLHOOKSTRUCT key = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            bool injected = (key.flags & LLKHF_INJECTED) != 0;
            // System key messages, as sent while Alt is held, are handled like plain ones, so
            // Alt-based chords reach both consumers.
            if (wParam is WM_KEYDOWN or WM_SYSKEYDOWN)
            {
                // A key that capture takes goes no further.
                if (!injected && Capture.OnKeyDown(key.vkCode))
                    return 1;
                // Injected keys still reach gestures, flagged, so the engine skips chord tracking
                // and other-key cancelling for them.
                Gestures.OnKeyDown(key.vkCode, injected);
            }
            else if (wParam is WM_KEYUP or WM_SYSKEYUP)
            {
                // Gestures sees every key-up, even when capture swallowed the key-down; it ignores
                // any key it is not tracking as held.
                if (!injected)
                    Capture.OnKeyUp(key.vkCode);
                Gestures.OnKeyUp(key.vkCode, injected);
            }
        }
        // Only a key that capture took returns 1 above; every other event is passed along the hook
        // chain.
        return CallNextHookEx(0, nCode, wParam, lParam);
    }

    // One request per line; the program ends when the frontend closes stdin.
    private static void ReadRequests()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            HelperRequest request;
            try
            {
                // A line holding just null deserializes to null, which falls to the default case
                // and logs an unknown type.
                request = JsonSerializer.Deserialize(line, JsonCtx.Default.HelperRequest);
            }
            catch (JsonException e)
            {
                // A malformed line is logged and skipped, and reading continues.
                Log("error", $"bad request: {e.Message}");
                continue;
            }

            switch (request?.Type)
            {
                case "setShortcuts":
                    // A missing shortcuts list clears every shortcut, since UpdateShortcuts
                    // rebuilds its table from scratch.
                    Gestures.UpdateShortcuts(request.Shortcuts ?? [], request.HoldMs, request.DoubleTapMs);
                    break;
                case "captureKey":
                    // Arm also drops any half-captured key, so re-arming restarts capture.
                    if (request.Enabled)
                        Capture.Arm();
                    else
                        Capture.Disarm();
                    break;
                case "getContext":
                    // Returns at once; the context event arrives later, tagged with RequestId.
                    Context.GetContextAsync(request.RequestId, request.MaxChars);
                    break;
                default:
                    Log("warn", $"unknown request type: {request?.Type}");
                    break;
            }
        }
        // The process exits here rather than by returning, since the main thread stays blocked in
        // the message loop.
        Environment.Exit(0);
    }

    private static void Log(string level, string message) =>
        IPC.Send(new LogEvent("log", level, message), JsonCtx.Default.LogEvent);

    [DllImport("user32.dll")]
    private static extern nint SetWindowsHookExW(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);
    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern int GetMessageW(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
}
