/*
 * Tests the trail's layout in Core as TrailView builds it: one section per chapter row, every stop
 * in its own chapter's section in day order, and each section headed by a band the header row's
 * height.
 */
using CalneTo.Core.Journey;

namespace CalneTo.Tests.Core;

/// <summary>The journey trail's sections, through JourneyLayout as the app calls it.</summary>
public sealed class JourneyLayoutTests
{
    /// <summary>Day 5: the chapters shown each hold just their own days, and no stop is lost.</summary>
    [Fact]
    public void Trail_sections_hold_each_chapters_days_in_order()
    {
        var model = JourneyLogic.Model(new JourneyFacts(new DateTimeOffset(2025, 3, 10, 9, 0, 0, TimeSpan.Zero), 5, 5));

        var layout = new JourneyLayout(model);

        Assert.Equal(model.Chapters.Select(c => c.Chapter), layout.Sections.Select(s => s.Row.Chapter));
        Assert.Equal(model.Nodes, layout.Sections.SelectMany(s => s.Days).Select(d => d.Node));
        Assert.All(layout.Sections, s =>
        {
            Assert.Equal(JourneyLayout.HeaderHeight, s.BandGeo.Height);
            Assert.All(s.Days, d => Assert.Equal(s.Row.Chapter, Chapters.Of(d.Node.Day)));
        });
    }
}
