/*
 * Reasons for reporting a thread or reply, with Spam as the default value.
 */
using System.Text.Json;

namespace CalneTo.Core.Community.Threads;

/// <summary>Why a member reports a thread or a reply — carries a meaning, never words.</summary>
public enum ThreadReportReason
{
    Spam, Harassment, Sexual, PersonalInfo, SelfHarm, Minor, Other,
}
