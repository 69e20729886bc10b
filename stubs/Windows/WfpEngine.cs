/*
 * Stands in for the Windows Filtering Platform's base filtering engine, in memory: it keeps
 * providers, sublayers and filters, opens sessions (a dynamic session's objects vanish when its
 * handle closes), runs one transaction at a time on a working copy that commit puts in force and
 * abort throws away, and lists filters through enumeration handles. It answers with the WFP status
 * codes the service's callers test for. The PInvoke functions in PInvoke.Wfp.cs call it.
 */
using Windows.Win32;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

namespace CalneTo.Stubs.WindowsHost;

/// <summary>A typed WFP value copied out of the caller's memory: a number, bytes, an address and mask, or a range of two values.</summary>
internal sealed record WfpValue(FWP_DATA_TYPE Type, ulong Scalar, byte[]? Bytes = null, WfpValue? Low = null, WfpValue? High = null)
{
    /// <summary>The value a union of this type holds at <paramref name="union"/>, or null for a type the stand-in doesn't keep.</summary>
    internal static unsafe WfpValue? Read(FWP_DATA_TYPE type, byte* union)
    {
        var pointer = *(byte**)union;
        switch (type)
        {
            case FWP_DATA_TYPE.FWP_EMPTY: return new(type, 0);
            case FWP_DATA_TYPE.FWP_UINT8: return new(type, *union);
            case FWP_DATA_TYPE.FWP_UINT16: return new(type, *(ushort*)union);
            case FWP_DATA_TYPE.FWP_UINT32: return new(type, *(uint*)union);
            case FWP_DATA_TYPE.FWP_UINT64: return pointer is null ? null : new(type, *(ulong*)pointer);
            case FWP_DATA_TYPE.FWP_BYTE_BLOB_TYPE:
                var blob = (FWP_BYTE_BLOB*)pointer;
                return blob is null ? null : new(type, 0, new ReadOnlySpan<byte>(blob->data, (int)blob->size).ToArray());
            case FWP_DATA_TYPE.FWP_V4_ADDR_MASK:
                var v4 = (FWP_V4_ADDR_AND_MASK*)pointer;
                return v4 is null ? null : new(type, v4->addr | (ulong)v4->mask << 32);
            case FWP_DATA_TYPE.FWP_V6_ADDR_MASK:
                var v6 = (FWP_V6_ADDR_AND_MASK*)pointer;
                return v6 is null ? null : new(type, v6->prefixLength, v6->addr.AsSpan().ToArray());
            case FWP_DATA_TYPE.FWP_RANGE_TYPE:
                var range = (FWP_RANGE0*)pointer;
                if (range is null) return null;
                var low = Read(range->valueLow.type, (byte*)&range->valueLow.Anonymous);
                var high = Read(range->valueHigh.type, (byte*)&range->valueHigh.Anonymous);
                return low is null || high is null ? null : new(type, 0, null, low, high);
            default: return null;
        }
    }

    /// <summary>Writes this value into a union at <paramref name="union"/>, allocating what it points to in <paramref name="set"/>.</summary>
    internal unsafe void Write(byte* union, NativeBlocks.Set set)
    {
        switch (Type)
        {
            case FWP_DATA_TYPE.FWP_UINT64:
                var wide = set.New<ulong>();
                *wide = Scalar;
                *(void**)union = wide;
                break;
            case FWP_DATA_TYPE.FWP_BYTE_BLOB_TYPE:
                var blob = set.New<FWP_BYTE_BLOB>();
                blob->size = (uint)Bytes!.Length;
                blob->data = set.Bytes(Bytes);
                *(void**)union = blob;
                break;
            case FWP_DATA_TYPE.FWP_V4_ADDR_MASK:
                var v4 = set.New<FWP_V4_ADDR_AND_MASK>();
                v4->addr = (uint)Scalar;
                v4->mask = (uint)(Scalar >> 32);
                *(void**)union = v4;
                break;
            case FWP_DATA_TYPE.FWP_V6_ADDR_MASK:
                var v6 = set.New<FWP_V6_ADDR_AND_MASK>();
                Bytes!.CopyTo(v6->addr.AsSpan());
                v6->prefixLength = (byte)Scalar;
                *(void**)union = v6;
                break;
            case FWP_DATA_TYPE.FWP_RANGE_TYPE:
                var range = set.New<FWP_RANGE0>();
                range->valueLow.type = Low!.Type;
                Low.Write((byte*)&range->valueLow.Anonymous, set);
                range->valueHigh.type = High!.Type;
                High.Write((byte*)&range->valueHigh.Anonymous, set);
                *(void**)union = range;
                break;
            default:
                *(ulong*)union = Scalar;
                break;
        }
    }
}

