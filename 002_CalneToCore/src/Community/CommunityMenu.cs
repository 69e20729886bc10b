/*
 * Builds the per-message context menu. Opens decides whether a menu appears at all, Actions lists
 * the choices in display order, Dimmed and Destructive tell the view how to style each row, and
 * Title gives each row's label. canEdit and canDelete are passed in, not worked out here.
 * Reactions-only lines get a shorter list with no reply, edit, delete, report or block.
 */
using CalneTo.Core.Languages;

namespace CalneTo.Core.Community;

public static class CommunityMenu
{
    // A reactions-only line offers fewer choices than a full message.
    public static IReadOnlyList<CommunityAction> Actions(ChatLine line, bool canEdit, bool canDelete, bool writeBlocked, bool people)
    {
        // Pending lines and anything other than a plain message get an empty list, so there is
        // nothing to show.
        if (!Opens(line))
        {
            return Array.Empty<CommunityAction>();
        }

        var has = line.Reactions.Count > 0;

        if (line.ReactionsOnly)
        {
            var only = new List<CommunityAction> { CommunityAction.React };

            // Open and Save appear only when at least one attachment is not audio.
            if (line.Media.Any(m => m.Kind != CommunityMediaKind.Audio))
            {
                only.AddRange([CommunityAction.OpenMedia, CommunityAction.SaveMedia]);
            }

            // CopyText needs real text; a line whose text is only a fallback offers no copy.
            if (!line.TextFallback && line.Text.Length > 0)
            {
                only.Add(CommunityAction.CopyText);
            }

            only.Add(CommunityAction.Share);

            if (has)
            {
                only.Add(CommunityAction.ShowReactions);
            }

            return only;
        }

        var full = new List<CommunityAction>
        {
            CommunityAction.Reply, CommunityAction.React, CommunityAction.Copy, CommunityAction.Share
        };

        // Edit also needs write access, so read-only users lose it even inside the edit window.
        if (canEdit && !writeBlocked)
        {
            full.Add(CommunityAction.Edit);
        }

        if (has)
        {
            full.Add(CommunityAction.ShowReactions);
        }

        // A line counts as someone else's only when it is incoming and carries a user id; an empty
        // id gets neither profile nor block.
        var theirs = !line.Outgoing && line.UserId.Length > 0;

        if (theirs && people)
        {
            full.Add(CommunityAction.ViewProfile);
        }

        // Delete and Report never both appear: a deletable line gets Delete and every other line
        // gets Report.
        full.Add(canDelete ? CommunityAction.Delete : CommunityAction.Report);

        // Admins cannot be blocked, whether they are flagged on the line or listed in
        // CommunityLogic.AdminIds.
        if (theirs && !line.Admin && !CommunityLogic.AdminIds.Contains(line.UserId))
        {
            full.Add(CommunityAction.Block);
        }

        return full;
    }

    // Deleted, hidden and closed lines publish nothing, so no menu opens on them.
    public static bool Opens(ChatLine line) => line.Content == ChatContent.Text && !line.Pending;

    // Which choices are destructive.
    public static bool Destructive(CommunityAction action)
    {
        return action is CommunityAction.Delete or CommunityAction.Report or CommunityAction.Block;
    }

    // In read-only mode these rows are dimmed while the rest stay live.
    public static bool Dimmed(CommunityAction action, bool writeBlocked, bool member)
    {
        // && binds tighter than ||, so this reads as (read-only and Reply or Delete) or (read-only
        // and Report and member); Report stays live for non-members even in read-only mode.
        return writeBlocked && action is CommunityAction.Reply or CommunityAction.Delete
            || writeBlocked && action == CommunityAction.Report && member;
    }

    public static string Title(CommunityAction action, ChatLine line)
    {
        // SaveMedia and any action not listed here fall through to the default Save label.
        return action switch
        {
            CommunityAction.Reply => Lang.T("Reply"),
            CommunityAction.React => Lang.T("React"),
            CommunityAction.Copy => Lang.T("Copy"),
            CommunityAction.CopyText => Lang.T("Copy text"),
            CommunityAction.Share => Lang.T("Share"),
            CommunityAction.Edit => Lang.T("Edit"),
            CommunityAction.Delete => Lang.T("Delete…"),
            CommunityAction.Report => Lang.T("Report…"),
            CommunityAction.ShowReactions => Lang.T("Show Reactions"),
            CommunityAction.ViewProfile => Lang.T("View Profile"),
            CommunityAction.Block => Lang.F("Block {0}…", line.Name),
            CommunityAction.OpenMedia => Lang.T("Open"),
            _ => Lang.T("Save…")
        };
    }
}
