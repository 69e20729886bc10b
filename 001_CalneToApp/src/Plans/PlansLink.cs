/*
 * Implements the billing client and account views the selling exchange needs, on top of Account.
 * The storefront is fetched with a public call, while checkout and portal go through the account's
 * signed calls. Every failure comes back as null or a refusal value instead of an exception.
 * Seller wires this link, or the demo objects given, into a WebSeller together with the browser
 * opener and a file-backed pending checkout store.
 */
using CalneTo.App.Services;
using CalneTo.Core.Billing;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.System;

namespace CalneTo.App.Plans;

/// <summary>
/// Carries the buying exchange over the account's signed calls and opens the browser.
/// </summary>
internal sealed class PlansLink : IBillingClient, IWarriorAccount
{
    private readonly Account _account;

    public PlansLink(Account account)
    {
        _account = account;
    }

    /// <inheritdoc />
    /// <remarks>Guests and signed-out users have no member id.</remarks>
    public string? MemberId => _account.SignedIn && _account.User is { IsGuest: false } u && u.Id is { Length: > 0 }
        ? u.Id
        : null;

    /// <inheritdoc />
    public Task<bool?> ReadWarriorAsync() => _account.RefreshPlanAsync();

    public async Task<Storefront?> StorefrontAsync()
    {
        try
        {
            var answer = await _account.GetPublicAsync("billing/storefront");
            // A non-OK answer gives null; on success the storefront is read from the answer's data
            // member.
            return answer.Ok ? WebBilling.ReadStorefront(answer.Json?["data"]) : null;
        }
        catch (Exception ex) when (Offline(ex)) { return null; }
        catch (Exception e) { AppErrors.Note(e); return null; }
    }

    public async Task<(CheckoutLink?, CheckoutRefusal?)> CheckoutAsync(Period plan, string locale)
    {
        try
        {
            var body = WebBilling.CheckoutBody(plan, locale);
            var answer = await _account.CallAsync((api, access) => api.PostAsync("billing/checkouts", body, access));
            // A null answer yields SignIn when signed out and Unavailable otherwise.
            if (answer == null) return (null, _account.SignedIn ? CheckoutRefusal.Unavailable : CheckoutRefusal.SignIn);
            // Server refusals are chosen from both the status code and the JSON body.
            if (!answer.Ok) return (null, CheckoutRefusal.Of((int)answer.Status, answer.Json));

            var link = WebBilling.Checkout(answer.Json?["data"]);
            // An OK answer without a readable link is still reported as Unavailable.
            return link != null ? (link, null) : (null, CheckoutRefusal.Unavailable);
        }
        catch (Exception ex) when (Offline(ex)) { return (null, CheckoutRefusal.Offline); }
        catch (Exception e)
        {
            AppErrors.Note(e);
            return (null, CheckoutRefusal.Unavailable);
        }
    }

    public async Task<(Uri?, PortalRefusal)> PortalAsync()
    {
        try
        {
            var answer = await _account.CallAsync((api, access) => api.PostAsync("billing/portal", new System.Text.Json.Nodes.JsonObject(), access));
            if (answer == null) return (null, _account.SignedIn ? PortalRefusal.Unavailable : PortalRefusal.SignIn);
            // Unlike checkout, only the status code picks the refusal here.
            if (!answer.Ok) return (null, WebBilling.PortalRefused((int)answer.Status));

            var url = WebBilling.Portal(answer.Json?["data"]);
            return url != null ? (url, PortalRefusal.Unavailable) : (null, PortalRefusal.Unavailable);
        }
        catch (Exception ex) when (Offline(ex)) { return (null, PortalRefusal.Offline); }
        catch (Exception e)
        {
            AppErrors.Note(e);
            return (null, PortalRefusal.Unavailable);
        }
    }

    /// <summary>
    /// Network failures and cancellations count as offline, including HttpClient timeouts, which
    /// surface as TaskCanceledException. The catch filters turn these into an Offline refusal or
    /// null without noting the error.
    /// </summary>
    private static bool Offline(Exception e) =>
        e is (HttpRequestException or TaskCanceledException or IOException or SocketException);

    /// <summary>
    /// Hands an HTTPS or mailto address to the system. Anything else is refused.
    /// </summary>
    public static async Task<bool> OpenAsync(Uri url)
    {
        // Any other scheme, such as http or file, returns false without reaching the launcher.
        if (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeMailto) return false;
        try
        {
            // A false result from the launcher passes straight through; a thrown error is noted
            // and also gives false.
            return await Launcher.LaunchUriAsync(url);
        }
        catch (Exception e)
        {
            AppErrors.Note(e);
            return false;
        }
    }

    /// <summary>
    /// Builds the buying exchange over this link, or over a demo's client and account when given.
    /// A pending checkout is kept in the data folder.
    /// </summary>
    public static WebSeller Seller(Account account, IBillingClient? demo = null, IWarriorAccount? demoAccount = null)
    {
        var link = new PlansLink(account);

        var path = Path.Combine(AppInfo.DataFolder, "warrior-checkout.json");
        // A demo account and a demo client each replace the link on their own; the link is used
        // for whichever one isn't given.
        var seller = new WebSeller(
            demoAccount ?? link, demo ?? link, OpenAsync,
            new CheckoutWaitStore(path), () => CalneTo.Core.Languages.Lang.Current);
        // Errors the exchange reports are noted through AppErrors, like this class's own.
        seller.Noted += AppErrors.Note;
        return seller;
    }
}
