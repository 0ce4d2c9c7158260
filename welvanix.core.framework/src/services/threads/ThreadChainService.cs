/*
 * Records, for each managed thread id, the set of thread ids in that thread's chain: its own id,
 * its parent's id and the parent's recorded chain. A thread builds its entry when it starts, reads
 * it through GetThreadIdChain and drops it with RemoveThreadChain, all keyed by
 * Thread.CurrentThread.
 */
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.services;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace welvanix.core.framework.services.threads;

public sealed class ThreadChainService : Service, IThreadChain
{
    private readonly ConcurrentDictionary<int,int[]> threadChains = new ConcurrentDictionary<int, int[]>();

    public void CreateThreadChain(Thread parentThread)
    {
         int[] parentThreadChain = threadChains.GetOrAdd(parentThread.ManagedThreadId, (int t) => { return new int[0]; });
         // The HashSet removes duplicate ids, so the array holds each id once, in no defined
         // order.
         threadChains[Thread.CurrentThread.ManagedThreadId]    = new HashSet<int>(parentThreadChain) { Thread.CurrentThread.ManagedThreadId, parentThread.ManagedThreadId }.ToArray();
    }
    public void RemoveThreadChain()
    {
        threadChains.TryRemove(Thread.CurrentThread.ManagedThreadId, out int[] _);
    }
    public int[] GetThreadIdChain()
    {
        if (threadChains.TryGetValue(Thread.CurrentThread.ManagedThreadId, out int[] result)) { return result; }
        return new int[0];
    }
}
