/*
 * Renders one discussion thread as a three-row grid: a top bar, a scrolling body and a foot that
 * holds the reply box or a note. Every redraw starts from _store. Draw reads its phase, rebuilds
 * the body, then calls DrawBar and DrawFoot. A one-second timer redraws the foot while a posting
 * wait runs. The reply TextBox is kept across foot rebuilds so typed text and focus survive.
 * Sending, marking posts helpful and consent go through the store and then redraw the foot.
 */
namespace CalneTo.App.Community.Threads;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Community.Threads;
using CalneTo.Core.Journey;
using CalneTo.Core.Languages;
using Windows.System;

internal sealed class ThreadPage : ThreadsPageBase
{
	/// <summary>
	/// Kept so deletes, reports and helpful notes can address this thread after the page is built.
	/// </summary>
	private readonly string _id;
	private readonly ThreadStore _store;

	// MARK: the parts that stay

	private TextBox _box;

	private readonly Grid _frame = new();
	private readonly Border _foot = new();

	private readonly Border _bar = new()
	{
		Background = ThreadsKit.B("SXPageBrush"),
		BorderThickness = new(0, 0, 0, 1),
		BorderBrush = Theme.Clear,
	};

	/// <summary>
	/// Created on every Loaded and stopped on Unloaded. While it runs it only redraws the foot, so
	/// a slow-mode countdown moves once per second.
	/// </summary>
	private Microsoft.UI.Dispatching.DispatcherQueueTimer _tick;

	// MARK: the bar

	private TextBlock _barTitle;
	/// <summary>
	/// Last vertical offset seen, so a rebuilt bar can take on the same border and title state
	/// straight away.
	/// </summary>
	private double _offset;

	// MARK: rows kept for a helpful card to reference

	private readonly Dictionary<string, FrameworkElement> _rows = new();

	// MARK: the reply box

	private string _boxKey;
	/// <summary>
	/// Rebound by each ReplyBox build to that build's send button. Typing calls it, so the button's
	/// enabled state follows the text without a full foot redraw.
	/// </summary>
	private Action _lightSend;

	public ThreadPage(ThreadsHost host, string id) : base(host)
	{
		_id = id;

		_store = Hub.Thread(id);

		// Row 0 holds the bar, row 1 the scrolling body, which takes the remaining height, and row
		// 2 the foot.
		_frame.RowDefinitions.Add(new() { Height = GridLength.Auto });
		_frame.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
		_frame.RowDefinitions.Add(new() { Height = GridLength.Auto });

		_frame.Children.Add(_bar);
		Grid.SetRow(_foot, 2);
		_frame.Children.Add(_foot);

		var share = new KeyboardAccelerator
		{
			Key = VirtualKey.S,
			Modifiers = VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift,
		};

		// The shortcut is claimed only when no sheet is open, the thread is loaded and has a link.
		// Otherwise Handled stays false and the keys pass on.
		share.Invoked += (_, e) =>
		{
			if (!SheetOpen && _store.Phase == ThreadPhase.Ready && _store.Thread is { } found && Link(found) is { } link)
			{
				e.Handled = true;
				Share(found, link);
			}
		};

		KeyboardAccelerators.Add(share);
		KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

		Loaded += (_, _) =>
		{
			// Reloads when the thread is not loaded yet or the store reports it as stale. A fresh
			// cached thread is shown without a request.
			if (_store.Phase != ThreadPhase.Ready || _store.Stale())
			{
				_store.LoadAsync();
			}

			// Community names feed the bar's topic row in Place. They are requested once, unless
			// already loaded or being read.
			if (Hub.Communities.Phase != ThreadsPhase.Ready && !Hub.Communities.Reading)
			{
				Hub.Communities.LoadAsync();
			}

			_tick = DispatcherQueue.CreateTimer();
			_tick.Interval = TimeSpan.FromSeconds(1);

			_tick.Tick += (_, _) =>
			{
				// Only a wait with an end time changes from second to second, so other ticks leave
				// the foot alone.
				if (_store.Wait is { Until: not null })
				{
					DrawFoot();
				}
			};

			_tick.Start();
		};

		Unloaded += (_, _) => _tick?.Stop();
	}

	// MARK: draw

	public void Refresh()
	{
		_store.LoadAsync();
	}

	protected override void Draw()
	{
		// Records the viewer's helpful state for this thread with the hub whenever a loaded thread
		// is drawn.
		if (_store.Phase == ThreadPhase.Ready && _store.Thread is not null)
		{
			Hub.NoteHelpful(_id, _store.HelpfulOn);
		}

		_rows.Clear();
		var stack = new StackPanel();
		var body = new StackPanel();

		switch (_store.Phase)
		{
			// During loading the known head, with its body or else its excerpt, is drawn without
			// actions. Three placeholder reply blocks follow it.
			case ThreadPhase.Loading:
				if (_store.Thread is { } head)
				{
					body.Children.Add(Post(head, head.Body ?? head.Excerpt, false));
				}

				// Softer than spinners — keeps the shape of what is coming.
				var bars = new StackPanel { Margin = new(0, 32, 0, 0), Spacing = 18 };

				for (var i = 0; i < 3; i++)
				{
					bars.Children.Add(ReplyBars());
				}

				body.Children.Add(bars);
				break;

			case ThreadPhase.Failed:
				// A members-only refusal offers sign-in. Any other failure offers a retry, and
				// adds a connection hint only for offline failures.
				if (_store.Failure is { Kind: ThreadsRefusalKind.MembersOnly })
				{
					body.Children.Add(ThreadsKit.Notice(
						ThreadsWords.MembersOnly,
						ThreadsWords.MembersOnlyLine,
						EmberMood.Calm,
						ThreadsWords.SignIn,
						Host.SignIn));
				}
				else
				{
					body.Children.Add(ThreadsKit.Notice(
						ThreadsWords.FailedThread,
						_store.Failure?.Kind is ThreadsRefusalKind.Offline
							? ThreadsWords.CheckConnection
							: null,
						EmberMood.Calm,
						ThreadsWords.TryAgain,
						Refresh));
				}

				break;

			case ThreadPhase.Gone:
				// The hub forgets the thread before the notice is shown, so the thread list should
				// not offer it again.
				Hub.RemoveThread(_id);

				body.Children.Add(ThreadsKit.Notice(
					ThreadsWords.GoneTitle,
					ThreadsWords.GoneLine,
					EmberMood.Calm,
					ThreadsWords.BackToThreads,
					Host.Back));

				break;

			case ThreadPhase.Off:
				// Queued rather than run in place, so leaving the page happens after this Draw has
				// finished setting the body.
				DispatcherQueue.TryEnqueue(() =>
				{
					Hub.NoteOff();
					Host.Back();
				});

				break;

			default:
				if (_store.Thread is { } thread)
				{
					Ready(body, thread);
				}

				break;
		}

		stack.Children.Add(body);

		// The callback asks for the next page of replies only when one exists and no trouble is
		// pending, so a failed page is not requested again automatically.
		var scroll = Scroll(InColumn(stack), () =>
		{
			if (_store.HasMore && _store.Trouble is null)
			{
				_store.LoadMoreAsync();
			}
		});

		// The viewer is inserted, and its ViewChanged handler attached, only when it is not
		// already in the frame. A viewer returned again by Scroll is not hooked twice.
		if (!_frame.Children.Contains(scroll))
		{
			Grid.SetRow(scroll, 1);
			_frame.Children.Insert(0, scroll);

			scroll.ViewChanged += (_, _) => Scrolled(scroll.VerticalOffset);
		}

		DrawBar();
		DrawFoot();

		SetBody(_frame);
	}

