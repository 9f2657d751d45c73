/*
 * Checks the repeat-block service from both ends: finding a repeating block in a finished
 * checkerboard, and building a flattened layout from a master block with gaps, staggered rows and
 * a mirror rule. Every generated layout goes through one shared assertion helper. That helper
 * repeats the library side of the preview checks: region count, no overlaps, each region inside
 * its own block cell, and overall extent. The last test covers rule and stagger combinations that
 * generation must refuse, and a board whose detection finds no repeat. Region and board builders
 * come from SolverTests through the static import.
 */
using EndGrainDesigner.Domain;
using EndGrainDesigner.Geometry;
using EndGrainDesigner.Persistence;
using static EndGrainDesigner.Tests.SolverTests;

namespace EndGrainDesigner.Tests;

public class RepeatBlockTests
{
    /// <summary>
    /// The library part of MainWindowViewModel.ValidatePreview: no overlap, each region inside its
    /// repeat cell, and the layout spanning OverallWidth x OverallHeight from the origin.
    /// </summary>
    private static void AssertPassesPreviewRules(IReadOnlyList<DesignRegion> generated, RepeatBlockDesign design)
    {
        var tolerance = GeometryTolerance.Default;
        var topology = new PolygonTopologyService();
        // Each master region must appear once per block, so the expected count is the number of
        // master regions times both repeat counts.
        Assert.Equal(design.MasterRegions.Count * design.RepeatCountX * design.RepeatCountY, generated.Count);
        // Every pair is classified once, so the cost grows with the square of the region count.
        // Only interior overlap and duplicate geometry fail, which lets neighbours share edges.
        for (var i = 0; i < generated.Count; i++)
            for (var j = i + 1; j < generated.Count; j++)
                Assert.DoesNotContain(topology.Classify(generated[i].Polygon, generated[j].Polygon, tolerance).Kind, new[] { RegionTopologyKind.InteriorOverlap, RegionTopologyKind.DuplicateGeometry });
        foreach (var region in generated)
        {
            // With staggered rows, only odd rows shift right by the effective offset. Even rows,
            // and layouts without row stagger, use no offset.
            var offsetX = design.StaggerLayout == RepeatStaggerLayout.StaggerRows && region.Ancestry!.BlockRow % 2 == 1 ? design.EffectiveStaggerOffset : 0;
            // A cell's origin steps by block size plus gap. For example, with a block width of 2
            // and a gap of 0.5, column 2 of an odd row starts at 2 * 2.5 + offset = 5 + offset.
            var cell = new Rect2D(region.Ancestry!.BlockColumn * (design.MasterBlockWidth + design.GapBetweenBlocks) + offsetX, region.Ancestry.BlockRow * (design.MasterBlockHeight + design.GapBetweenBlocks), design.MasterBlockWidth, design.MasterBlockHeight);
            Assert.True(new BoardEditor().IsInside(region.Polygon.Bounds(), cell, tolerance), region.Label + " leaves its cell");
        }
        // The extent comes from every point of every region. It must start at the origin and match
        // OverallWidth and OverallHeight to 6 decimal places.
        var bounds = new Polygon2D(generated.SelectMany(r => r.Polygon.Points).ToList()).Bounds();
        Assert.Equal(0, bounds.X, 6);
        Assert.Equal(0, bounds.Y, 6);
        Assert.Equal(design.OverallWidth, bounds.Width, 6);
        Assert.Equal(design.OverallHeight, bounds.Height, 6);
    }

    [Fact]
    public void DetectedCheckerboardBlockHoldsOneCellAndRepeatsCleanly()
    {
        var service = new RepeatBlockService();

        // Detection returns null when it finds no repeat, as the last test shows, so the result is
        // force-unwrapped here.
        var design = service.DetectSimpleRepeat(SampleProjectFactory.Checkerboard(4, 4, 2))!;

        var master = Assert.Single(design.MasterRegions);
        Assert.Equal("R1C1", master.Label);
        // The detected master is a single 1 by 1 cell, repeated 4 times each way.
        Assert.Equal((4, 4, 1.0, 1.0), (design.RepeatCountX, design.RepeatCountY, design.MasterBlockWidth, design.MasterBlockHeight));
        AssertPassesPreviewRules(service.GenerateFlattenedRegions(design), design);
    }

    [Fact]
    public void StaggeredRowsWithGapStayInTheirCellsAndWidenTheLayout()
    {
        var service = new RepeatBlockService();
        // Two 1 by 2 cells sit side by side away from the origin. The out rectangle gives the
        // block size used below, and the preview check still expects the generated layout to start
        // at the origin.
        var master = service.CreateMasterRegions([Cell("maple", 5, 5, 1, 2), Cell("walnut", 6, 5, 1, 2)], out var source);
        var design = new RepeatBlockDesign { MasterRegions = master.ToList(), MasterBlockWidth = source.Width, MasterBlockHeight = source.Height, RepeatCountX = 3, RepeatCountY = 2, GapBetweenBlocks = 0.5, StaggerLayout = RepeatStaggerLayout.StaggerRows, Rule = RepeatRule.MirrorEveryOtherRowHorizontal };

        var generated = service.GenerateFlattenedRegions(design);

        // Three blocks 2 wide plus two 0.5 gaps give 7. The extra 1 is the width the staggered odd
        // row adds past the last column.
        Assert.Equal(3 * 2 + 2 * 0.5 + 1, design.OverallWidth, 9);
        AssertPassesPreviewRules(generated, design);
        // Mirrored odd rows put walnut first.
        Assert.Equal("walnut", generated.Where(r => r.Ancestry!.BlockRow == 1).OrderBy(r => r.Polygon.Bounds().X).First().SpeciesId);
    }

    [Fact]
    public void RepeatRulesRejectWhatTheyCannotBuild()
    {
        var service = new RepeatBlockService();
        // The master block is 2 by 1, not square, and with the clockwise 90-degree checkerboard
        // rule generation must throw.
        var design = new RepeatBlockDesign { MasterRegions = [Cell("maple", 0, 0, 2, 1)], MasterBlockWidth = 2, MasterBlockHeight = 1, RepeatCountX = 2, RepeatCountY = 2, Rule = RepeatRule.Checkerboard90Clockwise };

        Assert.Throws<InvalidOperationException>(() => service.GenerateFlattenedRegions(design));
        // The same design is reused: the rule is cleared and a custom stagger of 2 is set, which
        // equals the whole block width. Generation must still throw.
        design.Rule = RepeatRule.None;
        design.StaggerLayout = RepeatStaggerLayout.StaggerRows;
        design.StaggerAmountMode = RepeatStaggerAmountMode.Custom;
        design.CustomStaggerOffset = 2;
        Assert.Throws<InvalidOperationException>(() => service.GenerateFlattenedRegions(design));
        // A board filled by one 3 by 3 region yields no simple repeat.
        Assert.Null(service.DetectSimpleRepeat(Board(3, 3, Cell("maple", 0, 0, 3, 3))));
    }
}
