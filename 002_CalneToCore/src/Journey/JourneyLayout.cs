/*
 * Holds fixed layout measures for a timeline of day rows grouped into chapter sections, along with
 * two helpers. OpenAbove returns 240 minus an open chapter's midpoint, so a midpoint of 100 gives
 * 140. TodayPlace sorts a y position against a chapter: with top 100 and bottom 300, y 90 gives
 * -1, y 270 gives 1 because it passes 260, and y 200 gives 0. The constructor lays a model's trail out
 * into those sections.
 */
namespace CalneTo.Core.Journey;

/// <summary>
/// 停留所の行と章ヘッダーの行を、章区画ごとに並べる配置。
/// </summary>
public sealed class JourneyLayout
{
    /// <summary>0 日目のある章と、閉じた章の停留所の間（目玉の照準線に出る）。</summary>
    public const double FirstGap = 8;

    /// <summary>
    /// <para>章区画の間の空き。GAP_PX 80 から 50 を引いた値（描画の定数と一致）。</para>
    /// <para>上端にスタンプ目玉、下端に染み（CSS 上 bottom）と読み下げる帯になる。</para>
    /// </summary>
    public const double BandGap = 30;

    /// <summary>最下段で踵を止める寸法。</summary>
    public const double PinnedFoot = 68;

    /// <summary>章ヘッダー行の高さ（描画の .stop-header の 68px と一致）。</summary>
    public const double HeaderHeight = 68;

    /// <summary>開いた章の中点から展開端までの距離（上端側）。上は枠上端（+36）まで広げる。</summary>
    public static double OpenAbove(double center) => 240 - center;

    /// <summary>開いた章の中点から展開端までの距離（下端側）。（objectBoundingBox 比 0.60 と一致）</summary>
    public const double OpenBelow = 172;

    /// <summary>スタンプ目玉の判定。章の上端に目玉（上余り 28 に照準）/ 下端に染み（底へ沈む）/ 内側は静かな日付（0 番に出す）。</summary>
    public static int TodayPlace(double y, double top, double bottom) =>
        y < top ? -1 : y > bottom - 40 ? 1 : 0;

    /// <summary>
    /// Lays the model's trail out by chapter: each chapter row gets a header band (FirstGap of
    /// road over the band's 60, so the 68 the header row stands in), then one row per stop of
    /// that chapter's days; a chapter with no stops shown gets a BandGap-high gap after it. The
    /// whole trail is laid in one pass, so the road runs on unbroken from row to row.
    /// </summary>
    public JourneyLayout(JourneyModel model)
    {
        var entries = new List<TrailEntry>();
        var days = model.Chapters.Select(r => model.Nodes.Where(n => Chapters.Of(n.Day) == r.Chapter).ToList()).ToList();
        int stones = days.Sum(d => d.Count), seen = 0;
        for (var i = 0; i < model.Chapters.Count; i++)
        {
            entries.Add(TrailEntry.Band(FirstGap));
            foreach (var node in days[i])
            {
                entries.Add(TrailEntry.Stone(TrailKinds.Of(node.Stop), seen == 0, seen == stones - 1));
                seen++;
            }
            // The gap is a band of road BandGap high: Layout adds the band's 60 to the gap given.
            if (days[i].Count == 0 && i < model.Chapters.Count - 1) entries.Add(TrailEntry.Band(BandGap - TrailLayout.Band));
        }
        var geos = TrailLayout.Layout(entries);
        var sections = new List<ChapterSection>();
        var at = 0;
        for (var i = 0; i < model.Chapters.Count; i++)
        {
            var band = geos[at++];
            var rows = days[i].Select(node => new DayRow(node, geos[at++])).ToList();
            // The header takes the band's last HeaderHeight.
            var section = new ChapterSection(model.Chapters[i], band, band.Height - HeaderHeight, rows);
            if (days[i].Count == 0 && i < model.Chapters.Count - 1) { var gap = geos[at++]; section.GapAfter = new Gap(gap, gap.Height); }
            sections.Add(section);
        }
        Sections = sections;
    }

    /// <summary>章ごとの区画。</summary>
    public IReadOnlyList<ChapterSection> Sections { get; }

    /// <summary>停留所 1 行と、その行の置き方を 1 つに結んだ物。折れ線の端点はこの高さの中央に来る。</summary>
    public sealed record DayRow(Node Node, TrailRowGeo Geo);

    /// <summary>閉じた章と章の間の空き。照準線（目玉→中身）の通り道。</summary>
    public sealed record Gap(TrailRowGeo Geo, double Height);

    /// <summary>章ヘッダー行と、中の行。<see cref="BandGeo"/> は描画する帯の囲み（ヘッダーと停留所を合わせて包む）。<see cref="GapAfter"/> は閉じた章で作る、次の章までの空き。<see cref="HeaderFrom"/> は帯の中でヘッダーが占める末尾側の区間。</summary>
    public sealed record ChapterSection(
        ChapterRow Row, TrailRowGeo BandGeo, double HeaderFrom, IReadOnlyList<DayRow> Days)
    {
        /// <summary>
        /// GapAfter is the record's only settable member, so a section can be built first and given
        /// its gap afterwards; it stays null until one is assigned.
        /// </summary>
        public Gap? GapAfter { get; set; }
    }
}
