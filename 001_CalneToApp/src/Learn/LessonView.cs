/*
 * The lesson reader. It opens the lesson through the model (OpenAsync fetches what isn't held),
 * then walks LessonLogic.Pages: the cover, one page per part (its blocks drawn by LearnBlocks, a
 * link opened in the browser and a call to action through the doors), for a locked preview the
 * Warrior invitation, otherwise one page per quiz question and the finish. Every forward press is
 * a LessonLogic.Turn that the model applies (the step saved, and on the finish the completion with
 * its quiz score); a finish that counts as read is handed to the Journey. The part dots show how
 * far the reader is. The first time the reader opens a lesson the contents list is shown on the
 * cover, after which LearnContents remembers it. A wide window keeps the course's lessons and this
 * lesson's parts in a rail beside the reading. The next lesson, from the finish or the rail, opens
 * in this same reader. Moved tells the host which page is on screen, so Learn reopens there.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Plans;
using CalneTo.App.Shell;
using CalneTo.App.Shop;
using CalneTo.Core.Journey;
using CalneTo.Core.Learn;

namespace CalneTo.App.Learn;

internal sealed class LessonView : LearnPage
{
    private string _slug;
    private readonly Action _back;
    private readonly Action<LessonPage>? _moved;
    private readonly Action? _finished;
    private readonly Dictionary<int, int> _firstPicks = [];
    private LessonPage? _page;

    public LessonView(string slug, LearnModel model, LearnDoors doors, Action back, LessonPage? page,
        Action<LessonPage>? moved, Action? finished) : base(model, doors)
    {
        (_slug, _back, _page, _moved, _finished) = (slug, back, page, moved, finished);
    }

    protected override void Appeared() => _ = Model.OpenAsync(_slug);

    public override void Draw()
    {
        var facts = Model.Lesson(_slug, Doors.CanOpen);
        var page = new Grid();
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Padding = new Thickness(28, 4, 28, 0), Height = 44 };
        bar.Children.Add(LearnKit.BackButton(_back));
        page.Children.Add(bar);
        FrameworkElement body;
        if (facts is null)
        {
            body = Away(Model.Phase != default, LearnWords.LessonGone, _back);
        }
        else
        {
            var pages = LessonLogic.Pages(facts);
            var at = _page is { } held && pages.Contains(held) ? held : LessonLogic.ResumePage(facts, Model.ProgressOf(_slug));
            _page = at;
            bar.Children.Add(LearnKit.PartDots(LessonLogic.Segments(facts), LessonLogic.Filled(facts, at),
                LessonLogic.Current(facts, at), facts.Questions.Count > 0, LessonLogic.LockedFrom(facts), facts.Title));
            body = Scroll(Column(Page(facts, pages, at)));
            if (PageWidth == LearnKit.Room.Wide && facts.CourseKey is { } key && Model.Course(key) is { } course)
                body = Beside(Rail(facts, course, at), body);
        }
        Grid.SetRow(body, 1);
        page.Children.Add(body);
        Content = page;
    }

    // One page of the lesson, with the button that turns to the next.
    private FrameworkElement Page(LessonFacts facts, IReadOnlyList<LessonPage> pages, LessonPage at)
    {
        var stack = new StackPanel { Spacing = 16, Margin = new Thickness(0, 18, 0, 32) };
        int i = pages.ToList().IndexOf(at);
        LessonPage? next = i >= 0 && i + 1 < pages.Count ? pages[i + 1] : null;
        switch (at.Kind)
        {
            case LessonPage.Kinds.Start:
                stack.Children.Add(LearnKit.Styled(facts.CourseTitle, "SXCaption", "SXText3Brush"));
                stack.Children.Add(LearnKit.Heading(facts.Title));
                if (facts.Subtitle.Length > 0) stack.Children.Add(LearnKit.Styled(facts.Subtitle, "SXBody", "SXText2Brush"));
                var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = LearnKit.M };
                if (LessonLogic.MinutesLeft(facts, at) is { } minutes)
                    meta.Children.Add(LearnKit.Meta(LearnWords.Minutes(minutes), LearnKit.ClockGlyph));
                meta.Children.Add(LearnKit.Meta(LearnWords.Parts(facts.PartCount), LearnKit.PartsGlyph));
                stack.Children.Add(meta);
                // The contents list shows on a first lesson, then stays out of the way. The check,
                // when the lesson has one, is its last row.
                if (!LearnContents.Shown && facts.Outline.Count > 0)
                {
                    stack.Children.Add(LearnKit.OutlineHead(LearnWords.InLesson, ""));
                    for (int n = 0; n < facts.Outline.Count; n++) stack.Children.Add(LearnKit.OutlineRow(n + 1, facts.Outline[n]));
                    if (!facts.Locked && facts.Questions.Count > 0)
                        stack.Children.Add(LearnKit.OutlineRow(null, LearnWords.CheckCount(facts.Questions.Count)));
                    LearnContents.Shown = true;
                }
                break;
            case LessonPage.Kinds.Part:
                var part = facts.Parts[at.Index];
                stack.Children.Add(LearnKit.Heading(part.Title, "SXTitle"));
                foreach (var block in LearnBlocks.Draw(part.Blocks, LessonLooks.Ctas(facts, Doors.CanOpen),
                    uri => LibraryPage.Browse(uri.AbsoluteUri), Doors.Act))
                    stack.Children.Add(block);
                break;
            case LessonPage.Kinds.Gate:
                stack.Children.Add(LearnKit.OfferCard(LearnWords.LockedTitle, LearnWords.LockedLine(facts.Title), false,
                    LearnKit.Sx(LearnWords.LockedCta, ShopKit.Look.Premium, () => PlansDoor.Open())));
                return stack;
            case LessonPage.Kinds.Check:
                // A question has to be answered before the lesson turns on: the answer's panel
                // carries the way forward.
                var after = next ?? LessonPage.Done;
                Question(stack, facts, at.Index, () => Turn(facts, at, after));
                return stack;
            default:
                stack.Children.Add(LearnKit.Heading(LearnWords.LessonDone));
                if (facts.Takeaways.Count > 0) stack.Children.Add(LearnKit.Takeaways(LearnWords.Take, facts.Takeaways));
                if (facts.TryThis is { } tryThis)
                    stack.Children.Add(LearnKit.TryThis(LearnWords.TryTonight, tryThis.Text,
                        tryThis.Cta is { } cta ? LearnWords.Go(cta) : null, () => Doors.Act(tryThis.Cta)));
                if (facts.Next is { } following)
                    stack.Children.Add(LearnKit.OfferCard(LearnWords.UpNext, following.Title, true,
                        LearnKit.Sx(LearnWords.NextLesson, ShopKit.Look.Secondary, () => Open(following.Slug))));
                stack.Children.Add(LearnKit.Sx(LearnWords.CloseLesson, ShopKit.Look.Primary, () => { _finished?.Invoke(); _back(); }));
                return stack;
        }

        if (next is { } to)
            stack.Children.Add(LearnKit.Sx(LearnWords.Forward(LessonLogic.ForwardWord(at, to)), ShopKit.Look.Primary,
                () => Turn(facts, at, to)));
        return stack;
    }

    // A quiz question: the choices, and once one is picked, what Ember says of it with the way on.
    private void Question(StackPanel stack, LessonFacts facts, int index, Action onContinue)
    {
        var q = facts.Questions[index];
        stack.Children.Add(LearnKit.Styled(LearnWords.CheckEyebrow(index + 1, facts.Questions.Count), "SXCaption", "SXText3Brush"));
        stack.Children.Add(LearnKit.Heading(q.Question, "SXTitle"));
        stack.Children.Add(LearnKit.Styled(LearnWords.CheckLine, "SXBody", "SXText2Brush"));
        _firstPicks.TryGetValue(index, out var picked);
        bool answered = _firstPicks.ContainsKey(index);
        for (int c = 0; c < q.Choices.Count; c++)
        {
            int choice = c;
            stack.Children.Add(LearnKit.Sx(q.Choices[c], answered && picked == c ? ShopKit.Look.Primary : ShopKit.Look.Secondary,
                () => { _firstPicks.TryAdd(index, choice); Draw(); }));
        }
        if (answered)
        {
            bool right = picked == q.Answer;
            stack.Children.Add(LearnKit.AnswerPanel(right ? LearnWords.CheckRight(q.Why) : LearnWords.CheckClose(q.Why),
                LearnWords.CheckContinue, new EmberView(64, right ? EmberMood.Proud : EmberMood.Caring, Stage), onContinue));
        }
    }

    // One press forward: the model applies the turn, and the next page shows.
    private void Turn(LessonFacts facts, LessonPage from, LessonPage next)
    {
        // A finish that counts as read fills the Journey's read step.
        if (Model.Apply(_slug, LessonLogic.TurnTo(facts, from, next, _firstPicks))) Doors.Read(_slug);
        Show(next);
    }

    // Puts a page of this lesson on screen and tells the host.
    private void Show(LessonPage page)
    {
        _page = page;
        _moved?.Invoke(page);
        Draw();
    }

    // Another lesson in this same reader, opened where it was left.
    private void Open(string slug)
    {
        (_slug, _page) = (slug, null);
        _firstPicks.Clear();
        Appeared();
        Draw();
    }

    // The wide reader: the rail at the side column's width, the reading in the rest.
    private static FrameworkElement Beside(FrameworkElement rail, FrameworkElement reading)
    {
        var split = new Grid();
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LearnKit.SideColumn) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        split.Children.Add(rail);
        Grid.SetColumn(reading, 1);
        split.Children.Add(reading);
        return split;
    }

    // The rail: the course's lessons in order, and under the open one its parts and check.
    private FrameworkElement Rail(LessonFacts facts, CourseFacts course, LessonPage at)
    {
        var rail = new StackPanel { Spacing = 2, Padding = new Thickness(LearnKit.M, LearnKit.L, LearnKit.M, LearnKit.L) };
        rail.Children.Add(LearnKit.OutlineHead(course.Course.Title, LearnShelf.CourseMeta(course)));
        foreach (var lesson in LearnWide.Outline(course, _slug))
        {
            var slug = lesson.Slug;
            bool open = lesson.State == OutlineLesson.States.Open;
            var state = open ? LearnWords.Reading
                : LearnWords.LessonState(lesson.State == OutlineLesson.States.Done, false, lesson.Warrior);
            rail.Children.Add(LearnKit.OutlineLesson(lesson, LearnWords.OutlineLesson(lesson.Number, lesson.Title, state),
                open ? () => Show(LessonPage.Start) : () => Open(slug)));
            if (!open) continue;
            foreach (var part in LearnWide.Parts(facts, at, LearnWords.Opening, LearnWords.CheckCount))
                rail.Children.Add(LearnKit.OutlinePart(part.Title, part.Current, LearnWords.OutlinePart(part.Title, part.Current),
                    () => Show(part.Page)));
        }
        return new Border { Background = LearnKit.WidePanel, Child = Scroll(rail) };
    }
}
