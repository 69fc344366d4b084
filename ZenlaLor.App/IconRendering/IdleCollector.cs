using System.Runtime;
using System.Threading;

namespace IconRendering;

internal static class IdleCollector
{
    static int pending;
    
    // After real work settles, collect and compact the heap once, gated on
    // the caller's own notion of idle.
    public static void RunWhenIdle(Func<bool> isIdle)
    {
        // Only one run is queued at a time: a second call before the flag is cleared does nothing.
        if(Interlocked.Exchange(ref pending, 1) == 1)
            return;
        
        Task.Run(async delegate
        {
            await Task.Delay(1500);
            // The flag clears before the idle check, so a later call can queue again even if this
            // one ends without collecting.
            Interlocked.Exchange(ref pending, 0);
            
            if(!isIdle())
                return;
            
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            // Collecting again after finalizers have run also frees the objects those finalizers
            // released.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        });
    }
}
