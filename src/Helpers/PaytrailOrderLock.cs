using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Helpers;

/// <summary>
/// Serialises Calculate / Confirm / callback handling for one order.
/// An in-process keyed lock; it only covers a single node.
/// </summary>
public static class PaytrailOrderLock
{
    private sealed class Entry
    {
        public readonly SemaphoreSlim gate = new(1, 1);
        public int refs;
    }

    // refcounted so completed orders do not leak one SemaphoreSlim per order forever
    private static readonly Dictionary<Guid, Entry> _entries = new();
    private static readonly object _mapGate = new();

    /// <summary>
    /// Acquires the order lock and returns a handle. The caller must dispose
    /// it exactly once, e.g. in a try/finally.
    /// </summary>
    public static async Task<Handle> LockAsync(Guid orderGuid, int timeoutMs = 30000)
    {
        Entry entry;
        lock (_mapGate)
        {
            if (!_entries.TryGetValue(orderGuid, out entry!))
            {
                entry = new Entry();
                _entries[orderGuid] = entry;
            }

            entry.refs++;
        }

        bool entered;
        try
        {
            entered = await entry.gate.WaitAsync(timeoutMs);
        }
        catch
        {
            // the returned Handle was never constructed, so its Dispose can't run:
            // release the ref here so the Entry does not stay in _entries forever
            Release(orderGuid, entry, false);
            throw;
        }

        return new Handle(orderGuid, entry, entered);
    }

    private static void Release(Guid orderGuid, Entry entry, bool entered)
    {
        if (entered)
            entry.gate.Release();

        lock (_mapGate)
        {
            entry.refs--;
            if (entry.refs <= 0 && _entries.TryGetValue(orderGuid, out var current) && ReferenceEquals(current, entry))
                _entries.Remove(orderGuid);
        }
    }

    /// <summary>
    /// Disposable handle returned by <see cref="LockAsync"/>. Dispose exactly once.
    /// Dispose is idempotent: a second call is a no-op rather than a double-release.
    /// </summary>
    public sealed class Handle : IDisposable
    {
        private readonly Guid _orderGuid;
        private readonly Entry _entry;
        private bool _disposed;

        internal Handle(Guid orderGuid, object entry, bool entered)
        {
            this._orderGuid = orderGuid;
            this._entry = (Entry)entry;
            Entered = entered;
        }

        /// <summary>True when the lock was actually acquired; false if the wait timed out.</summary>
        public bool Entered { get; }

        /// <summary>Releases the order lock. Safe to call more than once.</summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Release(_orderGuid, _entry, Entered);
        }
    }
}
