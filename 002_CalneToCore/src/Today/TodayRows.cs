/*
 * Rows of the today page; each derived record passes its own fixed TodayRowId to the base, so
 * callers supply only the row's data.
 */
using CalneTo.Core.Protect;

namespace CalneTo.Core.Today;

public abstract record TodayRow(TodayRowId Id)
{
	/// <summary>
	/// True for every row, since none of the rows here overrides it.
	/// </summary>
	public bool Opens => true;
}

public sealed record UninstallLockRow(
	bool On, DateTimeOffset? Until) : TodayRow(TodayRowId.UninstallLock);

public sealed record BlockAppsRow(int? Apps) : TodayRow(TodayRowId.BlockApps);

public sealed record SitesRow(
	int? Sites, int? Words) : TodayRow(TodayRowId.Sites);

public sealed record BrowsersRow(
	ProtectRow Row) : TodayRow(TodayRowId.Browsers);

public sealed record SleepRow(
	bool? On, int From, int To) : TodayRow(TodayRowId.Sleep);
