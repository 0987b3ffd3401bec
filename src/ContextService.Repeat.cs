/*
 * Answers a context request on a thread-pool task. It gets the foreground process name and the
 * text and control at the cursor from UIA.GetContext, then sends one ContextEvent tagged with the
 * request id.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ObreTec;

// Reads the cursor target's text for contextual shortcuts.
internal sealed class ContextService
{

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    public void GetContextAsync(int requestId, int maxChars)
    {
        // Returns at once; the caller matches the result to its request only by requestId in the
        // event.
        _ = Task.Run(() => DoGetContext(requestId, maxChars));
    }

    private static void DoGetContext(int requestId, int maxChars)
    {
        var appName = GetForegroundAppName();
        var status = "ok";
        string text = null, control = null;
        var (foundText, foundControl) = UIA.GetContext(maxChars);
        // The status is noCursor only when both are null; if just one is found, the status stays
        // ok.
        if (foundText == null && foundControl == null)
        {
            status = "noCursor";
        }
        else
        {
            (text, control) = (foundText, foundControl);
        }
        IPC.Send(new ContextEvent("context", requestId, text, control, appName, status),
                 JsonCtx.Default.ContextEvent);
    }

    private static string GetForegroundAppName()
    {
        // Any failure, such as a process that has exited, gives a null app name, and the context
        // event is still sent.
        try
        {
            var hwnd = GetForegroundWindow();
            if (hwnd == 0) return null;
            _ = GetWindowThreadProcessId(hwnd, out var pid);
            return Process.GetProcessById((int)pid).ProcessName;
        }
        catch { return null; }
    }
}
