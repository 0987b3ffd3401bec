/*
 * Checks the getContext answer by writing the focused field's text to a file, with '|' marking the
 * caret. It names a running sleep process as the foreground owner, and that process's name comes
 * back as app.
 */
using System.Diagnostics;

namespace ObreTec.Tests;

public class ContextTests
{
    [Fact]
    public void GetContextAnswersAroundTheCaretOrNoCursor()
    {
        using Process owner = Process.Start("sleep", "60");
        string focus = Path.GetTempFileName();
        try
        {
            using Helper app = new(("OBRETEC_STUB_FOCUS", focus), ("OBRETEC_STUB_FOREGROUND_PID", owner.Id.ToString()));

            File.WriteAllText(focus, "hello world|goodbye moon");
            app.Send("""{"type":"getContext","requestId":1,"maxChars":5}""");
            // With maxChars 5 the caret sits at 11, so before spans 6..11 and after spans 11..16.
            Assert.Equal("""{"type":"context","requestId":1,"before":"world","after":"goodb","app":"sleep","reason":"ok"}""", app.Next());

            File.WriteAllText(focus, "|abc");
            app.Send("""{"type":"getContext","requestId":2}""");
            Assert.Equal("""{"type":"context","requestId":2,"before":"","after":"abc","app":"sleep","reason":"ok"}""", app.Next());

            File.WriteAllText(focus, "no caret");
            app.Send("""{"type":"getContext","requestId":3}""");
            // Text without '|' has no caret, so reason is noCursor and before and after are left
            // out.
            Assert.Equal("""{"type":"context","requestId":3,"app":"sleep","reason":"noCursor"}""", app.Next());
        }
        finally
        {
            owner.Kill();
            File.Delete(focus);
        }
    }
}
