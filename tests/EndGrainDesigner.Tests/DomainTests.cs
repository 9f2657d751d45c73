/*
 * Exercises the geometry and editing services: canonical polygon keys, region drawing, rotating
 * and resizing, handle hit tests, topology classification, design validation, board resizing and
 * clipping, and species removal and assignment. Boards and cells come from helpers imported from
 * SolverTests, and most expectations are exact rectangles that can be checked by hand.
 */
using EndGrainDesigner.Domain;
using EndGrainDesigner.Geometry;
using EndGrainDesigner.Persistence;
using static EndGrainDesigner.Tests.SolverTests;

namespace EndGrainDesigner.Tests;

public class DomainTests
{
    [Fact]
    public void CanonicalKeyIgnoresStartVertexAndWindingButNotPosition()
    {
        var square = Polygon2D.Rectangle(0, 0, 2, 2);
        // The same square's corners, listed in reverse from another start: the square's shoelace
        // area is +4 and this one's is -4. So the keys match while IsClockwise differs.
        var reordered = new Polygon2D([new(2, 2), new(2, 0), new(0, 0), new(0, 2)]);

        Assert.Equal(square.CanonicalKey(), reordered.CanonicalKey());
        // A shift of 0.01 is ten steps of the default 0.001 tolerance, so the rounded coordinates,
        // and the key, change.
        Assert.NotEqual(square.CanonicalKey(), square.Translate(0.01, 0).CanonicalKey());
        Assert.NotEqual(square.IsClockwise(), reordered.IsClockwise());
    }

    [Fact]
    public void RegionEditorDrawsNormalisedShapesAndRejectsBadOnes()
    {
        var editor = new RegionEditor();

        // Corners may come in either order: (3,4) and (1,1) give x 1..3 and y 1..4, so the bounds
        // are (1,1,2,3).
        var rectangle = editor.CreateRectangle(new Point2D(3, 4), new Point2D(1, 1), "maple", "Region 1");

        Assert.Equal(new Rect2D(1, 1, 2, 3), rectangle.Polygon.Bounds());
        Assert.Throws<InvalidOperationException>(() => editor.CreateRectangle(new Point2D(1, 1), new Point2D(1, 5), "maple", "flat"));
        // The edges (0,0)-(2,2) and (2,0)-(0,2) cross at (1,1).
        var bowTie = Assert.Throws<InvalidOperationException>(() => editor.CreatePolygon([new(0, 0), new(2, 2), new(2, 0), new(0, 2)], "maple", "bow tie"));
        Assert.Contains("Polygon edges intersect each other.", bowTie.Message);

        // The repeated last point, as a double click gives, is dropped by Polygon2D's constructor,
        // leaving a triangle.
        var doubleClicked = editor.CreatePolygon([new(0, 0), new(4, 0), new(0, 4), new(0, 4)], "maple", "t");
        Assert.Equal(3, doubleClicked.Polygon.Points.Count);
        Assert.Equal(new Polygon2D([new(0, 0), new(4, 0), new(0, 4)]).CanonicalKey(), doubleClicked.Polygon.CanonicalKey());
    }

    [Fact]
    public void RegionEditorRotatesAboutTheCentroidAndResizesToBounds()
    {
        var editor = new RegionEditor();
        var region = Cell("maple", 0, 0, 4, 2);

        editor.SetRotation(region, 90);

        Assert.Equal(90, region.ShapeRotationDegrees, 9);
        var turned = region.Polygon.Bounds();
        // The expected bounds are those of a 4 by 2 shape about (2,1) turned a quarter: 2 wide and
        // 4 tall, still centred there, so x runs 1..3 and y runs -1..3.
        Assert.Equal((1.0, -1.0, 2.0, 4.0), (Math.Round(turned.X, 9), Math.Round(turned.Y, 9), Math.Round(turned.Width, 9), Math.Round(turned.Height, 9)));

        editor.SetRotation(region, -270);
        // -270 and 90 are the same turn, and the stored angle comes out as 90.
        Assert.Equal(90, region.ShapeRotationDegrees, 9);

        editor.ResizeToBounds(region, 5, 5, 1, 1);
        Assert.Equal(Polygon2D.Rectangle(5, 5, 1, 1).CanonicalKey(), region.Polygon.CanonicalKey());
    }

    [Fact]
    public void HandleHitTestFindsHandlesAndKeepsAspectOnCorners()
    {
        var service = new HandleHitTestService();
        var bounds = new Rect2D(0, 0, 4, 2);
        // Maps model units to screen pixels at 100 per unit, so the bounds span (0,0) to (400,200)
        // on screen.
        Point2D Screen(Point2D p) => new(p.X * 100, p.Y * 100);

        // (405,205) lies 5 pixels past the bottom-right corner, (200,-40) lies 40 pixels above the
        // top centre, and (200,100) is the middle of the shape.
        Assert.Equal(EditorHandleKind.BottomRight, service.HitTest(bounds, new Point2D(405, 205), Screen));
        Assert.Equal(EditorHandleKind.Rotation, service.HitTest(bounds, new Point2D(200, -40), Screen));
        Assert.Equal(EditorHandleKind.None, service.HitTest(bounds, new Point2D(200, 100), Screen));

        // The corner drag to (10,3) keeps the 2:1 aspect, so the height of 3 gives a width of 6;
        // the right edge handle changes only the width, so the aspect flag has no effect there.
        Assert.Equal(new Rect2D(0, 0, 6, 3), service.ResizeBounds(bounds, EditorHandleKind.BottomRight, new Point2D(10, 3), preserveAspect: true));
        Assert.Equal(new Rect2D(0, 0, 10, 2), service.ResizeBounds(bounds, EditorHandleKind.Right, new Point2D(10, 3), preserveAspect: true));
    }

