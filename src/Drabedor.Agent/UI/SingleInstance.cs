using System;
using System.Threading;

namespace Drabedor.Agent.UI;

/// <summary>
/// Named-event handshake so a second launch can signal the running copy to surface its window.
/// </summary>
static class SingleInstance
{
    /// <summary>Tell a running instance to surface its window (no-op if none exists).</summary>
    public static void Signal(string name)
    {
        try
        {
            using var ev = EventWaitHandle.OpenExisting(name);
            ev.Set();
        }
        catch (WaitHandleCannotBeOpenedException) { }   // no instance running
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Listen for activation signals and invoke <paramref name="show"/> on the UI thread.</summary>
    public static void Listen(string name, Action show)
    {
        var ui = SynchronizationContext.Current;
        var ev = new EventWaitHandle(false, EventResetMode.AutoReset, name);
        var t = new Thread(() =>
        {
            while (ev.WaitOne())
            {
                if (ui != null) ui.Post(_ => show(), null);
                else show();
            }
        })
        { IsBackground = true, Name = "SingleInstance" };
        t.Start();
    }
}
