/*
 * Carries the Me page's account actions. Deleting sends a DELETE through Account.CallAsync, turns
 * each outcome into one localized line, and signs this PC out only after the server accepts. The
 * leaving form is posted once and reports only whether the server took it. Device and Build are
 * static descriptions of the machine and the installed assembly.
 */
namespace CalneTo.App.Services;

using System;
using System.Threading.Tasks;

using CalneTo.Core.Languages;
using CalneTo.Core.Me;

/// What the Me page leans on the account layer for: deleting the account, the leaving form, and the words about the machine.
public sealed class MeLink {
    private Account _account;

    public MeLink(Account account) {
        _account = account;
    }

    private static bool Held => false;

    /// null is done; otherwise exactly one line to show. Once the account is gone, this PC signs out too.
    public async Task<string?> DeleteAccountAsync() {
        if (Held) return "A debug build doesn't delete accounts: nothing was sent.";
        try {
            CalneToApi.Answer? answer = await _account.CallAsync((api, token) => api.SendTextAsync(System.Net.Http.HttpMethod.Delete, "users/me", "{}", token));
            // A null answer from CallAsync is read as being signed out.
            if (answer is null) return Lang.T("You’re signed out on this PC, so nothing was deleted.");
            if (!answer.Ok) return Lang.T("Your account couldn’t be deleted just now. Try again in a minute.");
        } catch (Exception caught) when (caught is System.Net.Http.HttpRequestException or TaskCanceledException) {
            return Lang.T("Check your connection and try again.");
        }
        // Reached only after an Ok answer, so any failure leaves this PC signed in and the delete
        // can be tried again.
        _account.SignOutHere();
        return null;
    }

    /// The leaving form, once, on the way out. True only when the server took it.
    public async Task<bool> TellAsync(LeavingAnswer answer) {
        if (Held) return false;
        try {
            CalneToApi.Answer? sent = await _account.CallAsync((api, token) => api.PostAsync("uninstall-feedback", answer.ToJson(), token));
            // A null answer and a non-Ok status both give false.
            return sent?.Ok == true;
        } catch (Exception caught) when (caught is System.Net.Http.HttpRequestException or TaskCanceledException) {
            return false;
        }
    }

    /// The device line: Windows and the true OS version from Environment.
    public static string Device => $"Windows {Environment.OSVersion.Version}";

    /// The installed version as one comparable number: 1.5.16 is 10516, new ahead of old.
    public static int Build {
        get {
            Version? version = typeof(MeLink).Assembly.GetName().Version;
            // An assembly with no version gives 0, which sorts below any real build.
            return version is null ? 0 : version.Major * 10000 + version.Minor * 100 + version.Build;
        }
    }
}
