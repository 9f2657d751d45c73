/*
 * Builds construction plans for boards whose target design is made only of rectangles. TrySolve
 * runs three planners (full-width row bands, full-length column bands, and a recursive slicing
 * tree), drops the ones that fail, and passes the plan with the fewest operations to Verify. Every
 * planner appends numbered OperationRecords to one ConstructionPlan. These records are chained
 * through the string names in Inputs and Outputs, so the names made by AddComponentSequence,
 * BuildNode and CombineChildren must not repeat within a plan. Decompose, IsRowGroup,
 * IsColumnGroup and CoversLine do the geometry tests that decide whether a layout can be built
 * band by band.
 */
using EndGrainDesigner.Domain;
using EndGrainDesigner.Geometry;
using EndGrainDesigner.Simulation;

namespace EndGrainDesigner.Solver;

internal sealed class RectangularRowColumnAssemblyStrategy : SolverStrategyBase
{
    public override string Name => "Rectangular row/column assembly";

    /// <summary>
    /// Returns null when no planner fits. Otherwise it returns whatever Verify makes of the
    /// cheapest plan.
    /// </summary>
    public override CandidateSolution? TrySolve(EndGrainProject project, CancellationToken cancellationToken, Action<SolverProgress>? progress = null)
    {
        // A single region gives nothing to assemble, and any region that fails
        // IsAxisAlignedRectangle rules out every rectangular planner. So both cases stop before
        // any planning work.
        if (project.TargetDesign.Count < 2 || project.TargetDesign.Any(r => !IsAxisAlignedRectangle(r))) return null;
        // All three planners are always run. LINQ OrderBy is a stable sort, so when operation
        // counts tie, the earlier entry wins in the order rows, columns, recursive.
        var plans = new[] { TryPlanRows(project), TryPlanColumns(project), TryPlanRecursive(project) }
            .Where(p => p != null)
            .Cast<ConstructionPlan>()
            .OrderBy(p => p.Operations.Count)
            .ToList();
        return plans.Count == 0 ? null : Verify(project, plans[0]);
    }

