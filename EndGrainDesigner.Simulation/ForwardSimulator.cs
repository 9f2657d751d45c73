/*
 * Replays a construction plan on copies of its starting pieces to get the final end-grain regions,
 * and optionally checks them against a target pattern. Simulate keeps every live piece in one
 * case-insensitive dictionary keyed by piece id and runs operations in Number order. Each handler
 * reads its inputs from that dictionary, stores its outputs under the output ids or fresh GUID
 * strings, and removes the inputs it consumed. A handler that throws becomes a diagnostic and
 * later operations still run on whatever state remains. Compare then combines a species-and-shape
 * match with ConstructionCheck results into one status.
 */
using System.Globalization;
using EndGrainDesigner.Domain;
using EndGrainDesigner.Geometry;

namespace EndGrainDesigner.Simulation;

/// <summary>
/// Holds no fields; each Simulate call builds its own piece dictionary and result. Cut writes
/// ConsumedPieces, GeneratedComponents, GeneratedWaste and Cuts onto the operation record it is
/// given.
/// </summary>
public sealed class ForwardSimulator
{
    /// <summary>
    /// Success reflects only operation failures. Verification is filled only when a target is
    /// passed, and the collected diagnostics feed the construction checks.
    /// </summary>
    public SimulationResult Simulate(ConstructionPlan plan, IReadOnlyList<DesignRegion>? target = null, BoardSettings? settings = null)
    {
        // Only the linear tolerance can come from settings; the area and angle tolerances are
        // always the defaults. A null settings falls back to the default linear value.
        var tolerance = new GeometryTolerance(settings?.GeometryTolerance ?? GeometryTolerance.Default.Linear, GeometryTolerance.Default.Area, GeometryTolerance.Default.AngleDegrees);
        var result = new SimulationResult();
        // Pieces are cloned so thickness changes and renames during the run do not alter the
        // plan's starting pieces. Ids differing only in case count as the same piece, and
        // duplicate ids make ToDictionary throw here, outside the per-operation catch.
        var pieces = plan.StartingPieces.ToDictionary(p => p.Id, ClonePiece, StringComparer.OrdinalIgnoreCase);
        // OrderBy is stable, so operations that share a Number run in plan order.
        foreach (var op in plan.Operations.OrderBy(o => o.Number))
        {
            // Dictionary changes that a handler made before it threw are kept, and the next
            // operation sees them.
            try { Execute(op, pieces, result, tolerance); }
            catch (Exception ex) { result.Diagnostics.Add($"Operation {op.Number} {op.Type} failed: {ex.Message}"); }
        }
        // Waste pieces are kept apart, so their regions never reach FinalRegions or the
        // comparison.
        result.Pieces = pieces.Values.Where(p => p.Kind != PieceKind.Waste).ToList();
        result.WastePieces = pieces.Values.Where(p => p.Kind == PieceKind.Waste).ToList();
        result.FinalRegions = result.Pieces.SelectMany(p => p.Regions).ToList();
        // Compare's messages go to Verification, not Diagnostics, so a failed verification does
        // not clear Success.
        result.Success = result.Diagnostics.Count == 0;
        if (target is not null)
        {
            // A default BoardSettings is used when none was given.
            result.Verification = Compare(target, result.FinalRegions, settings ?? new BoardSettings(), plan, result.Diagnostics);
        }
        return result;
    }

    /// <summary>
    /// Operation types without a case fall through the switch with no effect and no diagnostic.
    /// </summary>
    private static void Execute(OperationRecord op, Dictionary<string, MaterialPiece> pieces, SimulationResult result, GeometryTolerance tolerance)
    {
        switch (op.Type)
        {
            case OperationType.CreateStock:
            {
                // Missing values default to species "maple", a 1 by 1 piece at the origin, and an
                // output id of the operation id plus "-piece".
                var species = op.Parameters.GetValueOrDefault("species", "maple"); var output = op.Outputs.FirstOrDefault() ?? op.Id + "-piece"; var w = op.Dimensions.GetValueOrDefault("width", 1.0); var l = op.Dimensions.GetValueOrDefault("length", 1.0); var x = op.Dimensions.GetValueOrDefault("x", 0.0); var y = op.Dimensions.GetValueOrDefault("y", 0.0);
                // An existing piece with the same id is replaced. The single region is a rectangle
                // with width along X and length along Y, and thickness defaults to 1.5.
                pieces[output] = new MaterialPiece { Id = output, Label = op.Parameters.GetValueOrDefault("label", output), SpeciesId = species, Width = w, Length = l, Thickness = op.Dimensions.GetValueOrDefault("thickness", 1.5), Kind = PieceKind.RawStock, SourceOperationId = op.Id, Regions = [new DesignRegion { SpeciesId = species, Polygon = Polygon2D.Rectangle(x, y, w, l), Label = op.Parameters.GetValueOrDefault("label", output) }] };
                break;
            }
            // Missing x or y offsets read as 0, and the bounds argument is ignored for
            // translation.
            case OperationType.Translate: TransformInput(op, pieces, (r, b) => r.Polygon.Translate(op.Dimensions.GetValueOrDefault("x"), op.Dimensions.GetValueOrDefault("y")), "translate"); break;
            // Rotations and flips turn about the centre of the whole piece's bounds, so a
            // multi-region piece moves as one rigid body.
            case OperationType.Rotate: TransformInput(op, pieces, (r, b) => r.Polygon.Transform(Transform2D.Rotation(op.Dimensions.GetValueOrDefault("angle", 90.0), new Point2D(b.X + b.Width / 2, b.Y + b.Height / 2))), "rotate"); break;
            // Flip mirrors in X (left to right); Mirror is the vertical flip and mirrors in Y.
            case OperationType.Flip: TransformInput(op, pieces, (r, b) => r.Polygon.Transform(Transform2D.MirrorX(b.X + b.Width / 2)), "flip"); break;
            // Mirror records the same "flip" label as Flip, so history and ancestry cannot tell
            // the two apart. Neither case swaps Width and Length.
            case OperationType.Mirror: TransformInput(op, pieces, (r, b) => r.Polygon.Transform(Transform2D.MirrorY(b.Y + b.Height / 2)), "flip"); break;
            // An AngleCut without a "polygon" parameter takes the straight-cut path and is cut as
            // a crosscut, since only RipCut selects the X direction.
            case OperationType.Crosscut: case OperationType.RipCut: case OperationType.AngleCut: Cut(op, pieces, result); break;
            case OperationType.GluePieces: case OperationType.GlueSlices:
            // These three types share one handler, which keeps every region at its current
            // coordinates.
            case OperationType.CreateSubassembly: Glue(op, pieces, tolerance); break;
            case OperationType.GlueStrips: GlueStrips(op, pieces, tolerance); break;
            case OperationType.Rearrange: Rearrange(op, pieces); break;
            case OperationType.SandTrim: case OperationType.Flatten: case OperationType.Resaw:
                // ToList is needed because the loop renames pieces in the dictionary. Input ids
                // that are not present are skipped, thickness is reduced by "loss" with a floor of
                // zero, and only the first output id is used for the rename.
                foreach (var id in op.Inputs.Where(pieces.ContainsKey).ToList()) { var piece = pieces[id]; piece.Thickness = Math.Max(0, piece.Thickness - op.Dimensions.GetValueOrDefault("loss")); if (op.Outputs.Count > 0 && !string.Equals(op.Outputs[0], id, StringComparison.OrdinalIgnoreCase)) { pieces.Remove(id); piece.Id = op.Outputs[0]; pieces[piece.Id] = piece; } }
                result.WasteArea += op.Dimensions.GetValueOrDefault("loss"); break;
            case OperationType.Repeat: Repeat(op, pieces); break;
            // The throw is caught in Simulate, so this operation always yields a diagnostic and
            // Success is false.
            case OperationType.UseReusableComponent: throw new InvalidOperationException("UseReusableComponent is reserved for audited inventory modules and cannot materialize target geometry.");
        }
    }

