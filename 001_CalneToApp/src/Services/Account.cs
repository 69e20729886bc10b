/*
 * Holds this PC's sign-in to the account server. The sign-in is saved in the data folder
 * (account.json: the access token and the user) and read back at start; ForgetSaved deletes it.
 * CallAsync hands the server client and the bearer token to a call, so every authenticated
 * request goes out under the signed-in account; a 401 to that token signs this PC out and answers
 * null, which callers read as signed out. RefreshPlanAsync reads billing/entitlement into
 * the plan and standing, RefreshStreakAsync the running streak (streaks/active), and
 * RefreshBestAsync the longest streak from the user's streak history. Changed fires after any of
 * these changes what the account shows.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CalneTo.Core.Billing;
using CalneTo.Core.Garden;
using CalneTo.Core.Policy;
using CalneTo.Core.Streak;
using Microsoft.UI.Dispatching;

namespace CalneTo.App.Services;

/// <summary>The signed-in account (or none) and its authenticated calls.</summary>
public sealed class Account
{
    private readonly CalneToApi _api;
    private string? _token;

    /// <summary>The thread the account was made on (the window's), where a sign-out found by a call
    /// made elsewhere is told through Changed.</summary>
    private readonly DispatcherQueue? _ui = DispatcherQueue.GetForCurrentThread();

    /// <summary>Where the sign-in is kept between runs.</summary>
    private static string SavedFile => Path.Combine(AppInfo.DataFolder, "account.json");

    public Account(CalneToApi api)
    {
        _api = api;
        // A missing or unreadable file leaves the account signed out.
        try
        {
            if (File.Exists(SavedFile) && JsonNode.Parse(File.ReadAllText(SavedFile)) is JsonObject o
                && o["token"]?.GetValue<string>() is { Length: > 0 } token)
            {
                _token = token;
                User = new AccountUser(o["id"]?.GetValue<string>(), o["name"]?.GetValue<string>(),
                    o["email"]?.GetValue<string>(), o["guest"]?.GetValue<bool>() ?? false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException) { }
    }

    /// <summary>Fires after the sign-in, plan, standing or streak changes.</summary>
    public event Action? Changed;

    /// <summary>True while a sign-in is held.</summary>
    public bool SignedIn => _token is not null;

    /// <summary>The signed-in person; null when signed out.</summary>
    public AccountUser? User { get; private set; }

    /// <summary>The token the chat socket authenticates with.</summary>
    public string? SocketToken => _token;

    /// <summary>The last plan read; null before the first read.</summary>
    public WarriorPlan? Plan { get; private set; }

    /// <summary>The last standing read off the entitlement; Checking before the first read.</summary>
    public WarriorStanding Standing { get; private set; } = WarriorStanding.Checking;

    /// <summary>True while the standing says Warrior.</summary>
    public bool Warrior => Standing.IsWarrior;

    /// <summary>The Warrior plan as Settings reads it, from the standing; null while none is held.
    /// A monthly or yearly plan renews by itself; a lifetime one has nothing to renew.</summary>
    public CalneTo.Core.Me.MeWarrior? WarriorMe => Standing.Held is { } held
        ? new(true, held.Period switch
            {
                Period.Monthly => CalneTo.Core.Me.MePlan.Monthly,
                Period.Yearly => CalneTo.Core.Me.MePlan.Yearly,
                Period.Lifetime => CalneTo.Core.Me.MePlan.Lifetime,
                _ => null,
            }, held.Until, held.Period is Period.Monthly or Period.Yearly)
        : null;

    /// <summary>The account's running streak; null when there is none or it is not known.</summary>
    public Streak? Streak { get; private set; }

    /// <summary>True once a streak read has been answered since start.</summary>
    public bool StreakKnown { get; private set; }

    /// <summary>The longest streak on the account, in days; 0 until read.</summary>
    public int BestDays { get; private set; }

    /// <summary>One authenticated call: the client and the bearer token (null when signed out).
    /// A 401 to the token sent means the sign-in has ended: this PC signs out and the call answers
    /// null. A call made while signed out (sign-in's own posts) gets the server's answer as it is.</summary>
    public async Task<CalneToApi.Answer?> CallAsync(Func<CalneToApi, string?, Task<CalneToApi.Answer?>> call)
    {
        var token = _token;
        var answer = await call(_api, token);
        if (token is null || answer?.Status != HttpStatusCode.Unauthorized) return answer;
        // Only the sign-in the call went out under ends; a newer one made meanwhile stays.
        void Ended() { if (_token == token) SignOutHere(); }
        if (_ui is { HasThreadAccess: false }) _ui.TryEnqueue(Ended); else Ended();
        return null;
    }

    /// <summary>An authenticated GET whose body comes back raw with its ETag.</summary>
    public Task<CalneToApi.RawAnswer> GetRawAsync(string path, string? ifNoneMatch = null) => _api.GetRawAsync(path, ifNoneMatch, _token);

    /// <summary>A GET that needs no sign-in.</summary>
    public Task<CalneToApi.Answer?> GetPublicAsync(string path) => _api.GetAsync(path);

    /// <summary>Reads the plan from billing/entitlement. True for a warrior, false for free,
    /// null when the answer could not be had or read.</summary>
    public async Task<bool?> RefreshPlanAsync()
    {
        if (!SignedIn)
        {
            Set(WarriorPlan.Free, WarriorStanding.Free);
            return false;
        }
        try
        {
            var answer = await CallAsync((api, token) => api.GetAsync(WebBilling.EntitlementPath, token));
            // A 401 has signed this PC out, which leaves it free.
            if (answer is null && !SignedIn) return false;
            if (answer is not { Ok: true, Json: var body })
            {
                Set(Plan, WarriorStanding.Unreadable);
                return null;
            }
            // The entitlement sits under data, as in every billing answer (PlansLink).
            var json = body?["data"];
            var standing = WarriorStanding.Of(json);
            if (standing.Kind == StandingKind.Unreadable)
            {
                Set(Plan, standing);
                return null;
            }
            var plan = WarriorPlan.FromEntitlement(standing.IsWarrior, WebBilling.Text(json?["plan"]) ?? "",
                WebBilling.Text(json?["state"]) ?? "", standing.Held?.Until);
            Set(plan, standing);
            return standing.IsWarrior;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Set(Plan, WarriorStanding.Unreadable);
            return null;
        }
    }

    /// <summary>Reads the running streak from streaks/active.</summary>
    public async Task RefreshStreakAsync()
    {
        if (!SignedIn) return;
        try
        {
            var request = StreakApi.Active();
            var answer = await CallAsync((api, token) => api.GetAsync(request.PathAndQuery, token));
            if (answer is null || StreakApi.ActiveIn(new RawAnswer((int)answer.Status, answer.Json!)) is not { } active) return;
            Streak = active.Running is { } running ? new Streak(DateTimeOffset.FromUnixTimeMilliseconds(running.StartMs)) : null;
            StreakKnown = true;
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }

    /// <summary>Reads the longest streak from the first page of the user's streak history.</summary>
    public async Task RefreshBestAsync()
    {
        if (!SignedIn) return;
        try
        {
            var answer = await CallAsync((api, token) => api.GetAsync("streaks/user?page=1&limit=100", token));
            if (answer is not { Ok: true, Json: { } json } || StreakRowsPage.Parse(json.ToJsonString()) is not { } page) return;
            var now = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var best = page.Rows.Select(r => r.Days(now)).DefaultIfEmpty(0).Max();
            if (best == BestDays) return;
            BestDays = best;
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }

    /// <summary>Keeps a new sign-in (SignInOptions): saved to account.json in the keys the
    /// constructor reads, held, and told through Changed.</summary>
    public void Keep(string token, AccountUser user)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavedFile)!);
            File.WriteAllText(SavedFile, new JsonObject
            {
                ["token"] = token, ["id"] = user.Id, ["name"] = user.Name,
                ["email"] = user.Email, ["guest"] = user.IsGuest,
            }.ToJsonString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        _token = token;
        User = user;
        Changed?.Invoke();
    }

    /// <summary>Signs out on this PC only: the saved sign-in goes, the account is left alone.</summary>
    public void SignOutHere()
    {
        ForgetSaved();
        _token = null;
        User = null;
        Streak = null;
        BestDays = 0;
        Set(null, WarriorStanding.Free);
    }

    /// <summary>Deletes the saved sign-in. True when none is left behind.</summary>
    public static bool ForgetSaved()
    {
        try
        {
            File.Delete(SavedFile);
            return true;
        }
        // No data folder: nothing was ever saved, so none is left behind.
        catch (DirectoryNotFoundException) { return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private void Set(WarriorPlan? plan, WarriorStanding standing)
    {
        Plan = plan;
        Standing = standing;
        Changed?.Invoke();
    }
}
