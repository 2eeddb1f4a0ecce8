using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Cyvevio.Platform.Desktop;

/// <summary>
/// One thread that owns every desktop window. User32 message queues are per-thread, so windows must
/// be created, their messages pumped and they must be destroyed on one thread.
///
/// Work arrives as Post for fire and forget and Invoke for when the caller needs the answer.
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class DesktopThread
{
    // One per process: one message queue.
    static readonly Lazy<DesktopThread> _shared = new(() => new DesktopThread());
    public static DesktopThread Shared => _shared.Value;

    public static Action<string>? Log { get; set; }

    readonly ConcurrentQueue<Action> _work = new();
    readonly AutoResetEvent _wake = new(false);
    readonly Thread _thread;
    int _threadId;

    DesktopThread()
    {
        using var started = new ManualResetEventSlim();
        _thread = new Thread(() => Run(started))
        {
            IsBackground = true,
            Name = "CyvevioEngine desktop",
        };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Blocks until the thread has recorded its id and installed its context, so IsCurrent and
        // Post are valid as soon as Shared returns.
        started.Wait();
    }

    public bool IsCurrent => Environment.CurrentManagedThreadId == _threadId;

    public void Post(Action a) { _work.Enqueue(a); _wake.Set(); }

    public T Invoke<T>(Func<T> f)
    {
        // Running inline on the desktop thread avoids waiting on a queue this very thread must
        // drain, which would deadlock.
        if (IsCurrent) return f();
        T? result = default;
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Post(() => { try { result = f(); } catch (Exception e) { error = e; } finally { done.Set(); } });
        done.Wait();
        // The original exception is wrapped as the inner one so the desktop thread's stack trace
        // is kept.
        if (error is not null) throw new InvalidOperationException("desktop thread: " + error.Message, error);
        return result!;
    }

    public void Invoke(Action a) => Invoke<int>(() => { a(); return 0; });

    /// <summary>Runs an asynchronous body on this thread and returns its result. The body's
    /// awaits capture this thread's SynchronizationContext, so every continuation is
    /// marshaled back here the way Post/Invoke would.</summary>
    public Task<T> Run<T>(Func<Task<T>> f)
    {
        // Continuations of the returned task run asynchronously, so a caller's await never resumes
        // on the desktop thread inside SetResult.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async () => { try { tcs.SetResult(await f()); } catch (Exception e) { tcs.SetException(e); } });
        return tcs.Task;
    }

    unsafe void Run(ManualResetEventSlim started)
    {
        _threadId = Environment.CurrentManagedThreadId;
        // Installed before signalling start, so an await inside any posted work returns here.
        SynchronizationContext.SetSynchronizationContext(new Context(this));
        started.Set();

        // The wait handle stays alive as long as _wake, which this object holds for the process.
        HANDLE wake = (HANDLE)_wake.SafeWaitHandle.DangerousGetHandle();
        for (;;)
        {
            // Message queue changes wake this too, which lets us dispatch window messages.
            PInvoke.MsgWaitForMultipleObjectsEx(new ReadOnlySpan<HANDLE>(in wake),
                uint.MaxValue,
                QUEUE_STATUS_FLAGS.QS_ALLINPUT,
                MSG_WAIT_FOR_MULTIPLE_OBJECTS_EX_FLAGS.MWMO_INPUTAVAILABLE);

            // Queued work runs before messages so an Invoke caller is not held behind a burst of
            // window traffic.
            while (_work.TryDequeue(out Action? a))
            {
                // A failing work item is logged and the loop continues; one bad action must not
                // end the thread that owns every window.
                try { a(); } catch (Exception e) { Log?.Invoke($"desktop thread: {e}"); }
            }

            // The whole queue is drained each pass; MWMO_INPUTAVAILABLE makes the wait return even
            // for input that was already seen but not removed.
            while (PInvoke.PeekMessage(out MSG m, HWND.Null, 0, 0, Windows.Win32.UI.WindowsAndMessaging.PEEK_MESSAGE_REMOVE_TYPE.PM_REMOVE))
            {
                PInvoke.TranslateMessage(&m);
                PInvoke.DispatchMessage(&m);
            }
        }
    }

    sealed class Context : SynchronizationContext
    {
        DesktopThread dt;
        public Context(DesktopThread thread) => dt = thread;
        public override void Post(SendOrPostCallback d, object? state) => dt.Post(() => d(state));
        /// <summary>
        /// Send blocks the caller until the callback has run here, or runs it inline when already
        /// on this thread.
        /// </summary>
        public override void Send(SendOrPostCallback d, object? state) => dt.Invoke(() => d(state));
        // The base copy is a plain context that would run callbacks on the thread pool.
        public override SynchronizationContext CreateCopy() => this;
    }
}