    private static void TransformInput(OperationRecord op, Dictionary<string, MaterialPiece> pieces, Func<DesignRegion, Rect2D, Polygon2D> transform, string label)
    {
        // Transforms use only the first input. By default that input is consumed; a "consume"
        // value other than "true" keeps both the original and the transformed
        // copy. An output with the input's own id replaces it in place. A quarter turn swaps
        // Width and Length.
        if (!pieces.TryGetValue(op.Inputs.FirstOrDefault() ?? string.Empty, out var input)) throw new InvalidOperationException("Transform input missing.");
        // The clone keeps the input's kind, thickness and history. Without an output id, the new
        // piece gets a 32-hex-digit GUID id.
        var output = ClonePiece(input); output.Id = op.Outputs.FirstOrDefault() ?? Guid.NewGuid().ToString("n");
        // Each region gets a new id, its SourcePieceId is reset to the input, and the label is
        // appended to its operations. Every region uses the bounds of the whole input: regions
        // spanning (0,0) to (4,2) all rotate about (2,1).
        output.Regions = input.Regions.Select(r => { var clone = CloneRegion(r); clone.Id = Guid.NewGuid().ToString("n"); clone.Polygon = transform(r, BoundsOf(input.Regions)); clone.Ancestry ??= new RegionAncestry(); clone.Ancestry.SourcePieceId = input.Id; clone.Ancestry.Operations.Add(label); return clone; }).ToList();
        // The % keeps the sign of the angle: 90, -90 and 270 give an absolute value of 90 and
        // swap; 180 gives 0, and 45 gives 45, so neither swaps even though the bounds change.
        if (label == "rotate" && Math.Abs(op.Dimensions.GetValueOrDefault("angle", 90.0) % 180) == 90) (output.Width, output.Length) = (output.Length, output.Width);
        // When the output id equals the input id, the assignment has already replaced the input,
        // and the removal is skipped so the new piece survives.
        output.TransformationHistory.Add(label); pieces[output.Id] = output; if (op.Parameters.GetValueOrDefault("consume", "true") == "true" && !string.Equals(output.Id, input.Id, StringComparison.OrdinalIgnoreCase)) pieces.Remove(input.Id);
    }

