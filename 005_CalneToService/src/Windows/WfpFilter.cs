/*
 * Adds one firewall filter with the conditions CalneTo's filters use: the program's app id, a
 * remote port or port range, a remote network with its prefix, and whether the traffic is
 * loopback. Every value a condition points at lives on this method's stack or in the caller's
 * app id blob for the whole add, and the filter's id comes back.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32;
using Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

namespace CalneTo.Service.Windows;

/// <summary>
/// One WFP filter, put together from the few kinds of condition CalneTo matches on.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal static class WfpFilter
{
    /// <summary>
    /// Adds a block or permit filter in the given layer and sublayer; <paramref name="loopback"/> true
    /// matches only loopback traffic, false only other traffic, null either. Throws FirewallException.
    /// </summary>
    public static unsafe ulong Add(SafeHandle engine, Guid layer, Guid subLayer, Guid* provider, string name,
        bool permit, byte weight, bool persistent, FWP_BYTE_BLOB* appId = null, ushort? firstPort = null,
        ushort? lastPort = null, IPAddress? network = null, int prefix = 0, bool? loopback = null)
    {
        var conditions = stackalloc FWPM_FILTER_CONDITION0[4];
        uint count = 0;
        var range = new FWP_RANGE0();
        var v4 = new FWP_V4_ADDR_AND_MASK();
        var v6 = new FWP_V6_ADDR_AND_MASK();

        if (appId is not null)
        {
            conditions[count].fieldKey = PInvoke.FWPM_CONDITION_ALE_APP_ID;
            conditions[count].matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL;
            conditions[count].conditionValue.type = FWP_DATA_TYPE.FWP_BYTE_BLOB_TYPE;
            conditions[count].conditionValue.Anonymous.byteBlob = appId;
            count++;
        }
        if (firstPort is { } first)
        {
            conditions[count].fieldKey = PInvoke.FWPM_CONDITION_IP_REMOTE_PORT;
            ushort last = lastPort ?? first;
            if (last == first)
            {
                conditions[count].matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL;
                conditions[count].conditionValue.type = FWP_DATA_TYPE.FWP_UINT16;
                conditions[count].conditionValue.Anonymous.uint16 = first;
            }
            else
            {
                range.valueLow.type = FWP_DATA_TYPE.FWP_UINT16;
                range.valueLow.Anonymous.uint16 = first;
                range.valueHigh.type = FWP_DATA_TYPE.FWP_UINT16;
                range.valueHigh.Anonymous.uint16 = last;
                conditions[count].matchType = FWP_MATCH_TYPE.FWP_MATCH_RANGE;
                conditions[count].conditionValue.type = FWP_DATA_TYPE.FWP_RANGE_TYPE;
                conditions[count].conditionValue.Anonymous.rangeValue = &range;
            }
            count++;
        }
        if (network is not null)
        {
            conditions[count].fieldKey = PInvoke.FWPM_CONDITION_IP_REMOTE_ADDRESS;
            conditions[count].matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL;
            byte[] bytes = network.GetAddressBytes();
            if (network.AddressFamily == AddressFamily.InterNetwork)
            {
                // Both in host order; a /0 mask matches every address.
                v4.addr = BinaryPrimitives.ReadUInt32BigEndian(bytes);
                v4.mask = prefix <= 0 ? 0 : uint.MaxValue << (32 - Math.Min(prefix, 32));
                conditions[count].conditionValue.type = FWP_DATA_TYPE.FWP_V4_ADDR_MASK;
                conditions[count].conditionValue.Anonymous.v4AddrMask = &v4;
            }
            else
            {
                bytes.CopyTo(new Span<byte>(&v6.addr, 16));
                v6.prefixLength = (byte)Math.Clamp(prefix, 0, 128);
                conditions[count].conditionValue.type = FWP_DATA_TYPE.FWP_V6_ADDR_MASK;
                conditions[count].conditionValue.Anonymous.v6AddrMask = &v6;
            }
            count++;
        }
        if (loopback is { } onlyLoopback)
        {
            conditions[count].fieldKey = PInvoke.FWPM_CONDITION_FLAGS;
            conditions[count].matchType = onlyLoopback
                ? FWP_MATCH_TYPE.FWP_MATCH_FLAGS_ALL_SET : FWP_MATCH_TYPE.FWP_MATCH_FLAGS_NONE_SET;
            conditions[count].conditionValue.type = FWP_DATA_TYPE.FWP_UINT32;
            conditions[count].conditionValue.Anonymous.uint32 = PInvoke.FWP_CONDITION_FLAG_IS_LOOPBACK;
            count++;
        }

        fixed (char* text = name)
        {
            var filter = new FWPM_FILTER0
            {
                displayData = new FWPM_DISPLAY_DATA0 { name = text },
                flags = persistent ? FWPM_FILTER_FLAGS.FWPM_FILTER_FLAG_PERSISTENT : FWPM_FILTER_FLAGS.FWPM_FILTER_FLAG_NONE,
                providerKey = provider,
                layerKey = layer,
                subLayerKey = subLayer,
                numFilterConditions = count,
                filterCondition = count == 0 ? null : conditions,
            };
            filter.weight.type = FWP_DATA_TYPE.FWP_UINT8;
            filter.weight.Anonymous.uint8 = weight;
            filter.action.type = permit ? FWP_ACTION_TYPE.FWP_ACTION_PERMIT : FWP_ACTION_TYPE.FWP_ACTION_BLOCK;
            ulong id;
            uint status = PInvoke.FwpmFilterAdd0(engine, in filter, default, &id);
            if (status != 0)
                throw new FirewallException($"The firewall refused to add a filter (0x{status:X8}).", status);
            return id;
        }
    }
}
