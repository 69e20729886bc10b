/*
 * Maps the billing server's words to a ManagedAt in two steps: FromProvider turns a provider name
 * into a manage word, and FromServer turns that word into the enum.
 */
namespace CalneTo.Core.Billing;

/// <summary>
/// Where the warden keeps a held account, read off the response's
/// <c>manage</c> value. A lifetime plan has nothing to manage.
///
/// <para>For a body without a <c>manage</c> value, the provider is mapped
/// to one: <c>"paddle"</c> to <c>"portal"</c>, <c>"manual"</c> to
/// <c>"support"</c>, and the two app stores to themselves.</para>
/// </summary>
public static class ManagedPlace
{
    /// <summary>
    /// lifetime is checked first, so it overrides any manage value. Both "portal" and "self_serve"
    /// mean Portal, and null or an unknown word gives Nothing.
    /// </summary>
    public static ManagedAt FromServer(string? manage, bool lifetime) =>
        lifetime
            ? ManagedAt.Nothing
            : manage switch
            {
                "app_store" => ManagedAt.AppStore,
                "google_play" => ManagedAt.GooglePlay,
                "portal" or "self_serve" => ManagedAt.Portal,
                "support" => ManagedAt.Support,
                _ => ManagedAt.Nothing,
            };

    /// <summary>
    /// The warden's <c>source.manage</c> for a body that does not carry one.
    /// An unknown provider gives <c>null</c>.
    /// </summary>
    public static string? FromProvider(string? provider) =>
        provider switch
        {
            "paddle" => "portal",
            "app_store" => "app_store",
            "google_play" => "google_play",
            "manual" => "support",
            _ => null,
        };
}
