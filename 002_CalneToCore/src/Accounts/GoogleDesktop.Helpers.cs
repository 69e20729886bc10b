/*
 * Holds the value types passed between the sign-in steps: Attempt links Begin to Read and
 * TokenForm, Answer carries Read's verdict, and Profile carries ProfileOf's claims.
 */
using System;

namespace CalneTo.Core.Accounts;

public sealed partial record GoogleDesktop
{
        /// <summary>
        /// What a request to the loopback port resolved to.
        /// </summary>
        public enum Outcome
        {
                Code,
                Cancelled,
                Mismatch,
                Refused,
                NotOurs,
        }

        /// <summary>
        /// One sign-in attempt: the URL to open, the redirect it names, and its secrets.
        /// The verifier is held raw here; only the S256 of it is ever put on the wire.
        /// </summary>
        public sealed record Attempt(Uri Url, string RedirectUri, string Verifier, string State);

        /// <summary>
        /// Read sets Code only with Outcome.Code; every other outcome leaves it null.
        /// </summary>
        public readonly record struct Answer(Outcome Outcome, string? Code);

        /// <summary>
        /// Who signed in, as the id_token names them.
        /// </summary>
        public sealed record Profile(string Email, string Name, string? Picture, string? Audience);
}
