/*
 * Tests the rules the forum's composer and the challenge join sheet rest on: the refusals the
 * thread composer gives before anything reaches the server, and how a pasted or typed challenge
 * code is read back into its one stored form.
 */
using CalneTo.Core.Challenges;
using CalneTo.Core.Community.Threads;
using CalneTo.Core.Kip;

namespace CalneTo.Tests.Core;

/// <summary>Local rules of the thread composer and of challenge join codes.</summary>
public sealed class ThreadComposerRulesTests
{
    /// <summary>The composer's own refusals: none of them sends a request.</summary>
    public sealed class Composer
    {
        private readonly List<KipRequest> _sent = [];
        private TaskCompletionSource<KipAnswer> _answer = new();

        private ThreadComposer Make(string? community, string title, string body = "")
        {
            KipTransport send = request => { _sent.Add(request); return _answer.Task; };
            return new ThreadComposer(send, new ConsentStore(send))
            {
                Community = community!, Title = title, Body = body, Visibility = ThreadVisibility.Members,
            };
        }

        /// <summary>A missing community is named first, ahead of the text's problems, and the
        /// words and the intent's id are kept.</summary>
        [Fact]
        public async Task No_community_comes_first_and_nothing_is_sent()
        {
            var composer = Make(null, "Too short");
            var op = composer.OpId;

            var outcome = await composer.PublishAsync(DateTimeOffset.UtcNow);

            Assert.Equal(PostOutcomeKind.Invalid, outcome.Kind);
            Assert.Equal([ThreadTextProblem.NoCommunity, ThreadTextProblem.TitleTooShort], outcome.Problems);
            Assert.Empty(_sent);
            Assert.Equal(("Too short", op), (composer.Title, composer.OpId));
        }

        /// <summary>The title's lower bound counts what a reader sees: invisible characters and
        /// runs of spaces don't make up for missing letters.</summary>
        [Fact]
        public void Title_bound_counts_only_what_a_reader_sees()
        {
            var padded = Make("c1", "  Fourteen\u200B\u200B\u200B   chars  ");   // 14 seen
            var enough = Make("c1", "Fifteen letters");

            Assert.Equal([ThreadTextProblem.TitleTooShort], padded.Problems);
            Assert.Empty(enough.Problems);
        }

        /// <summary>The body is held to the server's copy of the bound, not a fixed one.</summary>
        [Fact]
        public void Body_over_the_served_bound_is_refused()
        {
            var composer = Make("c1", "A title long enough", new string('x', 21));
            Assert.Empty(composer.Problems);

            composer.Limits = new ThreadsLimits(BodyMax: 20);

            Assert.Equal([ThreadTextProblem.BodyTooLong], composer.Problems);
        }

        /// <summary>A second press while a post is in the air answers Busy and sends nothing more.</summary>
        [Fact]
        public async Task Second_press_while_posting_answers_busy()
        {
            var composer = Make("c1", "A title long enough");

            var first = composer.PublishAsync(DateTimeOffset.UtcNow);
            var second = await composer.PublishAsync(DateTimeOffset.UtcNow);
            _answer.SetResult(new KipAnswer(500, null));
            await first;

            Assert.Equal(PostOutcomeKind.Busy, second.Kind);
            Assert.Single(_sent);
            Assert.False(composer.Posting);
        }

        /// <summary>The notice for an invalid draft names the text's problem rather than the
        /// missing community.</summary>
        [Fact]
        public void Notice_names_the_text_problem_before_the_community()
        {
            var outcome = new PostOutcome(PostOutcomeKind.Invalid,
                Problems: [ThreadTextProblem.NoCommunity, ThreadTextProblem.TitleTooShort]);

            var notice = ThreadComposer.Notice(outcome, ThreadsLimits.Server, DateTimeOffset.UtcNow);

            Assert.Equal(ThreadsWords.RefuseShort(ThreadsLimits.Server.TitleMin), notice);
        }
    }

    /// <summary>Reading a challenge code back from what a person types or pastes.</summary>
    public sealed class JoinCodes
    {
        /// <summary>Typed forms reduce to six upper-case code characters; fewer is no code, and
        /// more is cut at six.</summary>
        [Theory]
        [InlineData("j3gt-91", "J3GT91")]
        [InlineData("J3GT 91", "J3GT91")]
        [InlineData("abcdefgh", "ABCDEF")]
        [InlineData("ab-12", null)]
        public void Typed_forms_reduce_to_six(string text, string? code) =>
            Assert.Equal(code, ChallengeCodes.Parse(text));

        /// <summary>An app page address gives the code after "/c/".</summary>
        [Fact]
        public void A_page_address_gives_its_code() =>
            Assert.Equal("ABC123", ChallengeCodes.Parse("see https://example.test/c/abc123 today"));

        /// <summary>A pasted invite carries the challenge's id, which is taken whole and lower-case
        /// before any code, so it is never cut to its first six characters.</summary>
        [Fact]
        public void A_pasted_invite_gives_the_whole_id()
        {
            const string id = "0f8FAD5B-D9CB-469F-A165-70867728950E";

            var parsed = ChallengeCodes.Parse(ChallengeFormat.Invite("Thirty days", id, "J3GT91"));

            Assert.Equal(id.ToLowerInvariant(), parsed);
        }

        /// <summary>The code the app copies, split three and three, reads back as the bare code.</summary>
        [Fact]
        public void The_copied_code_reads_back()
        {
            var shown = ChallengeFormat.Pretty("J3GT91");

            Assert.Equal("J3G-T91", shown);
            Assert.Equal("J3GT91", ChallengeCodes.Parse(shown));
            Assert.Equal("J3GT91", ChallengeFormat.CleanCode(shown));
        }
    }
}
