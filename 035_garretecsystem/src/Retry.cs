/*
 * Runs an action repeatedly until it succeeds, bounded either by a number of tries (Tries) or by
 * elapsed time (Duration), and reports success as a bool. After each failure the optional undo
 * runs, then the thread sleeps before the next try. The last exception is kept so that, once the
 * limit is reached, it can be rethrown when throwError is set; otherwise false is returned.
 */
using System;
using System.Diagnostics;
using System.Threading;
using garretec.log;

namespace garretec.system;

public static class Retry
{
	public static bool Tries(int maxTries, int sleepBetweenTriesInMs, bool throwError, bool log, string name, Action action, Action? undo = null)
	{
		if (log)
		{
			Log.Debug($"   Retry.Tries '{name}' '{maxTries}'");
		}
		Exception? lastException = null;
		// Tries count from 1; with maxTries at zero or below no try runs, nothing is thrown and
		// false is returned.
		for (int i = 1; i <= maxTries; i++)
		{
			try
			{
				if (log)
				{
					Log.Debug($"      attempting try : '{i}'");
				}
				action();
				if (log)
				{
					Log.Debug($"      success on try : '{i}'");
				}
				return true;
			}
			catch (Exception ex)
			{
				lastException = ex;
				if (log)
				{
					Log.Debug($"      error on try : '{i}' '{ex.GetType().Name}' '{ex.Message}'");
				}
				// An undo exception is only logged and never stops the remaining tries.
				if (undo != null)
				{
					try
					{
						if (log)
						{
							Log.Debug("      running undo");
						}
						undo();
						if (log)
						{
							Log.Debug("      undo completed");
						}
					}
					catch (Exception ex2)
					{
						if (log)
						{
							Log.Warn($"      error on undo : '{ex2.GetType().Name}' '{ex2.Message}'");
						}
					}
				}
			}
			// This also runs after a failed last try, before the loop ends.
			if (sleepBetweenTriesInMs > 0)
			{
				Thread.Sleep(sleepBetweenTriesInMs);
			}
		}
		if (lastException != null)
		{
			if (log)
			{
				Log.Warn($"      error on last try : '{lastException.GetType().Name}' '{lastException.Message}'");
			}
			if (throwError)
			{
				throw lastException;
			}
		}
		if (log)
		{
			Log.Warn("      gave up after last try");
		}
		return false;
	}
	public static bool Duration(int durationInMs, int sleepBetweenTriesInMs, bool throwError, bool log, string name, Action action, Action? undo = null)
	{
		Exception? lastException = null;
		if (log)
		{
			Log.Debug($"   Retry.Duration '{name}' '{durationInMs}'ms");
		}
		// A zero sleep would turn the loop into a busy spin for the whole duration.
		if (sleepBetweenTriesInMs <= 0)
		{
			throw new ArgumentException("'sleepBetweenTriesInMs' must be greater than zero");
		}
		int i = 0;
		Stopwatch stopwatch = new Stopwatch();
		stopwatch.Start();
		// The deadline is checked only before each try, so a slow action may run past it; with
		// 1000 ms and 300 ms sleeps, an instant failing action is tried at about 0, 300, 600 and
		// 900 ms.
		for (long elapsedMs = stopwatch.ElapsedMilliseconds; elapsedMs < durationInMs; elapsedMs = stopwatch.ElapsedMilliseconds)
		{
			try
			{
				if (log)
				{
					Log.Debug($"      attempting try : '{i}'");
				}
				action();
				if (log)
				{
					Log.Debug($"      success on try : '{i}'");
				}
				return true;
			}
			catch (Exception ex)
			{
				lastException = ex;
				if (log)
				{
					Log.Debug($"      error on try : '{i}' '{ex.GetType().Name}' '{ex.Message}'");
				}
				if (undo != null)
				{
					try
					{
						if (log)
						{
							Log.Debug("      running undo");
						}
						undo();
						if (log)
						{
							Log.Debug("      undo completed");
						}
					}
					catch (Exception ex2)
					{
						if (log)
						{
							Log.Warn($"      error on undo : '{ex2.GetType().Name}' '{ex2.Message}'");
						}
					}
				}
			}
			Thread.Sleep(sleepBetweenTriesInMs);
			// This counter starts at 0, unlike the 1-based count in Tries.
			i++;
		}
		if (lastException != null)
		{
			if (log)
			{
				Log.Warn($"      error on last try : '{lastException.GetType().Name}' '{lastException.Message}'");
			}
			if (throwError)
			{
				throw lastException;
			}
		}
		if (log)
		{
			Log.Warn("      gave up after duration elapsed");
		}
		return false;
	}
}
