/*
 * Describes the single banner shown on the today page: one record covers every kind, and each
 * factory sets Kind and fills only the field that kind uses, leaving the others null.
 */
using CalneTo.Core.Extension;
using CalneTo.Core.Setup;

namespace CalneTo.Core.Today;

public sealed record TodayBanner(
	TodayBannerKind Kind,
	LostLayer? Lost = null,
	SetupLayer? Step = null,
	int? ToMinute = null,
	IReadOnlyList<ExtensionRow>? Ask = null)
{
	public static TodayBanner LostPower(LostLayer layer) => new(TodayBannerKind.Lost, Lost: layer);
	public static TodayBanner NotSetUp(SetupLayer? step) => new(TodayBannerKind.NotSetUp, Step: step);
	/// <summary>
	/// Returns one shared instance, built once, since this kind carries no data.
	/// </summary>
	public static TodayBanner Unreachable { get; } = new(TodayBannerKind.Unreachable);
	public static TodayBanner Sleeping(int toMinute) => new(TodayBannerKind.Sleeping, ToMinute: toMinute);
	public static TodayBanner BrowserAsk(IReadOnlyList<ExtensionRow> asks) => new(TodayBannerKind.BrowserAsk, Ask: asks);
	public static TodayBanner BrowserProtectionLost { get; } = new(TodayBannerKind.BrowserProtectionLost);
}