/// <summary>A provider as the engine keeps it; <paramref name="Owner"/> is the dynamic session that added it, or 0.</summary>
internal sealed record WfpProvider(Guid Key, string? Name, string? Description, uint Flags, long Owner);

/// <summary>A sublayer as the engine keeps it.</summary>
internal sealed record WfpSubLayer(Guid Key, string? Name, string? Description, uint Flags, Guid? Provider, ushort Weight, long Owner);

/// <summary>One condition of a kept filter.</summary>
internal sealed record WfpCondition(Guid Field, FWP_MATCH_TYPE Match, WfpValue Value);

/// <summary>A filter as the engine keeps it.</summary>
internal sealed record WfpFilter(
    ulong Id, Guid Key, string? Name, string? Description, FWPM_FILTER_FLAGS Flags, Guid? Provider,
    Guid Layer, Guid SubLayer, WfpValue Weight, WfpCondition[] Conditions, FWP_ACTION_TYPE Action, long Owner);

/// <summary>The engine in memory: its objects, its sessions, its one transaction at a time.</summary>
internal static class WfpEngine
{
    internal const uint FWP_E_FILTER_NOT_FOUND = 0x80320003;
    internal const uint FWP_E_LAYER_NOT_FOUND = 0x80320004;
    internal const uint FWP_E_PROVIDER_NOT_FOUND = 0x80320005;
    internal const uint FWP_E_SUBLAYER_NOT_FOUND = 0x80320007;
    internal const uint FWP_E_ALREADY_EXISTS = 0x80320009;
    internal const uint FWP_E_IN_USE = 0x8032000A;
    internal const uint FWP_E_DYNAMIC_SESSION_IN_PROGRESS = 0x8032000B;
    internal const uint FWP_E_NO_TXN_IN_PROGRESS = 0x8032000D;
    internal const uint FWP_E_TXN_IN_PROGRESS = 0x8032000E;
    internal const uint FWP_E_TIMEOUT = 0x80320012;
    internal const uint FWP_E_LIFETIME_MISMATCH = 0x80320016;
    internal const uint ERROR_INVALID_HANDLE = 6;
    internal const uint ERROR_INVALID_PARAMETER = 87;

    /// <summary>The persistent flag, alike for providers, sublayers and filters.</summary>
    private const uint Persistent = 1;

    /// <summary>What the engine holds at one moment; a transaction works on a copy of it.</summary>
    private sealed class State
    {
        public Dictionary<Guid, WfpProvider> Providers = [];
        public Dictionary<Guid, WfpSubLayer> SubLayers = [];
        public SortedDictionary<ulong, WfpFilter> Filters = [];

        public State Copy() => new() { Providers = new(Providers), SubLayers = new(SubLayers), Filters = new(Filters) };

        /// <summary>Drops what a dynamic session added.</summary>
        public void DropOwnedBy(long session)
        {
            foreach (var id in Filters.Values.Where(f => f.Owner == session).Select(f => f.Id).ToList()) Filters.Remove(id);
            foreach (var key in SubLayers.Values.Where(s => s.Owner == session).Select(s => s.Key).ToList()) SubLayers.Remove(key);
            foreach (var key in Providers.Values.Where(p => p.Owner == session).Select(p => p.Key).ToList()) Providers.Remove(key);
        }
    }

    /// <summary>An open engine handle.</summary>
    private sealed class Session(long id, bool dynamic, uint waitMs)
    {
        public readonly long Id = id;
        public readonly bool Dynamic = dynamic;
        public readonly int WaitMs = waitMs is 0 or uint.MaxValue ? Timeout.Infinite : (int)Math.Min(waitMs, int.MaxValue);
        public State? Working;
    }

    private static readonly object s_gate = new();
    private static readonly Dictionary<long, Session> s_sessions = [];
    private static readonly Dictionary<long, Queue<WfpFilter>> s_enums = [];
    private static State s_committed = new();
    private static Session? s_txnOwner;
    private static long s_nextHandle = 0x1000;
    private static ulong s_nextFilterId = 0x10000;

