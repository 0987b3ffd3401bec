/*
 * Checks the line protocol end to end: the ready event, the gestures of a plain key, that a
 * shortcut without an id is dropped, and that bad or unknown requests are logged while reading
 * goes on.
 */
namespace ObreTec.Tests;

public class ProtocolTests
{
    /// <summary>
    /// The tap gesture for shortcut a, with the index and the closing brace left for each assertion
    /// to append.
    /// </summary>
    private const string Tap = """{"type":"gesture","shortcutId":"a","gesture":"tap","index":""";

    [Fact]
    public void SendsReadyWithItsVersionOnStart()
    {
        using Helper app = new();
        Assert.Matches("""^\{"type":"ready","version":"\d+\.\d+\.\d+"\}$""", app.Ready);
    }

    [Fact]
    public void PlainKeyGivesTapDoubleTapHoldAndHoldCancel()
    {
        using Helper app = new();
        app.Shortcut("a", 65, "tap", "doubleTap", "holdStart", "holdEnd", "holdCancel");

        // Two quick taps give tap on the first and doubleTap on the second.
        app.Keys("down 65, up 65, wait 100, down 65, up 65");
        Assert.Equal(Tap + "2}", app.Next());
        Assert.Equal("""{"type":"gesture","shortcutId":"a","gesture":"doubleTap","index":4}""", app.Next());

        // After a 400 ms pause, a press held 400 ms gives holdStart and then holdEnd instead of a
        // tap.
        app.Keys("wait 400, down 65, wait 400, up 65");
        Assert.Equal("""{"type":"gesture","shortcutId":"a","gesture":"holdStart","index":5}""", app.Next());
        Assert.Equal("""{"type":"gesture","shortcutId":"a","gesture":"holdEnd","index":6}""", app.Next());

        // Another key while it is held cancels the hold, and its release gives nothing.
        app.Keys("down 65, wait 400, down 66, up 66, up 65");
        Assert.Equal("""{"type":"gesture","shortcutId":"a","gesture":"holdStart","index":7}""", app.Next());
        Assert.Equal("""{"type":"gesture","shortcutId":"a","gesture":"holdCancel","index":8}""", app.Next());
        // Neither the release of 65 nor key 66, which has no shortcut, adds a line within 500 ms.
        Assert.Null(app.Next(ms: 500));
    }

    [Fact]
    public void SpecWithoutIdIsNotRegistered()
    {
        using Helper app = new();
        app.Apply("""{"type":"setShortcuts","shortcuts":[{"keyCode":65,"gestures":["tap"]}]}""");
        app.Keys("down 65, up 65");
        Assert.Null(app.Next(ms: 500));
    }

    [Fact]
    public void BadLineIsLoggedAndReadingGoesOn()
    {
        using Helper app = new();
        app.Send("not json");
        Assert.StartsWith("""{"type":"log","level":"error","message":""", app.Next());
        app.Send("""{"type":"launch"}""");
        // An unknown type is logged as a warning that names it.
        Assert.Equal("""{"type":"log","level":"warn","message":"unknown request type: launch"}""", app.Next());

        app.Shortcut("a", 65, "tap");
        app.Keys("down 65, up 65");
        // The shortcut still fires after both bad lines, so one failed request does not stop later
        // ones.
        Assert.Equal(Tap + "2}", app.Next());
    }
}