    /// <summary>
    /// Two modes: an AngleCut with a "polygon" parameter keeps that polygon and turns the rest into
    /// waste; every other cut splits the input's bounds into two rectangles at a line.
    /// </summary>
    private static void Cut(OperationRecord op, Dictionary<string, MaterialPiece> pieces, SimulationResult result)
    {
        if (!pieces.TryGetValue(op.Inputs.FirstOrDefault() ?? string.Empty, out var input)) throw new InvalidOperationException("Input piece missing.");
        if (op.Type == OperationType.AngleCut && op.Parameters.TryGetValue("polygon", out var polygonText))
        {
            // The retained polygon is given in absolute coordinates, as "x,y" pairs separated by
            // ';'.
            var retained = ParsePolygon(polygonText);
            var stock = BoundsOf(input.Regions);
            var retainedId = op.Outputs.ElementAtOrDefault(0) ?? Guid.NewGuid().ToString("n");
            var wasteId = op.Outputs.ElementAtOrDefault(1) ?? Guid.NewGuid().ToString("n");
            // Waste is derived from the bounding box of all input regions, not from the regions'
            // own shapes.
            var wasteRegions = WasteRegions(stock, retained, input.SpeciesId, wasteId, op.Id, input.Id);
            var species = op.Parameters.GetValueOrDefault("species", input.SpeciesId);
            op.ConsumedPieces = [input.Id]; op.GeneratedComponents = [retainedId]; op.GeneratedWaste = [wasteId];
            // Cuts already on the record are kept; a sequence is generated only when the list is
            // empty.
            if (op.Cuts.Count == 0) op.Cuts = BuildCutSequence(stock, retained, op.Dimensions.GetValueOrDefault("kerf", 0));
            // The retained piece gets exactly one region, the given polygon, whatever regions the
            // input had. Its Width and Length come from the polygon's bounds.
            pieces[retainedId] = new MaterialPiece { Id = retainedId, Label = retainedId, SpeciesId = species, Thickness = input.Thickness, Width = retained.Bounds().Width, Length = retained.Bounds().Height, Kind = PieceKind.Block, GrainExposure = input.GrainExposure, SourceOperationId = op.Id, SourcePieceId = input.Id, Regions = [new DesignRegion { SpeciesId = species, Label = op.Parameters.GetValueOrDefault("label", retainedId), Polygon = retained, Ancestry = new RegionAncestry { SourcePieceId = input.Id, SourceRegionId = retainedId, Operations = input.TransformationHistory.Concat(new[] { "angle-cut" }).ToList() } }], TransformationHistory = input.TransformationHistory.Concat(new[] { "angle-cut" }).ToList() };
            // The waste piece keeps the input's full Width and Length rather than the size of its
            // waste regions.
            pieces[wasteId] = new MaterialPiece { Id = wasteId, Label = wasteId, SpeciesId = input.SpeciesId, Kind = PieceKind.Waste, Thickness = input.Thickness, Width = input.Width, Length = input.Length, SourceOperationId = op.Id, SourcePieceId = input.Id, Regions = wasteRegions, TransformationHistory = input.TransformationHistory.Concat(new[] { "angle-cut-waste" }).ToList() };
            // Waste area is the input's total region area minus the retained area, clamped at 0: a
            // 4 by 4 input keeping a right triangle of area 8 adds 8.
            result.WasteArea += Math.Max(0, input.Regions.Sum(r => r.Polygon.Area()) - retained.Area()); pieces.Remove(input.Id); return;
        }
        // "at" is measured from the bounds' origin, and the default is half the width for a rip or
        // half the height for a crosscut. "kerf" defaults to 0.
        var bounds = BoundsOf(input.Regions); var kerf = op.Dimensions.GetValueOrDefault("kerf"); var at = op.Dimensions.GetValueOrDefault("at", op.Type == OperationType.RipCut ? bounds.Width / 2 : bounds.Height / 2);
        var first = op.Outputs.ElementAtOrDefault(0) ?? Guid.NewGuid().ToString("n"); var second = op.Outputs.ElementAtOrDefault(1) ?? Guid.NewGuid().ToString("n");
        // Only the first part is listed as a component; the second part is listed as waste only
        // when discardSecond is "true".
        op.ConsumedPieces = [input.Id]; op.GeneratedComponents = [first]; op.GeneratedWaste = op.Parameters.GetValueOrDefault("discardSecond", "false") == "true" ? [second] : [];
        // The recorded line is absolute: a rip at 2 on bounds starting at X=1 is written "x=3".
        // The kerf strip is centred on that line.
        op.Cuts = [new CutOperation { Order = 1, Line = op.Type == OperationType.RipCut ? $"x={bounds.X + at:0.###}" : $"y={bounds.Y + at:0.###}", Direction = op.Type == OperationType.RipCut ? "Rip" : "Crosscut", Kerf = kerf, RetainedPolygon = op.Type == OperationType.RipCut ? Polygon2D.Rectangle(bounds.X, bounds.Y, Math.Max(0, at - kerf / 2), bounds.Height) : Polygon2D.Rectangle(bounds.X, bounds.Y, bounds.Width, Math.Max(0, at - kerf / 2)), WastePolygons = [op.Type == OperationType.RipCut ? Polygon2D.Rectangle(bounds.X + at - kerf / 2, bounds.Y, kerf, bounds.Height) : Polygon2D.Rectangle(bounds.X, bounds.Y + at - kerf / 2, bounds.Width, kerf)] }];
        if (op.Type == OperationType.RipCut)
        {
            // With width 10, at 5 and kerf 0.125, the first strip spans 0 to 4.9375 and the second
            // spans 5.0625 to 10, so each is 4.9375 wide. Widths are clamped so a kerf wider than
            // a part cannot make one negative.
            pieces[first] = MakeRectPiece(input, first, bounds.X, bounds.Y, Math.Max(0, at - kerf / 2), bounds.Height, PieceKind.Strip);
            // With discardSecond set, the second part becomes Waste and drops out of the final
            // regions.
            pieces[second] = MakeRectPiece(input, second, bounds.X + at + kerf / 2, bounds.Y, Math.Max(0, bounds.Width - at - kerf / 2), bounds.Height, op.Parameters.GetValueOrDefault("discardSecond", "false") == "true" ? PieceKind.Waste : PieceKind.Strip);
            // The kerf counts as waste over the full height of the bounds.
            result.WasteArea += kerf * bounds.Height;
        }
        else
        {
            // Crosscuts split along Y, so the parts are full width and the height is divided.
            pieces[first] = MakeRectPiece(input, first, bounds.X, bounds.Y, bounds.Width, Math.Max(0, at - kerf / 2), PieceKind.Slice);
            pieces[second] = MakeRectPiece(input, second, bounds.X, bounds.Y + at + kerf / 2, bounds.Width, Math.Max(0, bounds.Height - at - kerf / 2), op.Parameters.GetValueOrDefault("discardSecond", "false") == "true" ? PieceKind.Waste : PieceKind.Slice);
            result.WasteArea += kerf * bounds.Width;
        }
        // The input is consumed only after both outputs are stored.
        pieces.Remove(input.Id);
    }

