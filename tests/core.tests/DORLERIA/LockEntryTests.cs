/*
 * Checks that a shared holder released during another request's collection lookup is dropped from
 * the entry's active list. A DispatchProxy stands in for the collection manager. Its
 * OpenCollection signals Entered and then blocks on Go, so the test can release the first handle
 * at exactly that point.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using DORLERIA;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Collections.Locking;
using Xunit;

namespace core.tests.DORLERIA;

/// <summary>
/// A lock entry of a lock manager over collections whose lookup of the collection to escalate to
/// waits until the test lets it go on, and then finds none.
/// </summary>
public class LockEntryTests
{
    public class GatedCollections : DispatchProxy
    {
        public readonly ManualResetEventSlim Entered = new ManualResetEventSlim();
        public readonly ManualResetEventSlim Go = new ManualResetEventSlim();

        protected override object Invoke(MethodInfo method, object[] args)
        {
            if (method.Name == nameof(ICollectionManager.OpenCollection))
            {
                Entered.Set();
                Go.Wait();
            }
            // Every other call returns the return type's default, as does OpenCollection once it
            // is let go: null for references, zero for value types.
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }

    [Fact]
    public async Task ASharedHolderReleasedWhileTheEntryEscalatesIsNoLongerActive()
    {
        var collections = DispatchProxy.Create<ICollectionManager, GatedCollections>();
        var gate = (GatedCollections)(object)collections;
        using var manager = new LockManager(collections);
        var entry = (LockEntry)manager.GetEntry(new[] { "a" }, true);

        var first = await entry.GetWaiter(new LockParameters { Exclusive = false }).GetHandle();
        // Runs on its own thread, since it blocks in OpenCollection until Go is set.
        var escalated = Task.Run(() => entry.GetWaiter(new LockParameters { Exclusive = false, Domain = LockDomain.MasterRepository }).GetHandle());
        // The ten-second bound makes a request that never reaches the lookup fail the test instead
        // of hanging it.
        Assert.True(gate.Entered.Wait(10000));
        first.Release();
        gate.Go.Set();
        var second = await escalated;

        // Only the second handle is active; the released first one must not linger.
        Assert.Equal(new[] { second }, entry.QueryActive());
    }
}
