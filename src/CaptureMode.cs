using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ObreTec;

// Armed → the next key-down, still held after 300 ms, becomes captured:
// a single key, or two different modifiers pressed together (OS Generic,
// order-insensitive, L/R irrelevant). Any other key restarts capture with
// the new key.
internal sealed class CaptureMode
{
    /// <summary>
    /// The only codes treated as modifiers here; any other key is captured as a single key.
    /// </summary>
    private static readonly IReadOnlySet<uint> Modifiers = new HashSet<uint>
    {
        160, 161, 162, 163, 164, 165, 91, 92,
    };

    private readonly object _gate = new();
    /// <summary>
    /// One entry per distinct generic, so left and right of the same modifier count once; it can
    /// grow past two.
    /// </summary>
    private readonly List<uint> _mods = new(); // OS Generic of each modifier held
    private bool _armed;
    private uint _downVk;
    private CancellationTokenSource _cts;

    public bool IsArmed { get { lock (_gate) return _armed; } }

    public void Arm()
    {
        lock (_gate)
        {
            _cts?.Cancel(); _cts = null;
            _downVk = 0;
            _mods.Clear();
            _armed = true;
        }
    }

    public void Disarm()
    {
        lock (_gate)
        {
            _armed = false;
            _cts?.Cancel(); _cts = null;
            _downVk = 0;
            _mods.Clear();
        }
    }

    // Returns true if the key must be swallowed.
    public bool OnKeyDown(uint vk)
    {
        CancellationTokenSource cts = null;
        uint capturedVk = 0;
        bool needMask = false;

        lock (_gate)
        {
            if (!_armed)
                return false;

            if (Modifiers.Contains(vk))
            {
                uint gen = Chords.GenericOf(vk);
                if (_mods.Contains(gen))
                    return false; // auto-repeat

                _mods.Add(gen);
                // Only the second distinct modifier completes a chord. A third press (Count 3) is
                // ignored, and so is a modifier pressed while a plain key is pending.
                if (_mods.Count != 2
                    || (_downVk != 0 && !Chords.IsChord(_downVk)))
                {
                    // A third or conflicting modifier spoils the attempt.
                    if (Chords.IsChord(_downVk))
                    {
                        _cts?.Cancel(); _cts = null;
                        _downVk = 0;
                    }
                    return false;
                }

                capturedVk = Chords.Code(_mods[0], _mods[1]);
                needMask = _mods.Contains(91); // Win: Start-menu mask
            }
            else
            {
                // Auto-repeat of the pending key is swallowed without restarting the 300 ms timer.
                if (vk == _downVk)
                    return true;

                capturedVk = vk;
            }

            // Cancelling the previous timer means only the newest candidate can confirm.
            _cts?.Cancel();
            _downVk = capturedVk;
            cts = new CancellationTokenSource();
            _cts = cts;
        }

        // Sent after leaving the lock so the gate is not held during the send.
        if (needMask)
            StartMenuMask.Send();

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(300, cts.Token);
                // Reached only if no key-up or newer key-down cancelled the token within 300 ms.
                ConfirmCapture(capturedVk);
            }
            catch (OperationCanceledException)
            {
            }
        });

        // A modifier is still passed through to the OS: swallowing it would
        // freeze the keyboard state, and for a Win-based chord the menu mask
        // already keeps the Start menu from opening.
        return !Modifiers.Contains(vk);
    }

    public void OnKeyUp(uint vk)
    {
        lock (_gate)
        {
            if (!_armed)
                return;

            if (Modifiers.Contains(vk))
            {
                _mods.Remove(Chords.GenericOf(vk));
                // Releasing a modifier drops only a pending chord candidate; a pending single key
                // stays.
                if (!Chords.IsChord(_downVk))
                    return;
            }
            else if (vk != _downVk)
            {
                return;
            }

            // The candidate was released before the confirm tick.
            _cts?.Cancel();
            _cts = null;
            _downVk = 0;
        }
    }

    private void ConfirmCapture(uint vk)
    {
        lock (_gate)
        {
            // A Disarm between the timer and this point drops the capture.
            if (!_armed)
                return;

            _armed = false;
            // No cancel here, because this token's own timer is the one completing.
            _cts = null;
            _downVk = 0;
            _mods.Clear();
        }

        // Sent outside the lock, at most once per arming since _armed was cleared above.
        IPC.Send(
            new KeyCapturedEvent("keyCaptured", (int)vk),
            JsonCtx.Default.KeyCapturedEvent);
    }
}
