/*
 * Builds either the help page or the feedback form inside one ChallengeSheet, with Open choosing
 * which page to show first. The help page's feedback row swaps the same sheet over to the form and
 * passes a back action that calls Help again, rebuilding its controls. The form keeps the chosen
 * kind and urgency in locals that the chip handlers and Send all capture. Send is enabled only
 * while FeedbackMail.Ready accepts the subject and message. It builds a mailto URI and hands it to
 * the system launcher, then closes the sheet on success or shows a notice on failure.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using CalneTo.App.Apps;
using CalneTo.App.Challenges;
using CalneTo.App.Services;
using CalneTo.App.Shell;
using CalneTo.Core.Journey;
using CalneTo.Core.Me;

namespace CalneTo.App.You;

/// <summary>帮助与反馈：帮助页里有一个寄反馈的入口，反馈以一封邮件从本机的邮件程序寄出。</summary>
internal static class HelpSheet
{
    public static ChallengeSheet Open(bool feedback, Account account, Action close)
    {
        ChallengeSheet sheet = new(feedback ? SettingsWords.SendFeedback : YouWords.Help, 600);
        // Opening the form directly passes no back action, so its back key falls through to close.
        if (feedback) Feedback(sheet, account, close, null);
        else Help(sheet, account, close);
        return sheet;
    }

    private static void Help(ChallengeSheet sheet, Account account, Action close)
    {
        StackPanel stack = new() { Spacing = 16 };
        EmberView speaker = new(
            80,
            EmberMood.Explain,
            EmberStage.Bonfire,
            EmberPose.Think,
            EmberWear.None)
        { VerticalAlignment = VerticalAlignment.Center };
        // 余烬说的是旁边的字，读屏从 TextBlock 读到，不必再播一遍。
        AutomationProperties.SetAccessibilityView(speaker, AccessibilityView.Raw);
        StackPanel words = new() { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        TextBlock title = Kit.Fredoka(SettingsWords.HelpTitle, 22, "SXTextBrush");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        words.Children.Add(title);
        words.Children.Add(Kit.Text(SettingsWords.HelpWrite, "SXBody", "SXText2Brush"));
        // Column 0 is fixed at 80, matching the size the speaker was built with, and the words
        // take the remaining star width.
        Grid body = new() { ColumnSpacing = 16 };
        body.ColumnDefinitions.Add(new() { Width = new(80) });
        body.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        body.Children.Add(speaker);
        Grid.SetColumn(words, 1);
        body.Children.Add(words);
        stack.Children.Add(body);
        // Pressing the row reuses the same sheet and only replaces its page. The back action
        // rebuilds Help from scratch instead of restoring the old controls.
        stack.Children.Add(SettingsKit.Group(SettingsWords.WriteToUs, new[]
            {
                SettingsKit.Pressable(
                    SettingsKit.Row(
                        SettingsWords.SendFeedback,
                        SettingsWords.SendFeedbackLine,
                        "\uE8BD",
                        null,
                        null,
                        SettingsKit.Chevron()),
                    () => Feedback(sheet, account, close, () => Help(sheet, account, close)),
                    SettingsWords.SendFeedback)
            }));
        sheet.Page(YouWords.Help, stack, close, null, null, null, null, close, 24, null);
    }

    private static void Feedback(ChallengeSheet sheet, Account account, Action close, Action? back)
    {
        // 寄反馈 —— 一封信从这台设备寄出：交给系统的 mailto。
        FeedbackKind kind = FeedbackKind.Bug;
        // These two locals are the only record of the picks: the chip handlers write them, and
        // Send reads whatever was picked last.
        FeedbackUrgency urgency = FeedbackUrgency.Medium;
        StackPanel stack = new() { Spacing = 12 };
        stack.Children.Add(Kit.Text(SettingsWords.FeedbackIntro, "SXBody", "SXText2Brush"));
        StackPanel kinds = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        StackPanel urgencies = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Fill clears both rows and recreates every chip, so exactly one chip per row shows as
        // selected. Picking a kind sets kind and then calls Fill again, which redraws that row
        // with the new chip marked and the others cleared.
        void Fill()
        {
            kinds.Children.Clear();
            foreach (FeedbackKind one in Enum.GetValues<FeedbackKind>())
                kinds.Children.Add(ScheduleKit.Chip(SettingsWords.Kind(one), one == kind, () =>
                {
                    kind = one;
                    Fill();
                }));
            urgencies.Children.Clear();
            foreach (FeedbackUrgency one in Enum.GetValues<FeedbackUrgency>())
                urgencies.Children.Add(ScheduleKit.Chip(SettingsWords.Urgency(one), one == urgency, () =>
                {
                    urgency = one;
                    Fill();
                }));
        }
        Fill();
        TextBox subject = SheetPieces.Field(SettingsWords.SubjectHint);
        AutomationProperties.SetName(subject, SettingsWords.Subject);
        TextBox message = SheetPieces.Field(SettingsWords.MessageHint);
        message.AcceptsReturn = true;
        message.TextWrapping = TextWrapping.Wrap;
        message.MinHeight = 120;
        AutomationProperties.SetName(message, SettingsWords.Message);
        // The notice starts collapsed, and its polite live setting lets screen readers announce it
        // when a failed send reveals it.
        TextBlock noMail = Kit.Nunito(SettingsWords.NoMail, 13, FontWeights.ExtraBold, "SXCoralInkBrush", true);
        noMail.Visibility = Visibility.Collapsed;
        AutomationProperties.SetLiveSetting(noMail, AutomationLiveSetting.Polite);
        stack.Children.Add(Label(SettingsWords.WhatIsIt));
        stack.Children.Add(kinds);
        stack.Children.Add(Label(SettingsWords.Subject));
        stack.Children.Add(subject);
        stack.Children.Add(Label(SettingsWords.Message));
        stack.Children.Add(message);
        stack.Children.Add(Label(SettingsWords.HowUrgent));
        stack.Children.Add(urgencies);
        stack.Children.Add(noMail);
        stack.Children.Add(Kit.Text(SettingsWords.ByMail, "SXCaption", "SXText3Brush"));
        async void Send()
        {
            // Send checks Ready again on its own, so a call made with fields Ready rejects returns
            // without launching anything.
            if (!FeedbackMail.Ready(subject.Text, message.Text)) return;
            // 寄出 = 一次 mailto 交给系统；叫不起邮件程序就亮出提示。
            Uri uri = FeedbackMail.Mailto(
                FeedbackMail.Subject(SettingsWords.Kind(kind), subject.Text),
                FeedbackMail.Body(
                    message.Text,
                    SettingsWords.HowUrgent,
                    SettingsWords.Urgency(urgency),
                    AppInfo.Version,
                    MeLink.Build,
                    MeLink.Device,
                    account.User?.Id));
            bool delivered;
            try
            {
                // A launcher that throws is treated the same as one that returns false: both leave
                // delivered false.
                delivered = await Windows.System.Launcher.LaunchUriAsync(uri);
            }
            catch (Exception)
            {
                delivered = false;
            }
            // Visibility is set on every attempt, so a success after an earlier failure hides the
            // notice again.
            noMail.Visibility = delivered ? Visibility.Collapsed : Visibility.Visible;
            // The sheet closes only on success, so after a failure the typed subject and message
            // stay in place for another try.
            if (delivered) close();
        }
        SheetKey send = new(SettingsWords.Send, SheetKey.Look.Primary, Send, "\uE724", null);
        // Either field changing recomputes Enabled from both texts, so the key tracks the pair and
        // not just the field that changed.
        subject.TextChanged += (_, _) => send.Enabled = FeedbackMail.Ready(subject.Text, message.Text);
        message.TextChanged += (_, _) => send.Enabled = FeedbackMail.Ready(subject.Text, message.Text);
        // Sets the starting state before any TextChanged has fired.
        send.Enabled = FeedbackMail.Ready(subject.Text, message.Text);
        // When back is null the back key closes the sheet; when it comes from Help, it returns to
        // the help page.
        sheet.Page(SettingsWords.SendFeedback, stack, back ?? close, null, null, [send], back, close, 24, subject);
    }

    private static TextBlock Label(string text)
    {
        // The invariant culture keeps the uppercased label the same whatever culture the user
        // runs.
        return Kit.Text(text.ToUpperInvariant(), "SXOverline", "SXText3Brush");
    }
}
