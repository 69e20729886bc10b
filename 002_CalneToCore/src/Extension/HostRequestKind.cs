/*
 * Names the kinds of host request; ExtensionJson writes them as member names, so renaming one
 * changes the wire value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalneTo.Core.Extension;

/// <summary>What a host request means for this browser.</summary>
public enum HostRequestKind
{
    Block,
    Allow,
    Keyword,
    /// <summary>Add an extra profile's copy: the browser sends <see cref="HostRequest.Profile"/> = "PROFILE_ROOT|folder".</summary>
    ProfileOn,
}
