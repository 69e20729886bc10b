/*
 * Enumerations for community chat: a message's content, the actions on a message, WebSocket close
 * kinds, media kinds, changes to messages already shown, refusals, and report reasons.
 */
namespace CalneTo.Core.Community;

/// <summary>What one message is allowed to say it contains.</summary>
public enum ChatContent
{
    /// <summary>Words (possibly with a photo).</summary>
    Text,
    /// <summary>Someone took their own message down.</summary>
    Deleted,
    /// <summary>An admin took it down.</summary>
    Hidden,
}

/// <summary>What can be done with one message.</summary>
public enum CommunityAction
{
    /// <summary>
    /// No member has an explicit value, so each takes its declaration position from 0, and
    /// inserting one in the middle shifts the value of every member after it.
    /// </summary>
    Reply,
    React,
    Copy,
    Share,
    Edit,
    Delete,
    Report,
    ShowReactions,
    ViewProfile,
    Block,
    OpenMedia,
    SaveMedia,
    CopyText,
    Pin,
    Translate,
    OpenLink,
    Select,
    Info,
}

/// <summary>A WebSocket close frame's code, named by when it means to be heard.</summary>
public enum CommunityClose
{
    /// <summary>
    /// The members hold no close-code numbers; their values are only 0 to 5 in declaration order.
    /// </summary>
    TokenExpired,
    RateLimited,
    TooMany,
    ServerRestart,
    Dropped,
    Refused,
}

public enum CommunityMediaKind { Image, Video, Audio }

/// <summary>How the message box answers, said in words a screen can read.</summary>
public enum CommunityRefusal
{
    /// <summary>The room is closed.</summary>
    Closed,
    /// <summary>There is nothing left today, or too soon since the last one.</summary>
    Restricted,
    /// <summary>A member has blocked one of you.</summary>
    Blocked,
    TooMany,
    /// <summary>A message is kept for a while after it is sent.</summary>
    TooLate,
    NotYours,
    /// <summary>A message has gone since this screen last looked.</summary>
    Gone,
    Offline,
    SignedOut,
    Failed,
}

/// <summary>
/// Spam comes first, so it is the value of an unset CommunityReportReason.
/// </summary>
public enum CommunityReportReason { Spam, Harassment, Sexual, Other }
