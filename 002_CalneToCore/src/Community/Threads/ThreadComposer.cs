/*
 * Holds one draft thread and publishes it through the framed transport. Problems puts a missing
 * community together with the text check against Limits. PublishAsync refuses a second call while
 * Posting is set, stops on any problem, loads consent for a public thread, sends under OpId and
 * turns the server's answer into a PostOutcome. AnswerConsentAsync either records agreement or
 * drops the draft to members-only, then calls PublishAsync again. A successful post clears the
 * text and takes a fresh OpId, so a later thread is not taken as a retry; Notice and Words turn
 * outcomes into the shared copy.
 */
using CalneTo.Core.Kip;

namespace CalneTo.Core.Community.Threads;

/// <summary>
/// A new thread being written, as a framework-free model a host shows
/// as words. It holds which community, which visibility, the bounds from
/// the server's copy of the rules and whether the draft is empty.
/// </summary>
public sealed class ThreadComposer : ThreadsStoreBase
{
    readonly KipTransport transport;
    /// <summary>
    /// Invoked at send time, not in the constructor, so the zone current at each publish is the one
    /// sent.
    /// </summary>
    readonly Func<string> timeZone;

    /// <param name="send">The framed transport; null before the account is set up.</param>
    /// <param name="consent">The member's consent.</param>
    /// <param name="timeZone">The member's own zone, sent with the thread. Null sends none.</param>
    public ThreadComposer(
        KipTransport send, ConsentStore consent, Func<string> timeZone = null)
    {
        transport = send;
        this.timeZone = timeZone;
        Title = "";
        Body = "";
        // One id per intent. It is kept through retries and refusals and changes only in Posted,
        // after a success or a discard.
        OpId = Guid.NewGuid();
        Limits = ThreadsLimits.Server;
        Language = "en";
        Consent = consent;
    }

    /// <summary>Where it is to go; <c>null</c> until the member chooses one.</summary>
    public string Community { get; set; }

    /// <summary>The title as typed.</summary>
    public string Title { get; set; }

    /// <summary>The body as typed.</summary>
    public string Body { get; set; }

    /// <summary>Who may read it; a public thread needs the member's consent.</summary>
    public ThreadVisibility Visibility { get; set; }

    /// <summary>The member's language, sent with the thread.</summary>
    public string Language { get; set; }

    /// <summary>The server's copy of the bounds.</summary>
    public ThreadsLimits Limits { get; set; }

    /// <summary>
    /// Whether a posting is in the air. One at a time; a second press while
    /// one is in the air answers Busy.
    /// </summary>
    public bool Posting { get; private set; }

    /// <summary>
    /// The same intent retried keeps the same id, so the thread already made
    /// says so instead of a second opening.
    /// </summary>
    public Guid OpId { get; private set; }

    /// <summary>The member's consent.</summary>
    public ConsentStore Consent { get; }

    /// <summary>What is written so far, checked.</summary>
    public ThreadDraftCheck Check => ThreadsText.Check(Title, Body, Limits);

    /// <summary>The reasons it cannot be posted yet; empty when it can.</summary>
    public IReadOnlyList<ThreadTextProblem> Problems
    {
        get
        {
            // NoCommunity always comes first, ahead of any text problem.
            var missing = Community == null
                ? new[] { ThreadTextProblem.NoCommunity }
                : Array.Empty<ThreadTextProblem>();
            var draft = Check.Problems;
            // The array is sized exactly: one missing community plus two draft problems gives a
            // length of 3.
            var found = new ThreadTextProblem[missing.Length + draft.Count];
            missing.CopyTo(found, 0);
            var i = missing.Length;
            foreach (var problem in draft)
            {
                found[i] = problem;
                i++;
            }
            return found;
        }
    }

    /// <summary>Nothing typed but blanks.</summary>
    public bool IsEmpty => Title.Trim().Length == 0 && Body.Trim().Length == 0;