	// MARK: the bar

	private void DrawBar()
	{
		var strip = new Grid
		{
			ColumnSpacing = 12,
			MinHeight = 44,
		};

		strip.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		strip.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
		strip.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

		strip.Children.Add(Community.People.PeopleKit.Back(Host.Back));
		_barTitle = null;

		// The topic and the compact title appear while loading or loaded with a thread at hand.
		// Share and the overflow menu appear only once loaded.
		if (_store.Thread is { } thread && _store.Phase is ThreadPhase.Loading or ThreadPhase.Ready)
		{
			var middle = new Grid
			{
				ColumnSpacing = 10,
				VerticalAlignment = VerticalAlignment.Center,
			};

			middle.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
			middle.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

			if (Place(thread) is { } place)
			{
				place.VerticalAlignment = VerticalAlignment.Center;
				middle.Children.Add(place);
			}

			_barTitle = Middle(ThreadsKit.T(thread.Title, 15, ThreadsKit.Weight.Semibold, ThreadsKit.B("SXTextBrush")));
			// Raw view keeps this duplicate of the post title out of the control and content
			// trees, so screen readers meet the title once, as the level-one heading in the body.
			AutomationProperties.SetAccessibilityView(_barTitle, AccessibilityView.Raw);
			Grid.SetColumn(_barTitle, 1);
			middle.Children.Add(_barTitle);

			Grid.SetColumn(middle, 1);
			strip.Children.Add(middle);
		}

		// Copying and delete now live in the overflow, which frees the bar for the ones that earn their place.
		if (_store.Phase is ThreadPhase.Ready && _store.Thread is { } read)
		{
			var actions = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 8,
				VerticalAlignment = VerticalAlignment.Center,
			};

			if (Link(read) is { } link)
			{
				actions.Children.Add(RoundKey(ThreadsKit.Icon.Share,
					() => Share(read, link),
					ThreadsWords.Share,
					ThreadsWords.Share + " (Ctrl+Shift+S)"));
			}

			actions.Children.Add(RoundMore(() => ThreadMenu(read), Lang.T("More options")));

			Grid.SetColumn(actions, 2);
			strip.Children.Add(actions);
		}

		_bar.Padding = new(32, 12, 32, 8);

		_bar.Child = new Grid
		{
			MaxWidth = Column,
			Children = { strip },
		};

