using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ObreTec;

// Classifies per-shortcut hold / hold-end / tap / double-tap gestures.
// State lock is narrow: timers stay responsive while IPC sends happen lock-free.
internal sealed class GestureEngine
{
    private readonly object _state = new();

    private readonly Dictionary<uint, Shortcut> _byVk = new();          // roleVk -> shortcut
    private readonly Dictionary<uint, string> _heldKeys = new();        // key currently down -> id
    private readonly Dictionary<string, CancellationTokenSource> _pendingHold = new();
    private readonly HashSet<string> _holdFired = new();
    private readonly Dictionary<string, long> _lastRelease = new();     // tick, for double-tap window
    private readonly Dictionary<uint, long> _pressedAt = new();         // key vk -> press tick
    private readonly HashSet<string> _cancelled = new();                // combo in progress
    private int _pressIndex;

    // Another key pressed within this long of a role key's press makes it a combo.
    private const long CancelWindowMs = 2000;

    // Foreground window when the last fired holdStart was observed.
    public nint LastHoldForeground { get; private set; }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    private int _holdMs = 200;
    private int _doubleTapMs = 300;

    public void UpdateShortcuts(ShortcutSpec[] specs, int holdMs, int doubleTapMs)
    {
        lock (_state)
        {
            foreach (var cts in _pendingHold.Values) cts.Cancel();
            _pendingHold.Clear();
            _holdFired.Clear();
            _heldKeys.Clear();
            _pressedAt.Clear();
            _cancelled.Clear();
            _byVk.Clear();
            _holdMs = holdMs;
            _doubleTapMs = doubleTapMs;
            foreach (var s in specs)
            {
                if (s.Id == null || s.Gestures is not { Length: > 0 }) continue;
                _byVk[s.KeyCode] = new Shortcut(s.Id, s.KeyCode, new HashSet<string>(s.Gestures));
            }
        }
    }

    // LShift/RShift/LCtrl/RCtrl/LAlt/RAlt, Shift/Ctrl/Alt, LWin/RWin
    private static bool IsModifier(uint vk) => vk is >= 0xA0 and <= 0xA5 or 0x10 or 0x11 or 0x12 or 0x5B or 0x5C;

    public void OnKeyDown(uint vk, bool injected = false)
    {
        int idx;
        int holdMs;
        CancellationTokenSource cts;
        Shortcut s;
        lock (_state)
        {
            if (!_byVk.TryGetValue(vk, out s))
            {
                if (!injected && !IsModifier(vk)) OnOtherKeyDown();
                return;
            }
            if (_heldKeys.ContainsKey(vk)) return;
            _heldKeys[vk] = s.Id;
            _pressedAt[vk] = Environment.TickCount64;
            _cancelled.Remove(s.Id);

            idx = ++_pressIndex;
            cts = new CancellationTokenSource();
            holdMs = _holdMs;
            _pendingHold[s.Id] = cts;
        }

        var id = s.Id;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(holdMs, cts.Token);
                FireHoldStart(id, idx);
            }
            catch (OperationCanceledException) { }
        });
    }

    // A different key arrived while a role key is held — if it lands within
    // the cancel window, this is another key's chord, and it cancels a pending Melrarel recording.
    private void OnOtherKeyDown()
    {
        var now = Environment.TickCount64;
        var cancels = new List<string>();
        foreach (var (vk, id) in _heldKeys)
        {
            if (_cancelled.Contains(id)) continue;
            if (!_pressedAt.TryGetValue(vk, out var pressedAt) || now - pressedAt >= CancelWindowMs)
                continue;
            _cancelled.Add(id);
            _lastRelease.Remove(id);
            if (_pendingHold.Remove(id, out var hold)) hold.Cancel();
            if (_holdFired.Remove(id)) cancels.Add(id);
        }
        if (cancels.Count == 0) return;
        var ids = cancels.ToArray();
        _ = Task.Run(() =>
        {
            foreach (var cancelId in ids) Emit(cancelId, "holdCancel");
        });
    }

    public void OnKeyUp(uint vk)
    {
        string id;
        bool wasHold;
        bool isDoubleTap = false;
        lock (_state)
        {
            if (!_heldKeys.TryGetValue(vk, out id)) return;
            _heldKeys.Remove(vk);
            _pressedAt.Remove(vk);

            if (_cancelled.Remove(id))
            {
                // The key was a chord's role key — nothing was held.
                if (_pendingHold.Remove(id, out var hold)) hold.Cancel();
                _holdFired.Remove(id);
                return;
            }
            if (_pendingHold.TryGetValue(id, out var cts))
            {
                cts.Cancel();
                _pendingHold.Remove(id);
            }
            wasHold = _holdFired.Remove(id);
            if (!wasHold)
            {
                var now = Environment.TickCount64;
                if (_lastRelease.TryGetValue(id, out var last) && now - last < _doubleTapMs)
                {
                    _lastRelease.Remove(id);
                    isDoubleTap = true;
                }
                else _lastRelease[id] = now;
            }
        }
        if (wasHold) Emit(id, "holdEnd");
        else if (isDoubleTap) Emit(id, "doubleTap");
        else Emit(id, "tap");
    }

    private void FireHoldStart(string id, int idx)
    {
        lock (_state)
        {
            if (!_heldKeys.ContainsValue(id) || _cancelled.Contains(id)) return;
            _pendingHold.Remove(id);
            _holdFired.Add(id);
            LastHoldForeground = GetForegroundWindow();
        }
        Emit(id, "holdStart", idx);
    }

    // A null index means assign one now (tap/holdEnd/holdCancel); holdStart
    // passes the index it got at key press.
    private void Emit(string id, string gesture, int? index = null)
    {
        int seq;
        lock (_state)
        {
            var s = _byVk.Values.FirstOrDefault(sc => sc.Id == id);
            if (s is null || !s.Gestures.Contains(gesture)) return;
            seq = index ?? ++_pressIndex;
        }
        IPC.Send(new GestureEvent("gesture", id, gesture, index ?? seq), JsonCtx.Default.GestureEvent);
    }

    private sealed record Shortcut(string Id, uint Vk, IReadOnlySet<string> Gestures);
}
