/*
 * Drives the program through Helper to check key capture and two-modifier chords. It covers the
 * single code a captured chord gets, the chordKeys events a chord reports, tap and hold on a
 * chord, the Start-menu mask after a Win chord, and how capture takes one held key and swallows
 * it.
 */
using System.Text.Json;

namespace ObreTec.Tests;

public class ChordAndCaptureTests
{
    private const string CaptureOn = """{"type":"captureKey","enabled":true}""";

    // Key codes: LShift 160, RShift 161, LCtrl 162, RCtrl 163, LWin 91, RWin 92, the mask 232.
    private static long CaptureChord(Helper app, int first, int second)
    {
        // Capture is armed first, and the 600 ms hold is what gets the chord captured; the
        // captured code is then used as a shortcut keyCode.
        app.Apply(CaptureOn);
        app.Keys($"down {first}, wait 50, down {second}, wait 600, up {second}, up {first}");
        return JsonDocument.Parse(app.Next("keyCaptured")).RootElement.GetProperty("keyCode").GetInt64();
    }

    private static string Gesture(string id, string gesture, int index) =>
        $$"""{"type":"gesture","shortcutId":"{{id}}","gesture":"{{gesture}}","index":{{index}}}""";

    [Fact]
    public void ChordShortcutReportsItsKeysAndGivesTapAndHold()
    {
        using Helper app = new();
        // Ctrl then Shift gives generics 17 and 16, so the code is 0x10000 | 16 << 8 | 17 = 69649.
        app.Shortcut("c", CaptureChord(app, 162, 160), "tap", "holdStart", "holdEnd");

        // Registered from Ctrl then Shift, pressed as Shift then Ctrl on the other side.
        app.Keys("down 161, wait 50, down 163, wait 50, up 163, wait 50, up 161");
        // Right Shift 161 reads as generic 16 and right Ctrl 163 as 17, and one event follows each
        // press and release.
        foreach (string keys in new[] { "[16]", "[16,17]", "[16]", "[]" })
            Assert.Equal($$"""{"type":"chordKeys","shortcutId":"c","keys":{{keys}}}""", app.Next("chordKeys"));
        Assert.Equal(Gesture("c", "tap", 2), app.Next("gesture"));

        // Held 400 ms before release, the same chord gives holdStart then holdEnd instead of tap.
        app.Keys("down 162, wait 50, down 160, wait 400, up 162, wait 50, up 160");
        Assert.Equal(Gesture("c", "holdStart", 3), app.Next("gesture"));
        Assert.Equal(Gesture("c", "holdEnd", 4), app.Next("gesture"));
    }

    [Fact]
    public void WinChordSendsTheMaskOnceAndKeepsItsHold()
    {
        using Helper app = new();
        // Win plus Shift gives 0x10000 | 16 << 8 | 91 = 69723.
        long chord = CaptureChord(app, 91, 160);
        // Registered here only to see the injected mask come back.
        app.Apply($$"""{"type":"setShortcuts","shortcuts":[{"id":"w","keyCode":{{chord}},"gestures":["tap"]},{"id":"mask","keyCode":232,"gestures":["tap"]}]}""");
        app.Keys("down 91, wait 50, down 160, wait 50, up 160, up 91");
        // Key 232 is StartMenuMask's 0xE8, and its tap arrives before the chord's own tap, only
        // once.
        Assert.Equal(Gesture("mask", "tap", 3), app.Next("gesture"));
        Assert.Equal(Gesture("w", "tap", 4), app.Next("gesture"));
        Assert.Null(app.Next("mask", 500));

        // Unregistered, the injected mask is no other key that cancels the held chord.
        app.Shortcut("w", chord, "holdStart", "holdEnd", "holdCancel");
        // Right Win 92 and right Shift 161 make the same chord, and holdEnd comes with no
        // holdCancel before it.
        app.Keys("down 92, wait 50, down 161, wait 400, up 92, up 161");
        Assert.Equal(Gesture("w", "holdStart", 5), app.Next("gesture"));
        Assert.Equal(Gesture("w", "holdEnd", 6), app.Next("gesture"));
    }

    [Fact]
    public void CaptureTakesTheNextHeldKeyOnceAndSwallowsIt()
    {
        using Helper app = new();
        app.Shortcut("a", 65, "tap", "holdStart");
        app.Apply(CaptureOn);
        // A quick tap is not captured; the held key is, and only its press; then capture is off.
        app.Keys("down 66, up 66, down 65, wait 600, up 65, down 65, up 65");
        // Next with no part takes the next line of any kind, so the order is strict: the 66 tap
        // and the captured press of 65 give no gesture, and the later tap of 65 does.
        Assert.Equal("""{"type":"keyCaptured","keyCode":65}""", app.Next());
        Assert.Equal(Gesture("a", "tap", 2), app.Next());
        Assert.Null(app.Next(ms: 500));
    }

    [Fact]
    public void CapturedChordIsOneCodeForEitherOrderAndSide()
    {
        using Helper app = new();
        long chord = CaptureChord(app, 162, 160);
        Assert.True(chord > 255, "a chord code is no plain key code");
        // The order and the side do not change the code, because Chords.Code maps each side to its
        // generic and puts the smaller generic first.
        Assert.Equal(chord, CaptureChord(app, 161, 163));
    }

    [Fact]
    public void DisarmedCaptureReportsNothing()
    {
        using Helper app = new();
        app.Apply(CaptureOn);
        app.Apply("""{"type":"captureKey","enabled":false}""");
        // After disarming, even a held key gives no keyCaptured within a second.
        app.Keys("down 65, wait 400, up 65");
        Assert.Null(app.Next("keyCaptured", 1000));
    }
}
