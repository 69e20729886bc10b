/*
 * Builds a burst of confetti pieces from a seed, then works out where any piece is at any moment.
 * Bits draws every random property up front from one Seeded sequence. Place is a closed-form
 * function of a piece and a time, so nothing is kept between frames. Tones holds the colours a
 * piece's Tone indexes.
 */
using System;

namespace CalneTo.Core.FirstRun;

/// <summary>One confetti piece: how it is sent off, its sway, spin and flutter while falling, its size, shape, colour and when its life plays out.</summary>
public readonly record struct ConfettiBit(
	double Vx, double Vy, double Sway, double Phase, double Spin,
	double Flutter, double W, double H, bool Round, int Tone, double Delay, double Life);

/// <summary>A burst of confetti. Pure: the same seed, count and burst make the
/// same pieces, so a burst can be counted and its look pinned down.</summary>
public static class Confetti
{
	/// <summary>Vertical resistance: a piece's vertical speed eases toward its fall speed
	/// as exp(-Drag*t).</summary>
	const double Drag = 3.2;
	/// <summary>Horizontal resistance: a piece's horizontal speed decays as exp(-DragX*t),
	/// so it gets out fast and then holds still.</summary>
	const double DragX = 4.2;
	/// <summary>The speed each piece settles to as it falls.</summary>
	const double Fall = 300;

	/// <summary>How long a burst runs at most: the longest start-delay plus the longest life.</summary>
	public const double Longest = 2660;

	/// <summary>The pieces for a seed, count, burst direction, spread, speed and extra
	/// speed. Each piece is sent off at the burst's angle within the spread, at the speed
	/// plus up to the extra, with a sway, a phase, a spin either way, a flutter, one of
	/// eight tones, a start delay of up to 60ms and a life of 2.1 to 2.6 seconds. Every
	/// fourth piece is square and round; the rest are wider than they are tall.</summary>
	public static ConfettiBit[] Bits(ulong seed, int count, double angle, double spread, double speed, double more)
	{
		// Every draw comes from this one sequence in a fixed order, so adding, removing or moving
		// any rnd.Next() call changes every later piece for the same seed.
		var rnd = new Seeded(seed);
		var bits = new ConfettiBit[count];
		for (int i = 0; i < count; i++)
		{
			// Angle and spread are in degrees: with angle -90, spread 30 and a draw of 0.75, the
			// piece leaves at -90 + 30 × 0.5 = -75° before the conversion to radians.
			var direction = (angle + spread * (2 * rnd.Next() - 1)) * Math.PI / 180;
			var sending = speed + more * rnd.Next();
			bool paper = i % 4 == 0;
			double w = paper ? 7 + 3 * rnd.Next() : 7 + 5 * rnd.Next();
			double sway = 6 + 10 * rnd.Next();
			double phase = rnd.Next() * 2 * Math.PI;
			double spin = (rnd.Next() < .5 ? 1 : -1) * (220 + 420 * rnd.Next());
			double flutter = 6 + 8 * rnd.Next();
			double h = paper ? w : 4 + 3 * rnd.Next();
			double delay = 60 * rnd.Next();
			double life = 2100 + 500 * rnd.Next();
			bits[i] = new ConfettiBit(
				Math.Cos(direction) * sending,
				Math.Sin(direction) * sending,
				sway,
				phase,
				spin,
				flutter,
				w,
				h,
				paper,
				i % 8,
				delay,
				life);
		}
		return bits;
	}

	/// <summary>One piece at a moment: how far it has gone across and down, which way it
	/// is turned, how far its flutter has folded it and how faded it is. Nothing before
	/// its own delay has run out or after its life, so a burst clears itself. Its
	/// horizontal speed dies away while it eases into its fall, and a sway that grows in
	/// over its first 0.4 seconds runs with it. <c>dir</c> mirrors the burst sideways.</summary>
	public static (double, double, double, double, double)? Place(ConfettiBit b, double t, double dir = 1)
	{
		var since = t - b.Delay;
		if (since < 0 || since > b.Life) return null;
		var s = since / 1000;
		// This is the integral of Vx·exp(-DragX·s), which levels off at Vx/DragX, so a Vx of 420
		// carries at most 100 across before only the sway moves the piece.
		var x = dir * b.Vx / DragX * (1 - Math.Exp(-DragX * s))
			+ b.Sway * Math.Sin(s * 5 + b.Phase) * Math.Min(s / .4, 1);
		// This is the integral of a vertical speed that starts at Vy and eases to Fall: after one
		// second with Vy of -300, y = 300 + (-600/3.2)(1 - e^-3.2) ≈ 120.
		var y = Fall * s + (b.Vy - Fall) / Drag * (1 - Math.Exp(-Drag * s));
		// Opacity stays full until the last 450ms of the life, then drops linearly, so 225ms
		// before the end the fade is 0.5.
		var fade = Math.Clamp((b.Life - since) / 450.0, 0, 1);
		return (x, y, b.Spin * s * Math.PI / 180, Math.Cos(s * b.Flutter + b.Phase), fade);
	}

	/// <summary>The colours a piece's tone picks from, as RGB.</summary>
	public static readonly uint[] Tones = { 0x9C74F2, 0xFFC53D, 0xFF5A5F, 0x7DB82F, 0x2CA6F4, 0xFFDC7A, 0xFFA3A6, 0xC4F28C };
}

/// <summary>A small seeded generator, so a burst is the same every time for the same seed.</summary>
struct Seeded(ulong seed)
{
	ulong _state = seed;
	public double Next()
	{
		// Advances the state by a fixed step and scrambles a copy with shifts and multiplies. It
		// keeps the top 53 bits, so the result is a double in [0, 1).
		_state += 0x9E3779B97F4A7C15UL;
		ulong z = _state;
		z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
		z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
		return ((z ^ (z >> 31)) >> 11) / (double)(1UL << 53);
	}
}
