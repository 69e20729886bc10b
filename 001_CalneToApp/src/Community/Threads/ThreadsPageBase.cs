/*
 * Builds the shared surface for the community pages: a root grid stacks the page body, at most one
 * take-over sheet and at most one toast. Subclasses implement Draw and hand their content to
 * SetBody, usually wrapped through InColumn and Scroll, and hub change notices are merged into one
 * low-priority redraw while the control is loaded. The row and feed builders read the hub and feed
 * stores and route taps into the join, leave, helpful, delete, report and compose flows. Those
 * flows check membership first, call the store, then turn any refusal into sign-in, going back or
 * a toast through Answer.
 */
using CalneTo.App.Community.People;
using CalneTo.App.Journey;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Community.Threads;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using static CalneTo.App.Community.Threads.ThreadsKit;

namespace CalneTo.App.Community.Threads;

/// <summary>Everything the Community pages share: the one row, the directory's grid, the reading column, the paged feed, the join/delete/report rules, the take-over sheet and the little toast.</summary>
internal abstract class ThreadsPageBase : UserControl
{
	/// <summary>The column the Community reads in.</summary>
	public const double Column = 760.0;

	/// <summary>Where the host goes — back, open, sign in.</summary>
	protected ThreadsHost Host { get; }

	protected ThreadsHub Hub => Host.Hub;

	// ───── The take-over sheet and the toast ───────────────────────

	private readonly Grid _root = new();
	/// <summary>
	/// Holds only the page body; the sheet and toast are added to the root after it, so they are
	/// drawn above it and survive SetBody.
	/// </summary>
	private readonly Grid _layer = new();
	/// <summary>
	/// Created once and reused by every Scroll call, which is what lets the reading position
	/// survive a redraw.
	/// </summary>
	private ScrollViewer? _scroll;
	/// <summary>
	/// Replaced on every Scroll call, so the single ViewChanged handler always calls the latest
	/// page's callback.
	/// </summary>
	private Action? _nearEnd;
	private FrameworkElement? _sheet;
	private Border? _toast;
	/// <summary>
	/// True while a redraw is queued, so further changes in the same moment queue nothing more.
	/// </summary>
	private bool _drawQueued;

	protected ThreadsPageBase(ThreadsHost host)
	{
		Host = host;
		_root.Children.Add(_layer);
		Content = _root;
		Background = Theme.Get("SXPageBrush");
		// The back-key handler gets the open-sheet test together with CloseSheet and the host's
		// Back.
		PeopleKit.BackKey(this, () => _sheet != null, CloseSheet, host.Back);
		KeyDown += (_, e) =>
		{
			// Escape is handled only while a sheet is open; otherwise it passes on untouched.
			if (e.Key != VirtualKey.Escape || _sheet == null) return;
			e.Handled = true;
			CloseSheet();
		};
		// Removing before adding keeps a single subscription if Loaded fires again, and drawing at
		// once picks up anything that changed while the page was away.
		Loaded += (_, _) => { Hub.Changed -= Changed; Hub.Changed += Changed; Draw(); };
		Unloaded += (_, _) => Hub.Changed -= Changed;
	}

