/*
 * Stands in for CsWin32's Windows.Win32.NetworkManagement.WindowsFilteringPlatform structs and
 * enums, declared by hand in the shapes CsWin32 generates (fields named as in the Windows SDK,
 * unions as Anonymous), since CsWin32 is not served off Windows. Only what the service's firewall
 * classes fill in or read is here; the stand-in engine in WfpEngine.cs reads them.
 */
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.NetworkManagement.WindowsFilteringPlatform;

/// <summary>A length and a pointer to that many bytes.</summary>
internal unsafe struct FWP_BYTE_BLOB
{
    internal uint size;
    internal byte* data;
}

/// <summary>An IPv4 address and mask, both in host order.</summary>
internal struct FWP_V4_ADDR_AND_MASK
{
    internal uint addr;
    internal uint mask;
}

/// <summary>An IPv6 address and its prefix length.</summary>
internal struct FWP_V6_ADDR_AND_MASK
{
    internal __byte_16 addr;
    internal byte prefixLength;
}

/// <summary>A name and a description shown for a firewall object.</summary>
internal struct FWPM_DISPLAY_DATA0
{
    internal PWSTR name;
    internal PWSTR description;
}

/// <summary>How an engine session behaves: dynamic or not, and how long a transaction waits.</summary>
internal struct FWPM_SESSION0
{
    internal uint flags;
    internal uint txnWaitTimeoutInMSec;
}

/// <summary>A firewall provider: the owner its sublayers and filters name.</summary>
internal struct FWPM_PROVIDER0
{
    internal Guid providerKey;
    internal FWPM_DISPLAY_DATA0 displayData;
    internal uint flags;
}

/// <summary>A sublayer: a weighted group of filters inside every layer.</summary>
internal unsafe struct FWPM_SUBLAYER0
{
    internal Guid subLayerKey;
    internal FWPM_DISPLAY_DATA0 displayData;
    internal uint flags;
    internal Guid* providerKey;
    internal ushort weight;
}

/// <summary>The kinds of value a filter field or condition holds.</summary>
internal enum FWP_DATA_TYPE
{
    FWP_EMPTY = 0,
    FWP_UINT8 = 1,
    FWP_UINT16 = 2,
    FWP_UINT32 = 3,
    FWP_UINT64 = 4,
    FWP_BYTE_BLOB_TYPE = 12,
    FWP_V4_ADDR_MASK = 256,
    FWP_V6_ADDR_MASK = 257,
    FWP_RANGE_TYPE = 258,
}

/// <summary>How a condition's value is compared with the traffic's.</summary>
internal enum FWP_MATCH_TYPE
{
    FWP_MATCH_EQUAL = 0,
    FWP_MATCH_RANGE = 5,
    FWP_MATCH_FLAGS_ALL_SET = 6,
    FWP_MATCH_FLAGS_NONE_SET = 8,
}

/// <summary>What a filter does with the traffic it matches.</summary>
internal enum FWP_ACTION_TYPE : uint
{
    FWP_ACTION_BLOCK = 0x1001,
    FWP_ACTION_PERMIT = 0x1002,
}

/// <summary>A filter's flags.</summary>
[Flags]
internal enum FWPM_FILTER_FLAGS : uint
{
    FWPM_FILTER_FLAG_NONE = 0,
    FWPM_FILTER_FLAG_PERSISTENT = 0x1,
}

/// <summary>Which filters an enumeration template takes.</summary>
internal enum FWP_FILTER_ENUM_TYPE
{
    FWP_FILTER_ENUM_OVERLAPPING = 1,
}

/// <summary>Both ends of a range.</summary>
internal struct FWP_RANGE0
{
    internal FWP_VALUE0 valueLow;
    internal FWP_VALUE0 valueHigh;
}

/// <summary>A typed value, such as a filter's weight.</summary>
internal struct FWP_VALUE0
{
    internal FWP_DATA_TYPE type;
    internal _Anonymous_e__Union Anonymous;

    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct _Anonymous_e__Union
    {
        [FieldOffset(0)] internal byte uint8;
        [FieldOffset(0)] internal ushort uint16;
        [FieldOffset(0)] internal uint uint32;
        [FieldOffset(0)] internal ulong* uint64;
    }
}

/// <summary>A typed value a filter condition compares with.</summary>
internal struct FWP_CONDITION_VALUE0
{
    internal FWP_DATA_TYPE type;
    internal _Anonymous_e__Union Anonymous;

    [StructLayout(LayoutKind.Explicit)]
    internal unsafe struct _Anonymous_e__Union
    {
        [FieldOffset(0)] internal byte uint8;
        [FieldOffset(0)] internal ushort uint16;
        [FieldOffset(0)] internal uint uint32;
        [FieldOffset(0)] internal ulong* uint64;
        [FieldOffset(0)] internal FWP_BYTE_BLOB* byteBlob;
        [FieldOffset(0)] internal FWP_V4_ADDR_AND_MASK* v4AddrMask;
        [FieldOffset(0)] internal FWP_V6_ADDR_AND_MASK* v6AddrMask;
        [FieldOffset(0)] internal FWP_RANGE0* rangeValue;
    }
}

/// <summary>One condition of a filter: a field, how to compare it, and the value.</summary>
internal struct FWPM_FILTER_CONDITION0
{
    internal Guid fieldKey;
    internal FWP_MATCH_TYPE matchType;
    internal FWP_CONDITION_VALUE0 conditionValue;
}

/// <summary>A filter's action: block or permit.</summary>
internal struct FWPM_ACTION0
{
    internal FWP_ACTION_TYPE type;
}

/// <summary>A firewall filter.</summary>
internal unsafe struct FWPM_FILTER0
{
    internal Guid filterKey;
    internal FWPM_DISPLAY_DATA0 displayData;
    internal FWPM_FILTER_FLAGS flags;
    internal Guid* providerKey;
    internal Guid layerKey;
    internal Guid subLayerKey;
    internal FWP_VALUE0 weight;
    internal uint numFilterConditions;
    internal FWPM_FILTER_CONDITION0* filterCondition;
    internal FWPM_ACTION0 action;
    internal ulong filterId;
}

/// <summary>Which filters an enumeration returns: one layer's, optionally one provider's.</summary>
internal unsafe struct FWPM_FILTER_ENUM_TEMPLATE0
{
    internal Guid* providerKey;
    internal Guid layerKey;
    internal FWP_FILTER_ENUM_TYPE enumType;
    internal uint actionMask;
}
