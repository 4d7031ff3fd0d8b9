using System.ComponentModel;
using System.Diagnostics;

namespace TorleVan.Infrastructure.Platform;

/// <summary>
/// A command-line tool run for its output. Disposing it stops the tool if it is still running
/// and waits for it, so no child is left behind or unreaped.
/// </summary>
internal sealed class HelperProcess : IDisposable
{
    private HelperProcess(Process process) => Process = process;

    public Process Process { get; }

    /// <summary>Throws Win32Exception when the tool can't be started.</summary>
    public static HelperProcess Start(ProcessStartInfo start) =>
        new(Process.Start(start) ?? throw new IOException($"{start.FileName} didn't start."));

    /// <summary>Kills the tool and anything it started; safe to call more than once, from any thread.</summary>
    public void Stop()
    {
        try
        {
            if (!Process.HasExited) Process.Kill(entireProcessTree: true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            // It ended on its own in the meantime.
        }
    }

    public void Dispose()
    {
        Stop();
        try { Process.WaitForExit(); }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) { }
        Process.Dispose();
    }
}
