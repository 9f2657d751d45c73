using System.Globalization;

namespace EndGrainDesigner.Geometry;

public readonly record struct Point2D(double X, double Y)
{
    public double DistanceTo(Point2D other) => Math.Sqrt(((X - other.X) * (X - other.X)) + ((Y - other.Y) * (Y - other.Y)));

    public Point2D Translate(double dx, double dy) => new(X + dx, Y + dy);
}

public readonly record struct Rect2D(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double Area => Width * Height;
}

public readonly record struct Vector2D(double X, double Y)
{
    public static Vector2D UnitX { get; } = new(1, 0);

    public double Length => Math.Sqrt((X * X) + (Y * Y));

    /// <summary>
    /// A zero vector has no direction and is returned unchanged.
    /// </summary>
    public Vector2D Normalize() => Length == 0 ? this : new(X / Length, Y / Length);

    /// <summary>
    /// Positive degrees turn from +X towards +Y, which is clockwise on a screen whose Y grows
    /// downward.
    /// </summary>
    public Vector2D Rotate(double degrees)
    {
        var radians = degrees * Math.PI / 180;
        return new(X * Math.Cos(radians) - Y * Math.Sin(radians), X * Math.Sin(radians) + Y * Math.Cos(radians));
    }
}

/// <summary>
/// An affine map: x' = M11 x + M12 y + OffsetX, y' = M21 x + M22 y + OffsetY.
/// </summary>
public readonly record struct Transform2D(double M11, double M12, double M21, double M22, double OffsetX, double OffsetY)
{
    /// <summary>
    /// Turns about the centre in the same sense as Vector2D.Rotate.
    /// </summary>
    public static Transform2D Rotation(double degrees, Point2D center)
    {
        var radians = degrees * Math.PI / 180;
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        return new(cos, -sin, sin, cos, center.X - (cos * center.X) + (sin * center.Y), center.Y - (sin * center.X) - (cos * center.Y));
    }

    /// <summary>
    /// Mirrors across the vertical line through x.
    /// </summary>
    public static Transform2D MirrorX(double x) => new(-1, 0, 0, 1, 2 * x, 0);

    /// <summary>
    /// Mirrors across the horizontal line through y.
    /// </summary>
    public static Transform2D MirrorY(double y) => new(1, 0, 0, -1, 0, 2 * y);

    public Point2D Apply(Point2D p) => new((M11 * p.X) + (M12 * p.Y) + OffsetX, (M21 * p.X) + (M22 * p.Y) + OffsetY);
}

public sealed record GeometryTolerance(double Linear, double Area, double AngleDegrees)
{
    public static GeometryTolerance Default { get; } = new(0.001, 0.000001, 0.01);
}

public sealed class Polygon2D
{
    /// <summary>
    /// A point equal to the one before it adds nothing, so it is left out.
    /// </summary>
    public Polygon2D(IReadOnlyList<Point2D> points)
    {
        Points = points.Where((p, i) => i == 0 || p != points[i - 1]).ToArray();
    }

    public IReadOnlyList<Point2D> Points { get; }

    public static Polygon2D Rectangle(double x, double y, double width, double height) =>
        new([new Point2D(x, y), new Point2D(x + width, y), new Point2D(x + width, y + height), new Point2D(x, y + height)]);

    public static Polygon2D EmptyDefault() => new(Array.Empty<Point2D>());

    /// <summary>
    /// An empty polygon has empty bounds at the origin.
    /// </summary>
    public Rect2D Bounds()
    {
        if (Points.Count == 0) return default;
        var minX = Points.Min(p => p.X);
        var minY = Points.Min(p => p.Y);
        return new Rect2D(minX, minY, Points.Max(p => p.X) - minX, Points.Max(p => p.Y) - minY);
    }

    /// <summary>
    /// Shoelace sum; negative when the points run clockwise in a Y-up frame.
    /// </summary>
    private double SignedArea()
    {
        var sum = 0.0;
        for (var i = 0; i < Points.Count; i++)
        {
            var a = Points[i];
            var b = Points[(i + 1) % Points.Count];
            sum += (a.X * b.Y) - (b.X * a.Y);
        }
        return sum / 2;
    }

    public double Area() => Math.Abs(SignedArea());

    public bool IsClockwise() => SignedArea() < 0;

    /// <summary>
    /// The area centroid; a polygon without area falls back to the mean of its points.
    /// </summary>
    public Point2D Centroid()
    {
        var area = SignedArea();
        if (Math.Abs(area) < 1e-12)
        {
            return Points.Count == 0 ? default : new Point2D(Points.Average(p => p.X), Points.Average(p => p.Y));
        }
        double cx = 0, cy = 0;
        for (var i = 0; i < Points.Count; i++)
        {
            var a = Points[i];
            var b = Points[(i + 1) % Points.Count];
            var cross = (a.X * b.Y) - (b.X * a.Y);
            cx += (a.X + b.X) * cross;
            cy += (a.Y + b.Y) * cross;
        }
        return new Point2D(cx / (6 * area), cy / (6 * area));
    }

    public Polygon2D Translate(double dx, double dy) => new(Points.Select(p => p.Translate(dx, dy)).ToArray());

    public Polygon2D Transform(Transform2D transform) => new(Points.Select(transform.Apply).ToArray());

    public IEnumerable<string> Validate(GeometryTolerance tolerance)
    {
        if (Points.Count < 3)
        {
            yield return "Polygon needs at least three points.";
            yield break;
        }
        if (Points.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)))
        {
            yield return "Polygon has non-finite coordinates.";
            yield break;
        }
        for (var i = 0; i < Points.Count; i++)
        {
            if (Points[i].DistanceTo(Points[(i + 1) % Points.Count]) <= tolerance.Linear)
            {
                yield return "Polygon has repeated consecutive points.";
                break;
            }
        }
        if (Area() <= tolerance.Area)
        {
            yield return "Polygon area is too small.";
        }
    }

    public string CanonicalKey() => CanonicalKey(GeometryTolerance.Default);

    /// <summary>
    /// Coordinates are counted in whole tolerance steps, and the smallest text over every start
    /// vertex in both windings is kept, so the key names the shape, not how it was listed.
    /// </summary>
    public string CanonicalKey(GeometryTolerance tolerance)
    {
        var step = tolerance.Linear > 0 ? tolerance.Linear : GeometryTolerance.Default.Linear;
        var points = Points.Select(p => string.Create(CultureInfo.InvariantCulture, $"{(long)Math.Round(p.X / step)},{(long)Math.Round(p.Y / step)}")).ToList();
        var best = string.Empty;
        foreach (var order in new[] { points, Enumerable.Reverse(points).ToList() })
        {
            for (var start = 0; start < order.Count; start++)
            {
                var text = string.Join(";", order.Skip(start).Concat(order.Take(start)));
                if (best.Length == 0 || string.CompareOrdinal(text, best) < 0) best = text;
            }
        }
        return best;
    }
}
