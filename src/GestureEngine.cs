using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ObreTec;

// Gesture classification for app shortcuts. Runs on the hook thread:
// hold-start timers are only armed or cancelled; events are emitted from
// a pool thread so the hook can never block.
internal sealed class GestureEngine
{
    // how long another key pressed while the shortcut is down cancels it
    private const long CancelWindowMs = 2000;

    private sealed record Shortcut(string Id, uint Vk, IReadOnlySet<string> Gestures);

    private readonly object _state = new();
    private readonly Dictionary<uint, Shortcut> _byVk = [];

    private readonly Dictionary<uint, string> _heldKeys = [];     // vk → id while down
    private readonly Dictionary<string, CancellationTokenSource> _pendingHold = [];
    private readonly HashSet<string> _holdFired = [];             // holdStart already emitted
    private readonly Dictionary<string, long> _lastRelease = [];  // id → release tick
    private readonly Dictionary<uint, long> _pressedAt = [];      // vk → Environment.TickCount64
    private readonly HashSet<string> _cancelled = [];             // other key seen → no tap/hold

    /// <summary>
    /// Shared counter. Each press takes the next value, and holdStart reuses its press's value.
    /// Other events take a fresh one.
    /// </summary>
    private int _pressIndex;
    private int _holdMs = 200;
    private int _doubleTapMs = 300;

    public nint LastHoldForeground { get; private set; }

    public void UpdateShortcuts(ShortcutSpec[] specs, int holdMs, int doubleTapMs)
    {
        lock (_state)
        {
            // An update drops all in-flight state, so no timer fires for a key that may no longer
            // be registered; _lastRelease is kept.
            foreach (CancellationTokenSource cts in _pendingHold.Values)
                cts.Cancel();
            _pendingHold.Clear();
            _holdFired.Clear();
            _heldKeys.Clear();
            _pressedAt.Clear();
            _cancelled.Clear();
            _chordDown.Clear();

            _byVk.Clear();
            _holdMs = holdMs;
            _doubleTapMs = doubleTapMs;
            foreach (ShortcutSpec spec in specs)
            {
                // Specs without an id or gestures are not registered.
                if (spec.Id == null || spec.Gestures == null || spec.Gestures.Length == 0)
                    continue;
                // Keyed by code, so two specs with the same code keep only the later one.
                _byVk[spec.KeyCode] = new Shortcut(spec.Id, spec.KeyCode, new HashSet<string>(spec.Gestures));
            }
        }
    }

    private static bool IsModifier(uint vk) =>
        vk is 16 or 160 or 161 or 17 or 162 or 163 or 18 or 164 or 165 or 91 or 92;

