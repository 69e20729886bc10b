using System;

namespace CalneTo.Core.Languages;

/// <summary>
/// The plural rules of CLDR, by hand. One table the apps cannot miss any more than they
/// can miss a key.
/// </summary>
public static class PluralRules
{
    /// <summary>What the CLDR table says for a number.</summary>
    public static PluralCategory For(string tag, long n)
    {
        long i = Math.Abs(n), one = i % 10, two = i % 100;

        switch (tag)
        {
            case "ja" or "ko" or "th" or "vi" or "id" or "zh-Hans":
                return PluralCategory.Other;

            case "kn" or "hi" or "bn" or "gu" or "fa" or "pa":
                return i <= 1 ? PluralCategory.One : PluralCategory.Other;

            case "fr" or "pt":
                return i is 0 or 1 ? PluralCategory.One : (IsMillions(i) ? PluralCategory.Many : PluralCategory.Other);

            case "it" or "es":
                return i == 1 ? PluralCategory.One : (IsMillions(i) ? PluralCategory.Many : PluralCategory.Other);

            case "ar":
                if (i == 0) return PluralCategory.Zero;
                if (i == 1) return PluralCategory.One;
                if (i == 2) return PluralCategory.Two;
                return two is >= 3 and <= 10 ? PluralCategory.Few
                     : two is >= 11 and <= 99 ? PluralCategory.Many
                     : PluralCategory.Other;

            case "ru" or "uk":
                if (one == 1 && two != 11) return PluralCategory.One;
                if (one is >= 2 and <= 4 && two is not (>= 12 and <= 14)) return PluralCategory.Few;
                return PluralCategory.Many;

            case "pl":
                if (i == 1) return PluralCategory.One;
                if (one is >= 2 and <= 4 && two is not (>= 12 and <= 14)) return PluralCategory.Few;
                return PluralCategory.Many;

            case "ro":
                if (i == 1) return PluralCategory.One;
                if (i == 0 || two is >= 1 and <= 19) return PluralCategory.Few;
                return PluralCategory.Other;

            default:
                return i == 1 ? PluralCategory.One : PluralCategory.Other;
        }
    }

    // The Romance "many" is any non-zero whole multiple of a million.
    static bool IsMillions(long i) => i != 0 && i % 1_000_000 == 0;

    /// <summary>The `plural:N` key by which a catalogue names a branch.</summary>
    public static string Name(PluralCategory category) => category switch
    {
        PluralCategory.Zero => "zero",
        PluralCategory.One => "one",
        PluralCategory.Two => "two",
        PluralCategory.Few => "few",
        PluralCategory.Many => "many",
        _ => "other",
    };

    /// <summary>The inverse of <see cref="Name"/>; null for one it does not know.</summary>
    public static PluralCategory? Parse(string? name) => name switch
    {
        "zero" => PluralCategory.Zero,
        "one" => PluralCategory.One,
        "two" => PluralCategory.Two,
        "few" => PluralCategory.Few,
        "many" => PluralCategory.Many,
        "other" => PluralCategory.Other,
        _ => null,
    };
}
