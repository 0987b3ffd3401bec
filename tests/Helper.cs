using System.Diagnostics;

namespace ObreTec.Tests;

// The program as the frontend runs it: requests on stdin, events read from stdout, and keys
// played by the user32 stand-in from a file that the test appends to.
internal sealed class Helper : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = [];
    public readonly string KeysFile = Path.GetTempFileName();
    public readonly string Ready;

    public Helper(params (string, string)[] environment)
    {
        ProcessStartInfo start = new("dotnet", Path.Combine(AppContext.BaseDirectory, "ObreTec.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["OBRETEC_STUB_KEYS"] = KeysFile;
        foreach ((string name, string value) in environment)
            start.Environment[name] = value;
        _process = Process.Start(start);
        _process.OutputDataReceived += (_, e) =>
        {
            lock (_lines)
            {
                if (e.Data != null)
                    _lines.Add(e.Data);
                Monitor.PulseAll(_lines);
            }
        };
        _process.BeginOutputReadLine();
        Ready = Next("ready");
    }

    public void Send(string json) => _process.StandardInput.WriteLine(json);

    /// <summary>
    /// Requests are read in order, so the log answer to an unknown one means the request
    /// before it has been applied.
    /// </summary>
    public void Apply(string json)
    {
        Send(json);
        Send("{}");
        Assert.NotNull(Next("unknown request type"));
    }

    public void Keys(string keys) => File.AppendAllText(KeysFile, keys.Replace(", ", "\n") + "\n");

    public void Shortcut(string id, long keyCode, params string[] gestures) =>
        Apply($$"""{"type":"setShortcuts","shortcuts":[{"id":"{{id}}","keyCode":{{keyCode}},"gestures":["{{string.Join("\",\"", gestures)}}"]}]}""");

    /// <summary>
    /// The first unread line that contains <paramref name="part"/>, or null when none comes
    /// within the time.
    /// </summary>
    public string Next(string part = "", int ms = 5000)
    {
        DateTime until = DateTime.UtcNow.AddMilliseconds(ms);
        lock (_lines)
        {
            while (true)
            {
                string line = _lines.FirstOrDefault(l => l.Contains(part));
                if (line != null)
                {
                    _lines.Remove(line);
                    return line;
                }
                TimeSpan left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                    return null;
                Monitor.Wait(_lines, left);
            }
        }
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        File.Delete(KeysFile);
    }
}
