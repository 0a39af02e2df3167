/*
 * Tests that consensus statistics from three nodes, each with all its keys in one bucket, are
 * merged and drawn as an SVG flower. The shared helper builds the summaries, merges them and
 * writes the SVG into a memory stream. It then reads back every rect in the SVG namespace. The
 * second test draws under a culture whose decimal separator is a comma, to show the numbers are
 * still written with a point.
 */
using System.Globalization;
using System.Xml.Linq;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Statistics;
using Xunit;

namespace core.tests.BRIVOTEC;

public class ConsensusStatisticsTests
{
    [Fact]
    public void FlowerOfNodesWithAllKeysInOneSlotDrawsBarsAtNumbers()
    {
        var bars = DrawFlowerOfThreeNodes();
        Assert.Equal(3, bars.Length);
        // Every bar starts at x "0" and has the same width. The plain double.Parse works here
        // because the current culture is unchanged.
        Assert.All(bars, b => Assert.Equal(("0", 0.69 * 34), ((string)b.Attribute("x"), double.Parse((string)b.Attribute("width")))));
    }

    [Fact]
    public void FlowerDrawnUnderACommaDecimalCultureWritesInvariantNumbers()
    {
        var culture = CultureInfo.CurrentCulture;
        // In de-DE, 23.46 (0.69 * 34) would print as "23,46". An invariant parse would then read a
        // different number or fail.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        XElement[] bars;
        try
        {
            bars = DrawFlowerOfThreeNodes();
        }
        finally
        {
            // The culture is restored in finally so that a failing draw does not leave later tests
            // under de-DE.
            CultureInfo.CurrentCulture = culture;
        }

        Assert.Equal(3, bars.Length);
        Assert.All(bars, b => Assert.Equal(0.69 * 34, double.Parse((string)b.Attribute("width"), CultureInfo.InvariantCulture)));
    }

    static XElement[] DrawFlowerOfThreeNodes()
    {
        var summaries = Enumerable.Range(1, 3).Select(i => new StatisticsSummary
        {
            Address = Enumerable.Repeat((byte)i, 32).ToArray(),
            NetworkName = "node" + i,
            TotalNumberOfKeys = 2,
            IntervalQuotient = 1024,
            Buckets = new[] { new StatisticsBucket { Affinity = 0.5, NumberOfKeys = 2 } },
        });
        var svg = new MemoryStream();
        StatisticsConverter.ConvertConsensusStatisticsToFlower(svg, StatisticsConverter.MergeConsensusStatistics(summaries));

        // The stream is rewound, because XDocument.Load reads from the current position, which is
        // the end after writing.
        svg.Position = 0;
        return XDocument.Load(svg).Descendants("{http://www.w3.org/2000/svg}rect").ToArray();
    }
}
