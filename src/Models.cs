/*
 * Immutable records that carry account, plan usage, snippet, referral and privacy data, along with
 * the tone choice for cleanups; record equality compares every field by value.
 */
namespace Oblerio;

public sealed record Usage(int Used, int Limit, string Period);

public sealed record Account(
    string Id,
    string? Email,
    string Plan,
    double? PlanExpires,
    Usage Usage,
    string? ProSource
) {
    /// <summary>
    /// An exact, case-sensitive match, so "Pro" counts as not pro; PlanExpires is not checked here.
    /// </summary>
    public bool IsPro => Plan == "pro";
}

public sealed record Snippet(string Id, string Trigger, string Expansion);

public sealed record Summary(string Title, string Text);

public sealed record Referral(string Code, string Link, int Joined, int Active, int MonthsEarned, int MaxMonths, int DaysBanked, bool CanRedeem);

public sealed record StyleExample(string Original, string Edited, double CreatedAt);

public sealed record Privacy(string? Email, double CreatedAt, int Corrections, int Snippets, int DictationLogs, int UsageDays);

/// <summary>The tone a cleanup writes in; Api.Cleanup sends it lower-cased.</summary>
public enum Tone { Neutral, Casual, Formal }
