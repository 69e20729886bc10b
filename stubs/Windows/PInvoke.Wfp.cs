/*
 * Stands in for CsWin32's Windows Filtering Platform functions and constants (fwpuclnt.dll) and the
 * engine's safe handle, declared by hand in the shapes CsWin32 generates since CsWin32 is not served
 * off Windows. Each call copies what the caller points at into the in-memory engine (WfpEngine.cs),
 * or copies the engine's filters out into native memory the caller frees with FwpmFreeMemory0.
 */
using System.Runtime.InteropServices;
using CalneTo.Stubs.WindowsHost;
using Windows.Win32.Foundation;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;
using Windows.Win32.Security;
using Windows.Win32.System.Rpc;

namespace Windows.Win32;

/// <summary>An open engine session; closing it ends the session, and a dynamic session's objects with it.</summary>
internal sealed class FwpmEngineClose0SafeHandle : SafeHandle
{
    internal FwpmEngineClose0SafeHandle() : base(-1, true) { }

    internal FwpmEngineClose0SafeHandle(IntPtr preexistingHandle, bool ownsHandle = true) : base(-1, ownsHandle) => SetHandle(preexistingHandle);

    public override bool IsInvalid => handle == 0 || handle == -1;

    protected override bool ReleaseHandle()
    {
        WfpEngine.Close((long)handle);
        return true;
    }
}

internal static unsafe partial class PInvoke
{
    /// <summary>Windows NT authentication, the only kind the stand-in engine takes.</summary>
    internal const uint RPC_C_AUTHN_WINNT = 10;

    internal const uint FWPM_SESSION_FLAG_DYNAMIC = 0x1;
    internal const uint FWPM_PROVIDER_FLAG_PERSISTENT = 0x1;
    internal const uint FWPM_SUBLAYER_FLAG_PERSISTENT = 0x1;

    internal static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 = new(0xc38d57d1, 0x05a7, 0x4c33, 0x90, 0x4f, 0x7f, 0xbc, 0xee, 0xe6, 0x0e, 0x82);
    internal static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6 = new(0x4a72393b, 0x319f, 0x44bc, 0x84, 0xc3, 0xba, 0x54, 0xdc, 0xb3, 0xb6, 0xb4);
    internal static readonly Guid FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4 = new(0xe1cd9fe7, 0xf4b5, 0x4273, 0x96, 0xc0, 0x59, 0x2e, 0x48, 0x7b, 0x86, 0x50);
    internal static readonly Guid FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6 = new(0xa3b42c97, 0x9f04, 0x4672, 0xb8, 0x7e, 0xce, 0xe9, 0xc4, 0x83, 0x25, 0x7f);

    internal static readonly Guid FWPM_CONDITION_ALE_APP_ID = new(0xd78e1e87, 0x8644, 0x4ea5, 0x94, 0x37, 0xd8, 0x09, 0xec, 0xef, 0xc9, 0x71);
    internal static readonly Guid FWPM_CONDITION_IP_REMOTE_ADDRESS = new(0xb235ae9a, 0x1d64, 0x49b8, 0xa4, 0x4c, 0x5f, 0xf3, 0xd9, 0x09, 0x50, 0x45);
    internal static readonly Guid FWPM_CONDITION_IP_REMOTE_PORT = new(0xc35a604d, 0xd22b, 0x4e1a, 0x91, 0xb4, 0x68, 0xf6, 0x74, 0xee, 0x67, 0x4b);
    internal static readonly Guid FWPM_CONDITION_FLAGS = new(0x632ce23b, 0x5167, 0x435c, 0x86, 0xd7, 0xe9, 0x03, 0x68, 0x4a, 0xa8, 0x0c);

    internal const uint FWP_CONDITION_FLAG_IS_LOOPBACK = 0x1;

    /// <summary>Opens a session with the engine.</summary>
    internal static uint FwpmEngineOpen0(uint authnService, SEC_WINNT_AUTH_IDENTITY_W? authIdentity, FWPM_SESSION0? session, out FwpmEngineClose0SafeHandle engineHandle)
    {
        engineHandle = new FwpmEngineClose0SafeHandle();
        // Only Windows NT authentication is taken here; any other service, RPC_C_AUTHN_DEFAULT
        // included, gives ERROR_INVALID_PARAMETER, unlike Windows, which also takes the default
        // service.
        if (authnService != RPC_C_AUTHN_WINNT) return WfpEngine.ERROR_INVALID_PARAMETER;
        var flags = session?.flags ?? 0;
        engineHandle = new FwpmEngineClose0SafeHandle((IntPtr)WfpEngine.Open((flags & FWPM_SESSION_FLAG_DYNAMIC) != 0, session?.txnWaitTimeoutInMSec ?? 0));
        return 0;
    }