    /// <summary>
    /// Tries to publish the draft. A public thread needs the member's
    /// consent; without it the answer is NeedsConsent and the words are kept.
    /// </summary>
    /// <param name="now">The member's clock, for a recorded wait.</param>
    /// <returns>What answered.</returns>
    public async Task<PostOutcome> PublishAsync(DateTimeOffset now)
    {
        // This returns before the try, so the finally does not run and the posting in the air
        // keeps its flag.
        if (Posting)
        {
            return new PostOutcome(PostOutcomeKind.Busy);
        }
        // Set before the first await, so a press that arrives during the consent load or the send
        // sees it.
        Posting = true;
        Say();
        try
        {
            // Both are copied once, so the community sent is the one that passed the check even if
            // the host changes Community during an await.
            var problems = Problems;
            var community = Community;
            if (problems.Count > 0 || community == null)
            {
                return new PostOutcome(PostOutcomeKind.Invalid, Problems: problems);
            }
            if (Visibility == ThreadVisibility.Public)
            {
                // Consent is loaded only while no profile is held. A non-null Need then means the
                // member still has to answer, and the draft is kept.
                if (Consent.Profile == null)
                {
                    await Consent.LoadAsync().ConfigureAwait(true);
                }
                if (Consent.Need != null)
                {
                    return new PostOutcome(PostOutcomeKind.NeedsConsent);
                }
            }
            // The title and body are taken from Check rather than from the raw properties.
            var draft = Check;
            var request = ThreadsApi.CreateThread(
                community, draft.Title, draft.Body, Visibility, OpId,
                Language, timeZone?.Invoke());
            var answered = await ThreadsCall.RunAsync(
                transport, request, ThreadWriteResult.Read
            ).ConfigureAwait(true);
            // An Ok answer with no thread counts as a failed refusal and clears nothing, so the
            // same OpId can be tried again.
            if (answered.Ok)
            {
                var thread = answered.Value.Thread;
                if (thread == null)
                {
                    return new PostOutcome(
                        PostOutcomeKind.Refused, Refusal: ThreadsRefusal.Failed);
                }
                // Reached only once a thread exists; every refusal path leaves the text and OpId
                // as they were.
                Posted();
                // The outcome is Held when either the write result or the thread itself says so.
                var held = answered.Value.State == ThreadPostState.Held
                    || thread.State == ThreadPostState.Held;
                return new PostOutcome(
                    held ? PostOutcomeKind.Held : PostOutcomeKind.Posted,
                    Thread: thread,
                    Crisis: answered.Value.Crisis);
            }
            var refusal = answered.Refusal;
            switch (refusal.Kind)
            {
                // Both refusals come back as NeedsConsent after Consent.Invalidate, so the form
                // asks the member again.
                case ThreadsRefusalKind.ConsentRequired:
                case ThreadsRefusalKind.AdultRequired:
                    Consent.Invalidate();
                    return new PostOutcome(PostOutcomeKind.NeedsConsent);
                case ThreadsRefusalKind.Duplicate:
                    return new PostOutcome(PostOutcomeKind.Duplicate);
                case ThreadsRefusalKind.LinksLocked:
                    return new PostOutcome(PostOutcomeKind.LinksLocked);
                case ThreadsRefusalKind.ContactDetails:
                    return new PostOutcome(PostOutcomeKind.ContactDetails);
                default:
                    // Any other refusal becomes Wait when ThreadsWait.Of finds pacing for now, and
                    // a plain Refused carrying it otherwise.
                    var pacing = ThreadsWait.Of(refusal, now);
                    return pacing != null
                        ? new PostOutcome(PostOutcomeKind.Wait, Wait: pacing)
                        : new PostOutcome(PostOutcomeKind.Refused, Refusal: refusal);
            }
        }
        finally
        {
            // Runs on every path past the Busy check, exceptions included, so a failed send does
            // not leave Posting set.
            Posting = false;
            Say();
        }
    }

    /// <summary>
    /// The member answered the consent question. Agreeing records it and
    /// posts; choosing the community alone keeps the thread to members of it.
    /// </summary>
    /// <param name="agree">What the member chose.</param>
    /// <param name="now">For a recorded wait afterwards.</param>
    public async Task<PostOutcome> AnswerConsentAsync(bool agree, DateTimeOffset now)
    {
        if (agree)
        {
            // A busy or refused agreement publishes nothing and keeps the draft as it is.
            var answered = await Consent.AgreeAsync().ConfigureAwait(true);
            if (answered.Busy)
            {
                return new PostOutcome(PostOutcomeKind.Busy);
            }
            if (answered.Refusal != null)
            {
                return new PostOutcome(
                    PostOutcomeKind.Refused, Refusal: answered.Refusal);
            }
        }
        else
        {
            // Declining also switches this draft to Members, so the PublishAsync that follows
            // skips the consent check.
            Consent.ChooseMembersOnly();
            Visibility = ThreadVisibility.Members;
        }
        // Uses the current OpId, so the publish after the consent question counts as the same
        // intent.
        return await PublishAsync(now).ConfigureAwait(true);
    }

