/*
 * Builds the dark start page: a close key, a greeting, a choice of how many minutes to stay, and a
 * hold-to-start bar that opens the room with the chosen length. When the room can lock, the note
 * below first uses the Known way. It is then rewritten with the way SosReachDoor.FindAsync
 * returns.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Shell;
using CalneTo.Core.Journey;
using CalneTo.Core.Sos;

namespace CalneTo.App.Sos;

internal sealed partial class SosSheet : Grid
{
    private Microsoft.UI.Xaml.FrameworkElement StartPage()
    {
        // The segmented picker overwrites this local and the hold bar's callback reads it, so
        // Start always gets the latest choice rather than the starting value.
        int minutes = _room.StartMinutes;
        bool lock_ = _room.CanLock;

        var corner = new Grid { Margin = new Microsoft.UI.Xaml.Thickness(20, 18, 20, 0) };
        corner.Children.Add(SosKit.RoundKey("\uE711", SosWords.NotNow, _room.CloseStart));
        // Raw: the sheet already carries this name, so the page is not announced twice.
        var title = Kit.Nunito(SosWords.Title, 12.5, FontWeights.Black, "SXText3Brush", wrap: false);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAccessibilityView(title, AccessibilityView.Raw);
        corner.Children.Add(title);

        var head = new StackPanel();
        head.Children.Add(SosKit.EmberGlow(190, new EmberView(150, EmberMood.Calm, _room.Stage, EmberPose.Breathe, EmberWear.None)));
        var headline = SosKit.Centered(Kit.Fredoka(SosWords.StartTitle, 34, "SXTextBrush"));
        headline.Margin = new Microsoft.UI.Xaml.Thickness(0, 18, 0, 0);
        AutomationProperties.SetHeadingLevel(headline, AutomationHeadingLevel.Level1);
        head.Children.Add(headline);
        var startLine = SosKit.Centered(SosKit.Wrapped(SosWords.StartLine, 16, FontWeights.Bold, "SXText2Brush", 1.5));
        startLine.MaxWidth = 380;
        startLine.Margin = new Microsoft.UI.Xaml.Thickness(0, 10, 0, 0);
        head.Children.Add(startLine);

        var pick = new StackPanel();
        string caption = lock_ ? SosWords.LockLead : SosWords.StayLead;
        // Two columns: the caption owns the left column and the value the right.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var labelWords = Kit.Nunito(caption, 13.5, FontWeights.ExtraBold, "SXText3Brush", wrap: false);
        labelWords.VerticalAlignment = VerticalAlignment.Bottom;
        row.Children.Add(labelWords);
        var value = Kit.Fredoka(SosWords.MinValue(minutes), 16, "SXTextBrush");
        value.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(value, 1);
        row.Children.Add(value);
        // The row is raw for screen readers; the same caption is also handed to the picker below.
        AutomationProperties.SetAccessibilityView(row, AccessibilityView.Raw);
        pick.Children.Add(row);
        var options = SosLogic.StartOptions;
        var group = new SosKit.Segmented([.. options.Select(o => $"{o}")], IndexOf(options, minutes),
            caption, i =>
            {
                // A null index carries no choice, so the last picked length stays.
                if (i is not { } j) return;
                minutes = options[j];
                value.Text = SosWords.MinValue(minutes);
            })
            { Margin = new Microsoft.UI.Xaml.Thickness(0, 10, 0, 0) };
        pick.Children.Add(group);
        var begin = new HoldBar(SosWords.Hold, SosWords.HoldKeep, SosWords.HoldAction, () => _room.Start(minutes))
            { Margin = new Microsoft.UI.Xaml.Thickness(0, 18, 0, 0) };
        pick.Children.Add(begin);
        var note = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 7,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 16, 0, 0),
        };
        // The glyph follows lock_, as the caption does.
        note.Children.Add(SosKit.Glyph(lock_ ? "\uE717" : "\uE783", 12, SosKit.B("SXText3Brush")));
        var notice = Kit.Nunito(SosReach.StartNote(lock_, SosReachDoor.Known), 13, FontWeights.ExtraBold, "SXText3Brush");
        note.Children.Add(notice);
        pick.Children.Add(note);
        // The task is discarded, so the page shows at once and the note changes whenever the
        // lookup finishes.
        if (lock_) _ = FollowNoteAsync(notice);

        var screen = new Grid();
        screen.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        screen.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        screen.Children.Add(corner);
        var page = Floor(head, pick, new Microsoft.UI.Xaml.Thickness(44, 4, 44, 30), gap: 28);
        Grid.SetRow(page, 1);
        screen.Children.Add(page);
        // Nothing on this page changes with the room's facts, so later refreshes leave it alone.
        _tick = null;
        return screen;
    }

    private static async System.Threading.Tasks.Task FollowNoteAsync(TextBlock words)
    {
        var way = await SosReachDoor.FindAsync();
        words.Text = SosReach.StartNote(true, way);
    }
}