    /// <summary>
    /// The flags are ignored in this stub, so a read-only transaction (FWPM_TXN_READ_ONLY) still
    /// lets changes through and commits them, unlike Windows.
    /// </summary>
    internal static uint FwpmTransactionBegin0(SafeHandle engineHandle, uint flags) => WfpEngine.Begin(Session(engineHandle));

    internal static uint FwpmTransactionCommit0(SafeHandle engineHandle) => WfpEngine.Commit(Session(engineHandle));

    internal static uint FwpmTransactionAbort0(SafeHandle engineHandle) => WfpEngine.Abort(Session(engineHandle));

    /// <summary>
    /// The security descriptor is ignored in this stub and in the sublayer and filter adds, unlike
    /// Windows, which applies it to the new object.
    /// </summary>
    internal static uint FwpmProviderAdd0(SafeHandle engineHandle, in FWPM_PROVIDER0 provider, PSECURITY_DESCRIPTOR sd) =>
        WfpEngine.AddProvider(Session(engineHandle), new WfpProvider(provider.providerKey, provider.displayData.name.ToString(),
            provider.displayData.description.ToString(), provider.flags, 0));

    internal static uint FwpmProviderDeleteByKey0(SafeHandle engineHandle, in Guid key) => WfpEngine.DeleteProvider(Session(engineHandle), key);

    internal static uint FwpmSubLayerAdd0(SafeHandle engineHandle, in FWPM_SUBLAYER0 subLayer, PSECURITY_DESCRIPTOR sd) =>
        WfpEngine.AddSubLayer(Session(engineHandle), new WfpSubLayer(subLayer.subLayerKey, subLayer.displayData.name.ToString(),
            subLayer.displayData.description.ToString(), subLayer.flags,
            subLayer.providerKey is null ? null : *subLayer.providerKey, subLayer.weight, 0));

    internal static uint FwpmSubLayerDeleteByKey0(SafeHandle engineHandle, in Guid key) => WfpEngine.DeleteSubLayer(Session(engineHandle), key);

    /// <summary>Adds a filter and writes its runtime id where <paramref name="id"/> points, if anywhere.</summary>
    internal static uint FwpmFilterAdd0(SafeHandle engineHandle, in FWPM_FILTER0 filter, PSECURITY_DESCRIPTOR sd, ulong* id)
    {
        fixed (FWPM_FILTER0* f = &filter)
        {
            var conditions = new WfpCondition[f->numFilterConditions];
            if (conditions.Length > 0 && f->filterCondition is null) return WfpEngine.ERROR_INVALID_PARAMETER;
            for (var i = 0; i < conditions.Length; i++)
            {
                var condition = &f->filterCondition[i];
                var value = WfpValue.Read(condition->conditionValue.type, (byte*)&condition->conditionValue.Anonymous);
                if (value is null) return WfpEngine.ERROR_INVALID_PARAMETER;
                conditions[i] = new WfpCondition(condition->fieldKey, condition->matchType, value);
            }

            var weight = WfpValue.Read(f->weight.type, (byte*)&f->weight.Anonymous);
            if (weight is null) return WfpEngine.ERROR_INVALID_PARAMETER;

            // Only the fields passed here are kept: the action's filter type or callout key, the
            // raw context and the other fields of FWPM_FILTER0 are dropped, unlike Windows, which
            // stores and enumerates them.
            var status = WfpEngine.AddFilter(Session(engineHandle), new WfpFilter(0, f->filterKey, f->displayData.name.ToString(),
                f->displayData.description.ToString(), f->flags, f->providerKey is null ? null : *f->providerKey,
                f->layerKey, f->subLayerKey, weight, conditions, f->action.type, 0), out var added);
            if (id is not null) *id = added;
            return status;
        }
    }

    internal static uint FwpmFilterDeleteById0(SafeHandle engineHandle, ulong id) => WfpEngine.DeleteFilter(Session(engineHandle), id);

