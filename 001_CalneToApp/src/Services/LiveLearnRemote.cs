/*
 * Maps Core's Learn requests onto the signed-in account: LearnApi builds each request, the Account
 * sends it, and LearnAnswers turns status and body into Core's result types. Every public call
 * goes through OnUi, so the account is only touched on the thread this object was built on.
 * Transport errors and timeouts become outcome values such as Failed, null or LearnSent.Failed
 * rather than exceptions. Other exceptions still reach the caller through the returned task.
 */
namespace CalneTo.App.Services;

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using CalneTo.Core.Learn;

/// Learn's calls over the account: the catalog, lessons, progress both ways and who is signed in. Progress words and the bodies that carry them stay Core's.
public sealed class LiveLearnRemote : ILearnRemote {
    private Account _account;
    private readonly SynchronizationContext _ui;

    public LiveLearnRemote(Account account) {
        _account = account;
        // Captured once at construction. If the object is built where no context is current, this
        // is null and OnUi runs every call inline.
        _ui = SynchronizationContext.Current;
    }

    public Task<LearnFetched> CatalogAsync(string lang, string? ifNoneMatch) => FetchAsync(LearnApi.Catalog(lang, ifNoneMatch));

    public Task<LearnFetched> LessonAsync(string slug, string lang, string? ifNoneMatch) {
        LearnRequest? request = LearnApi.Lesson(slug, lang, ifNoneMatch);
        // When LearnApi.Lesson gives no request for this slug and language, the lesson is reported
        // Gone without any call being made.
        return request is null ? Task.FromResult(LearnFetched.Gone) : FetchAsync(request);
    }

    private Task<LearnFetched> FetchAsync(LearnRequest request) => OnUi(async () => {
        try {
            CalneToApi.RawAnswer? answer = await _account.GetRawAsync(request.Path, request.IfNoneMatch);
            // A null raw answer gives Failed with network false, while a thrown transport error
            // gives network true, so callers can tell the two apart. The ETag and the caller's
            // ifNoneMatch pass straight through.
            return answer is null ? LearnFetched.Failed(offline: false) : LearnAnswers.Fetched((int)answer.Status, answer.Body, answer.ETag);
        } catch (Exception caught) when (caught is HttpRequestException or TaskCanceledException) {
            return LearnFetched.Failed(offline: true);
        }
    });

    /// null is “couldn’t ask” — signed out or unreachable; an empty list is a profile that genuinely has nothing.
    public Task<IReadOnlyList<LearnProgressRow>?> ProgressAsync(long now) => OnUi(async () => {
        // Signed out returns null before any request is built, which matches the "couldn't ask"
        // meaning.
        if (!_account.SignedIn) return null;
        LearnRequest request = LearnApi.Progress();
        try {
            CalneToApi.Answer? answer = await _account.CallAsync((api, token) => api.SendTextAsync(HttpMethod.Get, request.Path, null, token));
            // A null answer from the account layer is also "couldn't ask". Otherwise
            // LearnAnswers.Rows decides from the status and JSON, using now.
            return answer is null ? null : LearnAnswers.Rows((int)answer.Status, answer.Json, now);
        } catch (Exception caught) when (caught is HttpRequestException or TaskCanceledException) {
            return null;
        }
    });

    public Task<LearnSent> SendAsync(LearnProgressRow row, long now) => OnUi(async () => {
        // With LearnLink.SendsProgress off, the result is NoAccount, the same as when signed out.
        if (!LearnLink.SendsProgress || !_account.SignedIn) return LearnSent.NoAccount;
        LearnRequest? request = LearnApi.SaveProgress(row.Slug, LearnProgressMerge.Request(row));
        // Refused is returned without a network call when LearnApi.SaveProgress gives no request
        // for this row.
        if (request is null) return LearnSent.Refused;
        try {
            CalneToApi.Answer? answer = await _account.CallAsync((api, token) => api.SendTextAsync(HttpMethod.Put, request.Path, request.Body, token));
            // A null answer maps to NoAccount, kept apart from Failed, which is only used for
            // transport errors.
            return answer is null ? LearnSent.NoAccount : LearnAnswers.Sent((int)answer.Status, answer.Json, now);
        } catch (Exception caught) when (caught is HttpRequestException or TaskCanceledException) {
            return LearnSent.Failed;
        }
    });

    public Task<LearnAccount?> AccountAsync() => OnUi(() => {
        AccountUser? user = _account.SignedIn ? _account.User : null;
        // Only a signed-in user with a non-empty Id counts; a user with an empty Id yields null.
        LearnAccount? account = user is { Id.Length: > 0 } ? new LearnAccount(user.Id, user.IsGuest) : null;
        // The work is synchronous, but it is wrapped so it still runs through OnUi like the other
        // calls.
        return Task.FromResult(account);
    });

    /// A call can come in off the UI thread, so it hops to the thread this was built on before touching the account.
    private Task<T> OnUi<T>(Func<Task<T>> work) {
        // No hop is needed when already on that context, or when none was captured.
        if (_ui is null || SynchronizationContext.Current == _ui) return work();
        // RunContinuationsAsynchronously keeps the caller's continuation from running inline
        // inside the posted callback.
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The posted lambda is async void in effect, so every exception is caught and moved into
        // the task instead of escaping onto the UI loop.
        _ui.Post(async _ => {
            try { result.SetResult(await work()); }
            catch (Exception caught) { result.SetException(caught); }
        }, null);
        return result.Task;
    }
}
