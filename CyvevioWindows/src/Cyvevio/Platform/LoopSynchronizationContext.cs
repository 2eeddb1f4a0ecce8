using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Cyvevio.Platform;

/// <summary>
/// A synchronization context that marshals work onto the thread that created it. Posted
/// callbacks are queued and drained by a hidden message-only window owned by that thread.
/// </summary>
public sealed class LoopSynchronizationContext : SynchronizationContext, IDisposable
{
    /// <summary>
    /// Posted to the hidden window so the owning thread's message loop runs the drain; any value
    /// not handled there returns null and falls through.
    /// </summary>
    private const uint Drain = 0x8000 + 2; // WM_APP + 2

    private readonly HWND _hwnd;
    private readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _queue = new();
    private readonly int _threadId = Environment.CurrentManagedThreadId;

    public LoopSynchronizationContext()
    {
        _hwnd = WindowClass.Get("CyvevioEngine.Loop")
            .Create(
                WINDOW_EX_STYLE.WS_EX_LEFT,
                WINDOW_STYLE.WS_OVERLAPPED,
                0, 0, 0, 0,
                "",
                (hwnd, msg, _, _) =>
                {
                    if (msg != Drain) return null;

                    // One message drains everything queued, so several posts collapsing into fewer
                    // messages lose no work.
                    while (_queue.TryDequeue(out var work))
                        work.Callback(work.State);

                    return new LRESULT(0);
                });
    }

    public override void Post(SendOrPostCallback d, object? state)
    {
        _queue.Enqueue((d, state));
        // The item is queued before the message is posted, so the drain that message triggers
        // always finds it.
        PInvoke.PostMessage(_hwnd, Drain, 0, 0);
    }

    public override void Send(SendOrPostCallback d, object? state)
    {
        // Waiting on its own thread would deadlock, because the drain can only run once this
        // thread returns to its loop.
        if (Environment.CurrentManagedThreadId == _threadId)
        {
            d(state);
            return;
        }

        using var done = new ManualResetEventSlim();
        ExceptionDispatchInfo? error = null;
        // The event is set in finally so a throwing callback still releases the waiting thread,
        // and the exception is rethrown on the calling thread.
        Post(o => { try { d(o); } catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); } finally { done.Set(); } }, state);
        done.Wait();
        error?.Throw();
    }

    /// <summary>
    /// Every copy must share the same window and queue, so the instance itself is returned.
    /// </summary>
    public override SynchronizationContext CreateCopy() => this;

    public void Dispose() => PInvoke.DestroyWindow(_hwnd);
}