	/// <summary>Several changes can land in one moment; they are drawn once, at low priority.</summary>
	private void Changed()
	{
		// Three Changed calls in a row queue one Draw; the flag is cleared before Draw runs, so a
		// change raised during that draw queues another pass.
		if (_drawQueued) return;
		_drawQueued = true;
		DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => { _drawQueued = false; Draw(); });
	}

	protected abstract void Draw();
	protected void SetBody(UIElement body)
	{
		// The whole body is replaced on each draw; only the scroll view, kept in a field, carries
		// over.
		_layer.Children.Clear();
		_layer.Children.Add(body);
	}

	protected bool SheetOpen => _sheet != null;
	protected void ShowSheet(FrameworkElement sheet)
	{
		// Only one sheet exists at a time: an open one is removed before the new one goes in.
		CloseSheet();
		_sheet = sheet;
		sheet.TabFocusNavigation = KeyboardNavigationMode.Cycle;
		// The body ignores pointer input while a sheet is up and Tab cycles inside the sheet;
		// CloseSheet turns body input back on.
		_layer.IsHitTestVisible = false;
		_root.Children.Add(sheet);
	}
	protected void CloseSheet()
	{
		// With no sheet open this only re-enables the body layer.
		if (_sheet != null) _root.Children.Remove(_sheet);
		_sheet = null;
		_layer.IsHitTestVisible = true;
	}
	protected async void Say(string text)
	{
		// A new toast replaces the one on screen at once.
		if (_toast != null) _root.Children.Remove(_toast);
		var toast = ShopKit.Toast(text);
		toast.VerticalAlignment = VerticalAlignment.Bottom;
		toast.Margin = new Thickness(0, 0, 0, 24);
		_toast = toast;
		_root.Children.Add(toast);
		await Task.Delay(2600);
		// After 2.6 seconds the toast is removed only if it is still the current one, so an older
		// timer never cuts short a newer toast.
		if (_toast == toast) { _root.Children.Remove(toast); _toast = null; }
	}

	/// <summary>What the shared answers mean here.</summary>
	protected void Answer(ThreadsRefusal refusal)
	{
		// SignedOut goes to sign-in, Off tells the hub and leaves the
		// page, and every other kind is shown as a toast.
		switch (refusal.Kind)
		{
			case ThreadsRefusalKind.SignedOut:
				Host.SignIn(); break;
			case ThreadsRefusalKind.Off:
				Hub.NoteOff(); Host.Back(); break;
			default:
				Say(ThreadsWords.Refusal(refusal)); break;
		}
	}

	/// <summary>
	/// The confirmation sheet's cancel path is CloseSheet; run is the action handed to the dialog.
	/// </summary>
	protected void Ask(string title, string body, string action, Action run) =>
		ShowSheet(PeopleKit.Dialog(title, body, action, true, run, CloseSheet));

	// ───── The one row — a community folder and a topic ────────────

	/// <summary>One community folder or one topic, on the same shape: its icon, its name and who is in it, and the plain action on the right — Join, or Joined once they are. Opening it goes to that one community.</summary>
	protected FrameworkElement CommunityRow(ThreadTopic topic, bool compact = false)
	{
		// Compact narrows the side padding from 22 to 14 and the tile from 44 to 40.
		var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(compact ? 14 : 22, 14, compact ? 14 : 22, 14), MinHeight = 64 };
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		var tile = compact ? 40.0 : 44.0;
		row.Children.Add(new Border
		{
			Width = tile, Height = tile, CornerRadius = new CornerRadius(12),
			Background = B("SXBrandTintBrush"),
			Child = Glyph(CommunityIcon(topic.Slug), 22, B("SXBrandInkBrush"), 1.8),
			VerticalAlignment = VerticalAlignment.Center,
		});
		var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
		names.Children.Add(T(topic.Name, 16, Weight.Semibold, B("SXTextBrush")));
		// The member line is added only when the formatter returns text for the count.
		if (ThreadsFormat.Members(topic.MemberCount) is { } members)
			names.Children.Add(T(members, 13, Weight.Regular, B("SXText3Brush")));
		// Only the names column opens the community; the join pill in the last column takes its
		// own taps.
		var open = Plain(names, () => Host.Open(ThreadsRoute.OneCommunity(topic.Slug)), ThreadsWords.OpenCommunity(topic.Name));
		Grid.SetColumn(open, 1);
		row.Children.Add(open);

		var join = JoinButton(topic);
		Grid.SetColumn(join, 2);
		row.Children.Add(join);

		return row;
	}

	protected Button JoinButton(ThreadTopic topic)
	{
		// Joined is nullable; null counts as not joined.
		var joined = topic.Joined == true;
		var inside = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
		if (joined)
			inside.Children.Add(Glyph(Icon.Check, 15, B("SXText2Brush"), 2.2));
		var label = Kit.Nunito(joined ? ThreadsWords.Joined : ThreadsWords.Join, 14, FontWeights.ExtraBold,
			joined ? "SXText2Brush" : "SXOnBrandBrush");
		label.VerticalAlignment = VerticalAlignment.Center;
		inside.Children.Add(label);
		var pill = Plain(new Border { Height = 34, Padding = new Thickness(14, 0, 14, 0), CornerRadius = new CornerRadius(17), Child = inside,
			Background = B(joined ? "SXSunkBrush" : "SXBrandBrush"), VerticalAlignment = VerticalAlignment.Center },
			() => TapJoin(topic), joined ? Lang.F("Joined {0}", topic.Name) : Lang.F("Join {0}", topic.Name));
		pill.VerticalAlignment = VerticalAlignment.Center;
		// No second tap while a join or leave for this community is still under way.
		pill.IsEnabled = !Hub.Communities.Changing.Contains(topic.Slug);
		return pill;
	}

	private async void TapJoin(ThreadTopic topic)
	{
		// A signed-out tap goes to sign-in before anything is sent.
		if (!Hub.IsMember) { Host.SignIn(); return; }
		// Leaving is confirmed in a sheet first; joining is sent straight away, after the Joining
		// hook.
		if (topic.Joined == true)
			ShowSheet(PeopleKit.Dialog(ThreadsWords.LeaveTitle(topic.Name), ThreadsWords.LeaveLine, ThreadsWords.Leave, true,
				async () => { if (await Hub.Communities.LeaveAsync(topic.Slug) is { Refusal: { } refusal }) Answer(refusal); }, CloseSheet));
		else
		{
			Joining();
			// Only a refusal is acted on here.
			if (await Hub.Communities.JoinAsync(topic.Slug) is { Refusal: { } refusal }) Answer(refusal);
		}
	}

	/// <summary>Called just before a join is sent, for a page that needs to act on it.</summary>
	protected virtual void Joining() { }

	/// <summary>The directory's grid: the folders in the given number of columns, split by hairlines, in one card.</summary>
	protected FrameworkElement CommunityGrid(IReadOnlyList<ThreadTopic> topics, int columns)
	{
		var grid = new Grid();
		for (var column = 0; column < columns; column++)
		{
			// Each extra column gets a 1-pixel column before it, so three columns give definitions
			// star, 1, star, 1, star and cells sit in grid columns 0, 2 and 4.
			if (column > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		}
		// Rounds up: 7 topics in 3 columns give (7 + 2) / 3 = 3 rows, interleaved with 1-pixel
		// rows for 5 row definitions. Columns must be at least one.
		var rows = (topics.Count + columns - 1) / columns;
		for (var row = 0; row < rows; row++)
		{
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			if (row < rows - 1) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
		}
		for (var index = 0; index < topics.Count; index++)
		{
			// Index 4 with 3 columns gives row 1, column 1, placed at grid row 2 and grid column
			// 2.
			var row = index / columns;
			var column = index % columns;
			var cell = CommunityRow(topics[index]);
			Grid.SetRow(cell, row * 2);
			Grid.SetColumn(cell, column * 2);
			grid.Children.Add(cell);
			// A short vertical rule goes in the hairline column to the left of every cell except
			// the first in its row.
			if (column > 0)
			{
				var rule = new Border { Width = 1, Height = 28, Background = B("SXLineBrush"), VerticalAlignment = VerticalAlignment.Center };
				Grid.SetRow(rule, row * 2);
				Grid.SetColumn(rule, column * 2 - 1);
				grid.Children.Add(rule);
			}
			// Every cell above the last row gets a soft line in the hairline row below it.
			if (row < rows - 1)
			{
				var line = new Border { Height = 1, Background = B("SXLineSoftBrush"), Margin = new Thickness(22, 0, 22, 0) };
				Grid.SetRow(line, row * 2 + 1);
				Grid.SetColumn(line, column * 2);
				grid.Children.Add(line);
			}
		}
		return new Border
		{
			Background = B("SXSurfaceBrush"), BorderBrush = B("SXLineBrush"), BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(16), Child = grid,
		};
	}

	/// <summary>A scroll view kept across redraws of the same column, holding its place; near the end it asks for more.</summary>
	protected ScrollViewer Scroll(UIElement content, Action? nearEnd = null)
	{
		_nearEnd = nearEnd;
		if (_scroll == null)
		{
			_scroll = new ScrollViewer { HorizontalScrollMode = ScrollMode.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
			// Fires on every view change within 400 pixels of the bottom, so the callback may run
			// on each scroll step near the end.
			_scroll.ViewChanged += (_, _) => { if (_scroll.ScrollableHeight - _scroll.VerticalOffset < 400) _nearEnd?.Invoke(); };
		}
		// The offset is read before the content swap; after it, layout is updated so the new
		// content has its height, then the view jumps back without animation. At offset zero
		// nothing is restored.
		var offset = _scroll.VerticalOffset;
		_scroll.Content = content;
		if (offset > 0) { _scroll.UpdateLayout(); _scroll.ChangeView(null, offset, null, true); }
		return _scroll;
	}

	protected static FrameworkElement InColumn(UIElement content, double top = 16, double width = Column)
	{
		// Sides and bottom get 32 of padding; only the top is set by the caller, and the content
		// is capped at the given width.
		var wrap = new Grid { Padding = new Thickness(32, top, 32, 32) };
		var inner = new Grid { MaxWidth = width, HorizontalAlignment = HorizontalAlignment.Stretch };
		inner.Children.Add(content);
		wrap.Children.Add(inner);
		return wrap;
	}

	/// <summary>The reading column's feed: the skeleton first, a banner over what we had when a refresh fails, and a skeleton row while more loads.</summary>
	protected FrameworkElement Feed(ThreadsFeedStore feed, bool showsCommunity, (string Title, string Sub) empty, FrameworkElement? top = null)
	{
		var stack = new StackPanel();
		if (top != null) stack.Children.Add(top);
		// Exactly one state is shown per phase, below the optional top element.
		switch (feed.Phase)
		{
			case ThreadsPhase.Loading: stack.Children.Add(RowSkeletons()); break;
			case ThreadsPhase.Empty: stack.Children.Add(Notice(empty.Title, empty.Sub, EmberMood.Confused)); break;
			case ThreadsPhase.Failed: stack.Children.Add(Notice(ThreadsWords.FailedThreads, ThreadsWords.CheckConnection, EmberMood.Calm, ThreadsWords.TryAgain, () => feed.RefreshAsync())); break;
			// Off leaves the stack with only the top element and tells the hub after this
			// build, through the dispatcher.
			case ThreadsPhase.Off: DispatcherQueue.TryEnqueue(Hub.NoteOff); break;
			default:
				// When a refresh failed but threads were already loaded, they stay shown under a
				// banner whose wording tells offline apart from other failures.
				if (feed.Trouble is { } trouble)
					stack.Children.Add(new Border { Margin = new Thickness(0, 0, 0, 12), Child = Banner(trouble.Kind == ThreadsRefusalKind.Offline ? ThreadsWords.OfflineShown : ThreadsWords.StaleShown,
						ThreadsWords.TryAgain, () => feed.RefreshAsync()) });
				for (var index = 0; index < feed.Threads.Count; index++)
				{
					// Dividers go only between rows, never before the first.
					if (index > 0) stack.Children.Add(Divider());
					stack.Children.Add(ThreadRow(feed.Threads[index], showsCommunity));
				}
				if (feed.LoadingMore) { stack.Children.Add(Divider()); stack.Children.Add(RowSkeleton()); }
				break;
		}
		return stack;
	}

	/// <summary>Loads the next page unless there is none or the last try failed.</summary>
	protected static void More(ThreadsFeedStore feed) { if (feed.HasMore && feed.Trouble == null) feed.LoadMoreAsync(); }

	/// <summary>One row in a list: who wrote it and what it is about, with the reply count and the helpful mark at the right edge. A held thread shows no excerpt and no counts.</summary>
	protected FrameworkElement ThreadRow(CommunityThread thread, bool showsCommunity)
	{
		// A held thread drops its excerpt and both counts and gets the amber being-checked mark
		// instead.
		var held = ThreadsRules.ShowsHeld(thread);
		var where = showsCommunity ? Hub.CommunityName(thread.Topic) : null;
		var parts = new List<string>();
		if (where != null) parts.Add(where);
		if (ThreadsFormat.Time(thread.CreatedAtTime, DateTimeOffset.UtcNow) is { } when) parts.Add(when);
		var marks = new List<Mark>();
		// Members-only and locked both use the lock icon, and a thread can carry both marks.
		if (thread.Visibility != ThreadVisibility.Public) marks.Add(new Mark(ThreadsWords.MembersOnly, Icon.Lock));
		if (thread.Locked) marks.Add(new Mark(ThreadsWords.Locked, Icon.Lock));
		var amber = held ? new List<Mark> { new(ThreadsWords.BeingCheckedOnlyYou, Icon.Clock) } : new List<Mark>();
		// When the formatter returns nothing, the reply count shows the no-replies words and the
		// helpful count its action words.
		var count = held ? null : new Count(ThreadsFormat.Replies(thread.ReplyCount) ?? ThreadsWords.NoReplies, false, false, () => Host.Open(thread));
		var thanks = held ? null : new Count(ThreadsFormat.Helpful(thread.HelpfulCount) ?? ThreadsWords.HelpfulAction,
			Hub.HelpfulMark(thread.Id), Hub.HelpfulSending.Contains(thread.Id), () => ToggleHelpful(thread));
		// The spoken label runs title, community, author, time, visibility, then the excerpt
		// unless held; blank pieces are dropped when joined.
		var a11y = new List<string> { thread.Title };
		if (where != null) a11y.Add(where);
		a11y.Add(thread.AuthorAlias);
		a11y.AddRange(parts.Skip(where != null ? 1 : 0));
		a11y.Add(thread.Visibility == ThreadVisibility.Public ? ThreadsWords.PublicOnCalneTo : ThreadsWords.MembersOnly);
		if (!held && thread.Excerpt is not null) a11y.Add(thread.Excerpt);
		return ThreadsKit.Row(thread.AuthorAlias, parts, marks, thread.Title, amber, held ? null : thread.Excerpt,
			count, thanks, () => RowMenu(thread), string.Join(", ", a11y.Where(s => s.Trim().Length > 0)), () => Host.Open(thread));
	}

	private async void ToggleHelpful(CommunityThread thread)
	{
		// A signed-out tap goes to sign-in; only a refusal from the toggle is acted on.
		if (!Hub.IsMember) { Host.SignIn(); return; }
		if (await Hub.ToggleHelpfulAsync(thread) is { Refusal: { } refusal }) Answer(refusal);
	}

	private MenuFlyout RowMenu(CommunityThread thread)
	{
		var flyout = new MenuFlyout();
		// Copy Link and its separator appear only when Link returns a link.
		if (Link(thread) is { } link)
		{
			flyout.Items.Add(MenuItem(Lang.T("Copy Link"), Icon.Copy, () => { Copy(link); Say(ThreadsWords.Copied); }));
			flyout.Items.Add(new MenuFlyoutSeparator());
		}
		// The author's own thread offers Delete; anyone else's offers Report.
		if (thread.Mine)
			flyout.Items.Add(MenuItem(Lang.T("Delete…"), Icon.Trash, () => AskDelete(thread.Id, null), danger: true));
		else
			flyout.Items.Add(MenuItem(Lang.T("Report…"), Icon.Report, () => Report(Hub.Thread(thread.Id), ThreadTarget.Thread(thread.Id)), danger: true));
		return flyout;
	}

	/// <summary>Only a public thread that is not held for review has a link to share.</summary>
	protected static string? Link(CommunityThread thread) =>
		thread.Visibility == ThreadVisibility.Public && !ThreadsRules.ShowsHeld(thread) ? ThreadsFormat.Link(thread) : null;

	protected void AskDelete(string threadId, string? replyId, Action? done = null)
	{
		Ask(replyId == null ? ThreadsWords.DeleteThreadTitle : ThreadsWords.DeleteReplyTitle, ThreadsWords.DeleteLine, ThreadsWords.Delete,
			async () =>
			{
				// The store is looked up by id when the deletion is confirmed, not when the sheet
				// opens.
				var store = Hub.Thread(threadId);
				var outcome = replyId == null ? await store.DeleteThreadAsync() : await store.DeleteReplyAsync(replyId);
				if (outcome.Refusal is { } refusal) { Answer(refusal); return; }
				// A busy outcome ends silently, with no toast and no done callback.
				if (outcome.Busy) return;
				// Only deleting a whole thread removes it from the hub's lists; both kinds mark
				// the member's own threads stale.
				if (replyId == null) Hub.RemoveThread(threadId);
				Hub.Mine.Stale();
				Say(replyId == null ? ThreadsWords.ThreadDeleted : ThreadsWords.ReplyDeleted);
				done?.Invoke();
			});
	}

	// ───── A report ─────────────────────────────────────────────────

	protected void Report(ThreadStore store, ThreadTarget target)
	{
		if (!Hub.IsMember) { Host.SignIn(); return; }
		// Both are captured by the handlers below; send is still null until the button is built,
		// hence the check in Checked.
		ThreadReportReason? picked = null;
		Button? send = null;
		var card = new StackPanel { Spacing = 4, Padding = new Thickness(24, 24, 24, 8) };
		card.Children.Add(T(target.IsReply ? ThreadsWords.ReportReply : ThreadsWords.ReportThread, 22, Weight.Semibold, B("SXTextBrush"), true));
		var line = T(ThreadsWords.ReportLine, 15, Weight.Regular, B("SXText2Brush"), true);
		line.Margin = new Thickness(0, 0, 0, 12);
		card.Children.Add(line);
		var list = new StackPanel { Spacing = 2 };
		// A fresh group name per sheet keeps these radio buttons from sharing a selection with any
		// other group.
		var group = "report-" + Guid.NewGuid().ToString("N");
		foreach (var reason in Enum.GetValues<ThreadReportReason>())
		{
			var option = new RadioButton { Content = T(ThreadsWords.Reason(reason), 15, Weight.Medium, B("SXTextBrush")), GroupName = group, MinHeight = 36 };
			option.Checked += (_, _) => { picked = reason; if (send != null) send.IsEnabled = true; };
			list.Children.Add(option);
		}
		card.Children.Add(list);
		var note = Kit.Field(new TextBox { PlaceholderText = Lang.T("Add a note (optional)"), MaxLength = 500, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MinHeight = 64, Margin = new Thickness(0, 12, 0, 0) });
		card.Children.Add(note);
		var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(24, 8, 24, 24) };
		buttons.Children.Add(ShopKit.Sx(ThreadsWords.Cancel, ShopKit.Look.Quiet, CloseSheet, true, true));
		send = ShopKit.Sx(ThreadsWords.SendReport, ShopKit.Look.Danger, async () =>
		{
			if (picked is not { } reason) return;
			// The sheet closes before the report is sent; the note text goes as typed, at most 500
			// characters.
			CloseSheet();
			var outcome = await store.ReportAsync(target, reason, note.Text);
			// A sent report thanks the member or says it was already reported, a refusal goes
			// through Answer, and anything else shows the generic failure.
			if (outcome.Reported) Say(outcome.Already ? ThreadsWords.ReportAlready : ThreadsWords.ReportThanks);
			else if (outcome.Refusal is { } refusal) Answer(refusal);
			else Say(ThreadsWords.Refusal(ThreadsRefusal.Failed));
		}, true, true);
		// Send stays disabled until a reason is picked.
		send.IsEnabled = false;
		buttons.Children.Add(send);
		var sheet = new StackPanel();
		sheet.Children.Add(card);
		sheet.Children.Add(buttons);
		ShowSheet(new JourneySheet(sheet, CloseSheet, 460, null, B("SXSurfaceBrush"), null, ThreadsWords.Report));
	}

	// ───── Composing ────────────────────────────────────────────────

	protected void Compose(string? community)
	{
		if (!Hub.IsMember) { Host.SignIn(); return; }
		// A given community presets the composer; without one it keeps its current choice.
		if (community != null) Hub.Composer.Community = community;
		ShowSheet(new ThreadComposerSheet(Hub, CloseSheet, PostedThread));
	}

	/// <summary>After posting: a thread held for review says so and offers the member's own threads; any other opens straight away.</summary>
	private void PostedThread(PostOutcome outcome)
	{
		// The composer closes first; an outcome with no thread ends there.
		CloseSheet();
		if (outcome.Thread is not { } post) return;
		Hub.Posted(post);
		if (outcome.Kind == PostOutcomeKind.Held)
			ShowSheet(PeopleKit.Dialog(ThreadsWords.HeldTitle, ThreadsWords.HeldLine, ThreadsWords.SeeMyThreads, false,
				() => Host.Open(ThreadsRoute.MyThreads), CloseSheet));
		else Host.Open(post);
	}
}
