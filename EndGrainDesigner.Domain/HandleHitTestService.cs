/*
 * Computes the editor's handle positions around a model-space rectangle, finds which handle a
 * screen point lands on, and works out new bounds while a handle is dragged. HitTest builds the
 * handles with ModelHandlePoints, maps each one to screen space with the function the caller
 * passes in, and compares pixel distances. ResizeBounds works only in model coordinates, starting
 * from the bounds taken when the drag began. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EndGrainDesigner.Geometry;

namespace EndGrainDesigner.Domain;

public sealed class HandleHitTestService
{
    /// <summary>
    /// Measured in screen pixels, because it is compared against distances after modelToScreen has
    /// been applied.
    /// </summary>
    public const double DefaultHitRadiusPixels = 14;

    public IReadOnlyDictionary<EditorHandleKind, Point2D> ModelHandlePoints(Rect2D bounds)
        => new Dictionary<EditorHandleKind, Point2D>
        {
            [EditorHandleKind.TopLeft] = new(bounds.X, bounds.Y),
            [EditorHandleKind.Top] = new(bounds.X + (bounds.Width / 2), bounds.Y),
            [EditorHandleKind.TopRight] = new(bounds.Right, bounds.Y),
            [EditorHandleKind.Right] = new(bounds.Right, bounds.Y + (bounds.Height / 2)),
            [EditorHandleKind.BottomRight] = new(bounds.Right, bounds.Bottom),
            [EditorHandleKind.Bottom] = new(bounds.X + (bounds.Width / 2), bounds.Bottom),
            [EditorHandleKind.BottomLeft] = new(bounds.X, bounds.Bottom),
            [EditorHandleKind.Left] = new(bounds.X, bounds.Y + (bounds.Height / 2)),
            [EditorHandleKind.Rotation] = RotationHandlePoint(bounds)
        };

    public EditorHandleKind HitTest(Rect2D modelBounds, Point2D screenPoint, Func<Point2D, Point2D> modelToScreen, double hitRadiusPixels = DefaultHitRadiusPixels)
    {
        // Rotation is sorted last, so a resize handle within the radius wins over the rotation
        // handle when both are close to the point.
        foreach (var handle in ModelHandlePoints(modelBounds)
                     .Select(pair => new { pair.Key, Screen = modelToScreen(pair.Value) })
                     .OrderBy(pair => pair.Key == EditorHandleKind.Rotation ? 1 : 0))
        {
            if (screenPoint.DistanceTo(handle.Screen) <= hitRadiusPixels)
                return handle.Key;
        }

        // Returned when no handle is within the radius.
        return EditorHandleKind.None;
    }

    public Rect2D ResizeBounds(Rect2D startBounds, EditorHandleKind handle, Point2D modelPoint, bool preserveAspect)
    {
        var left = startBounds.X;
        var right = startBounds.Right;
        var top = startBounds.Y;
        var bottom = startBounds.Bottom;

        if (handle is EditorHandleKind.TopLeft or EditorHandleKind.BottomLeft or EditorHandleKind.Left)
            left = Math.Min(modelPoint.X, right - 0.01);
        if (handle is EditorHandleKind.TopRight or EditorHandleKind.BottomRight or EditorHandleKind.Right)
            right = Math.Max(modelPoint.X, left + 0.01);
        if (handle is EditorHandleKind.TopLeft or EditorHandleKind.Top or EditorHandleKind.TopRight)
            top = Math.Min(modelPoint.Y, bottom - 0.01);
        if (handle is EditorHandleKind.BottomLeft or EditorHandleKind.Bottom or EditorHandleKind.BottomRight)
            bottom = Math.Max(modelPoint.Y, top + 0.01);

        // Aspect is kept only for corner drags. Edge handles move one side freely.
        if (preserveAspect && startBounds.Height > 0 && handle is not (EditorHandleKind.Left or EditorHandleKind.Right or EditorHandleKind.Top or EditorHandleKind.Bottom))
        {
            var ratio = startBounds.Width / startBounds.Height;
            var width = right - left;
            var height = bottom - top;
            // Shrinks the dimension that is too large for the start ratio. For example, a 4×2
            // start has ratio 2; a drag to 6×2 gives 3>2, so width becomes 4.
            if (width / Math.Max(height, 0.01) > ratio)
                width = height * ratio;
            else
                height = width / ratio;

            // Anchors the edge opposite the dragged corner, so the rectangle grows or shrinks away
            // from that fixed side.
            if (handle is EditorHandleKind.TopLeft or EditorHandleKind.BottomLeft or EditorHandleKind.Left)
                left = right - width;
            else
                right = left + width;

            if (handle is EditorHandleKind.TopLeft or EditorHandleKind.Top or EditorHandleKind.TopRight)
                top = bottom - height;
            else
                bottom = top + height;
        }

        return new Rect2D(left, top, right - left, bottom - top);
    }

    public static Point2D RotationHandlePoint(Rect2D bounds)
        => new(bounds.X + (bounds.Width / 2), bounds.Y - Math.Max(0.35, bounds.Height * 0.15));
}
