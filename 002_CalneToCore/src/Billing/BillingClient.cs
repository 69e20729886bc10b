/*
 * The seams billing code talks through: the server's storefront, checkout and portal calls, and
 * this machine's signed-in member and warrior standing.
 */
using System.Text.Json;

namespace CalneTo.Core.Billing;

/// <summary>The three things warrior support asks of the server, kept apart from where the book lives.</summary>
public interface IBillingClient
{
    Task<Storefront?> StorefrontAsync();
    /// <summary>
    /// Returns a pair, so that a missing link always comes with its refusal reason.
    /// </summary>
    Task<(CheckoutLink? Link, CheckoutRefusal Why)> CheckoutAsync(Period plan, string locale);
    Task<(Uri? Link, PortalRefusal Why)> PortalAsync();
}

/// <summary>Where this machine is signed in, as far as the warrior book needs to know.</summary>
public interface IWarriorAccount
{
    string? MemberId { get; }

    /// <summary>True is a warrior, false is not, and null is not known.</summary>
    Task<bool?> ReadWarriorAsync();
}
