/*
 * Decides which browser and extension launched the host process from its command-line arguments
 * and, when known, the parent program. Identify looks first for a Chromium origin argument,
 * reduced to its id by ChromiumId, and otherwise for a Firefox manifest path followed by an add-on
 * id checked by IsGeckoId. IsCalneTo compares the resulting id with CalneToExtension.KnownIds,
 * and IsByHand is true whenever no id was found.
 */
namespace CalneTo.Core.Extension
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Who asked to serve the browser this process launched for.
    /// <para>
    /// Chromium browsers start the process with the <c>chrome-extension://</c> address of whichever
    /// extension asked. Firefox starts it with the manifest's path followed by the add-on's id.
    /// A start that says neither names no extension.
    /// </para>
    /// </summary>
    /// <param name="Browser">The browser the process is driving.</param>
    /// <param name="ExtensionId">The extension that asked to be told, or null for a start that names nobody.</param>
    public sealed record HostCaller(LockedBrowser? Browser, string? ExtensionId)
    {
        /// <summary>
        /// True when the caller is one we shipped.
        /// </summary>
        /// <returns>True when the id is one of <see cref="CalneToExtension.KnownIds"/>.</returns>
        public bool IsCalneTo => this.ExtensionId is not null && CalneToExtension.KnownIds.Contains(this.ExtensionId);

        /// <summary>
        /// True when the start names no extension.
        /// </summary>
        public bool IsByHand => this.ExtensionId is null;

        /// <summary>
        /// Reads the arguments the browser started the program with. The program's own is dropped first.
        /// </summary>
        /// <param name="arguments">What <c>Environment.GetCommandLineArgs().Skip(1)</c> returned.</param>
        /// <param name="parentProgram">
        /// What started the process, when it can say; when known it is the browser reported, ahead of
        /// what the arguments suggest.
        /// </param>
        /// <returns>The two readings of it.</returns>
        public static HostCaller Identify(IReadOnlyList<string> arguments, LockedBrowser? parentProgram)
        {
            ArgumentNullException.ThrowIfNull(arguments);
            string? id = null;
            LockedBrowser? aimed = null;
            // The origin may sit at any position; the match is ordinal, so a differently cased
            // scheme is not recognised.
            string? origin = arguments.FirstOrDefault(argument => argument.StartsWith("chrome-extension://", StringComparison.Ordinal));
            if (origin is not null)
            {
                // A malformed origin gives a null id, and the Firefox form is then not tried, so
                // such a start counts as by hand.
                id = ChromiumId(origin);
            }
            else if (arguments.Count >= 2 && arguments[0].EndsWith(".json", StringComparison.OrdinalIgnoreCase) && IsGeckoId(arguments[1]))
            {
                // Firefox form: the first argument is a path ending in .json and the second has
                // the shape of an add-on id, such as x@y.
                id = arguments[1];
                aimed = LockedBrowser.Firefox;
            }

            // A known parent program overrides the browser read from the arguments; a Chromium
            // origin sets no browser of its own, so there only the parent can name one.
            return new HostCaller(parentProgram ?? aimed, id);
        }

        /// <summary>
        /// Pulls the id out of a <c>chrome-extension://</c> address: thirty-two letters from a to p.
        /// </summary>
        /// <param name="origin">The address the browser named.</param>
        /// <returns>The id, or null when the address holds none.</returns>
        public static string? ChromiumId(string origin)
        {
            ArgumentNullException.ThrowIfNull(origin);
            // Assumes origin starts with the scheme, as Identify ensures; a shorter string makes
            // the range throw.
            var path = origin["chrome-extension://".Length..];
            var slash = path.IndexOf('/', StringComparison.Ordinal);
            // Keeps the text up to the first slash, or all of it when there is none.
            var id = slash < 0 ? path : path[..slash];
            // Exactly 32 characters, all lowercase a through p; anything else, including
            // uppercase, yields null.
            return id.Length == 32 && id.All(c => c >= 'a' && c <= 'p') ? id : null;
        }

        /// <summary>
        /// True when the argument is shaped the way a WebExtension's id is: <c>…@…</c>, or a braced
        /// UUID.
        /// </summary>
        /// <param name="text">The candidate.</param>
        /// <returns>True when it could be one.</returns>
        public static bool IsGeckoId(string text)
        {
            ArgumentNullException.ThrowIfNull(text);
            // Length 1 to 80, only letters, digits and @.-_{}, and either an @ anywhere or a brace
            // at each end; "{abc-123}" and "x@y" pass, "abc" fails. char.IsLetterOrDigit also
            // admits non-ASCII letters.
            return text.Length is >= 1 and <= 80
                && text.All(c => char.IsLetterOrDigit(c) || "@.-_{}".Contains(c, StringComparison.Ordinal))
                && (text.Contains('@', StringComparison.Ordinal) || (text.StartsWith('{') && text.EndsWith('}')));
        }
    }
}
