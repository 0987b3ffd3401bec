/*
 * Answers a frontend request for the text around the cursor. GetContextAsync hands the work to a
 * pool thread, which asks UIA for the text before and after the cursor under the maxChars limit
 * and names the foreground process. It then sends a single context event tagged with the request
 * id back over IPC.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ObreTec;

internal sealed class ContextService
{
    public void GetContextAsync(int requestId, int maxChars)
    {
        // UIA is COM — keep it off the caller's thread.
        _ = Task.Run(() => DoGetContext(requestId, maxChars));
    }

    private static void DoGetContext(int requestId, int maxChars)
    {
        string app = GetForegroundAppName();

        string reason = "ok";

        (string before, string after) = UIA.GetContext(maxChars);
        // Only when both sides are null is the reason noCursor; one missing side still reports ok.
        if (before == null && after == null)
            reason = "noCursor";

        IPC.Send(
            new ContextEvent(
                "context", requestId, before, after, app, reason),
            JsonCtx.Default.ContextEvent);
    }

    private static string GetForegroundAppName()
    {
        try
        {
            nint fg = GetForegroundWindow();
            // With no foreground window, the app name is null rather than an error.
            if (fg == 0)
                return null;

            GetWindowThreadProcessId(fg, out uint pid);
            return Process.GetProcessById((int)pid).ProcessName;
        }
        catch
        {
            // Any failure, such as the process exiting between the two calls, gives null so the
            // context event is still sent.
            return null;
        }
    }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);
}