		// Reapplies the saved offset, because _barTitle is a new block whose visibility has not
		// been set yet.
		Scrolled(_offset);
	}

	private void Scrolled(double offset)
	{
		_offset = offset;

		// Example: an offset of 80 shows the divider line but leaves the title collapsed. Past 120
		// both show, and at 0 neither does.
		_bar.BorderBrush = offset > 1 ? ThreadsKit.B("SXLineSoftBrush") : Theme.Clear;

		if (_barTitle is not null)
		{
			_barTitle.Visibility = offset > 120 ? Visibility.Visible : Visibility.Collapsed;
		}
	}

	// MARK: actions

	private void Share(CommunityThread thread, string link)
	{
		// When ThreadsKit.Share returns false, copying the link is the fallback, so the action
		// always gives the user something.
		if (ThreadsKit.Share(this, thread.Title, link, () => Say(ThreadsWords.Shared)))
		{
			return;
		}

		CopyLink(link);
	}

	private void CopyLink(string link)
	{
		// Announces through Say whether the copy succeeded.
		Say(ThreadsKit.Copy(link) ? ThreadsWords.LinkCopied : ThreadsWords.CopyFailed);
	}

	private void Ready(StackPanel body, CommunityThread thread)
	{
		// A trouble on a thread that is already loaded is shown as a banner above the content
		// instead of replacing it. Offline gets its own wording.
		if (_store.Trouble is { } trouble)
		{
			var banner = ThreadsKit.Banner(
				trouble.Kind is ThreadsRefusalKind.Offline
					? ThreadsWords.OfflineShown
					: ThreadsWords.Refusal(trouble),
				ThreadsWords.TryAgain,
				Refresh);

			banner.Margin = new(0, 0, 0, 24);
			body.Children.Add(banner);
		}

		var post = Post(thread, thread.Body, true);

		// Right-click or the context key opens the thread menu with Share included, which the
		// bar's overflow menu leaves out.
		post.ContextRequested += (_, e) =>
		{
			e.Handled = true;
			ThreadMenu(thread, true).ShowAt(post);
		};

		body.Children.Add(post);

		var helpful = MostHelpful();

		if (helpful.Count > 0)
		{
			body.Children.Add(new Border { Height = 1, Background = ThreadsKit.B("SXLineSoftBrush"), Margin = new(0, 28, 0, 16) });

			var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

			heading.Children.Add(ThreadsKit.Glyph(ThreadsKit.Icon.HelpfulOn, 14, ThreadsKit.B("SXBrandInkBrush"), 1.8));
			heading.Children.Add(ThreadsKit.SectionLabel(ThreadsWords.MostHelpful + " · " + ThreadsFormat.Count(helpful.Count)));

			body.Children.Add(heading);

			var row = new Grid { ColumnSpacing = 10, Margin = new(0, 10, 0, 0) };

			// One equal star column per card. With three picks each card gets a third of the
			// width.
			for (var i = 0; i < helpful.Count; i++)
			{
				row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
				var reply = helpful[i];

				var column = new StackPanel { Spacing = 6 };
				var who = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

				who.Children.Add(ThreadsKit.AliasMark(reply.Alias ?? "", 16));
				who.Children.Add(ThreadsKit.T(reply.Alias ?? "", 13, ThreadsKit.Weight.Semibold, ThreadsKit.B("SXText2Brush")));

				column.Children.Add(who);

				column.Children.Add(ThreadsKit.T(
					OneLine(reply.Body),
					14,
					ThreadsKit.Weight.Regular,
					ThreadsKit.B("SXTextBrush"),
					true,
					3,
					20));

				if (ThreadsFormat.Helpful(reply.HelpfulCount) is { } count)
				{
					column.Children.Add(ThreadsKit.T(count, 12, ThreadsKit.Weight.Medium, ThreadsKit.B("SXText3Brush")));
				}

				var id = reply.Id;

				// Each card is a button that scrolls to its reply, named by alias and the one-line
				// body for assistive tech.
				var card = ThreadsKit.Plain(new Border
				{
					Padding = new(14, 12, 14, 12),
					CornerRadius = new(16),
					Background = ThreadsKit.B("SXSurfaceBrush"),
					BorderBrush = ThreadsKit.B("SXLineSoftBrush"),
					BorderThickness = new(1),
					Child = column,
				}, () => Jump(id), reply.Alias + ": " + OneLine(reply.Body), null);

				Grid.SetColumn(card, i);
				row.Children.Add(card);
			}

			body.Children.Add(row);
		}

		// With no replies loaded, an empty line is shown and the reply label, tree and paging are
		// skipped.
		if (_store.Replies.Count is 0)
		{
			var empty = ThreadsKit.T(ThreadsWords.NoReplies, 15, ThreadsKit.Weight.Regular, ThreadsKit.B("SXText3Brush"));
			empty.HorizontalAlignment = HorizontalAlignment.Center;
			empty.Margin = new(0, 48, 0, 0);

			body.Children.Add(empty);
			return;
		}

		// ThreadsFormat.Replies may give null, in which case a generic label is used. The top
		// margin shrinks when the helpful strip already sits above it.
		var label = ThreadsKit.SectionLabel(ThreadsFormat.Replies(thread.ReplyCount) ?? ThreadsWords.RepliesLabel);
		label.Margin = new(0, helpful.Count > 0 ? 24 : 32, 0, 8);

		body.Children.Add(label);

		foreach (var item in _store.Tree)
		{
			// Tree items marked More stand for collapsed branches and get an expander instead of a
			// row.
			if (item.More)
			{
				body.Children.Add(MoreReplies(item));
				continue;
			}

			var row = ReplyRow(item.Reply);
			_rows[item.Reply.Id] = row;
			body.Children.Add(row);
		}

		// Paging shows placeholder blocks while a page is loading, and a button to fetch the next
		// page otherwise.
		if (_store.HasMore)
		{
			if (_store.LoadingMore)
			{
				body.Children.Add(ReplyBars());
			}
			else
			{
				var more = ShopKit.Sx(ThreadsWords.MoreReplies(null), ShopKit.Look.Ghost, () => _store.LoadMoreAsync());
				more.HorizontalAlignment = HorizontalAlignment.Left;

				body.Children.Add(more);
			}
		}
	}

	// MARK: most helpful

	private static string OneLine(string text) =>
		string.Join(" ", (text ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));

	/// <summary>
	/// Picks the replies for the helpful strip. The result is empty, two or three replies, never
	/// one.
	/// </summary>
	private List<ThreadReply> MostHelpful()
	{
		// A charm that is on every reply is on none, and three small objects crowd a thread of three.
		if (_store.Replies.Count(r => r.Depth is 1) <= 3)
		{
			return [];
		}

		var seen = new HashSet<string>();

		// Highlights keep their incoming order. Removed, held, unmarked or blank-bodied replies
		// are skipped. A repeated Id fails seen.Add, so duplicates count once. At most three are
		// kept.
		var chosen = _store.Highlights.Where(r =>
			!r.Removed &&
			r.HelpfulCount > 0 &&
			!ThreadsRules.ShowsHeld(r) &&
			OneLine(r.Body).Length > 0 &&
			seen.Add(r.Id)).Take(3).ToList();

		// Example: six top-level replies but only one highlight that passes the filter gives an
		// empty strip, since a single card is dropped.
		return chosen.Count >= 2 ? chosen : [];
	}

	private void Jump(string replyId)
	{
		if (_rows.TryGetValue(replyId, out var row))
		{
			// A ratio of 0.3 places the reply about a third of the way down the viewport instead
			// of at its top edge.
			row.StartBringIntoView(new()
			{
				VerticalAlignmentRatio = 0.3,
				AnimationDesired = true,
			});
		}
	}

	// MARK: post and replies

	private FrameworkElement Post(CommunityThread thread, string text, bool withActions)
	{
		var stack = new StackPanel();

		var chips = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6,
			Margin = new(0, 0, 0, 12),
		};

		if (ThreadsRules.ShowsHeld(thread))
		{
			chips.Children.Add(ThreadsKit.Pill(ThreadsWords.BeingCheckedOnlyYou, ThreadsKit.Icon.Clock, "SXSunkBrush", "SXText2Brush"));
		}

		chips.Children.Add(thread.Visibility == ThreadVisibility.Public
			? ThreadsKit.Pill(ThreadsWords.PublicOnCalneTo, ThreadsKit.Icon.Globe, "SXSunkBrush", "SXText2Brush")
			: ThreadsKit.Pill(ThreadsWords.MembersOnly, ThreadsKit.Icon.Lock, "SXSunkBrush", "SXText2Brush"));

		if (thread.Locked)
		{
			chips.Children.Add(ThreadsKit.Pill(ThreadsWords.Locked, ThreadsKit.Icon.Lock, "SXSunkBrush", "SXText2Brush"));
		}

		stack.Children.Add(chips);

		var title = ThreadsKit.T(thread.Title, 19, ThreadsKit.Weight.Semibold, ThreadsKit.B("SXTextBrush"), true, 0, 25);
		title.IsTextSelectionEnabled = true;
		AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);

		stack.Children.Add(title);

		var line = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6,
			Margin = new(0, 6, 0, 0),
			MinHeight = 24,
		};

		line.Children.Add(ThreadsKit.AliasMark(thread.AuthorAlias, 24));
		line.Children.Add(Middle(ThreadsKit.T(thread.AuthorAlias, 14, ThreadsKit.Weight.Semibold, ThreadsKit.B("SXText2Brush"))));

		// Null parts are dropped by OfType, so an unedited post shows only the time, with each
		// part preceded by a dot separator.
		foreach (var part in new[] { ThreadsFormat.Time(thread.CreatedAtTime, DateTimeOffset.UtcNow), thread.Edited ? ThreadsWords.Edited : null }.OfType<string>())
		{
			line.Children.Add(Middle(ThreadsKit.T("·", 14, ThreadsKit.Weight.Regular, ThreadsKit.B("SXText3Brush"))));
			line.Children.Add(Middle(ThreadsKit.T(part, 14, ThreadsKit.Weight.Regular, ThreadsKit.B("SXText3Brush"))));
		}

		stack.Children.Add(line);

		if (text is { Length: > 0 })
		{
			var body = ThreadsKit.T(text, 16, ThreadsKit.Weight.Regular, ThreadsKit.B("SXTextBrush"), true, 0, 22);
			body.TextTrimming = TextTrimming.None;
			body.IsTextSelectionEnabled = true;
			body.Margin = new(0, 14, 0, 0);

			stack.Children.Add(body);
		}

		if (withActions)
		{
			stack.Children.Add(PostActions(thread));
		}

		return stack;
	}

	private static TextBlock Middle(TextBlock block)
	{
		block.VerticalAlignment = VerticalAlignment.Center;
		return block;
	}

	private FrameworkElement Place(CommunityThread thread)
	{
		// The topic slug keys both the icon and the community name lookup.
		var slug = thread.Topic;

		// The topic tile in the community's own tinted well.
		var tile = new Border
		{
			Width = 28,
			Height = 28,
			CornerRadius = new(8),
			Background = ThreadsKit.B("SXBrandTintBrush"),

			Child = ThreadsKit.Glyph(
				ThreadsKit.CommunityIcon(slug),
				16,
				ThreadsKit.B("SXBrandInkBrush"),
				1.8),
		};

		var row = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 9,
			VerticalAlignment = VerticalAlignment.Center,
		};

		row.Children.Add(tile);

		// A known name makes the row a link into that community.
		if (Hub.CommunityName(slug) is { } name)
		{
			row.Children.Add(Middle(ThreadsKit.T(name, 14, ThreadsKit.Weight.Medium, ThreadsKit.B("SXText2Brush"))));
			row.Children.Add(ThreadsKit.Glyph(ThreadsKit.Icon.ChevronForward, 12, ThreadsKit.B("SXText3Brush"), 2.4));

			var open = ThreadsKit.Plain(row,
				() => Host.Open(ThreadsRoute.OneCommunity(slug)),
				ThreadsWords.OpenCommunity(name),
				ThreadsWords.OpenCommunity(name));

			open.HorizontalAlignment = HorizontalAlignment.Left;
			return open;
		}

		// Still reading, so space is held until the row arrives.
		if (Hub.Communities.Phase is not ThreadsPhase.Loading)
		{
			return null;
		}

		row.Children.Add(new Border
		{
			Width = 84,
			Height = 12,
			CornerRadius = new(6),
			Background = ThreadsKit.B("SXLineBrush"),
			VerticalAlignment = VerticalAlignment.Center,
		});

		return row;
	}

	/// <summary>
	/// A guest still sees Reply, because ReplyTo sends guests to sign in. A member sees it only
	/// when the server allows replies. Locked and held threads never offer it.
	/// </summary>
	private bool OffersReply => _store.Thread is { } thread &&
		!thread.Locked &&
		!ThreadsRules.ShowsHeld(thread) &&
		(!Hub.IsMember || _store.ServerCanReply);

	private FrameworkElement PostActions(CommunityThread thread)
	{
		var row = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8,
			Margin = new(0, 18, 0, 0),
		};

		// Held posts get no helpful button. The button is disabled while a toggle for this target
		// is in flight, keyed by ThreadStore.HelpfulKey.
		if (!ThreadsRules.ShowsHeld(thread))
		{
			row.Children.Add(Capsule(
				ThreadsWords.HelpfulAction,
				thread.HelpfulCount > 0 ? ThreadsFormat.Count(thread.HelpfulCount) : null,
				_store.HelpfulOn ? ThreadsKit.Icon.HelpfulOn : ThreadsKit.Icon.Helpful,
				_store.HelpfulOn,
				() => Helpful(ThreadTarget.Thread(thread.Id)),
				_store.HelpfulBusy.Contains(ThreadStore.HelpfulKey(ThreadTarget.Thread(thread.Id)))));
		}

		if (OffersReply)
		{
			row.Children.Add(Capsule(ThreadsWords.Reply, null, ThreadsKit.Icon.Reply, false, () => ReplyTo(null)));
		}

		return row;
	}

	private MenuFlyout ThreadMenu(CommunityThread thread, bool withShare = false)
	{
		var menu = new MenuFlyout();

		if (Link(thread) is { } link)
		{
			if (withShare)
			{
				menu.Items.Add(ThreadsKit.MenuItem(ThreadsWords.Share + "…", ThreadsKit.Icon.Share, () => Share(thread, link)));
			}

			menu.Items.Add(ThreadsKit.MenuItem(ThreadsWords.CopyLink, ThreadsKit.Icon.Copy, () => CopyLink(link)));
			menu.Items.Add(new MenuFlyoutSeparator());
		}

		if (_store.Mine)
		{
			// Own threads can be deleted, with Host.Back passed along. Others' threads can be
			// reported. A thread menu always carries exactly one of the two.
			menu.Items.Add(ThreadsKit.MenuItem(Lang.T("Delete…"), ThreadsKit.Icon.Trash, () => AskDelete(_id, null, Host.Back), true));
		}
		else
		{
			menu.Items.Add(ThreadsKit.MenuItem(Lang.T("Report…"), ThreadsKit.Icon.Report, () => Report(_store, ThreadTarget.Thread(_id)), true));
		}

		return menu;
	}

	private MenuFlyout ReplyMenu(ThreadReply reply)
	{
		var menu = new MenuFlyout();

		// Replies have no link of their own, so Share and Copy use the thread's link. They are
		// left out for held replies.
		if (_store.Thread is { } thread && Link(thread) is { } link && !ThreadsRules.ShowsHeld(reply))
		{
			menu.Items.Add(ThreadsKit.MenuItem(ThreadsWords.Share + "…", ThreadsKit.Icon.Share, () => Share(thread, link)));
			menu.Items.Add(ThreadsKit.MenuItem(ThreadsWords.CopyLink, ThreadsKit.Icon.Copy, () => CopyLink(link)));
			menu.Items.Add(new MenuFlyoutSeparator());
		}

		if (reply.Mine)
		{
			// Unlike the thread delete, a reply delete passes nothing to run afterwards.
			menu.Items.Add(ThreadsKit.MenuItem(Lang.T("Delete…"), ThreadsKit.Icon.Trash, () => AskDelete(_id, reply.Id), true));
		}
		else
		{
			menu.Items.Add(ThreadsKit.MenuItem(Lang.T("Report…"), ThreadsKit.Icon.Report, () => Report(_store, ThreadTarget.Reply(reply.Id)), true));
		}

		return menu;
	}

	/// <summary>
	/// Builds a circular icon button whose border takes a brand tint while the pointer is over it.
	/// </summary>
	private static Button RoundKey(
		ThreadsKit.Icon icon,
		Action action,
		string name,
		string tip,
		double side = 36)
	{
		var face = new Border
		{
			Width = side,
			Height = side,
			CornerRadius = new(side / 2),
			Background = ThreadsKit.B("SXSurfaceBrush"),
			BorderBrush = ThreadsKit.B("SXLineSoftBrush"),
			BorderThickness = new(1),
			Child = ThreadsKit.Glyph(icon, 16, ThreadsKit.B("SXText2Brush"), 1.8),
		};

		var button = ThreadsKit.Plain(face, action, name, tip);
		button.VerticalAlignment = VerticalAlignment.Center;

		button.PointerEntered += (_, _) => face.BorderBrush = Theme.Wash(face, "SXBrand", 0.5);
		button.PointerExited += (_, _) => face.BorderBrush = ThreadsKit.B("SXLineSoftBrush");

		return button;
	}

	/// <summary>
	/// Builds a pill action whose corners are half its height. A height below 36 drops the text to
	/// 13. Example: title "Helpful" with count "12" reads "Helpful 12", and the count also becomes
	/// help text.
	/// </summary>
	private static Button Capsule(string title, string count, ThreadsKit.Icon icon, bool on, Action action, bool busy = false, double height = 36)
	{
		var color = on ? "SXBrandInkBrush" : "SXText2Brush";

		var content = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 7,
			VerticalAlignment = VerticalAlignment.Center,

			Children =
			{
				ThreadsKit.Glyph(icon, 16, ThreadsKit.B(color), 1.8),
				Middle(ThreadsKit.T(count is null ? title : title + " " + count, height < 36 ? 13 : 14, ThreadsKit.Weight.Medium, ThreadsKit.B(color))),
			},
		};

		var button = ThreadsKit.Plain(new Border
		{
			Height = height,
			Padding = new(12, 0, 14, 0),
			CornerRadius = new(height / 2),
			Child = content,
			Background = ThreadsKit.B(on ? "SXBrandTintBrush" : "SXSurfaceBrush"),
			BorderBrush = on ? Theme.Wash(content, "SXBrandInk", 0.16) : ThreadsKit.B("SXLineSoftBrush"),
			BorderThickness = new(1),
		}, action, title);

		if (count is not null)
		{
			AutomationProperties.SetHelpText(button, count);
		}

		if (on)
		{
			AutomationProperties.SetItemStatus(button, Lang.T("Selected"));
		}

		button.IsEnabled = !busy;

		return button;
	}

	private static Button RoundMore(Func<MenuFlyout> menu, string name, double side = 36)
	{
		var face = new Border
		{
			Width = side,
			Height = side,
			CornerRadius = new(side / 2),
			Background = ThreadsKit.B("SXSurfaceBrush"),
			BorderBrush = ThreadsKit.B("SXLineSoftBrush"),
			BorderThickness = new(1),
			Child = ThreadsKit.Glyph(ThreadsKit.Icon.More, 16, ThreadsKit.B("SXText2Brush"), 1.8),
		};

		// The flyout opens on touch too, which a hover-only tooltip can not do.
		var button = ThreadsKit.Plain(face, () => { }, name, name);
		button.VerticalAlignment = VerticalAlignment.Center;

		button.Click += (_, _) => menu().ShowAt(button, new FlyoutShowOptions
		{
			Placement = FlyoutPlacementMode.BottomEdgeAlignedRight,
		});

		button.PointerEntered += (_, _) => face.BorderBrush = Theme.Wash(face, "SXBrand", 0.5);
		button.PointerExited += (_, _) => face.BorderBrush = ThreadsKit.B("SXLineSoftBrush");

		return button;
	}

	/// <summary>
	/// Guests are sent to sign in. A refusal is answered. Only a successful toggle on the thread
	/// itself updates the hub's note and cached thread. Reply toggles touch neither.
	/// </summary>
	private async void Helpful(ThreadTarget target)
	{
		if (!Hub.IsMember)
		{
			Host.SignIn();
			return;
		}

		var done = await _store.ToggleHelpfulAsync(target);

		if (done.Refusal is { } refusal)
		{
			Answer(refusal);
			return;
		}

		if (done.IsDone && !target.IsReply)
		{
			Hub.NoteHelpful(_id, _store.HelpfulOn);

			if (_store.Thread is { } thread)
			{
				Hub.Update(thread);
			}
		}
	}

	// MARK: reply rows and expandable branches

	private FrameworkElement ReplyRow(ThreadReply reply)
	{
		// Depth 1 gives no indent, depth 3 gives 2 (a 48 px gutter with guide lines at 9 and 33).
		// Any depth of 4 or more is held to 3.
		var indent = Math.Min(reply.Depth, 4) - 1;

		var row = new Grid { Padding = new(0, 10, 0, 6) };
		row.ColumnDefinitions.Add(new() { Width = new(indent * 24) });
		row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

		var bars = new Grid();

		for (var i = 0; i < indent; i++)
		{
			bars.Children.Add(new Border
			{
				Width = 1.5,
				Background = ThreadsKit.B("SXLineBrush"),
				HorizontalAlignment = HorizontalAlignment.Left,
				Margin = new(i * 24 + 9, -10, 0, -6),
			});
		}

		row.Children.Add(bars);

		var column = new StackPanel();
		Grid.SetColumn(column, 1);
		row.Children.Add(column);

		// A removed reply keeps its place and indent in the tree but shows only a marker, with no
		// menu or actions.
		if (reply.Removed)
		{
			var gone = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 6,
				MinHeight = 20,
			};

			gone.Children.Add(ThreadsKit.Glyph(ThreadsKit.Icon.Close, 14, ThreadsKit.B("SXText3Brush"), 1.8));

			var removed = Middle(ThreadsKit.T(ThreadsWords.ReplyRemoved, 14, ThreadsKit.Weight.Regular, ThreadsKit.B("SXText3Brush")));
			removed.FontStyle = Windows.UI.Text.FontStyle.Italic;
			gone.Children.Add(removed);

			column.Children.Add(gone);

			return row;
		}

		var line = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 6,
			MinHeight = 20,
		};

		line.Children.Add(ThreadsKit.AliasMark(reply.Alias ?? "", 20));
		line.Children.Add(Middle(ThreadsKit.T(reply.Alias ?? "", 13, ThreadsKit.Weight.Semibold, ThreadsKit.B("SXText2Brush"))));

		if (reply.IsAuthor)
		{
			line.Children.Add(new Border
			{
				Height = 16,
				Padding = new(5, 0, 5, 0),
				CornerRadius = new(4),
				Background = ThreadsKit.B("SXBrandTintBrush"),
				VerticalAlignment = VerticalAlignment.Center,

				Child = Middle(ThreadsKit.T(ThreadsWords.Author, 11, ThreadsKit.Weight.Semibold, ThreadsKit.B("SXBrandInkBrush"))),
			});
		}

		foreach (var part in new[] { ThreadsFormat.Time(reply.CreatedAtTime, DateTimeOffset.UtcNow), reply.Edited ? ThreadsWords.Edited : null }.OfType<string>())
		{
			line.Children.Add(Middle(ThreadsKit.T("·", 13, ThreadsKit.Weight.Regular, ThreadsKit.B("SXText3Brush"))));
			line.Children.Add(Middle(ThreadsKit.T(part, 13, ThreadsKit.Weight.Regular, ThreadsKit.B("SXText3Brush"))));
		}

		column.Children.Add(line);

		// Held replies show the checking pill and lose the helpful and reply buttons. The overflow
		// stays.
		var held = ThreadsRules.ShowsHeld(reply);

		if (held)
		{
			var heldPill = ThreadsKit.Pill(ThreadsWords.BeingCheckedOnlyYou, ThreadsKit.Icon.Clock, "SXSunkBrush", "SXText2Brush");
			heldPill.Margin = new(26, 6, 0, 0);
			column.Children.Add(heldPill);
		}

		var body = ThreadsKit.T(reply.Body ?? "", 15, ThreadsKit.Weight.Regular, ThreadsKit.B("SXTextBrush"), true, 0, 21);
		body.TextTrimming = TextTrimming.None;
		body.IsTextSelectionEnabled = true;
		body.Margin = new(26, 4, 0, 0);

		column.Children.Add(body);

		var action = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 4,
			Margin = new(18, 2, 0, 0),
		};

		if (!held)
		{
			action.Children.Add(Quiet(
				ThreadsWords.HelpfulAction,
				reply.HelpfulCount > 0 ? ThreadsFormat.Count(reply.HelpfulCount) : null,
				reply.MyHelpful ? ThreadsKit.Icon.HelpfulOn : ThreadsKit.Icon.Helpful,
				reply.MyHelpful,
				() => Helpful(ThreadTarget.Reply(reply.Id)),
				_store.HelpfulBusy.Contains(ThreadStore.HelpfulKey(ThreadTarget.Reply(reply.Id)))));

			if (OffersReply)
			{
				action.Children.Add(Quiet(ThreadsWords.Reply, null, ThreadsKit.Icon.Reply, false, () => ReplyTo(reply.Id)));
			}
		}

		// The no-op action leaves the work to Click. The accessible name set below replaces the
		// generic one from Quiet.
		var more = Quiet("", null, ThreadsKit.Icon.More, false, () => { });

		// An empty name reads as nothing at all.
		AutomationProperties.SetName(more, Lang.T("More") + ": " + (reply.Mine ? ThreadsWords.Delete : ThreadsWords.Report));

		more.Click += (_, _) => ReplyMenu(reply).ShowAt(more);
		action.Children.Add(more);

		column.Children.Add(action);

		row.ContextRequested += (_, e) =>
		{
			e.Handled = true;
			ReplyMenu(reply).ShowAt(row);
		};

		// The reply currently being answered gets a wash, matching the quote strip in the foot.
		if (_store.ReplyParent == reply.Id)
		{
			row.Background = Theme.Wash(row, "SXBrandWash");
		}

		return row;
	}

	private static Button Quiet(
		string title,
		string count,
		ThreadsKit.Icon icon,
		bool on,
		Action action,
		bool busy = false)
	{
		// Mute until hover, otherwise every post in the thread shows the same loud row.
		var color = on ? "SXBrandInkBrush" : "SXText3Brush";

		var content = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 5,
			Padding = new(8, 6, 8, 6),

			Children =
			{
				ThreadsKit.Glyph(icon, 15, ThreadsKit.B(color), 1.8),
			},
		};

		var label = count is null ? title : $"{title} {count}";

		if (label.Length > 0)
		{
			content.Children.Add(Middle(ThreadsKit.T(label, 13, ThreadsKit.Weight.Medium, ThreadsKit.B(color))));
		}

		var face = new Border
		{
			CornerRadius = new(10),
			Child = content,
			Background = Theme.Clear,
		};

		// Icon-only callers pass no name, and a button with nothing to announce is useless to a screen reader.
		var button = ThreadsKit.Plain(face, action, title.Length > 0 ? title : Lang.T("More"));
		button.IsEnabled = !busy;

		if (on)
		{
			AutomationProperties.SetItemStatus(button, Lang.T("Selected"));
		}

		button.PointerEntered += (_, _) => face.Background = Theme.Wash(face, "SXText", 0.06);
		button.PointerExited += (_, _) => face.Background = Theme.Clear;

		return button;
	}

	private FrameworkElement MoreReplies(ThreadTreeItem item)
	{
		// Child depth, clamped to the same four levels as the parent.
		var indent = Math.Min(item.Reply.Depth + 1, 4) - 1;

		// While this branch is loading, the expander is replaced by placeholder blocks, so it
		// cannot be pressed twice.
		if (_store.LoadingBranches.Contains(item.Reply.Id))
		{
			var loading = ReplyBars();
			loading.Margin = new(indent * 24 + 26, 4, 0, 4);
			return loading;
		}

		var button = ThreadsKit.Plain(
			new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 6,
				Padding = new(8, 6, 8, 6),

				Children =
				{
					ThreadsKit.Glyph(ThreadsKit.Icon.ChevronDown, 14, ThreadsKit.B("SXBrandInkBrush"), 2.2),
					Middle(ThreadsKit.T(ThreadsWords.MoreReplies(item.Count), 13, ThreadsKit.Weight.Semibold, ThreadsKit.B("SXBrandInkBrush"))),
				},
			},
			() => _store.LoadBranchAsync(item.Reply.Id),
			ThreadsWords.MoreReplies(item.Count));

		button.HorizontalAlignment = HorizontalAlignment.Left;
		button.Margin = new(indent * 24 + 18, 0, 0, 4);
		return button;
	}

	/// <summary>
	/// Placeholder for one reply: an avatar block and name bar, then two text lines at 90% and 55%
	/// width. It is named Loading for screen readers.
	/// </summary>
	private static FrameworkElement ReplyBars()
	{
		var bars = new StackPanel
		{
			Spacing = 8,

			Children =
			{
				new StackPanel
				{
					Orientation = Orientation.Horizontal,
					Spacing = 6,
					Children =
					{
						new Border
						{
							Width = 20,
							Height = 20,
							CornerRadius = new(6),
							Background = ThreadsKit.B("SXSunkBrush"),
						},

						ThreadsKit.Bar(110, 12),
					},
				},

				ThreadsKit.Bar(null, 10, 0.9),
				ThreadsKit.Bar(null, 10, 0.55),
			},
		};

		AutomationProperties.SetName(bars, Lang.T("Loading"));
		return bars;
	}

	// MARK: composer

	private string MyAlias
	{
		// The thread author's alias is used when the thread is the viewer's own. Otherwise the
		// alias on the first own, non-removed reply is used. Null when neither exists.
		get
		{
			if (_store.Thread is { Mine: true, AuthorAlias: { Length: > 0 } author })
			{
				return _store.Thread.AuthorAlias;
			}

			return _store.Replies.FirstOrDefault(r => r.Mine && !r.Removed && r.Alias is not null)?.Alias;
		}
	}

	/// <summary>
	/// Guests are sent to sign in. Members set the reply target in the store, redraw the foot so
	/// the quote strip appears, then focus the kept box.
	/// </summary>
	private void ReplyTo(string parentId)
	{
		if (!Hub.IsMember)
		{
			Host.SignIn();
			return;
		}

		_store.ReplyTo(parentId);

		DrawFoot();

		_box?.Focus(FocusState.Programmatic);
	}

	// MARK: foot

	private void DrawFoot()
	{
		// Anything but a loaded thread clears the foot.
		if (_store.Phase is not ThreadPhase.Ready || _store.Thread is not { } thread)
		{
			_foot.Child = null;
			return;
		}

		FrameworkElement rows;

		// Order matters: locked beats held, and held beats guest. A member whom the server does
		// not allow to reply gets no foot at all.
		if (thread.Locked)
		{
			rows = Note(ThreadsWords.LockedLine, ThreadsKit.Icon.Lock);
		}
		else if (ThreadsRules.ShowsHeld(thread))
		{
			rows = Note(ThreadsWords.HeldReplies, ThreadsKit.Icon.Clock);
		}
		else if (!Hub.IsMember)
		{
			var line = new Grid { ColumnSpacing = 12 };
			line.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
			line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

			var sign = new Border
			{
				MinHeight = 44,
				CornerRadius = new(22),
				Background = ThreadsKit.B("SXSunkBrush"),
				Padding = new(18, 0, 18, 0),
				Child = Middle(ThreadsKit.T(ThreadsWords.SignInToReply, 15, ThreadsKit.Weight.Regular, ThreadsKit.B("SXText3Brush"))),
			};

			line.Children.Add(ThreadsKit.Plain(sign, Host.SignIn, ThreadsWords.SignInToReply));

			var button = ShopKit.Sx(ThreadsWords.SignIn, ShopKit.Look.Primary, Host.SignIn);
			Grid.SetColumn(button, 1);
			line.Children.Add(button);

			rows = line;
		}
		else if (_store.ServerCanReply)
		{
			rows = ReplyBox();
		}
		else
		{
			rows = null;
		}

		if (rows is null)
		{
			_foot.Child = null;
			return;
		}

		_foot.Child = new Border
		{
			Background = ThreadsKit.B("SXPageBrush"),
			BorderBrush = ThreadsKit.B("SXLineSoftBrush"),
			BorderThickness = new(0, 1, 0, 0),
			Padding = new(32, 12, 32, 20),
			Child = new Grid { MaxWidth = Column, Children = { rows } },
		};
	}

	private static FrameworkElement Note(string text, ThreadsKit.Icon icon) => new StackPanel
	{
		Orientation = Orientation.Horizontal,
		Spacing = 8,
		HorizontalAlignment = HorizontalAlignment.Center,
		Padding = new(0, 6, 0, 6),

		Children =
		{
			ThreadsKit.Glyph(icon, 16, ThreadsKit.B("SXText3Brush"), 1.8),
			Middle(ThreadsKit.T(text, 14, ThreadsKit.Weight.Regular, ThreadsKit.B("SXText2Brush"), true)),
		},
	};

	/// <summary>
	/// Builds the member composer: an optional quote strip, an optional wait line, then the box and
	/// send button. The send state is captured from the store at build time.
	/// </summary>
	private FrameworkElement ReplyBox()
	{
		var now = DateTimeOffset.UtcNow;

		var stack = new StackPanel { Spacing = 8 };

		// A reply sent to a reply is nested under it.
		if (_store.ReplyParent is { } parent && _store.Reply(parent) is { } target)
		{
			var strip = new Grid
			{
				ColumnSpacing = 8,
				Padding = new(14, 8, 8, 8),
				CornerRadius = new(12),
				Background = ThreadsKit.B("SXSunkBrush"),
			};

			strip.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
			strip.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

			var label = new Grid { ColumnSpacing = 6 };

			label.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
			label.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
			label.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

			var mark = ThreadsKit.Glyph(ThreadsKit.Icon.Reply, 14, ThreadsKit.B("SXBrandInkBrush"), 1.8);
			mark.VerticalAlignment = VerticalAlignment.Center;
			label.Children.Add(mark);

			var who = Middle(ThreadsKit.T(target.Alias ?? "", 13, ThreadsKit.Weight.Semibold, ThreadsKit.B("SXBrandInkBrush")));
			Grid.SetColumn(who, 1);
			label.Children.Add(who);

			var quote = Middle(ThreadsKit.T(OneLine(target.Body), 13, ThreadsKit.Weight.Regular, ThreadsKit.B("SXText2Brush")));
			Grid.SetColumn(quote, 2);
			label.Children.Add(quote);

			strip.Children.Add(label);

			// Cancelling clears the target and redraws the foot, so the strip goes and the reply
			// posts at top level.
			var drop = Quiet(ThreadsWords.CancelReply, null, ThreadsKit.Icon.Close, false, () =>
			{
				_store.ReplyTo(null);
				DrawFoot();
			});

			Grid.SetColumn(drop, 1);
			strip.Children.Add(drop);

			stack.Children.Add(strip);
		}

		var (state, wait) = _store.ReplyState(now);

		if (state is ReplyStateKind.Waiting && wait is not null)
		{
			// Seconds may give null, and the message is then built with a null clock.
			var clock = wait.Seconds(now) is { } seconds ? ThreadsFormat.Clock(seconds) : null;

			stack.Children.Add(ThreadsKit.T(
				wait.SlowMode
					? ThreadsWords.SlowMode(clock)
					: ThreadsWords.ReplyPace(clock),
				13,
				ThreadsKit.Weight.Medium,
				ThreadsKit.B("SXSunInkBrush")));
		}

		var line = new Grid { ColumnSpacing = 10 };

		line.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
		line.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

		// Rebuilt only when the alias changes.
		var alias = MyAlias;
		var key = alias ?? "";

		// A new box is built only the first time or when the alias, and with it the placeholder,
		// changes. Its initial text comes from the store's draft.
		if (_box is null || _boxKey != key)
		{
			_boxKey = key;

			var field = Kit.Field(new TextBox
			{
				PlaceholderText = alias is null ? ThreadsWords.ReplyUnnamed : ThreadsWords.ReplyAs(alias),
				AcceptsReturn = true,
				TextWrapping = TextWrapping.Wrap,
				MaxHeight = 160,
				MinHeight = 44,
				CornerRadius = new(14),
				FontFamily = ChatType.Body,
				FontSize = 15,
				Text = _store.ReplyText,
				Padding = new(14, 11, 14, 9),
			});

			AutomationProperties.SetName(field, field.PlaceholderText);

			field.TextChanged += (_, _) =>
			{
				// Every keystroke is written back to the store, which is where Send reads the
				// draft from.
				_store.ReplyText = field.Text;
				_lightSend?.Invoke();
			};

			var accel = new KeyboardAccelerator
			{
				Key = VirtualKey.Enter,
				Modifiers = VirtualKeyModifiers.Control,
			};

			accel.Invoked += (_, e) =>
			{
				e.Handled = true;
				Send();
			};

			field.KeyboardAccelerators.Add(accel);

			// Only where there is one to close — otherwise Escape is free to do nothing.
			field.KeyDown += (_, e) =>
			{
				// Escape is claimed only when a reply target exists to clear. Otherwise it is left
				// unhandled.
				if (e.Key == VirtualKey.Escape && _store.ReplyParent is not null)
				{
					e.Handled = true;
					_store.ReplyTo(null);
					DrawFoot();
				}
			};

			_box = field;
		}

		// The box is kept across rebuilds, so it leaves its old parent first. Focus and caret are
		// carried over to the new parent.
		var focus = _box.FocusState;
		var start = _box.SelectionStart;
		var length = _box.SelectionLength;

		if (_box.Parent is Panel panel)
		{
			panel.Children.Remove(_box);
		}

		line.Children.Add(_box);

		if (focus != FocusState.Unfocused)
		{
			var kept = _box;

			DispatcherQueue.TryEnqueue(() =>
			{
				kept.Focus(focus);
				kept.Select(start, length);
			});
		}

		var sendKey = new Border
		{
			Width = 44,
			Height = 44,
			CornerRadius = new(22),
		};

		// While posting, the send glyph is swapped for a spinner.
		var glyph = _store.Posting
			? (FrameworkElement)new ProgressRing { IsActive = true, Width = 18, Height = 18 }
			: ThreadsKit.Glyph(ThreadsKit.Icon.Send, 18, ThreadsKit.B("SXOnBrandBrush"), 2.4);

		sendKey.Child = glyph;

		var sendButton = ThreadsKit.Plain(sendKey, Send, ThreadsWords.Send, ThreadsWords.Send + " (Ctrl+Enter)");
		sendButton.VerticalAlignment = VerticalAlignment.Bottom;
		Grid.SetColumn(sendButton, 1);
		line.Children.Add(sendButton);

		stack.Children.Add(line);

		_lightSend = () =>
		{
			// Sending needs no post in flight, a Ready state as captured when this foot was built,
			// and non-blank text. Whitespace alone keeps the button dim.
			var ready = !_store.Posting && state is ReplyStateKind.Open && _store.ReplyText.Trim().Length > 0;

			sendButton.IsEnabled = ready;
			sendKey.Background = ThreadsKit.B(ready ? "SXBrandBrush" : "SXSunkBrush");
		};

		_lightSend();

		return stack;
	}

	/// <summary>
	/// Guests are sent to sign in. Members post the stored draft. Each outcome is then handled, and
	/// the foot is always redrawn at the end, so the spinner and wait state refresh.
	/// </summary>
	private async void Send()
	{
		if (!Hub.IsMember)
		{
			Host.SignIn();
			return;
		}

		var result = await _store.SendReplyAsync(DateTimeOffset.UtcNow);

		switch (result.Kind)
		{
			case ReplyOutcomeKind.Published:
			case ReplyOutcomeKind.Held:
				if (_box is not null)
				{
					// Setting Text raises TextChanged, which clears the stored draft and dims the
					// send button.
					_box.Text = "";
				}

				// Mine carries the posting count.
				Hub.Mine.Stale();

				if (_store.Thread is { } thread)
				{
					Hub.Update(thread);
				}

				if (result.Kind is ReplyOutcomeKind.Held)
				{
					Say(ThreadsWords.ReplyHeld);
				}

				if (result.Crisis)
				{
					Crisis();
				}

				// After the layout lands, or the target is not created yet.
				if (_store.LastPosted is { } posted)
				{
					DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => Jump(posted));
				}

				break;

			case ReplyOutcomeKind.Invalid:
				// Only the too-long problem is announced. Other problems under this outcome pass
				// silently.
				if (result.Problem == ThreadTextProblem.ReplyTooLong)
				{
					Say(ThreadsWords.ReplyTooLong);
				}

				break;

			case ReplyOutcomeKind.NeedsConsent:
				AskConsent();
				break;

			case ReplyOutcomeKind.Refused:
				if (result.Refusal is { } refusal)
				{
					Answer(refusal);
				}

				break;

			case ReplyOutcomeKind.Closed:
				Say(ThreadsWords.Refusal(new ThreadsRefusal(ThreadsRefusalKind.NotOpen)));
				break;
		}

		DrawFoot();
	}

	private void AskConsent()
	{
		// The sheet is closed before anything else. Declining stops there. Agreeing records
		// consent, answers a refusal if there is one, and otherwise retries Send with the same
		// draft.
		ShowSheet(new ThreadConsentSheet(Hub.Consent, false, CloseSheet, async agreed =>
		{
			CloseSheet();

			if (!agreed)
			{
				return;
			}

			var failure = (await Hub.Consent.AgreeAsync()).Refusal;

			if (failure is not null)
			{
				Answer(failure);
				return;
			}

			Send();
		}));
	}

	private void Crisis()
	{
		// Shown after a post whose result has Crisis set, on top of the posted or held handling.
		ShowSheet(ThreadComposerSheet.CrisisSheet(CloseSheet));
	}
}
