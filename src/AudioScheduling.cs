/*
 * Raises the calling thread's priority and registers it with the Windows multimedia scheduler
 * under the "Audio" task, then undoes both on Dispose. Run starts a dedicated background thread,
 * wraps an action in this scope and reports completion or the thrown exception through a task.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Cyvitec.Wpf;

/// <summary>Join the shared WASAPI scheduling class and elevate only this thread.</summary>
internal sealed class AudioScheduling : IDisposable
{
    [DllImport("avrt.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr AvSetMmThreadCharacteristics(string task, ref uint index);
    [DllImport("avrt.dll", SetLastError = true)]
    private static extern bool AvRevertMmThreadCharacteristics(IntPtr handle);

    private IntPtr handle;
    private readonly ThreadPriority previous;

    /// <summary>
    /// Dispose restores state through Thread.CurrentThread, so it must run on the constructing
    /// thread; Run keeps that true with its using block.
    /// </summary>
    internal AudioScheduling()
    {
        previous = Thread.CurrentThread.Priority;
        try
        {
            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            uint index = 0;
            // A zero handle on failure makes Dispose skip the revert; if avrt.dll is missing, the
            // raised priority still stays until Dispose.
            handle = AvSetMmThreadCharacteristics("Audio", ref index);
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    public void Dispose()
    {
        if (handle != IntPtr.Zero) AvRevertMmThreadCharacteristics(handle);
        handle = IntPtr.Zero;
        Thread.CurrentThread.Priority = previous;
    }

    internal static Task Run(Action action)
    {
        // Dedicated background thread: PCM delivery must never land on a pooled worker.
        var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { using (new AudioScheduling()) action(); finished.TrySetResult(true); }
            catch (Exception exception) { finished.TrySetException(exception); }
        })
        { IsBackground = true, Name = "Cyvitec PCM TX" };
        thread.Start();
        return finished.Task;
    }
}
