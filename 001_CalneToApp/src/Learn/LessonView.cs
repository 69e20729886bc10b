/*
 * The lesson reader. It opens the lesson through the model (OpenAsync fetches what isn't held),
 * then walks LessonLogic.Pages: the cover, one page per part (its blocks drawn by LearnBlocks),
 * for a locked preview the Warrior invitation, otherwise one page per quiz question and the
 * finish. Every forward press is a LessonLogic.Turn that the model applies (the step saved, and on
 * the finish the completion with its quiz score). The part dots show how far the reader is. The
 * first time the reader opens a lesson the contents list is shown on the cover, after which
 * LearnContents remembers it. Moved tells the host which page is on screen, so Learn reopens there.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Shop;
using CalneTo.Core.Learn;

namespace CalneTo.App.Learn;

internal sealed class LessonView : LearnPage
{
    private readonly string _slug;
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
        }
        Grid.SetRow(body, 1);
        page.Children.Add(body);
        Content = page;
    }

    // One page of the lesson, with the button that turns to the next.
    private FrameworkElement Page(LessonFacts facts, IReadOnlyList<LessonPage> pages, LessonPage at)
    {
        var stack = new StackPanel { Spacing = 16, Margin = new Thickness(0, 18, 0, 32) };
        switch (at.Kind)
        {
            case LessonPage.Kinds.Start:
                stack.Children.Add(LearnKit.Styled(facts.CourseTitle, "SXCaption", "SXText3Brush"));
                stack.Children.Add(LearnKit.Heading(facts.Title));
                if (facts.Subtitle.Length > 0) stack.Children.Add(LearnKit.Styled(facts.Subtitle, "SXBody", "SXText2Brush"));
                if (LessonLogic.MinutesLeft(facts, at) is { } minutes)
                    stack.Children.Add(LearnKit.Styled(LearnWords.Minutes(minutes), "SXCaption", "SXText3Brush"));
                // The contents list shows on a first lesson, then stays out of the way.
                if (!LearnContents.Shown && facts.Outline.Count > 0)
                {
                    stack.Children.Add(LearnKit.Styled(LearnWords.InLesson, "SXSubtitle", "SXTextBrush"));
                    foreach (var line in facts.Outline) stack.Children.Add(LearnKit.Styled("· " + line, "SXBody", "SXText2Brush"));
                    LearnContents.Shown = true;
                }
                break;
            case LessonPage.Kinds.Part:
                var part = facts.Parts[at.Index];
                stack.Children.Add(LearnKit.Heading(part.Title, "SXTitle"));
                foreach (var block in LearnBlocks.Draw(part.Blocks, new HashSet<string>(), uri => Doors.Read(uri.ToString()), Doors.Act))
                    stack.Children.Add(block);
                break;
            case LessonPage.Kinds.Gate:
                stack.Children.Add(LearnKit.QuietOffer(LearnWords.WithWarrior(Math.Max(facts.PartCount - facts.Parts.Count, 1))));
                stack.Children.Add(LearnKit.Sx(LearnWords.SeeWarrior, ShopKit.Look.Premium, () => Doors.Act("warrior")));
                return stack;
            case LessonPage.Kinds.Check:
                Question(stack, facts, at.Index);
                break;
            default:
                stack.Children.Add(LearnKit.Heading(LearnWords.LessonDone));
                foreach (var line in facts.Takeaways) stack.Children.Add(LearnKit.Styled("· " + line, "SXBody", "SXText2Brush"));
                stack.Children.Add(LearnKit.Sx(LearnWords.CloseLesson, ShopKit.Look.Primary, () => { _finished?.Invoke(); _back(); }));
                return stack;
        }

        int i = pages.ToList().IndexOf(at);
        if (i >= 0 && i + 1 < pages.Count)
        {
            var next = pages[i + 1];
            // A question has to be answered before the lesson turns on.
            bool open = at.Kind != LessonPage.Kinds.Check || _firstPicks.ContainsKey(at.Index);
            stack.Children.Add(LearnKit.Sx(LearnWords.Forward(LessonLogic.ForwardWord(at, next)), ShopKit.Look.Primary,
                () => Turn(facts, at, next), false, open));
        }
        return stack;
    }

    // A quiz question: the choices, and once one is picked, what Ember says of it.
    private void Question(StackPanel stack, LessonFacts facts, int index)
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
            stack.Children.Add(LearnKit.Styled(picked == q.Answer ? LearnWords.CheckRight(q.Why) : LearnWords.CheckClose(q.Why), "SXBody", "SXTextBrush"));
    }

    // One press forward: the model applies the turn, and the next page shows.
    private void Turn(LessonFacts facts, LessonPage from, LessonPage next)
    {
        Model.Apply(_slug, LessonLogic.TurnTo(facts, from, next, _firstPicks));
        _page = next;
        _moved?.Invoke(next);
        Draw();
    }
}