    /// <summary>The layers the stand-in engine knows: those PInvoke declares.</summary>
    private static readonly HashSet<Guid> Layers =
    [
        PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V4,
        PInvoke.FWPM_LAYER_ALE_AUTH_CONNECT_V6,
        PInvoke.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4,
        PInvoke.FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6,
    ];

    /// <summary>Opens a session and returns its handle value.</summary>
    internal static long Open(bool dynamic, uint waitMs)
    {
        lock (s_gate)
        {
            var session = new Session(++s_nextHandle, dynamic, waitMs);
            s_sessions[session.Id] = session;
            return session.Id;
        }
    }

    /// <summary>Closes a session: its transaction is aborted, and a dynamic session's objects go.</summary>
    internal static void Close(long handle)
    {
        lock (s_gate)
        {
            if (!s_sessions.Remove(handle, out var session)) return;
            if (session.Working is not null) EndTransaction(session);
            if (!session.Dynamic) return;
            s_committed.DropOwnedBy(session.Id);
            s_txnOwner?.Working?.DropOwnedBy(session.Id);
        }
    }

    internal static uint Begin(long handle)
    {
        lock (s_gate)
        {
            if (!s_sessions.TryGetValue(handle, out var session)) return ERROR_INVALID_HANDLE;
            if (session.Working is not null) return FWP_E_TXN_IN_PROGRESS;
            if (!WaitForTurn(session)) return FWP_E_TIMEOUT;
            session.Working = s_committed.Copy();
            s_txnOwner = session;
            return 0;
        }
    }

    internal static uint Commit(long handle) => Finish(handle, commit: true);

    internal static uint Abort(long handle) => Finish(handle, commit: false);

    private static uint Finish(long handle, bool commit)
    {
        lock (s_gate)
        {
            if (!s_sessions.TryGetValue(handle, out var session)) return ERROR_INVALID_HANDLE;
            if (session.Working is null) return FWP_E_NO_TXN_IN_PROGRESS;
            if (commit) s_committed = session.Working;
            EndTransaction(session);
            return 0;
        }
    }

    private static void EndTransaction(Session session)
    {
        session.Working = null;
        s_txnOwner = null;
        Monitor.PulseAll(s_gate);
    }

    /// <summary>Waits, within the session's timeout, until no other session holds a transaction.</summary>
    private static bool WaitForTurn(Session session)
    {
        var deadline = session.WaitMs == Timeout.Infinite ? long.MaxValue : Environment.TickCount64 + session.WaitMs;
        while (s_txnOwner is not null && s_txnOwner != session)
        {
            var left = deadline - Environment.TickCount64;
            if (left <= 0) return false;
            Monitor.Wait(s_gate, left > int.MaxValue ? Timeout.Infinite : (int)left);
        }
        return true;
    }

    /// <summary>Runs one change in the session's transaction, or on its own as a transaction of one.</summary>
    private static uint Change(long handle, Func<Session, State, uint> change)
    {
        lock (s_gate)
        {
            if (!s_sessions.TryGetValue(handle, out var session)) return ERROR_INVALID_HANDLE;
            if (session.Working is not null) return change(session, session.Working);
            if (!WaitForTurn(session)) return FWP_E_TIMEOUT;
            var copy = s_committed.Copy();
            var status = change(session, copy);
            if (status == 0) s_committed = copy;
            return status;
        }
    }

    private static long OwnerOf(Session session) => session.Dynamic ? session.Id : 0;

    internal static uint AddProvider(long handle, WfpProvider provider) => Change(handle, (session, state) =>
    {
        if ((provider.Flags & Persistent) != 0 && session.Dynamic) return FWP_E_DYNAMIC_SESSION_IN_PROGRESS;
        if (state.Providers.ContainsKey(provider.Key)) return FWP_E_ALREADY_EXISTS;
        state.Providers[provider.Key] = provider with { Owner = OwnerOf(session) };
        return 0;
    });

    internal static uint DeleteProvider(long handle, Guid key) => Change(handle, (_, state) =>
    {
        if (!state.Providers.ContainsKey(key)) return FWP_E_PROVIDER_NOT_FOUND;
        if (state.SubLayers.Values.Any(s => s.Provider == key) || state.Filters.Values.Any(f => f.Provider == key)) return FWP_E_IN_USE;
        state.Providers.Remove(key);
        return 0;
    });