    [Fact]
    public void TopologyTellsSharedEdgesVerticesOverlapsAndDuplicates()
    {
        var topology = new PolygonTopologyService();
        var tolerance = GeometryTolerance.Default;
        var a = Polygon2D.Rectangle(0, 0, 1, 1);

        // a is the unit square. The second square shares the edge x = 1, the third meets a only at
        // (1,1), and the one at (3,3) is apart.
        Assert.Equal(RegionTopologyKind.SharingBoundaryEdge, topology.Classify(a, Polygon2D.Rectangle(1, 0, 1, 1), tolerance).Kind);
        Assert.Equal(RegionTopologyKind.TouchingAtVertex, topology.Classify(a, Polygon2D.Rectangle(1, 1, 1, 1), tolerance).Kind);
        Assert.Equal(RegionTopologyKind.Disjoint, topology.Classify(a, Polygon2D.Rectangle(3, 3, 1, 1), tolerance).Kind);
        Assert.Equal(RegionTopologyKind.DuplicateGeometry, topology.Classify(a, Polygon2D.Rectangle(0, 0, 1, 1), tolerance).Kind);
        Assert.Equal(RegionTopologyKind.Containment, topology.Classify(Polygon2D.Rectangle(0, 0, 4, 4), a, tolerance).Kind);
        var overlap = topology.Classify(a, Polygon2D.Rectangle(0.5, 0, 1, 1), tolerance);
        Assert.Equal(RegionTopologyKind.InteriorOverlap, overlap.Kind);
        // The squares overlap over x 0.5..1 and y 0..1, which is 0.5 square units.
        Assert.Equal(0.5, overlap.IntersectionArea, 9);
    }

    [Fact]
    public void ValidatorReportsOutsideUnknownSpeciesOverlapAndGaps()
    {
        // On a 4 by 4 board, maple and ebony overlap in the 1 by 1 square at (1,1). Walnut reaches
        // 4.5, past the board edge. The cells cover well under the board's 16 square units.
        var project = Board(4, 4, Cell("maple", 0, 0, 2, 2), Cell("ebony", 1, 1, 2, 2), Cell("walnut", 3.5, 3.5, 1, 1));

        var messages = new TargetDesignValidator().Validate(project).Select(i => i.Message).ToList();

        Assert.Contains(messages, m => m.Contains("species 'ebony' is not in the active library"));
        Assert.Contains(messages, m => m.Contains("region is outside the board boundary"));
        Assert.Contains(messages, m => m.Contains("overlaps") && m.Contains("by 1 square units"));
        Assert.Contains(messages, m => m.Contains("gaps or overfill may exist"));
        Assert.Empty(new TargetDesignValidator().Validate(SampleProjectFactory.Checkerboard(4, 4, 2)));
    }

    [Fact]
    public void BoardEditorScalesDeletesAndClipsRegions()
    {
        var editor = new BoardEditor();
        var project = Board(10, 5, Cell("maple", 0, 0, 10, 5));

        editor.ResizeBoard(project.Board, 20, 20);
        editor.ScaleRegionsToBoard(project, 10, 5);
        // The expected bounds show a uniform scale of 2, the smaller of 20/10 and 20/5. The 10
        // spare units of height are split equally above and below, giving y = 5.
        Assert.Equal(new Rect2D(0, 5, 20, 10), project.TargetDesign[0].Polygon.Bounds());
        Assert.Throws<ArgumentOutOfRangeException>(() => editor.ResizeBoard(project.Board, 0, 5));

        project = Board(4, 4, Cell("maple", 3, 3, 2, 2), Cell("walnut", 4, 0, 1, 1), Cell("cherry", 0, 0, 1, 1));
        // Walnut, at x 4..5, touches the board only along its edge and is deleted. Maple at 3..5
        // is then trimmed to (3,3,1,1) and moves to index 0.
        Assert.Equal(1, editor.DeleteFullyOutsideBoard(project));
        Assert.Equal(1, editor.ClipRegionsToBoard(project));
        Assert.Equal(new Rect2D(3, 3, 1, 1), project.TargetDesign[0].Polygon.Bounds());
    }

    [Fact]
    public void SpeciesCanBeRemovedOnlyWhenUnusedAndAssignedOnlyFromTheLibrary()
    {
        var service = new SpeciesAssignmentService();
        var project = SampleProjectFactory.Checkerboard(2, 2, 2);

        // Removal is refused while the species is in use, even with the id written in other letter
        // case. The removed cherry can then no longer be assigned.
        Assert.Throws<InvalidOperationException>(() => service.RemoveOrThrow(project, "Walnut"));
        service.RemoveOrThrow(project, "cherry");
        Assert.DoesNotContain(project.SpeciesLibrary, s => s.Id == "cherry");

        Assert.Throws<InvalidOperationException>(() => service.Assign(project, [project.TargetDesign[0].Id], "cherry"));
        service.Assign(project, [project.TargetDesign[0].Id], "red-oak");
        Assert.Equal("red-oak", project.TargetDesign[0].SpeciesId);
    }
}
