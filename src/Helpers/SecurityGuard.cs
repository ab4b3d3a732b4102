using System.Diagnostics;
using System.Windows;
using Serilog;

namespace aldeZa.Helpers;

/// <summary>
/// Keeps the client from running under a debugger: checked once at start, then watched while the
/// app runs.
/// </summary>
public static class SecurityGuard
{
    /// <summary>False in a debug environment (a debugger attached).</summary>
    public static bool RunChecks() => !Debugger.IsAttached;

    /// <summary>
    /// Polls for a debugger until the token is cancelled; when one attaches, the app is shut down
    /// on its dispatcher, as the start does.
    /// </summary>
    public static void StartWatchdog(CancellationToken token)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), token);
                    if (!Debugger.IsAttached) continue;
                    Log.Warning("Debugger attached, shutting down");
                    Application.Current?.Dispatcher.BeginInvoke(() => Application.Current.Shutdown());
                    return;
                }
            }
            catch (OperationCanceledException) { }
        }, token);
    }
}
