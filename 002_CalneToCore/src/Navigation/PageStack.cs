/*
 * Records back-navigation history for a flow as key–page pairs, together with the origin captured
 * when the first page was pushed. Push trims back to a repeated key, Back pops one page and hands
 * out the origin once the stack empties, and Forget drops everything without returning the origin.
 */
namespace CalneTo.Core.Navigation;

/// Where a flow has been, and what back means while it has been anywhere.
///
/// Pages are identified by a key rather than by type, because a wizard moves
/// between steps of one page type and a type key would make every step the
/// same page.
///
/// Not thread-safe: a flow is driven from one place.
public sealed class PageStack<TPage, TOrigin>
{
	private readonly List<(string Key, TPage Page)> _pages = new();

	/// Where the flow began.
	public TOrigin Origin { get; private set; } = default!;

	public int Count => _pages.Count;

	public TPage? Top => _pages.Count > 0 ? _pages[^1].Page : default;

	/// Go forward to <paramref name="page"/>.
	///
	/// `here` is called only for the first page, so most pushes read nothing.
	///
	/// Pushing a key already on the stack drops it and everything above it
	/// before adding it again, so a loop does not grow the stack.
	public void Push(string key, TPage page, Func<TOrigin> here)
	{
		ArgumentNullException.ThrowIfNull(key);
		ArgumentNullException.ThrowIfNull(here);

		if (_pages.Count == 0)
			Origin = here();

		// Key comparison is ordinal. For keys A, B, C, pushing B removes B and C, leaving A, B.
		var repeat = _pages.FindLastIndex(p => p.Key == key);
		if (repeat >= 0)
			_pages.RemoveRange(repeat, _pages.Count - repeat);

		_pages.Add((key, page));
	}

	/// Go back one page.
	///
	/// Returns false with `origin` set once there are none left, so the caller
	/// can close its window at a place it knows. The stack is empty afterwards
	/// and reusable.
	public bool Back(out TPage? under, out TOrigin origin)
	{
		// Back on an already empty stack still returns false, with the origin left at its default.
		if (_pages.Count > 0)
			_pages.RemoveAt(_pages.Count - 1);

		if (_pages.Count > 0)
		{
			under = _pages[^1].Page;
			origin = default!;
			return true;
		}

		under = default;
		origin = Origin;
		// The origin is cleared once it has been handed out, so the next first push captures a
		// fresh one.
		Origin = default!;
		return false;
	}

	/// Drop everything without unwinding: the flow finished somewhere else.
	public void Forget()
	{
		_pages.Clear();
		Origin = default!;
	}
}
