/*
 * Creates and edits the polygons of design regions: drawing rectangles and free polygons, moving,
 * resizing, rotating, duplicating and retagging them, plus point hit-testing. Creation throws
 * instead of returning an invalid shape. Rotation keeps the stored shape angle in step with the
 * geometry, normalized to the range 0 up to 360.
 */
using EndGrainDesigner.Geometry;

namespace EndGrainDesigner.Domain;

public sealed class RegionEditor
{
    public DesignRegion CreateRectangle(Point2D start, Point2D end, string speciesId, string label)
    {
        // Taking min and abs lets the drag run in any direction; a drag no wider than the linear
        // tolerance on either axis is rejected.
        var x = Math.Min(start.X, end.X);
        var y = Math.Min(start.Y, end.Y);
        var width = Math.Abs(end.X - start.X);
        var height = Math.Abs(end.Y - start.Y);
        if (width <= GeometryTolerance.Default.Linear || height <= GeometryTolerance.Default.Linear)
        {
            throw new InvalidOperationException("Rectangle must have positive width and height.");
        }

        return new DesignRegion
        {
            SpeciesId = speciesId,
            Label = label,
            Polygon = Polygon2D.Rectangle(x, y, width, height)
        };
    }

    public DesignRegion CreatePolygon(IReadOnlyList<Point2D> points, string speciesId, string label)
    {
        var polygon = new Polygon2D(points.ToArray());
        var errors = polygon.Validate(GeometryTolerance.Default).ToList();
        // The crossing check adds to the validation messages, so the exception reports every
        // problem at once, joined by spaces.
        if (HasSelfIntersection(polygon))
        {
            errors.Add("Polygon edges intersect each other.");
        }
        if (errors.Count > 0)
        {
            throw new InvalidOperationException(string.Join(" ", errors));
        }

        return new DesignRegion
        {
            SpeciesId = speciesId,
            Label = label,
            Polygon = polygon
        };
    }

    public void Move(IEnumerable<DesignRegion> regions, double dx, double dy)
    {
        foreach (var region in regions)
        {
            region.Polygon = region.Polygon.Translate(dx, dy);
        }
    }

    public void ResizeToBounds(DesignRegion region, double x, double y, double width, double height)
    {
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Region dimensions must be positive.");
        }
        var old = region.Polygon.Bounds();
        // Each point keeps its relative position inside the old bounds; example: old X from 2 to
        // 6, new x 0 and width 8 give sx = 2, so X = 4 maps to 0 + (4 - 2) * 2 = 4.
        var sx = width / old.Width;
        var sy = height / old.Height;
        region.Polygon = new Polygon2D(region.Polygon.Points
            .Select(p => new Point2D(x + ((p.X - old.X) * sx), y + ((p.Y - old.Y) * sy)))
            .ToArray());
    }

    public void Rotate(DesignRegion region, double degrees)
    {
        // Rotates about the centroid so the shape turns in place, and the stored angle accumulates
        // the same delta.
        region.Polygon = region.Polygon.Transform(Transform2D.Rotation(degrees, region.Polygon.Centroid()));
        region.ShapeRotationDegrees = NormalizeDegrees(region.ShapeRotationDegrees + degrees);
    }

    public void SetRotation(DesignRegion region, double rotationDegrees)
    {
        var absolute = NormalizeDegrees(rotationDegrees);
        // Rotates by the difference from the stored angle; example: stored 350 and target 10
        // rotate by -340, the same turn as +20.
        Rotate(region, absolute - region.ShapeRotationDegrees);
        region.ShapeRotationDegrees = absolute;
    }

    public void AssignSpecies(IEnumerable<DesignRegion> regions, string speciesId)
    {
        foreach (var region in regions)
        {
            region.SpeciesId = speciesId;
        }
    }

    /// <summary>
    /// The copy is shifted by the offset on both axes and its label gains a copy suffix, or becomes
    /// Copy when the source has none.
    /// </summary>
    public DesignRegion Duplicate(DesignRegion region, double offset = 0.25) => new()
    {
        SpeciesId = region.SpeciesId,
        Label = string.IsNullOrWhiteSpace(region.Label) ? "Copy" : region.Label + " copy",
        Polygon = region.Polygon.Translate(offset, offset),
        ShapeRotationDegrees = region.ShapeRotationDegrees,
        GrainAngleDegrees = region.GrainAngleDegrees,
        Notes = region.Notes
    };

    public static double NormalizeDegrees(double degrees)
    {
        // The remainder keeps the sign, so -30 stays -30 and is lifted to 330, while 720 becomes
        // 0.
        var normalized = degrees % 360;
        return normalized < 0 ? normalized + 360 : normalized;
    }

    /// <summary>
    /// Even-odd ray casting: each edge that straddles the point's Y and crosses to its right flips
    /// the result.
    /// </summary>
    public static bool ContainsPoint(DesignRegion region, Point2D point)
    {
        var inside = false;
        var points = region.Polygon.Points;
        for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
        {
            var pi = points[i];
            var pj = points[j];
            if ((pi.Y > point.Y) != (pj.Y > point.Y) &&
                point.X < ((pj.X - pi.X) * (point.Y - pi.Y) / ((pj.Y - pi.Y) == 0 ? double.Epsilon : pj.Y - pi.Y)) + pi.X)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    private static bool HasSelfIntersection(Polygon2D polygon)
    {
        var points = polygon.Points;
        for (var i = 0; i < points.Count; i++)
        {
            var a1 = points[i];
            var a2 = points[(i + 1) % points.Count];
            for (var j = i + 1; j < points.Count; j++)
            {
                // Adjacent edges share a vertex, and the first and last edges are adjacent too, so
                // these pairs are skipped.
                if (Math.Abs(i - j) <= 1)
                {
                    continue;
                }
                if (i == 0 && j == points.Count - 1)
                {
                    continue;
                }
                var b1 = points[j];
                var b2 = points[(j + 1) % points.Count];
                if (SegmentsIntersect(a1, a2, b1, b2))
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static bool SegmentsIntersect(Point2D p1, Point2D q1, Point2D p2, Point2D q2)
    {
        static double Orientation(Point2D p, Point2D r, Point2D s) => (r.Y - p.Y) * (s.X - r.X) - (r.X - p.X) * (s.Y - r.Y);
        var o1 = Orientation(p1, q1, p2);
        var o2 = Orientation(p1, q1, q2);
        var o3 = Orientation(p2, q2, p1);
        var o4 = Orientation(p2, q2, q1);
        // Only proper crossings count: a zero orientation from touching or collinear points makes
        // a product zero and returns false.
        return o1 * o2 < 0 && o3 * o4 < 0;
    }
}
