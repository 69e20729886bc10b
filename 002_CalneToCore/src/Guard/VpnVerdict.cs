namespace CalneTo.Core.Guard;

/// <summary>The answer to "is this a VPN we cut, and whose is it".</summary>
/// <param name="Kind">What the adapter turned out to be.</param>
/// <param name="Name">The adapter's own name, how the watch says which one it cut. <see langword="null"/> when there is no such adapter.</param>
public sealed record VpnVerdict(VpnKind Kind, string? Name = null) {
  /// <summary>There is no VPN adapter at all.</summary>
  public static readonly VpnVerdict NotVpn = new(VpnKind.NotVpn);

  /// <summary>Whether the watch cuts this one: only a consumer VPN is cut.</summary>
  public bool Cut => Kind == VpnKind.Consumer;
}
