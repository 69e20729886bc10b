/*
 * Splits a line into the chunks its words rise in, turns a chunk count into a rise time, and lays
 * a stage's lines out one after another. Chunks feeds TextMs, which HoldMs always calls at the
 * brisk pace, and Sentences advances a running start by each line's hold, fall-away and gap.
 * ReadingPace only ever counts skips upward, capped at 2, and yields a SayPace of the kind HoldMs
 * and Sentences take. StageIn and Leave map a moment to eased progress through fixed spans.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CalneTo.Core.FirstRun;

/// <summary>What a line of words is timed by: the chunks it rises in and how long a
/// whole line takes to rise.</summary>
public static class SaidTiming
{
	/// <summary>The runs of letters and digits a line is timed by; whatever comes before
	/// the first run is taken in with it.</summary>
	public static IReadOnlyList<string> Chunks(string text)
	{
		var rooms = new List<int>(); // the start of each run
		bool inRun = false;
		for (int i = 0; i < text.Length; i++)
		{
			// An apostrophe joins a run only when a letter follows it, and a comma or period only
			// between two digits, so "it's" and "1,000" each stay one chunk.
			var keep = char.IsLetterOrDigit(text[i])
				// a run can run on with the marks that say "it's".
				|| (inRun && (text[i] == '\'' || text[i] == '’') && i + 1 < text.Length && char.IsLetter(text[i + 1]))
				// or on through the comma and period inside a number.
				|| (inRun && (text[i] == ',' || text[i] == '.') && i > 0 && char.IsDigit(text[i - 1]) && i + 1 < text.Length && char.IsDigit(text[i + 1]));
			if (keep && !inRun)
			{
				rooms.Add(i);
			}
			// Any character that is not kept ends the current run, so the next kept character
			// starts a new chunk.
			inRun = keep;
		}
		// A non-empty line with no letters or digits, such as "...", is one chunk, and an empty
		// line has none.
		if (rooms.Count == 0) return text.Length > 0 ? new[] { text } : Array.Empty<string>();
		// the first run starts at the line's start, taking in anything before it.
		rooms[0] = 0;
		var chunks = new string[rooms.Count];
		for (int i = 0; i < rooms.Count; i++)
		{
			// Each chunk runs up to the next run's start, so trailing spaces and punctuation ride
			// with the word before them: "Hi, you." gives "Hi, " and "you.".
			var to = i + 1 < rooms.Count ? rooms[i + 1] : text.Length;
			chunks[i] = text[rooms[i]..to];
		}
		return chunks;
	}

	/// <summary>How long a line's words rise for: one word's rise, plus one stagger for
	/// each word past the first.</summary>
	public static double RiseMs(int chunks, SaidPace pace) => (Math.Max(chunks, 1) - 1) * pace.StaggerMs() + pace.WordMs();

	/// <summary>How long a line's words rise for.</summary>
	public static double TextMs(string text, SaidPace pace) => RiseMs(Chunks(text).Count, pace);
}

/// <summary>How the reader has been going through the pages so far: read whole,
/// skimmed, or glanced through.</summary>
public struct ReadingPace
{
	/// <summary>How far the reader has been skipping: <c>0</c> read whole, <c>1</c>
	/// skimmed, <c>2</c> glanced through.</summary>
	public int Skipped { get; private set; }

	/// <summary>The pace the rest of the pages are read at.</summary>
	public readonly SayPace Pace => Skipped == 0 ? SayPace.Read : Skipped == 1 ? SayPace.Skim : SayPace.Glance;

	/// <summary>One more skip, up to glancing.</summary>
	public void Skimmed() => Skipped = Math.Min(Skipped + 1, 2);

	/// <summary>At least skimming from here on.</summary>
	public void Hurried() => Skipped = Math.Max(Skipped, 1);
}

/// <summary>When the lines of a stage are said, how long each holds, and how the stage
/// comes in and leaves.</summary>
public static class SayTimes
{
	/// <summary>The pace the stage's words rise at.</summary>
	public const SaidPace Words = SaidPace.Brisk;

	/// <summary>How long a page's words fall away once they're said.</summary>
	public const double LeaveMs = 200;

	/// <summary>How long the stage holds open before the first of its lines says its words.</summary>
	public const double SayAt = 200;

	/// <summary>The gap between one line falling away and the next being said.</summary>
	public const double SayGap = 20;

	/// <summary>How long the stage takes to come in.</summary>
	public const double StageInMs = 420;

	/// <summary>How far below its place the stage starts as it comes in.</summary>
	public const double StageRise = 14;

	/// <summary>The share of full size the stage starts at as it comes in.</summary>
	public const double StageFrom = 0.96;

	public const double KipInMs = 320;
	public const double KipRise = 8;
	public const double ChangeAfter = 200;
	public const double HealthyHead = 120;
	public const double HeadAfterIn = 200;
	public const double HeadSettle = 120;
	public const double LookMs = 260;

	/// <summary>How long a line's words take to fall away.</summary>
	public static double Exit => SaidPace.Brisk.ExitMs();

	/// <summary>How long a line holds once it is up: the time its words take to rise,
	/// plus a beat and a share for each letter, with Hangul, kana and CJK ideographs
	/// counted as three letters each. Skimming holds shorter. It's bound between a floor
	/// and a cap, so lines with next-to-nothing to read can't pause the page to no end.</summary>
	public static double HoldMs(string text, SayPace pace = SayPace.Read)
	{
		var scripts = 0;
		foreach (Rune r in text.EnumerateRunes())
		{
			// Each character in these ranges counts as three letters toward the hold. Every other
			// rune counts as its UTF-16 length, so a character outside the BMP counts two.
			if (r.Value is >= 0x1100 and <= 0x11FF or // Hangul jamo
				>= 0x3040 and <= 0x30FF or // kana
				>= 0x3400 and <= 0x4DBF or // CJK ext.A
				>= 0x4E00 and <= 0x9FFF or // CJK ideographs
				>= 0xAC00 and <= 0xD7AF or // Hangul syllables
				>= 0xF900 and <= 0xFAFF) scripts += 3; // CJK compatibility ideographs
			else scripts += r.Utf16SequenceLength;
		}
		var rise = SaidTiming.TextMs(text, SaidPace.Brisk);
		// For example, "Hi, you." has 2 chunks, so rise = 65 + 460 = 525 and 8 letters. The skim
		// branch gives 525 + 60 + 80 = 665, raised to its floor of 800. The other branch gives 525
		// + 200 + 160 = 885, raised to 1100.
		return pace == SayPace.Skim ? Math.Min(Math.Max(rise + 60 + 10 * scripts, 800), 2000)
			: Math.Min(Math.Max(rise + 200 + 20 * scripts, 1100), 3000);
	}

	/// <summary>Where the lines are said when lined up one after another from
	/// <paramref name="from"/>. Each line starts once the one before it has fallen away:
	/// after that line's hold, its fall away and the gap after it.</summary>
	public static IReadOnlyList<Said> Sentences(IReadOnlyList<string> lines, SayPace pace, double from = SayAt)
	{
		var letter = from;
		var laid = new List<Said>();
		foreach (var line in lines)
		{
			var hold = HoldMs(line, pace);
			laid.Add(new Said(line, letter, letter + hold));
			// The next line waits for this one's hold, its fall-away (260) and the gap (20). Two
			// lines holding 1100 each from 200 start at 200 and 1580.
			letter += hold + Exit + SayGap;
		}
		return laid;
	}

	/// <summary>How far the stage has come in at a moment, from <paramref name="from"/>.</summary>
	public static double StageIn(double t, double from) => Curve.Decel[Time.Span(t, from, from + StageInMs)];

	/// <summary>How far a page's words have fallen away at a moment.</summary>
	public static double Leave(double t) => Curve.Std[Time.Span(t, 0, LeaveMs)];
}
