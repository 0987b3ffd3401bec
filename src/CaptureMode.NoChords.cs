/*
 * Reports the next non-modifier key held for at least HoldMs as a captured key code, then stops
 * capturing. Arm clears any pending key and enables capture. OnKeyDown starts a cancellable delay
 * for a new key, and OnKeyUp of that same key cancels it, so quick taps capture nothing. When the
 * delay runs out, ConfirmCapture disarms and sends a KeyCapturedEvent over IPC. All state is read
 * and written under _gate, and the IPC send happens outside it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObreTec;

// One-shot capture of the next non-modifier key for shortcut-binding UI.
internal sealed class CaptureMode
{
    // Holds 300ms before confirming; auto-repeat is ignored, quick taps cancel.
    private const int HoldMs = 300;

    private static readonly IReadOnlySet<uint> Modifiers = new HashSet<uint>
    {
        0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, // lshift/rshift/lctrl/rctrl/lalt/ralt
        0x5B, 0x5C,                          // lwin/rwin
    };

    private readonly object _gate = new();
    private bool _armed;
    private uint _downVk;
    /// <summary>
    /// Cancels the pending delay for _downVk; null when no key is pending.
    /// </summary>
    private CancellationTokenSource _cts;

    public bool IsArmed
    {
        get { lock (_gate) return _armed; }
    }

    public void Arm()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts = null;
            _downVk = 0;
            _armed = true;
        }
    }

    public void Disarm()
    {
        lock (_gate)
        {
            _armed = false;
            _cts?.Cancel();
            _cts = null;
            _downVk = 0;
        }
    }

    // Returns true when the event was consumed by capture.
    public bool OnKeyDown(uint vk)
    {
        CancellationTokenSource cts = null;
        uint capturedVk = 0;
        lock (_gate)
        {
            if (!_armed) return false;
            // Modifiers on their own are never captured.
            if (Modifiers.Contains(vk)) return false;
            // A repeated key-down for the pending key is consumed without restarting its timer, so
            // the 300ms runs from the first press.
            if (vk == _downVk) return true;
            // Pressing a different key drops the earlier candidate, and the new key starts its own
            // 300ms.
            _cts?.Cancel();
            _downVk = vk;
            cts = new CancellationTokenSource();
            _cts = cts;
            capturedVk = vk;
        }
        // The task uses its own local cts, so replacing _cts later cancels only this task's delay
        // through that token.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try { await Task.Delay(HoldMs, cts.Token); ConfirmCapture(capturedVk); }
            catch (OperationCanceledException) { }
        });
        return true;
    }

    public void OnKeyUp(uint vk)
    {
        lock (_gate)
        {
            if (!_armed || vk != _downVk) return;
            _cts?.Cancel();
            _cts = null;
            _downVk = 0;
        }
    }

    private void ConfirmCapture(uint vk)
    {
        lock (_gate)
        {
            // A delay that finishes just as Disarm runs finds _armed false here and sends nothing.
            if (!_armed) return;
            _armed = false;
            _cts = null;
            _downVk = 0;
        }
        IPC.Send(new KeyCapturedEvent("keyCaptured", (int)vk), JsonCtx.Default.KeyCapturedEvent);
    }
}
