/*
 * The signed-in person as the account server named them: id, display name, email, and whether
 * the account is a guest one.
 */
namespace CalneTo.App.Services;

/// <summary>Who is signed in: the server's id, name and email, and whether it is a guest.</summary>
public sealed record AccountUser(string? Id, string? Name, string? Email, bool IsGuest);