    internal static uint AddSubLayer(long handle, WfpSubLayer subLayer) => Change(handle, (session, state) =>
    {
        var persistent = (subLayer.Flags & Persistent) != 0;
        if (persistent && session.Dynamic) return FWP_E_DYNAMIC_SESSION_IN_PROGRESS;
        if (state.SubLayers.ContainsKey(subLayer.Key)) return FWP_E_ALREADY_EXISTS;
        if (subLayer.Provider is { } key)
        {
            if (!state.Providers.TryGetValue(key, out var provider)) return FWP_E_PROVIDER_NOT_FOUND;
            if (persistent && (provider.Flags & Persistent) == 0) return FWP_E_LIFETIME_MISMATCH;
        }
        state.SubLayers[subLayer.Key] = subLayer with { Owner = OwnerOf(session) };
        return 0;
    });

    internal static uint DeleteSubLayer(long handle, Guid key) => Change(handle, (_, state) =>
    {
        if (!state.SubLayers.ContainsKey(key)) return FWP_E_SUBLAYER_NOT_FOUND;
        if (state.Filters.Values.Any(f => f.SubLayer == key)) return FWP_E_IN_USE;
        state.SubLayers.Remove(key);
        return 0;
    });

    /// <summary>Adds a filter (an empty key gets a new one, an empty sublayer is the engine's own) and gives its id.</summary>
    internal static uint AddFilter(long handle, WfpFilter filter, out ulong id)
    {
        ulong added = 0;
        var status = Change(handle, (session, state) =>
        {
            var persistent = (filter.Flags & FWPM_FILTER_FLAGS.FWPM_FILTER_FLAG_PERSISTENT) != 0;
            if (persistent && session.Dynamic) return FWP_E_DYNAMIC_SESSION_IN_PROGRESS;
            if (!Layers.Contains(filter.Layer)) return FWP_E_LAYER_NOT_FOUND;
            if (filter.SubLayer != Guid.Empty)
            {
                if (!state.SubLayers.TryGetValue(filter.SubLayer, out var subLayer)) return FWP_E_SUBLAYER_NOT_FOUND;
                if (persistent && (subLayer.Flags & Persistent) == 0) return FWP_E_LIFETIME_MISMATCH;
            }
            if (filter.Provider is { } key)
            {
                if (!state.Providers.TryGetValue(key, out var provider)) return FWP_E_PROVIDER_NOT_FOUND;
                if (persistent && (provider.Flags & Persistent) == 0) return FWP_E_LIFETIME_MISMATCH;
            }
            var filterKey = filter.Key == Guid.Empty ? Guid.NewGuid() : filter.Key;
            if (state.Filters.Values.Any(f => f.Key == filterKey)) return FWP_E_ALREADY_EXISTS;
            added = ++s_nextFilterId;
            state.Filters[added] = filter with { Id = added, Key = filterKey, Owner = OwnerOf(session) };
            return 0;
        });
        id = status == 0 ? added : 0;
        return status;
    }

    internal static uint DeleteFilter(long handle, ulong id) => Change(handle, (_, state) =>
        state.Filters.Remove(id) ? 0 : FWP_E_FILTER_NOT_FOUND);

    /// <summary>Opens an enumeration of the filters the session sees that pass <paramref name="take"/>, and gives its handle.</summary>
    internal static uint CreateEnum(long handle, Func<WfpFilter, bool> take, out long enumHandle)
    {
        lock (s_gate)
        {
            enumHandle = 0;
            if (!s_sessions.TryGetValue(handle, out var session)) return ERROR_INVALID_HANDLE;
            var state = session.Working ?? s_committed;
            enumHandle = ++s_nextHandle;
            s_enums[enumHandle] = new Queue<WfpFilter>(state.Filters.Values.Where(take));
            return 0;
        }
    }

    /// <summary>The next filters of an enumeration, at most <paramref name="most"/>; none once it is done.</summary>
    internal static uint NextFromEnum(long enumHandle, uint most, out List<WfpFilter> filters)
    {
        lock (s_gate)
        {
            filters = [];
            if (!s_enums.TryGetValue(enumHandle, out var queue)) return ERROR_INVALID_HANDLE;
            while (filters.Count < most && queue.TryDequeue(out var filter)) filters.Add(filter);
            return 0;
        }
    }

    internal static uint DestroyEnum(long enumHandle)
    {
        lock (s_gate)
        {
            return s_enums.Remove(enumHandle) ? 0 : ERROR_INVALID_HANDLE;
        }
    }
}