    /// <summary>
    /// Returns the union of the regions' bounding boxes, so regions at (0,0,2,2) and (3,1,2,2) give
    /// (0,0,5,3). An empty region list makes Min throw InvalidOperationException, which Simulate
    /// records as a diagnostic.
    /// </summary>
    private static Rect2D BoundsOf(IReadOnlyList<DesignRegion> regions)
    {
        var bounds = regions.Select(r => r.Polygon.Bounds()).ToList(); var x = bounds.Min(b => b.X); var y = bounds.Min(b => b.Y); var right = bounds.Max(b => b.Right); var bottom = bounds.Max(b => b.Bottom); return new Rect2D(x, y, right - x, bottom - y);
    }

    private static MaterialPiece MakeRectPiece(MaterialPiece source, string id, double x, double y, double w, double h, PieceKind kind)
    {
        // Each region is clipped through its bounding box, so a non-rectangular region comes out
        // as a rectangle.
        var clip = new Rect2D(x, y, w, h); var retained = source.Regions.SelectMany(r => ClipRegionToRect(r, clip, source.Id)).ToList();
        // A non-waste part that overlaps no region still gets one placeholder region of the source
        // species covering the whole rectangle. A waste part can end up with no regions.
        if (retained.Count == 0 && kind != PieceKind.Waste) retained.Add(new DesignRegion { SpeciesId = source.SpeciesId, Label = id, Polygon = Polygon2D.Rectangle(x, y, w, h), Ancestry = new RegionAncestry { SourcePieceId = source.Id, SourceRegionId = id, Operations = source.TransformationHistory.Concat(new[] { "cut" }).ToList() } });
        // Width and Length come from the requested rectangle, not from the clipped regions.
        return new MaterialPiece { Id = id, Label = id, SpeciesId = source.SpeciesId, Thickness = source.Thickness, Width = w, Length = h, Kind = kind, GrainExposure = source.GrainExposure, LongGrainDirection = source.LongGrainDirection, SourcePieceId = source.Id, Regions = retained, TransformationHistory = source.TransformationHistory.Concat(new[] { "cut" }).ToList() };
    }

    /// <summary>
    /// Intersects the region's bounding box with the clip and yields zero or one rectangular
    /// region. A box from 0 to 4 clipped to 2 to 6 gives 2 to 4.
    /// </summary>
    private static IEnumerable<DesignRegion> ClipRegionToRect(DesignRegion region, Rect2D clip, string sourcePieceId)
    {
        var sourceBounds = region.Polygon.Bounds();
        var left = Math.Max(sourceBounds.X, clip.X);
        var top = Math.Max(sourceBounds.Y, clip.Y);
        var right = Math.Min(sourceBounds.Right, clip.Right);
        var bottom = Math.Min(sourceBounds.Bottom, clip.Bottom);
        // A region that only touches the clip along an edge has zero overlap and is dropped.
        if (right <= left || bottom <= top) yield break;

        // The new region gets a fresh id, records the old region id as its source, and keeps the
        // block and transform ancestry; Notes is not carried over.
        yield return new DesignRegion
        {
            Id = Guid.NewGuid().ToString("n"),
            SpeciesId = region.SpeciesId,
            Label = region.Label,
            ShapeRotationDegrees = region.ShapeRotationDegrees,
            GrainAngleDegrees = region.GrainAngleDegrees,
            Polygon = Polygon2D.Rectangle(left, top, right - left, bottom - top),
            Ancestry = new RegionAncestry
            {
                SourcePieceId = sourcePieceId,
                SourceRegionId = region.Id,
                MasterBlockRegionId = region.Ancestry?.MasterBlockRegionId ?? string.Empty,
                BlockRow = region.Ancestry?.BlockRow ?? 0,
                BlockColumn = region.Ancestry?.BlockColumn ?? 0,
                AppliedTransform = region.Ancestry?.AppliedTransform ?? string.Empty,
                Operations = (region.Ancestry?.Operations ?? []).Concat(["cut"]).ToList()
            }
        };
    }

    /// <summary>
    /// Emits one cut per polygon edge, including the closing edge from the last point back to the
    /// first, so a triangle gives three cuts. Every entry carries the same retained polygon and
    /// recomputed waste.
    /// </summary>
    private static List<CutOperation> BuildCutSequence(Rect2D stockBounds, Polygon2D retained, double kerf)
    {
        var cuts = new List<CutOperation>();
        for (var i = 0; i < retained.Points.Count; i++)
        {
            var a = retained.Points[i];
            var b = retained.Points[(i + 1) % retained.Points.Count];
            cuts.Add(new CutOperation { Order = i + 1, Line = $"{a.X:0.###},{a.Y:0.###}->{b.X:0.###},{b.Y:0.###}", Direction = "AngleCut", Kerf = kerf, RetainedPolygon = retained, WastePolygons = WastePolygons(stockBounds, retained) });
        }
        return cuts;
    }

    /// <summary>
    /// Waste regions are labelled with the waste id and a 1-based suffix, for example "w-1" and
    /// "w-2", and take the input's species.
    /// </summary>
    private static List<DesignRegion> WasteRegions(Rect2D stockBounds, Polygon2D retained, string species, string wasteId, string operationId, string sourcePieceId) =>
        WastePolygons(stockBounds, retained).Select((polygon, index) => new DesignRegion
        {
            Id = Guid.NewGuid().ToString("n"), SpeciesId = species, Label = $"{wasteId}-{index + 1}", Polygon = polygon,
            Ancestry = new RegionAncestry { SourcePieceId = sourcePieceId, SourceRegionId = wasteId, Operations = [operationId, "angle-cut-waste"] }
        }).ToList();