    public void OnKeyDown(uint vk, bool injected = false)
    {
        if (!injected)
        {
            uint gen = Chords.GenericOf(vk);
            if (gen != 0)
            {
                uint chord = OnChordKeyDown(gen);
                // A completed chord is then handled as a press of the chord's own code.
                if (chord != 0)
                    vk = chord;
            }
        }

        int holdMs;
        CancellationTokenSource cts;
        int idx;
        Shortcut s;
        lock (_state)
        {
            if (!_byVk.TryGetValue(vk, out s))
            {
                // Modifiers and injected keys never cancel a held shortcut; any other unregistered
                // key does.
                if (!injected && !IsModifier(vk))
                    OnOtherKeyDown();
                return;
            }
            if (_heldKeys.ContainsKey(vk))
                return; // auto-repeat
            _heldKeys[vk] = s.Id;
            _pressedAt[vk] = Environment.TickCount64;
            _cancelled.Remove(s.Id); // a fresh press starts with a clean slate

            // This index travels with holdStart so the event can be paired with this press.
            idx = ++_pressIndex;
            cts = new CancellationTokenSource();
            // Copied under the lock so a concurrent update cannot change this press's delay.
            holdMs = _holdMs;
            _pendingHold[s.Id] = cts;
        }

        string id = s.Id;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(holdMs, cts.Token);
                FireHoldStart(id, idx);
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    // A press elsewhere while a shortcut is held reads as "combination
    // shortcut", not a gesture — cancel pending holds and fire
    // holdCancel for holds already active so the app closes its overlay.
    private void OnOtherKeyDown()
    {
        // Callers must hold _state, since the shared sets are read and changed directly; OnKeyDown
        // calls this inside its lock.
        long now = Environment.TickCount64;
        List<string> cancelling = [];
        foreach ((uint vk, string id) in _heldKeys)
        {
            // Only presses younger than CancelWindowMs are cancelled. A shortcut held 2.5 s keeps
            // its hold when another key goes down.
            if (_cancelled.Contains(id) || !_pressedAt.TryGetValue(vk, out long at) || now - at >= CancelWindowMs)
                continue;
            _cancelled.Add(id);
            // Otherwise the next tap could pair with an earlier one into a double tap.
            _lastRelease.Remove(id);
            if (_pendingHold.Remove(id, out CancellationTokenSource cts))
                cts.Cancel();
            // Only holds already started need holdCancel; pending ones just lose their timer.
            if (_holdFired.Remove(id))
                cancelling.Add(id);
        }

        if (cancelling.Count == 0)
            return;

        string[] ids = [.. cancelling];
        _ = Task.Run(() =>
        {
            foreach (string id in ids)
                Emit(id, "holdCancel");
        });
    }

    // Modifier chords. Injected key events skip chord tracking.
    private readonly Dictionary<uint, List<uint>> _chordDown = []; // chord vk → OS Generic, in press order

    // A key-down leads to a chord by adding its OS Generic to every registered
    // chord it is part of, and the last one whose parts are all held wins.
    // Order-insensitive. Returns the chord vk if one just completed, else 0.
    private uint OnChordKeyDown(uint generic)
    {
        uint completed = 0;
        bool needMask = false;
        List<(string, uint[])> reports = [];
        lock (_state)
        {
            foreach (uint vk in _byVk.Keys)
            {
                if (!Chords.IsChord(vk))
                    continue;

                (uint m1, uint m2) = Chords.Parts(vk);
                if (generic != m1 && generic != m2)
                    continue;

                // Each chord tracks its own held parts, so one key-down can advance several
                // chords.
                List<uint> downs = _chordDown.TryGetValue(vk, out List<uint> list)
                    ? list
                    : _chordDown[vk] = [];

                // Keep the set to "held right now": drop any other part that
                // is no longer down, in case its key-up was missed.
                bool changed = downs.RemoveAll(g => g != generic && !Chords.IsDown(g)) > 0;

                if (!downs.Contains(generic))
                {
                    downs.Add(generic);
                    changed = true;
                }

                // An unchanged set, as on auto-repeat, is not reported again.
                if (changed)
                    reports.Add((_byVk[vk].Id, [.. downs]));

                if (!downs.Contains(m1) || !downs.Contains(m2))
                    continue;

                // Requiring a change keeps auto-repeat of a held Win part from resending the mask.
                needMask |= changed && (m1 == 91 || m2 == 91);
                completed = vk;
            }
        }

        // Mask and events go out after leaving the lock.
        if (needMask)
            StartMenuMask.Send();

        foreach ((string id, uint[] down) in reports)
            EmitChordKeys(id, down);

        return completed;
    }

    private uint OnChordKeyUp(uint generic)
    {
        uint held = 0;
        List<(string, uint[])> reports = [];
        lock (_state)
        {
            foreach ((uint vk, List<uint> downs) in _chordDown)
            {
                if (!downs.Remove(generic))
                    continue;
                reports.Add((_byVk.TryGetValue(vk, out Shortcut s) ? s.Id : "", [.. downs]));
                // If a chord shortcut is held, releasing either part is treated as releasing the
                // chord.
                if (_heldKeys.ContainsKey(vk))
                    held = vk;
            }
        }

        // Chords no longer registered are not reported.
        foreach ((string id, uint[] down) in reports)
            if (id.Length > 0)
                EmitChordKeys(id, down);

        return held;
    }

    // Sent from a pool thread, each after the one before, so the last report is the set held now.
    private static Task _chordKeysSent = Task.CompletedTask;

    private static void EmitChordKeys(string id, uint[] down) => _chordKeysSent = _chordKeysSent.ContinueWith(_ =>
        IPC.Send(
            new ChordKeysEvent("chordKeys", id, down.Select(v => (int)v).ToArray()),
            JsonCtx.Default.ChordKeysEvent), TaskScheduler.Default);

    public void OnKeyUp(uint vk, bool injected = false)
    {
        if (!injected)
        {
            uint gen = Chords.GenericOf(vk);
            if (gen != 0)
            {
                uint held = OnChordKeyUp(gen);
                // The chord code replaces the modifier code so the held chord entry is found
                // below.
                if (held != 0)
                    vk = held;
            }
        }

        string id;
        bool tap;
        bool doubleTap = false;
        lock (_state)
        {
            if (!_heldKeys.TryGetValue(vk, out id))
                return;
            _heldKeys.Remove(vk);
            _pressedAt.Remove(vk);

            if (_cancelled.Remove(id))
            {
                // Another key was pressed while this shortcut was down, so
                // this press must leave no trace the frontend could mistake
                // for a gesture.
                if (_pendingHold.Remove(id, out CancellationTokenSource cts))
                    cts.Cancel();
                _holdFired.Remove(id);
                return;
            }

            if (_pendingHold.TryGetValue(id, out CancellationTokenSource pending))
            {
                pending.Cancel();
                _pendingHold.Remove(id);
            }

            if (_holdFired.Remove(id))
            {
                tap = false; // holdEnd resolves the gesture on its own
            }
            else
            {
                // A tap, either single or double.
                long now = Environment.TickCount64;
                // With doubleTapMs 300, releases at 1000 and 1250 ms give tap then doubleTap. A
                // third at 1400 is a plain tap because the pair was consumed.
                if (_lastRelease.TryGetValue(id, out long last) && now - last < _doubleTapMs)
                {
                    _lastRelease.Remove(id);
                    doubleTap = true;
                }
                else
                {
                    _lastRelease[id] = now;
                }
                tap = true;
            }
        }

        if (!tap)
            Emit(id, "holdEnd");
        else if (doubleTap)
            Emit(id, "doubleTap");
        else
            Emit(id, "tap");
    }

    private void FireHoldStart(string id, int idx)
    {
        lock (_state)
        {
            if (!_heldKeys.ContainsValue(id) || _cancelled.Contains(id))
                return;   // released, cancelled, or shortcuts updated in the meantime
            // From here a release takes the holdEnd path instead of tap.
            _pendingHold.Remove(id);
            _holdFired.Add(id);
            // Recorded under the lock at the moment holdStart is decided.
            LastHoldForeground = GetForegroundWindow();
        }
        Emit(id, "holdStart", idx);
    }

    private void Emit(string id, string gesture, int? index = null)
    {
        int idx;
        lock (_state)
        {
            // Looked up by id, so an id removed by an update silently drops its late events.
            Shortcut s = _byVk.Values.FirstOrDefault(s => s.Id == id);
            if (s is null || !s.Gestures.Contains(gesture))
                return;
            // Events without their own index take a fresh one.
            idx = index ?? ++_pressIndex;
        }
        IPC.Send(new GestureEvent("gesture", id, gesture, idx),
            JsonCtx.Default.GestureEvent);
    }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
}
