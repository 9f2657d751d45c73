/*
 * Edits the board outline and keeps the target design's regions in step with it. The board
 * rectangle starts at the origin and spans the finished width and length, and the deletion and
 * clipping methods measure regions against it. After a resize, callers can rescale the layout into
 * the new outline, delete regions whose bounds no longer overlap the board, or clip the rest to
 * it.
 */
using EndGrainDesigner.Geometry;

namespace EndGrainDesigner.Domain;

public sealed class BoardEditor
{
    public Rect2D GetBoardBounds(BoardSettings board) => new(0, 0, board.FinishedWidth, board.FinishedLength);

    /// <summary>
    /// Rejects zero or negative sizes before touching the board, so a failed call leaves both
    /// dimensions unchanged.
    /// </summary>
    public void ResizeBoard(BoardSettings board, double width, double length)
    {
        if (width <= 0 || length <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Board dimensions must be positive.");
        }

        board.FinishedWidth = width;
        board.FinishedLength = length;
    }

    public void ScaleRegionsToBoard(EndGrainProject project, double oldWidth, double oldLength)
    {
        if (oldWidth <= 0 || oldLength <= 0)
        {
            return;
        }

        // Uniform scale the existing target layout into the new outer boundary. This preserves relative arrangement instead of stretching regions independently.
        var bounds = BoundsOf(project.TargetDesign);
        if (!bounds.HasValue)
        {
            return;
        }

        // The smaller ratio keeps the aspect ratio and makes the layout fit on both axes; example:
        // layout bounds 10 by 20 on a 20 by 20 board give min(2, 1) = 1.
        var scale = Math.Min(project.Board.FinishedWidth / bounds.Value.Width, project.Board.FinishedLength / bounds.Value.Height);
        var scaledWidth = bounds.Value.Width * scale;
        var scaledHeight = bounds.Value.Height * scale;
        // Centers the scaled layout and cancels its scaled origin; continuing the example, dx =
        // (20 - 10) / 2 - 0 = 5 and dy = 0, so the layout sits 5 units in from each side.
        var dx = (project.Board.FinishedWidth - scaledWidth) / 2 - (bounds.Value.X * scale);
        var dy = (project.Board.FinishedLength - scaledHeight) / 2 - (bounds.Value.Y * scale);
        foreach (var region in project.TargetDesign)
        {
            region.Polygon = new Polygon2D(region.Polygon.Points
                .Select(p => new Point2D((p.X * scale) + dx, (p.Y * scale) + dy))
                .ToArray());
        }
    }

    public int DeleteFullyOutsideBoard(EndGrainProject project)
    {
        var board = GetBoardBounds(project.Board);
        // Overlap is strict after shrinking by the linear tolerance, so a region that only touches
        // the board edge counts as outside and is removed; the return value is the number removed.
        return project.TargetDesign.RemoveAll(r => !BoundsOverlap(r.Polygon.Bounds(), board, GeometryTolerance.Default));
    }

    public int ClipRegionsToBoard(EndGrainProject project)
    {
        var board = GetBoardBounds(project.Board);
        var changed = 0;
        // Iterates over a copy because regions are removed from the list inside the loop.
        foreach (var region in project.TargetDesign.ToList())
        {
            var clipped = ClipPolygonToRect(region.Polygon, board);
            // Clipping can leave fewer than three points or a sliver of near-zero area; such
            // regions are deleted and counted as a change.
            if (clipped.Points.Count < 3 || clipped.Area() <= GeometryTolerance.Default.Area)
            {
                project.TargetDesign.Remove(region);
                changed++;
                continue;
            }
            // Canonical keys are compared so a region already within the board is left as it is
            // and not counted.
            if (clipped.CanonicalKey(GeometryTolerance.Default) != region.Polygon.CanonicalKey(GeometryTolerance.Default))
            {
                region.Polygon = clipped;
                changed++;
            }
        }
        return changed;
    }

