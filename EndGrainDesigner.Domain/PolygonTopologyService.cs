/*
 * Works out how two polygons relate (duplicate, containment, interior overlap, shared edge,
 * touching vertex or disjoint) and estimates intersection, union and uncovered board areas.
 * Classify runs its tests from strongest to weakest: equal canonical keys, then a clipped
 * intersection area above the area tolerance, then overlapping collinear edges, then vertex
 * contact. Intersection area comes from Sutherland-Hodgman clipping of the first polygon by the
 * second, which treats the clipper as convex. UnionArea subtracts only pairwise overlaps from the
 * summed areas, with no term for regions shared by three or more polygons.
 */
using EndGrainDesigner.Geometry;

namespace EndGrainDesigner.Domain;

public sealed class PolygonTopologyService
{
    public RegionTopology Classify(Polygon2D a, Polygon2D b, GeometryTolerance tolerance)
    {
        // Runs first so that identical polygons are reported as duplicates rather than
        // containment; the reported area is a's own.
        if (a.CanonicalKey(tolerance) == b.CanonicalKey(tolerance))
            return new RegionTopology(RegionTopologyKind.DuplicateGeometry, a.Area());

        var areaOfIntersection = IntersectionArea(a, b);
        if (areaOfIntersection > tolerance.Area)
        {
            // Tried in both directions. A polygon counts as contained when every one of its
            // vertices is inside the other or within the linear tolerance of its boundary.
            if (ContainsPolygon(a, b, tolerance) || ContainsPolygon(b, a, tolerance))
                return new RegionTopology(RegionTopologyKind.Containment, areaOfIntersection);

            return new RegionTopology(RegionTopologyKind.InteriorOverlap, areaOfIntersection);
        }

        // Only reached when the overlap area is at or below the area tolerance, so edge and vertex
        // contact report zero area.
        if (SharesBoundaryEdge(a, b, tolerance))
            return new RegionTopology(RegionTopologyKind.SharingBoundaryEdge, 0);

        if (TouchesAtVertex(a, b, tolerance))
            return new RegionTopology(RegionTopologyKind.TouchingAtVertex, 0);

        return new RegionTopology(RegionTopologyKind.Disjoint, 0);
    }

    public double IntersectionArea(Polygon2D a, Polygon2D b)
    {
        // Exact-ish convex approximation: Sutherland-Hodgman clipping.
        var subject = a.Points.ToList();
        // The result follows b's vertex order, because ClipConvex reads the clipper's orientation.
        var clipped = ClipConvex(subject, b.Points);
        // Fewer than three points means the clipped result is empty or degenerate.
        return clipped.Count < 3 ? 0 : new Polygon2D(clipped).Area();
    }

    public double UnionArea(IReadOnlyList<Polygon2D> polygons, GeometryTolerance tolerance)
    {
        var total = polygons.Sum(p => p.Area());
        for (int i = 0; i < polygons.Count; i++)
        {
            for (int j = i + 1; j < polygons.Count; j++)
            {
                var overlap = IntersectionArea(polygons[i], polygons[j]);
                // Overlaps at or below the area tolerance are not subtracted.
                if (overlap > tolerance.Area)
                    total -= overlap;
            }
        }
        return total;
    }

    public double GapArea(Rect2D board, IReadOnlyList<Polygon2D> polygons, GeometryTolerance tolerance)
    {
        var unionArea = UnionArea(polygons, tolerance);
        // Clamped so that a union larger than the board reports no gap instead of a negative
        // value.
        return Math.Max(0, board.Area - unionArea);
    }

    private static bool ContainsPolygon(Polygon2D outer, Polygon2D inner, GeometryTolerance tolerance)
    {
        return inner.Points.All(p => ContainsPointOrBoundary(outer, p, tolerance));
    }

    private static bool ContainsPointOrBoundary(Polygon2D polygon, Point2D point, GeometryTolerance tolerance)
    {
        // The boundary test comes first, so points within the linear tolerance of an edge count as
        // contained.
        return IsOnBoundary(polygon, point, tolerance) || RegionEditor.ContainsPoint(new DesignRegion { Polygon = polygon }, point);
    }

    private static bool SharesBoundaryEdge(Polygon2D a, Polygon2D b, GeometryTolerance tolerance)
    {
        foreach (var e1 in Edges(a))
        foreach (var e2 in Edges(b))
        {
            // Both endpoints of e2 must lie on the line through e1 before the edges' extents are
            // compared.
            if (!Collinear(e1.A, e1.B, e2.A, tolerance) || !Collinear(e1.A, e1.B, e2.B, tolerance))
                continue;

            var overlap = OverlappingSegmentLength(e1.A, e1.B, e2.A, e2.B);
            if (overlap > tolerance.Linear)
                return true;
        }
        return false;
    }

    private static bool TouchesAtVertex(Polygon2D a, Polygon2D b, GeometryTolerance tolerance)
    {
        return a.Points.Any(pa => b.Points.Any(pb => pa.DistanceTo(pb) <= tolerance.Linear))
            || a.Points.Any(p => IsOnBoundary(b, p, tolerance))
            || b.Points.Any(p => IsOnBoundary(a, p, tolerance));
    }