    /// <summary>Opens an enumeration of the filters on the template's layer (and of its provider, if it names one), or of every filter.</summary>
    internal static uint FwpmFilterCreateEnumHandle0(SafeHandle engineHandle, FWPM_FILTER_ENUM_TEMPLATE0* enumTemplate, HANDLE* enumHandle)
    {
        Guid layer = default;
        Guid? provider = null;
        if (enumTemplate is not null)
        {
            // Only the template's layer and provider are read; its enumeration type, flags, action
            // mask and conditions are ignored, unlike Windows, which matches on them too.
            layer = enumTemplate->layerKey;
            provider = enumTemplate->providerKey is null ? null : *enumTemplate->providerKey;
        }

        var status = WfpEngine.CreateEnum(Session(engineHandle),
            f => enumTemplate is null || (f.Layer == layer && (provider is null || f.Provider == provider)), out var opened);
        *enumHandle = new HANDLE((IntPtr)opened);
        return status;
    }

    /// <summary>The next filters of an enumeration, as an array the caller frees with FwpmFreeMemory0.</summary>
    internal static uint FwpmFilterEnum0(SafeHandle engineHandle, HANDLE enumHandle, uint numEntriesRequested, FWPM_FILTER0*** entries, uint* numEntriesReturned)
    {
        *entries = null;
        *numEntriesReturned = 0;
        var status = WfpEngine.NextFromEnum((long)enumHandle.Value, numEntriesRequested, out var filters);
        if (status != 0 || filters.Count == 0) return status;

        var set = new NativeBlocks.Set();
        var array = set.New<nint>(filters.Count);
        for (var i = 0; i < filters.Count; i++)
            array[i] = (nint)Copy(filters[i], set);

        *entries = (FWPM_FILTER0**)set.Hand(array);
        *numEntriesReturned = (uint)filters.Count;
        return 0;
    }

    internal static uint FwpmFilterDestroyEnumHandle0(SafeHandle engineHandle, HANDLE enumHandle) => WfpEngine.DestroyEnum((long)enumHandle.Value);

    /// <summary>The app id of a program file: its full path as UTF-16 with the terminating null; the file must exist.</summary>
    internal static uint FwpmGetAppIdFromFileName0(string fileName, out FWP_BYTE_BLOB* appId)
    {
        appId = null;
        if (!File.Exists(fileName)) return (uint)WIN32_ERROR.ERROR_FILE_NOT_FOUND;

        // The app id here is the plain full path, unlike Windows, which gives the file's NT device
        // path.
        var path = Path.GetFullPath(fileName) + "\0";
        var set = new NativeBlocks.Set();
        var blob = set.New<FWP_BYTE_BLOB>();
        blob->size = (uint)(path.Length * sizeof(char));
        blob->data = set.Bytes(MemoryMarshal.AsBytes(path.AsSpan()));
        appId = set.Hand(blob);
        return 0;
    }

    /// <summary>Frees what a WFP function handed out, and nulls the pointer.</summary>
    internal static void FwpmFreeMemory0(ref void* p)
    {
        NativeBlocks.Free(p);
        p = null;
    }

    /// <summary>The engine session a handle stands for.</summary>
    private static long Session(SafeHandle engineHandle) => engineHandle.IsClosed ? 0 : (long)engineHandle.DangerousGetHandle();

    /// <summary>One kept filter, copied into native memory.</summary>
    private static FWPM_FILTER0* Copy(WfpFilter filter, NativeBlocks.Set set)
    {
        var entry = set.New<FWPM_FILTER0>();
        entry->filterKey = filter.Key;
        entry->displayData.name = set.Text(filter.Name);
        entry->displayData.description = set.Text(filter.Description);
        entry->flags = filter.Flags;
        if (filter.Provider is { } provider)
        {
            entry->providerKey = set.New<Guid>();
            *entry->providerKey = provider;
        }
        entry->layerKey = filter.Layer;
        entry->subLayerKey = filter.SubLayer;
        entry->weight.type = filter.Weight.Type;
        filter.Weight.Write((byte*)&entry->weight.Anonymous, set);
        entry->numFilterConditions = (uint)filter.Conditions.Length;
        entry->filterCondition = set.New<FWPM_FILTER_CONDITION0>(filter.Conditions.Length);
        for (var i = 0; i < filter.Conditions.Length; i++)
        {
            var condition = &entry->filterCondition[i];
            condition->fieldKey = filter.Conditions[i].Field;
            condition->matchType = filter.Conditions[i].Match;
            condition->conditionValue.type = filter.Conditions[i].Value.Type;
            filter.Conditions[i].Value.Write((byte*)&condition->conditionValue.Anonymous, set);
        }
        entry->action.type = filter.Action;
        entry->filterId = filter.Id;
        return entry;
    }
}
