/*
 * Wraps one started player process: Playing reports whether it is still running, Stop kills it
 * along with its process tree, and Dispose releases the Process handle once.
 */
using System.Diagnostics;

namespace RenvaTor.Runtime.Core;

/// <summary>One running player process; stopping it ends the process and everything it started.</summary>
internal sealed class ProcessSoundPlay : INativeSoundPlay
{
    private readonly Process process;
    /// <summary>
    /// 0 until the first Dispose sets it to 1; after that Playing is false and Stop does nothing.
    /// </summary>
    private int disposed;

    internal ProcessSoundPlay(Process process) => this.process = process ?? throw new ArgumentNullException(nameof(process));

    public bool Playing
    {
        get
        {
            if (Volatile.Read(ref disposed) != 0) return false;
            try
            {
                return !process.HasExited;
            }
            catch (InvalidOperationException)
            {
                // HasExited can throw InvalidOperationException, and that case counts as not
                // playing.
                return false;
            }
        }
    }

    public void Stop()
    {
        if (!Playing) return;
        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // The process ended between the check and the kill.
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        process.Dispose();
    }
}
