/*
 * Two strategies share one strip plan builder. StripGlueUpStrategy needs at least two regions of
 * equal height. CheckerboardStrategy needs at least four regions of identical width and height.
 * Both call BuildSharedStripPlan, which orders the regions into a full row-by-column grid of equal
 * rectangles. It requires every row to repeat the first row's species order or its reverse. It
 * then emits one ripped strip per column, a first glue-up, a half flatten, and a chain of
 * crosscuts, one slice per row. After that come a rearrange step, a second glue-up and a final
 * half flatten. An empty plan signals rejection, and both callers turn it into null instead of
 * verifying it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EndGrainDesigner.Domain;
using EndGrainDesigner.Geometry;

namespace EndGrainDesigner.Solver;

internal sealed class StripGlueUpStrategy : SolverStrategyBase
{
    public override string Name => "Straight strip glue-up";

    public override CandidateSolution? TrySolve(EndGrainProject project, CancellationToken cancellationToken, Action<SolverProgress>? progress = null)
    {
        if (project.TargetDesign.Count < 2) return null;
        // Heights are compared after rounding to three decimals, so tiny floating-point
        // differences do not split them.
        if (project.TargetDesign.Select(r => Math.Round(r.Polygon.Bounds().Height, 3)).Distinct().Count() > 1) return null;
        var shared = PlanFromSharedStripProcess("Straight strip glue-up from shared long stock", project);
        // Zero operations means the shared builder rejected the layout.
        return shared.Operations.Count == 0 ? null : Verify(project, shared);
    }

    /// <summary>
    /// A fresh CheckerboardStrategy is created on each call only to reach its public builder.
    /// </summary>
    private ConstructionPlan PlanFromSharedStripProcess(string name, EndGrainProject project) => new CheckerboardStrategy().BuildSharedStripPlan(name, project);
}

internal sealed class CheckerboardStrategy : SolverStrategyBase
{
    public override string Name => "Checkerboard decomposition";

    public override CandidateSolution? TrySolve(EndGrainProject project, CancellationToken cancellationToken, Action<SolverProgress>? progress = null)
    {
        if (project.TargetDesign.Count < 4) return null;
        var bounds = project.TargetDesign.Select(r => r.Polygon.Bounds()).ToList();
        // Both width and height, rounded to three decimals, must each take a single value across
        // all regions.
        if (bounds.Select(b => Math.Round(b.Width, 3)).Distinct().Count() > 1 || bounds.Select(b => Math.Round(b.Height, 3)).Distinct().Count() > 1) return null;
        var plan = BuildSharedStripPlan("Checkerboard strip glue-up, crosscut, and second glue-up plan", project);
        return plan.Operations.Count == 0 ? null : Verify(project, plan);
    }

    public ConstructionPlan BuildSharedStripPlan(string name, EndGrainProject project)
    {
        var plan = new ConstructionPlan { Name = name };
        // Sorting by top and then by left makes the list read row by row.
        var regions = project.TargetDesign.OrderBy(r => r.Polygon.Bounds().Y).ThenBy(r => r.Polygon.Bounds().X).ToList();
        if (regions.Count == 0 || regions.Any(r => !IsAxisAlignedRectangle(r))) return new ConstructionPlan { Name = name };
        var boundsList = regions.Select(r => r.Polygon.Bounds()).ToList();
        // The builder later requires all sizes to be equal, so these minimums are simply the
        // common cell width and height.
        var stripWidth = boundsList.Min(b => b.Width);
        var cellHeight = boundsList.Min(b => b.Height);
        // Distinct tops and lefts, rounded to four decimals, define the rows and columns of the
        // grid.
        var rowTops = boundsList.Select(b => Math.Round(b.Y, 4)).Distinct().OrderBy(v => v).ToList();
        var columnLefts = boundsList.Select(b => Math.Round(b.X, 4)).Distinct().OrderBy(v => v).ToList();
        var rowCount = rowTops.Count; var columnCount = columnLefts.Count;
        // The grid must be full. For example, two distinct tops and three distinct lefts need
        // exactly six regions; five regions are rejected.
        if (rowCount * columnCount != regions.Count) return new ConstructionPlan { Name = name };
        if (boundsList.Select(b => Math.Round(b.Width, 4)).Distinct().Count() != 1 || boundsList.Select(b => Math.Round(b.Height, 4)).Distinct().Count() != 1) return new ConstructionPlan { Name = name };
        var grid = new DesignRegion[rowCount, columnCount];
        foreach (var region in regions)
        {
            var bounds = region.Polygon.Bounds();
            // Looks up the rounded corner in the row and column lists to place the region in its
            // cell.
            var row = rowTops.IndexOf(Math.Round(bounds.Y, 4)); var col = columnLefts.IndexOf(Math.Round(bounds.X, 4));
            if (row < 0 || col < 0) return new ConstructionPlan { Name = name };
            grid[row, col] = region;
        }
        // The first row's species sequence is the reference order, and each column strip is cut
        // from its species.
        var rowOrder = Enumerable.Range(0, columnCount).Select(c => grid[0, c].SpeciesId).ToList();
        var alternateRows = false;
        // Each row must equal the reference order or its reverse, ignoring case. For example, with
        // reference A,B,C, a row C,B,A sets alternateRows, and a row A,C,B rejects the whole
        // layout.
        for (var row = 0; row < rowCount; row++)
        {
            var candidateOrder = Enumerable.Range(0, columnCount).Select(c => grid[row, c].SpeciesId).ToList();
            if (!candidateOrder.SequenceEqual(rowOrder, StringComparer.OrdinalIgnoreCase))
            {
                if (candidateOrder.SequenceEqual(rowOrder.AsEnumerable().Reverse(), StringComparer.OrdinalIgnoreCase)) alternateRows = true;
                else return new ConstructionPlan { Name = name };
            }
        }
        var stripIds = new List<string>();
        for (var column = 0; column < columnCount; column++)
        {
            var species = rowOrder[column];
            var stockId = $"stock-column-{column + 1}-{species}";
            var stripId = $"strip-column-{column + 1}";
            var offcutId = $"offcut-column-{column + 1}";
            // Stock covers all rows plus one kerf per row. With cell height 50, four rows and a 3
            // kerf, the length is 50*4 + 3*4 = 212.
            plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.CreateStock, Outputs = [stockId], Description = $"Start with one long {species} board for column {column + 1}.", Dimensions = new() { ["x"] = 0, ["y"] = 0, ["width"] = stripWidth + project.Board.SawKerf, ["length"] = cellHeight * rowCount + project.Board.SawKerf * rowCount, ["thickness"] = project.Board.PreferredStockThickness }, Parameters = new() { ["species"] = species, ["label"] = $"{species} column {column + 1} board", ["solverGenerated"] = "true" } });
            // The rip line sits half a kerf past the strip width, so the kerf falls on the offcut
            // side. The offcut is marked as discarded.
            plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.RipCut, Inputs = [stockId], Outputs = [stripId, offcutId], Description = $"Rip column {column + 1} {species} strip to {stripWidth:0.###} width.", Dimensions = new() { ["at"] = stripWidth + project.Board.SawKerf / 2, ["kerf"] = project.Board.SawKerf }, Parameters = new() { ["solverGenerated"] = "true", ["discardSecond"] = "true" } });
            stripIds.Add(stripId);
        }
        // Strips are glued in reference order, which the stripOrder parameter records.
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.GlueStrips, Inputs = stripIds, Outputs = ["first-glue-up-panel"], Description = $"First glue-up: glue column strips into a {columnCount}-strip panel.", Parameters = new() { ["solverGenerated"] = "true", ["stripOrder"] = string.Join(",", rowOrder) } });
        // Only half the flattening allowance is used here. The other half goes to the final
        // flatten.
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.Flatten, Inputs = ["first-glue-up-panel"], Outputs = ["flattened-panel"], Description = "Flatten the first glue-up panel before crosscutting slices.", Dimensions = new() { ["loss"] = project.Board.FlatteningAllowance / 2 }, Parameters = new() { ["solverGenerated"] = "true" } });
        var sliceIds = new List<string>();
        var remainingInput = "flattened-panel";
        // Each crosscut takes the remainder from the previous cut. With three rows, the chain is
        // flattened-panel, then remaining-panel-1, then remaining-panel-2. The last leftover is
        // named as kerf and discarded.
        for (var row = 0; row < rowCount; row++)
        {
            var sliceId = $"slice-{row + 1}";
            var remainingId = row == rowCount - 1 ? $"slice-{row + 1}-kerf" : $"remaining-panel-{row + 1}";
            plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.Crosscut, Inputs = [remainingInput], Outputs = [sliceId, remainingId], Description = $"Crosscut slice {row + 1} at {cellHeight:0.###}; keep slice indexed for final order.", Dimensions = new() { ["at"] = cellHeight + project.Board.SawKerf / 2, ["kerf"] = project.Board.SawKerf }, Parameters = new() { ["solverGenerated"] = "true", ["discardSecond"] = row == rowCount - 1 ? "true" : "false" } });
            sliceIds.Add(sliceId); remainingInput = remainingId;
        }
        // flipOddRows is true when at least one row was reversed. panelWidth is the strip width
        // times the column count, and sliceOrder lists slices 1 through rowCount.
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.Rearrange, Inputs = sliceIds, Outputs = ["rearranged-slices"], Description = "Rotate or flip alternating slices and arrange them in checkerboard order.", Dimensions = new() { ["cellHeight"] = cellHeight, ["panelWidth"] = stripWidth * columnCount }, Parameters = new() { ["solverGenerated"] = "true", ["gridRearrange"] = "true", ["flipOddRows"] = alternateRows ? "true" : "false", ["sliceOrder"] = string.Join(",", Enumerable.Range(1, rowCount).Select(i => $"slice-{i}")) } });
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.GlueSlices, Inputs = ["rearranged-slices"], Outputs = ["final-board"], Description = "Second glue-up: glue crosscut slices into the final board blank.", Parameters = new() { ["solverGenerated"] = "true" } });
        // This final flatten uses the second half of the flattening allowance.
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.Flatten, Inputs = ["final-board"], Outputs = ["finished-board"], Description = "Flatten and sand to final board thickness.", Dimensions = new() { ["loss"] = project.Board.FlatteningAllowance / 2 }, Parameters = new() { ["solverGenerated"] = "true" } });
        return plan;
    }
}