    /// <summary>Drops what was written, ready for another thread.</summary>
    public void Discard() => Posted();

    /// <summary>
    /// Shared by a successful post and Discard. It clears both texts and takes a new OpId, while
    /// Community, Visibility and Language stay as chosen.
    /// </summary>
    void Posted()
    {
        Title = "";
        Body = "";
        OpId = Guid.NewGuid();
        Say();
    }

    /// <summary>
    /// What an outcome is said to have been, the shared copy from
    /// <see cref="ThreadsWords"/>; null when the journey just goes on.
    /// </summary>
    /// <param name="outcome">What came back.</param>
    /// <param name="limits">The bounds the form went by, for the length notices.</param>
    /// <param name="now">The member's clock, for a recorded wait.</param>
    public static string Notice(
        PostOutcome outcome, ThreadsLimits limits, DateTimeOffset now)
    {
        switch (outcome.Kind)
        {
            case PostOutcomeKind.ContactDetails:
                return ThreadsWords.RefuseContact;
            case PostOutcomeKind.LinksLocked:
                return ThreadsWords.RefuseLinks;
            case PostOutcomeKind.Duplicate:
                return ThreadsWords.RefuseDuplicate;
            case PostOutcomeKind.Wait:
                // The seconds left at now become a clock string; with no recorded wait the copy is
                // given null.
                var waiting = outcome.Wait?.Seconds(now);
                return ThreadsWords.RefusePace(
                    waiting is { } seconds ? ThreadsFormat.Clock(seconds) : null);
            case PostOutcomeKind.Invalid:
                var problems = outcome.Problems;
                // Names one problem only: the first that is not NoCommunity, falling back to the
                // first of all. With [NoCommunity, TitleTooShort], the title is named first.
                return problems != null && problems.Count > 0
                    ? Words(
                        problems.FirstOrDefault(
                            x => x != ThreadTextProblem.NoCommunity,
                            problems[0]),
                        limits: limits)
                    : null;
            case PostOutcomeKind.Refused:
                // A null refusal matches the discard arm and gives RefuseFailed. Off,
                // AccountRequired and SignedOut give null, so nothing is shown.
                return outcome.Refusal?.Kind switch
                {
                    ThreadsRefusalKind.LinkNotAllowed => ThreadsWords.RefuseLink,
                    ThreadsRefusalKind.ContentRefused
                        or ThreadsRefusalKind.TitleLength
                        or ThreadsRefusalKind.BodyLength => ThreadsWords.RefuseWording,
                    ThreadsRefusalKind.Offline => ThreadsWords.RefuseOffline,
                    ThreadsRefusalKind.Restricted => ThreadsWords.RefuseRestricted,
                    ThreadsRefusalKind.Off
                        or ThreadsRefusalKind.AccountRequired
                        or ThreadsRefusalKind.SignedOut => null,
                    _ => ThreadsWords.RefuseFailed
                };
            // Posted, Held, NeedsConsent and Busy have no notice of their own.
            default:
                return null;
        }
    }

    /// <summary>What a local problem is said to be, from the shared copy.</summary>
    public static string Words(ThreadTextProblem problem, ThreadsLimits limits) =>
        problem switch
        {
            ThreadTextProblem.NoCommunity => ThreadsWords.RefuseNoCommunity,
            ThreadTextProblem.TitleTooShort => ThreadsWords.RefuseShort(limits.TitleMin),
            ThreadTextProblem.TitleTooLong => ThreadsWords.RefuseLong(limits.TitleMax),
            ThreadTextProblem.BodyTooLong => ThreadsWords.RefuseBody(limits.BodyMax),
            ThreadTextProblem.ReplyTooLong => ThreadsWords.ReplyTooLong,
            _ => ThreadsWords.RefuseFailed
        };

    /// <summary>
    /// A size plainly against the bound, said as <c>412 / 500</c> only once it
    /// is nearly there; null while there is room, so a form can show nothing.
    /// </summary>
    public static string CountNear(int count, int max)
    {
        // Shows from 90% of max, compared in integers without division. Count 450 against max 500
        // gives 4500 vs 4500, which is shown; 449 gives 4490, which returns null. A max of zero or
        // less never shows.
        if (max <= 0 || count * 10 < max * 9)
        {
            return null;
        }
        // N0 groups thousands in the current culture, so 1234 against 2000 reads "1,234 / 2,000"
        // where commas group.
        return $"{count:N0} / {max:N0}";
    }
}
