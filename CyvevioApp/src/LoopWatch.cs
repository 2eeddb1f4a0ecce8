using System;
using System.Threading;

namespace Cyvevio.App;

// Watches the engine's loop from a background thread: when the loop stops
// beating for longer than StallMs it logs where it was last seen, and it logs
// again once the loop is running.
internal static class LoopWatch
{
	const int StallMs = 3000; // well over the 1s frame cadence

	/// <summary>
	/// Seeded at load so the first check measures from startup, not from zero.
	/// </summary>
	static long _beat = Environment.TickCount64;

	// Written by the loop thread, read by the watcher: stale reads are harmless.
	static volatile string _where = "start";

	public static void Beat(string where)
	{
		_where = where;
		// Interlocked keeps the 64-bit tick write whole; the watcher reads it with
		// Interlocked.Read.
		Interlocked.Exchange(ref _beat, Environment.TickCount64);
	}

	public static void Start(Action<string> log)
	{
		new Thread(() =>
		{
			var flagged = 0L;
			for (;;)
			{
				Thread.Sleep(1000);
				var beat = Interlocked.Read(ref _beat);
				var stalled = Environment.TickCount64 - beat;
				// Keying the flag on the beat value logs each stall once, however long it lasts; a
				// new beat that stalls again is logged afresh.
				if (stalled >= StallMs && flagged != beat)
				{
					flagged = beat;
					log($"watch: loop stalled {stalled / 1000.0:F1}s in {_where}");
				}
				else if (stalled < StallMs && flagged != 0L)
				{
					log("watch: loop running again");
					flagged = 0L;
				}
			}
		}) { IsBackground = true, Name = "CyvevioEngine watch" }.Start();
	}
}