    /// <summary>
    /// Builds a plan from a slicing tree of the whole finished board. The origin is at 0,0, X runs
    /// along FinishedWidth and Y along FinishedLength.
    /// </summary>
    private ConstructionPlan? TryPlanRecursive(EndGrainProject project)
    {
        var bounds = new Rect2D(0, 0, project.Board.FinishedWidth, project.Board.FinishedLength);
        var root = Decompose(project.TargetDesign, bounds, project.Board.GeometryTolerance, 0);
        // A tree that uses only one direction is rejected. Such a layout is either a plain row or
        // column plan, or a stack of same-direction groups, and this planner is kept for mixed
        // layouts. For example, a root that is a single RowGroup has ContainsVertical false and
        // returns null.
        if (root == null || !root.ContainsHorizontal || !root.ContainsVertical) return null;

        var plan = new ConstructionPlan
        {
            Name = "Recursive rectangular assembly",
            Notes = "Chosen because the target requires a slicing-tree decomposition where different child assemblies use different row/column directions. " + root.Describe()
        };
        // BuildNode walks the tree depth first and appends each child's cuts and glue-ups before
        // its parent's. The name it returns is the root assembly.
        var rootName = BuildNode(plan, project, root, "board");
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.GluePieces, Inputs = { rootName }, Outputs = { "final-board" }, Description = "Glue child assemblies into the final recursive rectangular panel.", Parameters = new() { ["solverGenerated"] = "true", ["recursiveAssembly"] = "true" } });
        // These plans flatten only once, so each takes the whole FlatteningAllowance, the same in
        // all three plans.
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.Flatten, Inputs = { "final-board" }, Outputs = { "finished-board" }, Description = "Flatten final panel.", Dimensions = new() { ["loss"] = project.Board.FlatteningAllowance }, Parameters = new() { ["solverGenerated"] = "true" } });
        return plan;
    }

    private ConstructionPlan? TryPlanRows(EndGrainProject project)
    {
        // Rows are grouped by top edge rounded to 4 decimals and then sorted left to right. The
        // later checks compare against GeometryTolerance instead, so tops that round to different
        // keys still count as separate rows.
        var rows = project.TargetDesign
            .GroupBy(r => Math.Round(r.Polygon.Bounds().Y, 4))
            .OrderBy(g => g.Key)
            .Select(g => g.OrderBy(r => r.Polygon.Bounds().X).ToList())
            .ToList();
        if (rows.Count == 0) return null;

        var plan = new ConstructionPlan
        {
            Name = "Horizontal row assembly for unequal rectangular cells",
            Notes = "Chosen because the target decomposes into complete horizontal bands; within each band, shared species stock is cut into retained rectangular components before row and board glue-up. Competing checkerboard/strip strategies are rejected when cell sizes or row species sequences are not uniform."
        };
        var rowOutputs = new List<string>();
        foreach (var row in rows)
        {
            var y = row[0].Polygon.Bounds().Y;
            var h = row[0].Polygon.Bounds().Height;
            // Every cell in a row must share the first cell's top and height within tolerance. One
            // taller cell makes the whole row plan fail, because the band is cut from stock of a
            // single height.
            if (row.Any(r => Math.Abs(r.Polygon.Bounds().Y - y) > project.Board.GeometryTolerance || Math.Abs(r.Polygon.Bounds().Height - h) > project.Board.GeometryTolerance)) return null;
            // The cells must tile the full finished width from 0 with no gap or overlap. For
            // example, widths 4 and 6 starting at 0 and 4 cover a width of 10, but a gap leaves
            // the plan null.
            if (!CoversLine(row.Select(r => r.Polygon.Bounds()).ToList(), project.Board.FinishedWidth, project.Board.GeometryTolerance, true)) return null;
            rowOutputs.Add(AddComponentSequence(plan, project, row, $"row-{rowOutputs.Count + 1}", h, horizontal: true));
        }

        // The rows themselves must stack from 0 to FinishedLength. This is tested after all the
        // row operations are appended, but a failure discards the whole plan, so those operations
        // are never used.
        if (!CoversLine(rows.Select(row => row[0].Polygon.Bounds()).ToList(), project.Board.FinishedLength, project.Board.GeometryTolerance, false)) return null;
        // Each completed row is placed at X 0 and at its own top Y. The order of the positions
        // matches rowOutputs.
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.Rearrange, Inputs = rowOutputs, Outputs = { "final-row-layout" }, Description = "Arrange completed row assemblies top-to-bottom.", Parameters = new() { ["solverGenerated"] = "true", ["componentAssembly"] = "true", ["positions"] = PositionText(rows.Select(row => new Point2D(0, row[0].Polygon.Bounds().Y))) } });
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.GluePieces, Inputs = { "final-row-layout" }, Outputs = { "final-board" }, Description = "Glue row assemblies into the final panel.", Parameters = new() { ["solverGenerated"] = "true" } });
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.Flatten, Inputs = { "final-board" }, Outputs = { "finished-board" }, Description = "Flatten and finish the row-assembled board.", Dimensions = new() { ["loss"] = project.Board.FlatteningAllowance }, Parameters = new() { ["solverGenerated"] = "true" } });
        return plan;
    }

    /// <summary>
    /// Mirrors TryPlanRows with X and Y swapped. Cells are grouped by left edge, each column must
    /// keep one left edge and width, and the columns must tile FinishedWidth.
    /// </summary>
    private ConstructionPlan? TryPlanColumns(EndGrainProject project)
    {
        var columns = project.TargetDesign
            .GroupBy(r => Math.Round(r.Polygon.Bounds().X, 4))
            .OrderBy(g => g.Key)
            .Select(g => g.OrderBy(r => r.Polygon.Bounds().Y).ToList())
            .ToList();
        if (columns.Count == 0) return null;

        var plan = new ConstructionPlan
        {
            Name = "Vertical column assembly for unequal rectangular cells",
            Notes = "Chosen because the target decomposes into complete vertical bands; within each band, shared species stock is cut into retained rectangular components before column and board glue-up. Competing checkerboard/strip strategies are rejected when cell sizes or column species sequences are not uniform."
        };
        var columnOutputs = new List<string>();
        foreach (var column in columns)
        {
            var x = column[0].Polygon.Bounds().X;
            var w = column[0].Polygon.Bounds().Width;
            if (column.Any(r => Math.Abs(r.Polygon.Bounds().X - x) > project.Board.GeometryTolerance || Math.Abs(r.Polygon.Bounds().Width - w) > project.Board.GeometryTolerance)) return null;
            if (!CoversLine(column.Select(r => r.Polygon.Bounds()).ToList(), project.Board.FinishedLength, project.Board.GeometryTolerance, false)) return null;
            columnOutputs.Add(AddComponentSequence(plan, project, column, $"column-{columnOutputs.Count + 1}", w, horizontal: false));
        }

        if (!CoversLine(columns.Select(column => column[0].Polygon.Bounds()).ToList(), project.Board.FinishedWidth, project.Board.GeometryTolerance, true)) return null;
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.Rearrange, Inputs = columnOutputs, Outputs = { "final-column-layout" }, Description = "Arrange completed column assemblies left-to-right.", Parameters = new() { ["solverGenerated"] = "true", ["componentAssembly"] = "true", ["positions"] = PositionText(columns.Select(column => new Point2D(column[0].Polygon.Bounds().X, 0))) } });
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.GluePieces, Inputs = { "final-column-layout" }, Outputs = { "final-board" }, Description = "Glue column assemblies into the final panel.", Parameters = new() { ["solverGenerated"] = "true" } });
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.Flatten, Inputs = { "final-board" }, Outputs = { "finished-board" }, Description = "Flatten and finish the column-assembled board.", Dimensions = new() { ["loss"] = project.Board.FlatteningAllowance }, Parameters = new() { ["solverGenerated"] = "true" } });
        return plan;
    }

    /// <summary>
    /// Turns one band into operations and returns the name of its glued assembly. Cells are grouped
    /// by species. Each species gets one shared stock piece, which is trimmed to the band's fixed
    /// size and then cut into cells one at a time. After that, all cells are put back in the order
    /// of the regions argument and glued. fixedSize is the row height when horizontal, otherwise
    /// the column width.
    /// </summary>
    private string AddComponentSequence(ConstructionPlan plan, EndGrainProject project, IReadOnlyList<DesignRegion> regions, string prefix, double fixedSize, bool horizontal)
    {
        // Keyed by each cell's index in regions. This lets pieces made species by species be
        // gathered back in band order at the end.
        var piecesByRegionIndex = new Dictionary<int, string>();
        foreach (var speciesGroup in regions.Select((region, index) => new { region, index }).GroupBy(x => x.region.SpeciesId))
        {
            // Within one species, cells are cut in order along the band, left to right for rows
            // and top to bottom for columns.
            var inOrder = speciesGroup.OrderBy(x => horizontal ? x.region.Polygon.Bounds().X : x.region.Polygon.Bounds().Y).ToList();
            // The sum of this species' cell lengths along the band. For example, oak cells 2 and 3
            // wide in a row give 5.
            var fixedTotal = inOrder.Sum(x => horizontal ? x.region.Polygon.Bounds().Width : x.region.Polygon.Bounds().Height);
            // Every character that is not a letter or digit becomes '-', and letters are
            // lowercased. The result is safe to use inside the generated names.
            var sid = SanitizeId(speciesGroup.Key);
            var stock = $"{prefix}-{sid}-shared-stock";
            var strip = $"{prefix}-{sid}-strip";
            var waste = $"{prefix}-{sid}-strip-waste";

            // The stock allows one kerf per cell along the band and one kerf across it. For the
            // oak example, with kerf 0.125 and row height 1.5, the stock is 5 + 2 × 0.125 = 5.25
            // wide and 1.5 + 0.125 = 1.625 long. The strip cut then falls at 1.5 + 0.0625 =
            // 1.5625.
            plan.Operations.Add(new OperationRecord
            {
                Number = plan.Operations.Count + 1,
                Type = OperationType.CreateStock,
                Outputs = { stock },
                Description = $"Prepare shared {speciesGroup.Key} stock for {prefix}; it will yield {inOrder.Count} retained component(s).",
                Dimensions = new() { ["x"] = 0, ["y"] = 0, ["width"] = horizontal ? fixedTotal + project.Board.SawKerf * inOrder.Count : fixedSize + project.Board.SawKerf, ["length"] = horizontal ? fixedSize + project.Board.SawKerf : fixedTotal + project.Board.SawKerf * inOrder.Count, ["thickness"] = project.Board.PreferredStockThickness },
                Parameters = new() { ["species"] = speciesGroup.Key, ["solverGenerated"] = "true", ["sharedStock"] = "true", ["label"] = $"{prefix} {speciesGroup.Key} shared stock" }
            });

            // This first cut is only valid because the surrounding orchestration provides an exact uniform
            // band width. It produces one complete strip; the second cut is intentionally modeled as waste.
            plan.Operations.Add(new OperationRecord
            {
                Number = plan.Operations.Count + 1,
                Type = horizontal ? OperationType.Crosscut : OperationType.RipCut,
                Inputs = { stock },
                Outputs = { strip, waste },
                Description = horizontal ? $"Crosscut {speciesGroup.Key} stock to {fixedSize:0.###} row height." : $"Rip {speciesGroup.Key} stock to {fixedSize:0.###} column width.",
                Dimensions = new() { ["at"] = fixedSize + project.Board.SawKerf / 2.0, ["kerf"] = project.Board.SawKerf },
                Parameters = new() { ["solverGenerated"] = "true", ["discardSecond"] = "true" }
            });

            // Each cut consumes the current strip and yields a piece plus a remainder. The
            // remainder becomes the input of the next cut, so the cuts must stay in this order.
            var currentStrip = strip;
            for (var i = 0; i < inOrder.Count; i++)
            {
                var item = inOrder[i];
                var region = item.region;
                var originalIndex = item.index;
                var bounds = region.Polygon.Bounds();
                // The piece name uses the cell's index in the band, not its cut order. So names
                // stay unique within the prefix even when several species are interleaved.
                var pieceName = $"{prefix}-piece-{originalIndex + 1}";
                var remainder = $"{prefix}-{sid}-remainder-{i + 1}";
                var length = horizontal ? bounds.Width : bounds.Height;
                // The cut falls half a kerf past the piece length. Only the offcut after the last
                // cell of a species is marked as discarded, because earlier remainders still feed
                // later cuts.
                plan.Operations.Add(new OperationRecord
                {
                    Number = plan.Operations.Count + 1,
                    Type = horizontal ? OperationType.RipCut : OperationType.Crosscut,
                    Inputs = { currentStrip },
                    Outputs = { pieceName, remainder },
                    Description = $"Cut retained {prefix} component {originalIndex + 1} from shared {speciesGroup.Key} stock to {bounds.Width:0.###} by {bounds.Height:0.###}.",
                    Dimensions = new() { ["at"] = length + project.Board.SawKerf / 2.0, ["kerf"] = project.Board.SawKerf },
                    Parameters = new() { ["solverGenerated"] = "true", ["discardSecond"] = i == inOrder.Count - 1 ? "true" : "false", ["retainedComponent"] = "true" }
                });
                piecesByRegionIndex[originalIndex] = pieceName;
                currentStrip = remainder;
            }
        }

        // This lookup succeeds for every index, because each region falls into exactly one species
        // group and so receives a piece name.
        var inputs = Enumerable.Range(0, regions.Count).Select(i => piecesByRegionIndex[i]).ToList();
        var layoutName = $"{prefix}-layout";
        // The positions are each cell's absolute top-left corner on the board, in the same order
        // as inputs.
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.Rearrange, Inputs = inputs, Outputs = { layoutName }, Description = $"Arrange {prefix} components in target order.", Parameters = new() { ["solverGenerated"] = "true", ["componentAssembly"] = "true", ["positions"] = PositionText(regions.Select(r => new Point2D(r.Polygon.Bounds().X, r.Polygon.Bounds().Y))) } });
        var assemblyName = $"{prefix}-assembly";
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.GluePieces, Inputs = { layoutName }, Outputs = { assemblyName }, Description = $"Glue {prefix} components into an assembly.", Parameters = new() { ["solverGenerated"] = "true" } });
        return assemblyName;
    }

    /// <summary>
    /// Only for building names, for example "Red Oak" becomes "red-oak". Distinct species can map
    /// to the same text.
    /// </summary>
    private static string SanitizeId(string text) => new string(text.Select(ch => char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : '-').ToArray());

    /// <summary>
    /// Builds one tree node and returns the name of its assembly. A group node makes one
    /// AddComponentSequence band per row or column. A split node first builds both children under
    /// prefixes like "board-child-1", then arranges and glues them. The nested prefixes keep every
    /// generated name unique.
    /// </summary>
    private string BuildNode(ConstructionPlan plan, EndGrainProject project, RectSliceNode node, string prefix)
    {
        switch (node.Kind)
        {
            case RectSliceKind.RowGroup:
            {
                var rows = RowsFor(node.Regions).ToList();
                var outputs = new List<string>();
                // Each row in a RowGroup already has a single height, because IsRowGroup checked
                // that. So the first cell's height is used as the band size.
                foreach (var row in rows) outputs.Add(AddComponentSequence(plan, project, row.OrderBy(r => r.Polygon.Bounds().X).ToList(), $"{prefix}-row-{outputs.Count + 1}", row[0].Polygon.Bounds().Height, horizontal: true));
                // The rows are placed at the node's left edge, not at X 0, because a child may
                // start partway across the board.
                return CombineChildren(plan, outputs, rows.Select(row => new Point2D(node.Bounds.X, row[0].Polygon.Bounds().Y)).ToList(), $"{prefix}-rows", "Build child using horizontal row assembly.");
            }
            case RectSliceKind.ColumnGroup:
            {
                var columns = ColumnsFor(node.Regions).ToList();
                var outputs = new List<string>();
                foreach (var column in columns) outputs.Add(AddComponentSequence(plan, project, column.OrderBy(r => r.Polygon.Bounds().Y).ToList(), $"{prefix}-column-{outputs.Count + 1}", column[0].Polygon.Bounds().Width, horizontal: false));
                return CombineChildren(plan, outputs, columns.Select(column => new Point2D(column[0].Polygon.Bounds().X, node.Bounds.Y)).ToList(), $"{prefix}-columns", "Build child using vertical column assembly.");
            }
            default:
            {
                var children = new List<string>();
                var positions = new List<Point2D>();
                for (var i = 0; i < node.Children.Count; i++)
                {
                    children.Add(BuildNode(plan, project, node.Children[i], $"{prefix}-child-{i + 1}"));
                    // Each child is placed at its own top-left corner. The children are in
                    // before-then-after order, as Decompose built them.
                    positions.Add(new Point2D(node.Children[i].Bounds.X, node.Children[i].Bounds.Y));
                }
                var description = node.Kind == RectSliceKind.HorizontalSplit ? $"Split board horizontally at Y = {node.SplitAt:0.###}." : $"Split board vertically at X = {node.SplitAt:0.###}.";
                return CombineChildren(plan, children, positions, $"{prefix}-split", description + " Glue child assemblies.");
            }
        }
    }

    /// <summary>
    /// Shared final step for tree nodes: a Rearrange of the inputs at the given positions, then a
    /// glue-up. Returns the name of the glued assembly. inputs and positions must line up index by
    /// index.
    /// </summary>
    private static string CombineChildren(ConstructionPlan plan, IReadOnlyList<string> inputs, IReadOnlyList<Point2D> positions, string prefix, string description)
    {
        var layoutName = $"{prefix}-layout";
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.Rearrange, Inputs = inputs.ToList(), Outputs = { layoutName }, Description = description, Parameters = new() { ["solverGenerated"] = "true", ["componentAssembly"] = "true", ["recursiveAssembly"] = "true", ["positions"] = PositionText(positions) } });
        var assemblyName = $"{prefix}-assembly";
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.GluePieces, Inputs = { layoutName }, Outputs = { assemblyName }, Description = "Glue child assemblies.", Parameters = new() { ["solverGenerated"] = "true", ["recursiveAssembly"] = "true" } });
        return assemblyName;
    }

    /// <summary>
    /// RowGroup and ColumnGroup are leaves built as bands. HorizontalSplit cuts across Y and
    /// VerticalSplit cuts across X, and each has exactly two children.
    /// </summary>
    private enum RectSliceKind { RowGroup, ColumnGroup, HorizontalSplit, VerticalSplit }

    /// <summary>
    /// A node of the slicing tree. Regions keeps every region under the node, including those of
    /// split nodes, though only group nodes build from it.
    /// </summary>
    private sealed class RectSliceNode
    {
        public RectSliceNode(RectSliceKind kind, Rect2D bounds, List<DesignRegion> regions, double splitAt = 0, List<RectSliceNode>? children = null)
        {
            Kind = kind;
            Bounds = bounds;
            Regions = regions;
            SplitAt = splitAt;
            Children = children ?? new List<RectSliceNode>();
        }

        public RectSliceKind Kind { get; }
        public Rect2D Bounds { get; }
        public List<DesignRegion> Regions { get; }
        public double SplitAt { get; }
        public List<RectSliceNode> Children { get; }
        /// <summary>
        /// True if this node or any node below it arranges material in rows. TryPlanRecursive uses
        /// this with ContainsVertical to demand a mix of directions.
        /// </summary>
        public bool ContainsHorizontal => Kind is RectSliceKind.RowGroup or RectSliceKind.HorizontalSplit || Children.Any(c => c.ContainsHorizontal);
        public bool ContainsVertical => Kind is RectSliceKind.ColumnGroup or RectSliceKind.VerticalSplit || Children.Any(c => c.ContainsVertical);

        /// <summary>
        /// Produces the tree as one line for the plan's Notes. Children follow their parent's text
        /// separated by spaces, indented by two spaces per depth level.
        /// </summary>
        public string Describe(int depth = 0)
        {
            var indent = new string(' ', depth * 2);
            string text = Kind switch
            {
                RectSliceKind.RowGroup => $"{indent}Build child using horizontal row assembly ({Regions.Count} region(s)).",
                RectSliceKind.ColumnGroup => $"{indent}Build child using vertical column assembly ({Regions.Count} region(s)).",
                RectSliceKind.HorizontalSplit => $"{indent}Split board horizontally at Y = {SplitAt:0.###}.",
                RectSliceKind.VerticalSplit => $"{indent}Split board vertically at X = {SplitAt:0.###}.",
                _ => indent + "Recursive rectangular assembly."
            };
            return Children.Count == 0 ? text : text + " " + string.Join(" ", Children.Select(c => c.Describe(depth + 1)));
        }
    }

    /// <summary>
    /// Searches for a slicing tree that covers bounds. It prefers treating the whole area as one
    /// row group, then as one column group. Otherwise it tries horizontal cuts from top to bottom,
    /// then vertical cuts from left to right, and keeps the first cut whose two halves both
    /// decompose. Depths above 32 give up and return null.
    /// </summary>
    private static RectSliceNode? Decompose(IReadOnlyList<DesignRegion> regions, Rect2D bounds, double tolerance, int depth)
    {
        if (regions.Count == 0 || depth > 32) return null;
        if (IsRowGroup(regions, bounds, tolerance)) return new RectSliceNode(RectSliceKind.RowGroup, bounds, regions.ToList());
        if (IsColumnGroup(regions, bounds, tolerance)) return new RectSliceNode(RectSliceKind.ColumnGroup, bounds, regions.ToList());
        // If both halves of a cut cannot be decomposed, the loop moves on to the next candidate
        // instead of failing. So the search can backtrack, and in the worst case it explores many
        // cut combinations.
        foreach (var cut in CandidateCuts(regions, bounds.Y, bounds.Bottom, true, tolerance))
        {
            if (!TryPartition(regions, cut, true, tolerance, out var before, out var after)) continue;
            // The half before the cut runs from the node's top to the cut, and the half after runs
            // from the cut to its bottom. Together they exactly tile bounds.
            var first = Decompose(before, new Rect2D(bounds.X, bounds.Y, bounds.Width, cut - bounds.Y), tolerance, depth + 1);
            var second = Decompose(after, new Rect2D(bounds.X, cut, bounds.Width, bounds.Bottom - cut), tolerance, depth + 1);
            if (first != null && second != null) return new RectSliceNode(RectSliceKind.HorizontalSplit, bounds, regions.ToList(), cut, new List<RectSliceNode> { first, second });
        }
        foreach (var cut in CandidateCuts(regions, bounds.X, bounds.Right, false, tolerance))
        {
            if (!TryPartition(regions, cut, false, tolerance, out var before, out var after)) continue;
            var first = Decompose(before, new Rect2D(bounds.X, bounds.Y, cut - bounds.X, bounds.Height), tolerance, depth + 1);
            var second = Decompose(after, new Rect2D(cut, bounds.Y, bounds.Right - cut, bounds.Height), tolerance, depth + 1);
            if (first != null && second != null) return new RectSliceNode(RectSliceKind.VerticalSplit, bounds, regions.ToList(), cut, new List<RectSliceNode> { first, second });
        }
        return null;
    }

    /// <summary>
    /// The candidate cut lines are the region edges that lie strictly inside the span by more than
    /// tolerance. They are rounded to 4 decimals, made distinct and sorted ascending. Edges on the
    /// boundary are left out because they would make an empty side.
    /// </summary>
    private static IEnumerable<double> CandidateCuts(IReadOnlyList<DesignRegion> regions, double min, double max, bool horizontal, double tolerance)
        => regions.SelectMany(r => { var b = r.Polygon.Bounds(); return horizontal ? new[] { b.Y, b.Bottom } : new[] { b.X, b.Right }; })
            .Where(v => v > min + tolerance && v < max - tolerance).Select(v => Math.Round(v, 4)).Distinct().OrderBy(v => v);

    /// <summary>
    /// Sorts each region to one side of the cut, allowing tolerance. With a cut at 10 and tolerance
    /// 0.01, a region spanning 5 to 10.005 goes before, and one starting at 9.995 goes after. A
    /// region that crosses the cut fails the whole partition.
    /// </summary>
    private static bool TryPartition(IReadOnlyList<DesignRegion> regions, double cut, bool horizontal, double tolerance, out List<DesignRegion> before, out List<DesignRegion> after)
    {
        before = new List<DesignRegion>();
        after = new List<DesignRegion>();
        foreach (var region in regions)
        {
            var b = region.Polygon.Bounds();
            var start = horizontal ? b.Y : b.X;
            var end = horizontal ? b.Bottom : b.Right;
            if (end <= cut + tolerance) before.Add(region);
            else if (start >= cut - tolerance) after.Add(region);
            else return false;
        }
        // A cut with all regions on one side is rejected, so every split makes progress.
        return before.Count > 0 && after.Count > 0;
    }

    /// <summary>
    /// True when the regions form full-width rows that stack to fill bounds exactly. Every row must
    /// keep one top and one height, and every row must tile the width starting at bounds.X.
    /// </summary>
    private static bool IsRowGroup(IReadOnlyList<DesignRegion> regions, Rect2D bounds, double tolerance)
    {
        var rows = RowsFor(regions).ToList();
        if (rows.Count == 0 || !CoversLine(rows.Select(row => row[0].Polygon.Bounds()).ToList(), bounds.Height, tolerance, horizontal: false, origin: bounds.Y)) return false;
        return rows.All(row =>
        {
            var h = row[0].Polygon.Bounds().Height;
            var y = row[0].Polygon.Bounds().Y;
            return row.All(r => Math.Abs(r.Polygon.Bounds().Y - y) <= tolerance && Math.Abs(r.Polygon.Bounds().Height - h) <= tolerance)
                && CoversLine(row.Select(r => r.Polygon.Bounds()).ToList(), bounds.Width, tolerance, true, origin: bounds.X);
        });
    }

    private static bool IsColumnGroup(IReadOnlyList<DesignRegion> regions, Rect2D bounds, double tolerance)
    {
        var columns = ColumnsFor(regions).ToList();
        if (columns.Count == 0 || !CoversLine(columns.Select(column => column[0].Polygon.Bounds()).ToList(), bounds.Width, tolerance, true, origin: bounds.X)) return false;
        return columns.All(column =>
        {
            var w = column[0].Polygon.Bounds().Width;
            var x = column[0].Polygon.Bounds().X;
            return column.All(r => Math.Abs(r.Polygon.Bounds().X - x) <= tolerance && Math.Abs(r.Polygon.Bounds().Width - w) <= tolerance)
                && CoversLine(column.Select(r => r.Polygon.Bounds()).ToList(), bounds.Height, tolerance, false, origin: bounds.Y);
        });
    }

    /// <summary>
    /// Rows are keyed by top edge rounded to 4 decimals, sorted top to bottom, with the cells in
    /// each row sorted left to right. ColumnsFor below does the same with the axes swapped.
    /// </summary>
    private static IEnumerable<List<DesignRegion>> RowsFor(IReadOnlyList<DesignRegion> regions)
        => regions.GroupBy(r => Math.Round(r.Polygon.Bounds().Y, 4)).OrderBy(g => g.Key).Select(g => g.OrderBy(r => r.Polygon.Bounds().X).ToList());

    private static IEnumerable<List<DesignRegion>> ColumnsFor(IReadOnlyList<DesignRegion> regions)
        => regions.GroupBy(r => Math.Round(r.Polygon.Bounds().X, 4)).OrderBy(g => g.Key).Select(g => g.OrderBy(r => r.Polygon.Bounds().Y).ToList());

    /// <summary>
    /// Measures coverage from 0, which matches the whole-board checks in TryPlanRows and
    /// TryPlanColumns.
    /// </summary>
    private static bool CoversLine(IReadOnlyList<Rect2D> bounds, double total, double tolerance, bool horizontal)
    {
        return CoversLine(bounds, total, tolerance, horizontal, 0);
    }

    /// <summary>
    /// Sorts the intervals by their start. Each one must begin where the previous one ended, within
    /// tolerance, and the last must end at origin + total. For example, origin 2 with spans 3 and 4
    /// reaches 9, which matches a total of 7. An overlap, a gap or a duplicated start each fail the
    /// test.
    /// </summary>
    private static bool CoversLine(IReadOnlyList<Rect2D> bounds, double total, double tolerance, bool horizontal, double origin)
    {
        var expected = origin;
        foreach (var b in bounds.OrderBy(b => horizontal ? b.X : b.Y))
        {
            var start = horizontal ? b.X : b.Y;
            var length = horizontal ? b.Width : b.Height;
            // Tolerance is applied at each joint separately, so small errors can add up across
            // many cells. Only the final total is checked once more.
            if (Math.Abs(start - expected) > tolerance) return false;
            expected += length;
        }
        return Math.Abs(expected - (origin + total)) <= tolerance;
    }
}