    private static bool IsOnBoundary(Polygon2D polygon, Point2D p, GeometryTolerance tolerance)
    {
        return Edges(polygon).Any(edge => DistancePointToSegment(p, edge.A, edge.B) <= tolerance.Linear);
    }

    private static IEnumerable<(Point2D A, Point2D B)> Edges(Polygon2D polygon)
    {
        // The modulo joins the last vertex back to the first, so the closing edge is included.
        for (int i = 0; i < polygon.Points.Count; i++)
            yield return (polygon.Points[i], polygon.Points[(i + 1) % polygon.Points.Count]);
    }

    private static List<Point2D> ClipConvex(List<Point2D> subject, IReadOnlyList<Point2D> clipper)
    {
        var output = subject;
        // The clipper's orientation decides which side of each clip edge counts as inside.
        bool clockwise = new Polygon2D(clipper).IsClockwise();

        for (int i = 0; i < clipper.Count; i++)
        {
            var clipA = clipper[i];
            var clipB = clipper[(i + 1) % clipper.Count];
            var input = output;
            output = new List<Point2D>();
            // Once the clipped polygon is empty, the remaining clip edges cannot restore it.
            if (input.Count == 0) break;

            // s starts at the last vertex, so the closing edge from last to first is also tested.
            var s = input[^1];
            foreach (var e in input)
            {
                bool eInside = Inside(e, clipA, clipB, clockwise);
                bool sInside = Inside(s, clipA, clipB, clockwise);

                if (eInside)
                {
                    if (!sInside) output.Add(LineIntersection(s, e, clipA, clipB));
                    output.Add(e);
                }
                else if (sInside)
                {
                    output.Add(LineIntersection(s, e, clipA, clipB));
                }

                s = e;
            }
        }

        return output;
    }

    private static bool Inside(Point2D p, Point2D a, Point2D b, bool clockwise)
    {
        var c = Cross(a, b, p);
        // Clockwise clippers keep points on the right of each edge, and counter-clockwise clippers
        // keep points on the left. For example, edge (0,0)→(1,0) with p=(0.5,1) gives a cross
        // product of 1, so p is inside for a counter-clockwise clipper. The 1e-9 slack keeps
        // points lying on the edge.
        return clockwise ? c <= 1e-9 : c >= -1e-9;
    }

    private static Point2D LineIntersection(Point2D p1, Point2D p2, Point2D p3, Point2D p4)
    {
        var a1 = p2.Y - p1.Y;
        var b1 = p1.X - p2.X;
        var c1 = a1 * p1.X + b1 * p1.Y;
        var a2 = p4.Y - p3.Y;
        var b2 = p3.X - p4.X;
        var c2 = a2 * p3.X + b2 * p3.Y;
        // Each line is written as a·x + b·y = c and solved by Cramer's rule.
        var det = a1 * b2 - a2 * b1;
        // For parallel lines there is no single crossing point, so p2 is returned.
        if (Math.Abs(det) < 1e-12) return p2;
        return new Point2D((b2 * c1 - b1 * c2) / det, (a1 * c2 - a2 * c1) / det);
    }

    private static bool Collinear(Point2D a, Point2D b, Point2D p, GeometryTolerance tolerance)
    {
        // The cross product equals edge length times perpendicular distance, so the tolerance is
        // scaled by length (at least 1). For example, length 10 with tolerance 0.01 allows a cross
        // product of up to 0.1.
        return Math.Abs(Cross(a, b, p)) <= tolerance.Linear * Math.Max(a.DistanceTo(b), 1);
    }

    private static double OverlappingSegmentLength(Point2D a1, Point2D a2, Point2D b1, Point2D b2)
    {
        // Both segments are projected onto the first segment's dominant axis. For example,
        // (0,0)-(4,0) and (2,0)-(6,0) give min(4,6) - max(0,2) = 2.
        bool horizontal = Math.Abs(a1.X - a2.X) >= Math.Abs(a1.Y - a2.Y);

        double aMin = Math.Min(horizontal ? a1.X : a1.Y, horizontal ? a2.X : a2.Y);
        double aMax = Math.Max(horizontal ? a1.X : a1.Y, horizontal ? a2.X : a2.Y);
        double bMin = Math.Min(horizontal ? b1.X : b1.Y, horizontal ? b2.X : b2.Y);
        double bMax = Math.Max(horizontal ? b1.X : b1.Y, horizontal ? b2.X : b2.Y);

        return Math.Max(0, Math.Min(aMax, bMax) - Math.Max(aMin, bMin));
    }

    private static double DistancePointToSegment(Point2D p, Point2D a, Point2D b)
    {
        double dx = b.X - a.X;
        double dy = b.Y - a.Y;
        // A zero-length segment collapses to its point.
        if (Math.Abs(dx) < 1e-12 && Math.Abs(dy) < 1e-12)
            return p.DistanceTo(a);

        // t is the projection of p onto the line, clamped to [0,1] so the closest point stays on
        // the segment.
        double t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / (dx * dx + dy * dy);
        t = Math.Clamp(t, 0, 1);
        var closest = new Point2D(a.X + t * dx, a.Y + t * dy);
        return p.DistanceTo(closest);
    }

    private static double Cross(Point2D a, Point2D b, Point2D p)
    {
        // The result is positive when p lies left of a→b, negative when it lies right, and zero
        // when the three points are collinear.
        return (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
    }
}