    /// <summary>
    /// Containment is inclusive and lets the item reach up to one linear tolerance past each board
    /// edge.
    /// </summary>
    public bool IsInside(Rect2D item, Rect2D board, GeometryTolerance tolerance) =>
        item.X >= board.X - tolerance.Linear &&
        item.Y >= board.Y - tolerance.Linear &&
        item.Right <= board.Right + tolerance.Linear &&
        item.Bottom <= board.Bottom + tolerance.Linear;

    public static bool BoundsOverlap(Rect2D a, Rect2D b, GeometryTolerance tolerance) =>
        a.X < b.Right - tolerance.Linear &&
        a.Right > b.X + tolerance.Linear &&
        a.Y < b.Bottom - tolerance.Linear &&
        a.Bottom > b.Y + tolerance.Linear;

    /// <summary>
    /// Returns the union of all region bounding boxes, or null for an empty list so scaling is
    /// skipped.
    /// </summary>
    private static Rect2D? BoundsOf(IReadOnlyList<DesignRegion> regions)
    {
        if (regions.Count == 0)
        {
            return null;
        }

        var boxes = regions.Select(r => r.Polygon.Bounds()).ToArray();
        var minX = boxes.Min(b => b.X);
        var minY = boxes.Min(b => b.Y);
        var maxX = boxes.Max(b => b.Right);
        var maxY = boxes.Max(b => b.Bottom);
        return new Rect2D(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Clips against the left, right, top and bottom edges in turn, each pass feeding the next.
    /// </summary>
    private static Polygon2D ClipPolygonToRect(Polygon2D polygon, Rect2D rect)
    {
        var pts = polygon.Points.ToList();
        pts = Clip(pts, p => p.X >= rect.X, (a, b) => IntersectVertical(a, b, rect.X));
        pts = Clip(pts, p => p.X <= rect.Right, (a, b) => IntersectVertical(a, b, rect.Right));
        pts = Clip(pts, p => p.Y >= rect.Y, (a, b) => IntersectHorizontal(a, b, rect.Y));
        pts = Clip(pts, p => p.Y <= rect.Bottom, (a, b) => IntersectHorizontal(a, b, rect.Bottom));
        return new Polygon2D(pts);
    }

    /// <summary>
    /// One Sutherland–Hodgman pass: each edge from the previous point to the current one adds its
    /// crossing point when it enters or leaves the inside half-plane, and adds the current point
    /// when it is inside; starting from the last point closes the polygon.
    /// </summary>
    private static List<Point2D> Clip(List<Point2D> input, Func<Point2D, bool> inside, Func<Point2D, Point2D, Point2D> intersect)
    {
        var output = new List<Point2D>();
        if (input.Count == 0)
        {
            return output;
        }
        var prev = input[^1];
        foreach (var current in input)
        {
            var currentInside = inside(current);
            var previousInside = inside(prev);
            if (currentInside)
            {
                if (!previousInside)
                {
                    output.Add(intersect(prev, current));
                }
                output.Add(current);
            }
            else if (previousInside)
            {
                output.Add(intersect(prev, current));
            }
            prev = current;
        }
        return output;
    }

    private static Point2D IntersectVertical(Point2D a, Point2D b, double x)
    {
        // A zero-width edge gets t = 0, so the first endpoint's Y is used instead of dividing by
        // zero.
        var t = Math.Abs(b.X - a.X) < double.Epsilon ? 0 : (x - a.X) / (b.X - a.X);
        return new Point2D(x, a.Y + t * (b.Y - a.Y));
    }

    private static Point2D IntersectHorizontal(Point2D a, Point2D b, double y)
    {
        var t = Math.Abs(b.Y - a.Y) < double.Epsilon ? 0 : (y - a.Y) / (b.Y - a.Y);
        return new Point2D(a.X + t * (b.X - a.X), y);
    }
}