    /// <summary>
    /// Produces up to four rectangular strips of stock outside the retained bounds. Left and right
    /// strips span the full stock height, while top and bottom strips span only the retained width,
    /// so the strips do not overlap.
    /// </summary>
    private static List<Polygon2D> WastePolygons(Rect2D stockBounds, Polygon2D retained)
    {
        var waste = new List<Polygon2D>();
        var retainedBounds = retained.Bounds();
        // If the retained shape extends past the stock, this width is negative and AddRectWaste
        // drops the strip.
        AddRectWaste(waste, stockBounds.X, stockBounds.Y, retainedBounds.X - stockBounds.X, stockBounds.Height);
        AddRectWaste(waste, retainedBounds.Right, stockBounds.Y, stockBounds.Right - retainedBounds.Right, stockBounds.Height);
        AddRectWaste(waste, retainedBounds.X, stockBounds.Y, retainedBounds.Width, retainedBounds.Y - stockBounds.Y);
        AddRectWaste(waste, retainedBounds.X, retainedBounds.Bottom, retainedBounds.Width, stockBounds.Bottom - retainedBounds.Bottom);
        var cornerPoints = new[] { new Point2D(retainedBounds.X, retainedBounds.Y), new Point2D(retainedBounds.Right, retainedBounds.Y), new Point2D(retainedBounds.Right, retainedBounds.Bottom), new Point2D(retainedBounds.X, retainedBounds.Bottom) };
        // Only a triangle adds the waste inside its own bounds. For other polygons, the area
        // between the shape and its bounding box is not returned as waste.
        if (retained.Points.Count == 3)
        {
            // Example: stock and bounds (0,0,4,4) with triangle (0,0),(4,0),(0,4). Three corners
            // match, the missing corner is (4,4), and its neighbours sharing an X or a Y are (4,0)
            // and (0,4), giving the waste triangle (4,4),(4,0),(0,4).
            var onRect = cornerPoints.Where(c => retained.Points.Any(p => p.DistanceTo(c) <= GeometryTolerance.Default.Linear)).ToList();
            var missing = cornerPoints.FirstOrDefault(c => retained.Points.All(p => p.DistanceTo(c) > GeometryTolerance.Default.Linear));
            if (onRect.Count == 3)
            {
                var neighbors = onRect.Where(p => Math.Abs(p.X - missing.X) <= GeometryTolerance.Default.Linear || Math.Abs(p.Y - missing.Y) <= GeometryTolerance.Default.Linear).ToList();
                if (neighbors.Count == 2) waste.Add(new Polygon2D(new[] { missing, neighbors[0], neighbors[1] }));
            }
        }
        // These checks use the default tolerances, not the linear tolerance from the board
        // settings.
        return waste.Where(p => p.Area() > GeometryTolerance.Default.Area).ToList();
    }

    private static void AddRectWaste(List<Polygon2D> waste, double x, double y, double width, double height)
    {
        // Strips whose width or height is within the linear tolerance, or negative, are skipped.
        if (width > GeometryTolerance.Default.Linear && height > GeometryTolerance.Default.Linear) waste.Add(Polygon2D.Rectangle(x, y, width, height));
    }

    /// <summary>
    /// Lays the inputs side by side along X from x=0 in input order, and aligns each one to y=0.
    /// </summary>
    private static void GlueStrips(OperationRecord op, Dictionary<string, MaterialPiece> pieces, GeometryTolerance tolerance)
    {
        // Input ids not present in the dictionary are dropped without a diagnostic.
        var inputs = op.Inputs.Select(id => pieces.TryGetValue(id, out var piece) ? piece : null).Where(p => p is not null).Cast<MaterialPiece>().ToList();
        if (inputs.Count == 0) throw new InvalidOperationException("Strip glue-up has no available inputs.");
        var regions = new List<DesignRegion>();
        var x = 0.0;
        foreach (var input in inputs)
        {
            // The offset uses only the first region's bounds, so that region's top-left lands at
            // (x, 0) and the other regions keep their positions relative to it.
            var bounds = input.Regions.Select(r => r.Polygon.Bounds()).FirstOrDefault();
            var dx = x - bounds.X;
            var dy = -bounds.Y;
            foreach (var region in input.Regions)
            {
                var clone = CloneRegion(region);
                clone.Id = Guid.NewGuid().ToString("n");
                clone.Polygon = clone.Polygon.Translate(dx, dy);
                clone.Ancestry ??= new RegionAncestry();
                clone.Ancestry.SourcePieceId = input.Id;
                clone.Ancestry.Operations.Add("glue-strips");
                regions.Add(clone);
            }
            // The cursor advances by the larger of the piece Width and the first region's width.
            // With widths 1.5 and 2, the second piece starts at 1.5 and a third would start at
            // 3.5.
            x += Math.Max(input.Width, bounds.Width);
        }
        var errors = regions.SelectMany(r => r.Polygon.Validate(tolerance)).ToList();
        // All validation errors are joined into one exception, so no assembly is created and the
        // inputs stay in the dictionary.
        if (errors.Count > 0) throw new InvalidOperationException(string.Join(" ", errors));
        var output = op.Outputs.FirstOrDefault() ?? Guid.NewGuid().ToString("n");
        var regionBounds = regions.Select(r => r.Polygon.Bounds()).ToList();
        // Width and Length span the union of the shifted regions, and thickness is that of the
        // thinnest input.
        pieces[output] = new MaterialPiece
        {
            Id = output, Label = op.Parameters.GetValueOrDefault("label", output), Kind = PieceKind.Assembly,
            Width = regionBounds.Max(b => b.Right) - regionBounds.Min(b => b.X), Length = regionBounds.Max(b => b.Bottom) - regionBounds.Min(b => b.Y),
            Thickness = inputs.Min(p => p.Thickness), Regions = regions, SpeciesId = "assembly", GrainExposure = GrainExposure.FaceGrain,
            TransformationHistory = ["glue-strips"]
        };
        foreach (var input in inputs) pieces.Remove(input.Id);
    }

