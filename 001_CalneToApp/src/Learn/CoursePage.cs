/*
 * Builds the course screen for one course key from the model's facts. It shows a bar with a back
 * button and title, then either an away notice when the course is absent or a scrolling column
 * with the course card and the lesson path. Every lesson tap goes through the open callback with a
 * lesson route. The road between stones is drawn only after layout has placed them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using CalneTo.Core.Learn;
using CalneTo.App.Shop;
using CalneTo.App.Shell;
using static CalneTo.App.Shop.ShopKit;

namespace CalneTo.App.Learn;

internal sealed class CoursePage : LearnPage
{
	string key;
	Action<LearnRoute> open;
	Action back;

	public CoursePage(string key, LearnModel model, LearnDoors doors, Action<LearnRoute> open, Action back) : base(model, doors)
	{
		this.key = key;
		this.open = open;
		this.back = back;
	}

	protected override void Appeared() => Model.AppearAsync();

	public override void Draw()
	{
		// A null result means the key is not in the model, and the body becomes the away notice,
		// told whether the model's Phase has left its default value.
		var facts = Model.Course(key);
		var page = new Grid();
		page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		page.Children.Add(Bar(facts?.Course.Title ?? LearnWords.Course));
		FrameworkElement body = facts == null
			? Away(Model.Phase != default, LearnWords.CourseGone, back)
			: Scroll(Column(Course(facts), LearnKit.CourseMap, LearnKit.Gutter));
		Grid.SetRow(body, 1);
		page.Children.Add(body);
		Content = page;
	}

	FrameworkElement Bar(string title)
	{
		var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Padding = new Thickness(28, 4, 28, 0), Height = 44, Children = { LearnKit.BackButton(back) } };
		var label = LearnKit.Nunito(title, 15, FontWeights.Black, "SXText2Brush");
		label.VerticalAlignment = VerticalAlignment.Center;
		bar.Children.Add(label);
		return bar;
	}

	FrameworkElement Course(CourseFacts facts)
	{
		var card = CourseCard(facts);
		var path = Path(facts);
		// A non-default PageWidth puts a fixed 340-wide card beside the path; otherwise the card
		// and path stack with 32 between them.
		if (PageWidth != default)
		{
			var split = new Grid { ColumnSpacing = 56 };
			split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LearnKit.CourseCard) });
			split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			card.VerticalAlignment = VerticalAlignment.Top;
			split.Children.Add(card);
			Grid.SetColumn(path, 1);
			split.Children.Add(path);
			split.Margin = new Thickness(0, 18, 0, 32);
			return split;
		}
		return new StackPanel { Spacing = 32, Margin = new Thickness(0, 18, 0, 32), Children = { card, path } };
	}

	FrameworkElement CourseCard(CourseFacts facts)
	{
		var course = facts.Course;
		// progress is the lesson to continue with; when it is null the button falls back to the
		// first lesson and reads as read-again, and a course with no lessons gets no button.
		var progress = LearnShelf.CourseNext(facts);
		var next = progress ?? facts.Lessons.FirstOrDefault();
		var stack = new StackPanel { Spacing = 14 };
		var art = LearnKit.CourseArt(course, 96);
		art.HorizontalAlignment = HorizontalAlignment.Left;
		stack.Children.Add(art);
		stack.Children.Add(LearnKit.Heading(course.Title, "SXHeadline"));
		if (!string.IsNullOrWhiteSpace(course.Subtitle)) stack.Children.Add(LearnKit.Styled(course.Subtitle, "SXBody", "SXText2Brush"));
		stack.Children.Add(LearnKit.Styled(LearnShelf.CourseMeta(facts), "SXCaption", "SXText3Brush"));
		if (next != null)
		{
			var slug = next.Slug;
			var go = LearnKit.Sx(progress != null ? LearnWords.ContinueCourse : LearnWords.ReadAgain, Look.Primary, () => open(LearnRoute.Lesson(slug)), false, true, progress != null ? LearnKit.ArrowGlyph : LearnKit.RefreshGlyph);
			go.Margin = new Thickness(0, 4, 0, 0);
			stack.Children.Add(go);
		}
		if (LearnShelf.CourseWarriorOffer(facts) is var offer and > 0) stack.Children.Add(LearnKit.QuietOffer(LearnWords.CourseOfferTitle(offer)));
		return LearnKit.Card(stack, LearnKit.M);
	}

	// Taşların merkezlerini ölçüp yolu aralarına çekeriz.
	FrameworkElement Path(CourseFacts facts)
	{
		// margin scales each stone's sideways offset, 104 in a wide room and 84 otherwise; the
		// first row column is margin plus 70, the active stone's size, so 174 when wide.
		double margin = PageWidth == LearnKit.Room.Wide ? 104 : 84, space = margin + 70;
		var items = LearnShelf.Path(facts);
		var column = new StackPanel { Spacing = 28 };
		var stones = new List<(FrameworkElement Element, double Size)>();
		for (var i = 0; i < items.Count; i++)
		{
			var item = items[i];
			bool active = item.Stone == LessonStone.Next;
			double size = active ? 70 : 60;
			var slug = item.Lesson.Slug;
			var stone = LearnKit.Stone(item.Stone, item.Number, size);
			stone.HorizontalAlignment = HorizontalAlignment.Left;
			// Offsets by margin times Share(i), plus half the gap to 70 so a 60-wide stone centres
			// where a 70 one would: (70 - 60) / 2 = 5.
			stone.Margin = new Thickness(margin * LearnKit.Share(i) + (70 - size) / 2, 0, 0, 0);
			stones.Add((stone, size));
			var row = new Grid { ColumnSpacing = 24, Background = Theme.Clear };
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(space) });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			if (active)
			{
				// height comes to 6, so the active stone's top margin is 52 - (70 + 6) / 2 = 14,
				// kept at zero or more.
				double height = Math.Max(Math.Round(5.6), 3);
				// In the active row only the stone is the tap target; the next card beside it
				// opens the same lesson through its own Start action.
				var open = LearnKit.Plain(stone, () => this.open(LearnRoute.Lesson(slug)), item.Description);
				open.HorizontalAlignment = HorizontalAlignment.Left;
				open.VerticalAlignment = VerticalAlignment.Top;
				open.Margin = new Thickness(0, Math.Max(52 - (70 + height) / 2, 0), 0, 0);
				row.Children.Add(open);
				var next = LearnKit.NextCard(LearnShelf.NextCard(facts, item.Lesson), LearnWords.Start, () => this.open(LearnRoute.Lesson(slug)));
				Grid.SetColumn(next, 1);
				row.Children.Add(next);
				column.Children.Add(row);
				continue;
			}
			stone.VerticalAlignment = VerticalAlignment.Center;
			row.Children.Add(stone);
			var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
			words.Children.Add(LearnKit.Styled(item.Lesson.Title, "SXSubtitle", item.Stone == LessonStone.Read ? "SXTextBrush" : "SXText2Brush"));
			words.Children.Add(LearnKit.Styled(item.Meta, "SXCaption", "SXText3Brush"));
			Grid.SetColumn(words, 1);
			row.Children.Add(words);
			column.Children.Add(LearnKit.Plain(row, () => this.open(LearnRoute.Lesson(slug)), item.Description));
		}
		var road = new Canvas { IsHitTestVisible = false };
		var holder = new Grid();
		holder.Children.Add(road);
		holder.Children.Add(column);
		// Holds one walked flag per stone; segment i, from stone i to stone i + 1, uses walked[i].
		var walked = LearnKit.Walked([.. items.Select(i => i.Stone)]);
		var drawn = "";
		// Stone centres are known only after layout, so the road is rebuilt here; nothing is drawn
		// while the holder has no XamlRoot or any stone still has zero width.
		holder.LayoutUpdated += (_, _) =>
		{
			if (holder.XamlRoot == null) return;
			var points = new List<Windows.Foundation.Point>();
			foreach (var (stone, size) in stones)
			{
				if (stone.ActualWidth <= 0) return;
				points.Add(stone.TransformToVisual(holder).TransformPoint(new Windows.Foundation.Point(size / 2, size / 2)));
			}
			// Centres rounded to one decimal form the key; adding segments triggers another layout
			// pass, and the equal-key check keeps the road from being rebuilt when nothing moved.
			var key = string.Join(";", points.Select(p => $"{p.X:0.#},{p.Y:0.#}"));
			if (key == drawn) return;
			drawn = key;
			road.Children.Clear();
			for (var i = 0; i + 1 < points.Count; i++) road.Children.Add(LearnKit.Road(points[i], points[i + 1], walked[i], 4));
		};
		return holder;
	}
}