    /// <summary>
    /// Merges the inputs' regions at their existing coordinates. Each polygon is validated only on
    /// its own, so the relative placement of the pieces is not checked here.
    /// </summary>
    private static void Glue(OperationRecord op, Dictionary<string, MaterialPiece> pieces, GeometryTolerance tolerance)
    {
        var inputs = op.Inputs.Select(id => pieces.TryGetValue(id, out var piece) ? piece : null).Where(p => p is not null).Cast<MaterialPiece>().ToList();
        if (inputs.Count == 0) throw new InvalidOperationException("Glue operation has no available inputs.");
        var regions = inputs.SelectMany(p => p.Regions.Select(r => { var clone = CloneRegion(r); clone.Id = Guid.NewGuid().ToString("n"); clone.Ancestry ??= new RegionAncestry(); clone.Ancestry.SourcePieceId = p.Id; clone.Ancestry.Operations.Add("glue"); return clone; })).ToList();
        var errors = regions.SelectMany(r => r.Polygon.Validate(tolerance)).ToList();
        if (errors.Count > 0) throw new InvalidOperationException(string.Join(" ", errors));
        var bounds = regions.Select(r => r.Polygon.Bounds()).ToList();
        var x = bounds.Min(b => b.X); var y = bounds.Min(b => b.Y); var right = bounds.Max(b => b.Right); var bottom = bounds.Max(b => b.Bottom);
        var output = op.Outputs.FirstOrDefault() ?? Guid.NewGuid().ToString("n");
        pieces[output] = new MaterialPiece { Id = output, Label = op.Parameters.GetValueOrDefault("label", output), Kind = PieceKind.Assembly, Width = right - x, Length = bottom - y, Thickness = inputs.Min(p => p.Thickness), Regions = regions, SpeciesId = "assembly", GrainExposure = GrainExposure.FaceGrain, TransformationHistory = ["glue"] };
        foreach (var input in inputs) pieces.Remove(input.Id);
    }

    private static void Repeat(OperationRecord op, Dictionary<string, MaterialPiece> pieces)
    {
        if (!pieces.TryGetValue(op.Inputs.FirstOrDefault() ?? string.Empty, out var input)) throw new InvalidOperationException("Repeat input missing.");
        // The (int) cast truncates, so 2.9 copies gives 2, and a count of 0 or less yields no
        // regions. dx defaults to the input width and dy to 0.
        var count = (int)op.Dimensions.GetValueOrDefault("count", 2); var dx = op.Dimensions.GetValueOrDefault("dx", input.Width); var dy = op.Dimensions.GetValueOrDefault("dy");
        var regions = new List<DesignRegion>();
        // AddRange enumerates the Select at once, so each copy uses the current i. Labels get a
        // 1-based suffix appended directly: "A" becomes "A1", "A2" and so on. Unlike the other
        // handlers, SourcePieceId is left unchanged.
        for (var i = 0; i < count; i++) regions.AddRange(input.Regions.Select(r => { var clone = CloneRegion(r); clone.Id = Guid.NewGuid().ToString("n"); clone.Label = r.Label + (i + 1); clone.Polygon = r.Polygon.Translate(dx * i, dy * i); clone.Ancestry ??= new RegionAncestry(); clone.Ancestry.Operations.Add("repeat"); return clone; }));
        var output = op.Outputs.FirstOrDefault() ?? Guid.NewGuid().ToString("n");
        // With width 3, count 3 and the default dx, the copies sit at x offsets 0, 3 and 6, and
        // Width is 3 + 3·2 = 9.
        pieces[output] = new MaterialPiece { Id = output, Kind = PieceKind.Assembly, Label = output, Regions = regions, Thickness = input.Thickness, Width = input.Width + dx * (count - 1), Length = input.Length + dy * (count - 1) };
        pieces.Remove(input.Id);
    }

    private static void Rearrange(OperationRecord op, Dictionary<string, MaterialPiece> pieces)
    {
        var inputs = op.Inputs.Select(id => pieces.TryGetValue(id, out var piece) ? piece : null).Where(p => p is not null).Cast<MaterialPiece>().ToList();
        if (inputs.Count == 0) throw new InvalidOperationException("Rearrange operation has no available inputs.");
        // gridRearrange is checked first, so it wins when both flags are "true".
        if (op.Parameters.GetValueOrDefault("gridRearrange", "false") == "true")
        {
            RearrangeGridSlices(op, pieces, inputs);
            return;
        }
        if (op.Parameters.GetValueOrDefault("componentAssembly", "false") == "true")
        {
            RearrangeComponents(op, pieces, inputs);
            return;
        }
        var output = op.Outputs.FirstOrDefault() ?? Guid.NewGuid().ToString("n");
        // The default mode keeps every region's id and position without adding ancestry, and it
        // does not set Width or Length.
        pieces[output] = new MaterialPiece { Id = output, Label = output, Kind = PieceKind.Assembly, SpeciesId = "assembly", GrainExposure = GrainExposure.FaceGrain, Regions = inputs.SelectMany(p => p.Regions.Select(CloneRegion)).ToList(), Thickness = inputs.Min(p => p.Thickness), TransformationHistory = ["rearrange"] };
        foreach (var input in inputs) pieces.Remove(input.Id);
    }

    private static void RearrangeComponents(OperationRecord op, Dictionary<string, MaterialPiece> pieces, IReadOnlyList<MaterialPiece> inputs)
    {
        // Positions use the same "x,y;x,y" format as polygons, and an empty parameter gives no
        // positions.
        var positions = ParsePositions(op.Parameters.GetValueOrDefault("positions", string.Empty));
        // Positions pair by index with the inputs that were found, so a missing input id changes
        // which position each piece receives.
        if (positions.Count != inputs.Count)
            throw new InvalidOperationException("Component rearrange requires one target position per input.");

        var regions = new List<DesignRegion>();
        for (var i = 0; i < inputs.Count; i++)
        {
            var input = inputs[i];
            var b = BoundsOf(input.Regions);
            var target = positions[i];
            foreach (var region in input.Regions)
            {
                var clone = CloneRegion(region);
                clone.Id = Guid.NewGuid().ToString("n");
                // The piece moves so the top-left of its union bounds lands on its target: bounds
                // at (2,3) and a target of (0,5) translate by (-2, 2).
                clone.Polygon = clone.Polygon.Translate(target.X - b.X, target.Y - b.Y);
                clone.Ancestry ??= new RegionAncestry();
                clone.Ancestry.SourcePieceId = input.Id;
                clone.Ancestry.Operations.Add("rearrange-component");
                regions.Add(clone);
            }
        }

        var output = op.Outputs.FirstOrDefault() ?? Guid.NewGuid().ToString("n");
        var bounds = BoundsOf(regions);
        pieces[output] = new MaterialPiece
        {
            Id = output,
            Label = output,
            Kind = PieceKind.Assembly,
            SpeciesId = "assembly",
            GrainExposure = GrainExposure.FaceGrain,
            Width = bounds.Width,
            Length = bounds.Height,
            Thickness = inputs.Min(p => p.Thickness),
            Regions = regions,
            TransformationHistory = ["rearrange-components"]
        };
        foreach (var input in inputs) pieces.Remove(input.Id);
    }

    /// <summary>
    /// Stacks the inputs as rows, one per input in input order, with X normalised to start at 0.
    /// Odd rows can be mirrored across the panel width. Row index follows the found inputs, and
    /// Width and Length are not set.
    /// </summary>
    private static void RearrangeGridSlices(OperationRecord op, Dictionary<string, MaterialPiece> pieces, IReadOnlyList<MaterialPiece> inputs)
    {
        var output = op.Outputs.FirstOrDefault() ?? Guid.NewGuid().ToString("n");
        // The cell height defaults to 1, and rows are placed at y = row × cellHeight regardless of
        // each slice's own height.
        var cellHeight = op.Dimensions.GetValueOrDefault("cellHeight", 1);
        // The default panel width is the largest absolute right edge across all inputs, taken
        // before X is normalised.
        var panelWidth = op.Dimensions.GetValueOrDefault("panelWidth", inputs.Max(p => p.Regions.Max(r => r.Polygon.Bounds().Right)));
        var flip = op.Parameters.GetValueOrDefault("flipOddRows", "false") == "true";
        var regions = new List<DesignRegion>();
        for (var row = 0; row < inputs.Count; row++)
        {
            var input = inputs[row];
            var bounds = input.Regions.Select(r => r.Polygon.Bounds()).ToList();
            var minX = bounds.Min(b => b.X);
            var minY = bounds.Min(b => b.Y);
            var shouldFlip = flip && row % 2 == 1;
            foreach (var region in input.Regions)
            {
                var clone = CloneRegion(region);
                clone.Id = Guid.NewGuid().ToString("n");
                var points = region.Polygon.Points.Select(p =>
                {
                    var localX = p.X - minX;
                    var localY = p.Y - minY;
                    // Flipped rows reflect X across the panel width: with panelWidth 10, a local x
                    // of 2 becomes 8. Y keeps its offset within the row.
                    return new Point2D(shouldFlip ? panelWidth - localX : localX, row * cellHeight + localY);
                }).ToArray();
                clone.Polygon = new Polygon2D(points);
                // Flipped regions get 180 added to ShapeRotationDegrees, normalised through
                // RegionEditor.NormalizeDegrees.
                clone.ShapeRotationDegrees = shouldFlip ? RegionEditor.NormalizeDegrees(clone.ShapeRotationDegrees + 180) : clone.ShapeRotationDegrees;
                clone.Ancestry ??= new RegionAncestry();
                clone.Ancestry.SourcePieceId = input.Id;
                clone.Ancestry.BlockRow = row;
                clone.Ancestry.AppliedTransform = shouldFlip ? "Rotate180" : "None";
                clone.Ancestry.Operations.Add("rearrange-slice");
                regions.Add(clone);
            }
        }
        pieces[output] = new MaterialPiece
        {
            Id = output,
            Label = output,
            Kind = PieceKind.Assembly,
            SpeciesId = "assembly",
            GrainExposure = GrainExposure.FaceGrain,
            Regions = regions,
            Thickness = inputs.Min(p => p.Thickness),
            TransformationHistory = ["rearrange-grid-slices"]
        };
        foreach (var input in inputs) pieces.Remove(input.Id);
    }

    /// <summary>
    /// Regions and history are copied into new lists, so changing the clone leaves the source piece
    /// as it was. SourceOperationId and SourcePieceId are not copied.
    /// </summary>
    private static MaterialPiece ClonePiece(MaterialPiece p) => new()
    {
        Id = p.Id, Label = p.Label, Kind = p.Kind, Thickness = p.Thickness, Length = p.Length, Width = p.Width, SpeciesId = p.SpeciesId, GrainExposure = p.GrainExposure, LongGrainDirection = p.LongGrainDirection, ParentAssemblyId = p.ParentAssemblyId, Regions = p.Regions.Select(CloneRegion).ToList(), TransformationHistory = p.TransformationHistory.ToList()
    };

    /// <summary>
    /// Parses "0,0;4,0;0,4" style text with the invariant culture, so '.' is the decimal point.
    /// Empty entries are skipped, extra coordinates are ignored, and a pair with one value or a bad
    /// number throws, which Simulate records as a diagnostic.
    /// </summary>
    private static Polygon2D ParsePolygon(string text) => new(text
        .Split(';', StringSplitOptions.RemoveEmptyEntries)
        .Select(part =>
        {
            var coords = part.Split(',', StringSplitOptions.TrimEntries);
            return new Point2D(
                double.Parse(coords[0], CultureInfo.InvariantCulture),
                double.Parse(coords[1], CultureInfo.InvariantCulture));
        })
        .ToArray());

    private static List<Point2D> ParsePositions(string text) => text
        .Split(';', StringSplitOptions.RemoveEmptyEntries)
        .Select(part =>
        {
            var coords = part.Split(',', StringSplitOptions.TrimEntries);
            return new Point2D(
                double.Parse(coords[0], CultureInfo.InvariantCulture),
                double.Parse(coords[1], CultureInfo.InvariantCulture));
        })
        .ToList();

    /// <summary>
    /// The region id is kept. The ancestry and its operations list are new copies, so appending an
    /// operation to the clone leaves the source region's history unchanged.
    /// </summary>
    private static DesignRegion CloneRegion(DesignRegion r) => new()
    {
        Id = r.Id, SpeciesId = r.SpeciesId, Polygon = r.Polygon, ShapeRotationDegrees = r.ShapeRotationDegrees, GrainAngleDegrees = r.GrainAngleDegrees,
        Label = r.Label, Notes = r.Notes,
        Ancestry = r.Ancestry is null ? null : new RegionAncestry { SourcePieceId = r.Ancestry.SourcePieceId, SourceRegionId = r.Ancestry.SourceRegionId, MasterBlockRegionId = r.Ancestry.MasterBlockRegionId, BlockRow = r.Ancestry.BlockRow, BlockColumn = r.Ancestry.BlockColumn, AppliedTransform = r.Ancestry.AppliedTransform, Operations = r.Ancestry.Operations.ToList() }
    };

    /// <summary>
    /// Without a plan, the construction aspects come from ConstructionCheck.NotChecked and there
    /// are no diagnostics.
    /// </summary>
    public VerificationResult Compare(IReadOnlyList<DesignRegion> target, IReadOnlyList<DesignRegion> actual, BoardSettings settings) => Compare(target, actual, settings, null, Array.Empty<string>());

    public VerificationResult Compare(IReadOnlyList<DesignRegion> target, IReadOnlyList<DesignRegion> actual, BoardSettings settings, ConstructionPlan? plan, IReadOnlyList<string>? diagnostics)
    {
        // Canonical keys use the board's linear tolerance with the default area and angle
        // tolerances.
        var tolerance = new GeometryTolerance(settings.GeometryTolerance, GeometryTolerance.Default.Area, GeometryTolerance.Default.AngleDegrees);
        // Keys join species and canonical shape and are sorted, so region order does not affect
        // the match.
        var targetKeys = target.Select(r => r.SpeciesId + ":" + r.Polygon.CanonicalKey(tolerance)).OrderBy(x => x).ToArray();
        var actualKeys = actual.Select(r => r.SpeciesId + ":" + r.Polygon.CanonicalKey(tolerance)).OrderBy(x => x).ToArray();
        // The mismatch is the difference of total areas: a target of 16 against an actual of 15.5
        // gives 0.5.
        var result = new VerificationResult { GeometricMismatch = Math.Abs(target.Sum(r => r.Polygon.Area()) - actual.Sum(r => r.Polygon.Area())) };
        // Except works on sets, so duplicates collapse: two identical target regions against one
        // matching actual region count 0 here.
        result.SpeciesMismatchCount = targetKeys.Except(actualKeys).Count() + actualKeys.Except(targetKeys).Count();
        // An exact match needs the sorted key lists to be equal, duplicates included. Otherwise
        // the result is within tolerance only when the area difference is at most
        // settings.GeometryTolerance and no key is missing on either side; anything else is
        // Invalid.
        result.GeometryMatchStatus = targetKeys.SequenceEqual(actualKeys) ? VerificationStatus.VerifiedExact : result.GeometricMismatch <= settings.GeometryTolerance && result.SpeciesMismatchCount == 0 ? VerificationStatus.VerifiedWithinTolerance : VerificationStatus.Invalid;
        // Simulation diagnostics and the number of target regions are passed to the construction
        // check.
        var construction = plan is null ? ConstructionCheck.NotChecked() : ConstructionCheck.Evaluate(plan, diagnostics, target.Count);
        result.ConstructionValidityStatus = construction.ConstructionValidityStatus;
        result.GrainValidityStatus = construction.GrainValidityStatus;
        result.MaterialTraceabilityStatus = construction.MaterialTraceabilityStatus;
        result.KerfValidityStatus = construction.KerfValidityStatus;
        result.PhysicalPlausibilityStatus = construction.PhysicalPlausibilityStatus;
        result.Messages.AddRange(construction.Messages);

        var constructionLegitimate = result.ConstructionValidityStatus == VerificationAspectStatus.Pass
            && result.GrainValidityStatus == VerificationAspectStatus.Pass
            && result.MaterialTraceabilityStatus == VerificationAspectStatus.Pass
            && result.KerfValidityStatus == VerificationAspectStatus.Pass
            && result.PhysicalPlausibilityStatus is VerificationAspectStatus.Pass or VerificationAspectStatus.Warning;
        // A geometric match is reported only when every construction aspect passes. Physical
        // plausibility may also be Warning. If any other aspect fails, the status drops to
        // Invalid even when the shapes match exactly.
        result.Status = result.GeometryMatchStatus is VerificationStatus.VerifiedExact or VerificationStatus.VerifiedWithinTolerance && constructionLegitimate
            ? result.GeometryMatchStatus
            : VerificationStatus.Invalid;
        // The message follows the geometry result first, then construction legitimacy.
        if (result.GeometryMatchStatus == VerificationStatus.Invalid) result.Messages.Add("Simulated end-grain result does not match the target pattern.");
        else if (!constructionLegitimate) result.Messages.Add("Geometrically matched but construction legitimacy did not pass.");
        else result.Messages.Add("Simulated result matches the target pattern and construction legitimacy checks passed.");
        return result;
    }
}
