/*
 * Builds a construction plan for targets made of two or more convex regions, where at least one
 * region is not an axis-aligned rectangle. Each region gets its own stock blank, sized to its
 * bounding box, and one angle cut that yields the shaped component. All components are then
 * arranged, glued and flattened. Operation numbers and the string ids that connect outputs to
 * later inputs are assigned in the order the operations are added. The finished plan goes to the
 * base class's Verify, and TrySolve returns that result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EndGrainDesigner.Domain;

namespace EndGrainDesigner.Solver;

internal sealed class PolygonComponentAssemblyStrategy : SolverStrategyBase
{
    public override string Name => "Convex polygon component assembly";

    public override CandidateSolution? TrySolve(EndGrainProject project, CancellationToken cancellationToken, Action<SolverProgress>? progress = null)
    {
        // Null means the strategy does not apply. This happens with fewer than two regions, or
        // when any region fails the convexity test below.
        if (project.TargetDesign.Count < 2 || project.TargetDesign.Any(r => !IsConvex(r.Polygon))) return null;
        // Rectangular grids and shared strips should keep their more efficient specialized strategies.
        if (project.TargetDesign.All(IsAxisAlignedRectangle)) return null;

        var plan = new ConstructionPlan
        {
            Name = Name,
            Notes = "Chosen because the target contains non-rectangular convex components with shared finished boundaries. Rectangular row/column and strip strategies are rejected for non-rectangular geometry; each polygon component is cut from traceable stock with ordered angle-cut metadata before glue-up."
        };
        var assemblyInputs = new List<string>();
        // Operations are added in target order, as one CreateStock and one AngleCut per region.
        // Region i (zero-based) therefore gets operations 2i+1 and 2i+2.
        for (var index = 0; index < project.TargetDesign.Count; index++)
        {
            var region = project.TargetDesign[index];
            var bounds = region.Polygon.Bounds();
            var stock = $"component-stock-{index + 1}";
            var output = $"component-{index + 1}";
            plan.Operations.Add(new OperationRecord
            {
                Number = plan.Operations.Count + 1,
                Type = OperationType.CreateStock,
                Outputs = [stock],
                Description = $"Prepare {region.SpeciesId} stock for shaped component {index + 1}.",
                Dimensions = new() { ["x"] = bounds.X, ["y"] = bounds.Y, ["width"] = bounds.Width + project.Board.SawKerf, ["length"] = bounds.Height + project.Board.SawKerf, ["thickness"] = project.Board.PreferredStockThickness },
                Parameters = new() { ["species"] = region.SpeciesId, ["solverGenerated"] = "true", ["componentAssemblyKind"] = "polygon", ["label"] = $"component {index + 1} stock" }
            });
            plan.Operations.Add(new OperationRecord
            {
                Number = plan.Operations.Count + 1,
                Type = OperationType.AngleCut,
                Inputs = [stock],
                Outputs = [output, output + "-waste"],
                Description = $"Cut shaped polygon component {index + 1} from stock.",
                Dimensions = new() { ["kerf"] = project.Board.SawKerf },
                Parameters = new() { ["species"] = region.SpeciesId, ["solverGenerated"] = "true", ["polygon"] = PolygonText(region.Polygon), ["label"] = region.Label }
            });
            // Only the shaped output is collected for assembly. The "-waste" output of each cut is
            // never used as an input again.
            assemblyInputs.Add(output);
        }
        // Positions are the top-left corners of the region bounds, listed in target order. This is
        // the same order as the inputs listed before them.
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.Rearrange, Inputs = assemblyInputs, Outputs = ["component-layout"], Description = "Arrange shaped components along matching edges.", Parameters = new() { ["solverGenerated"] = "true", ["componentAssembly"] = "true", ["positions"] = PositionText(project.TargetDesign.Select(r => new Geometry.Point2D(r.Polygon.Bounds().X, r.Polygon.Bounds().Y))) } });
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.GluePieces, Inputs = ["component-layout"], Outputs = ["final-board"], Description = "Glue shaped components into the final board.", Parameters = new() { ["solverGenerated"] = "true" } });
        // This plan has no strip panel to flatten first, so the whole flattening allowance is taken
        // here; the strip plan spends half on its first panel and half on the final board.
        plan.Operations.Add(new OperationRecord { Number = plan.Operations.Count + 1, Type = OperationType.Flatten, Inputs = ["final-board"], Outputs = ["finished-board"], Description = "Flatten and finish the polygon component assembly.", Dimensions = new() { ["loss"] = project.Board.FlatteningAllowance }, Parameters = new() { ["solverGenerated"] = "true" } });
        return Verify(project, plan);
    }

    /// <summary>
    /// Walks every triple of consecutive vertices, wrapping with modulo, and takes the cross
    /// product of the two edges. Near-zero products (collinear points) are skipped, and any change
    /// in sign rejects the polygon. For the square (0,0),(1,0),(1,1),(0,1), the first triple gives
    /// 1*1 - 0*0 = 1 and every other triple is also positive, so it passes. A polygon with no
    /// points, or with only collinear points, never sets a sign and counts as convex.
    /// </summary>
    private static bool IsConvex(Geometry.Polygon2D polygon)
    {
        var sign = 0;
        for (var i = 0; i < polygon.Points.Count; i++)
        {
            var a = polygon.Points[i]; var b = polygon.Points[(i + 1) % polygon.Points.Count]; var c = polygon.Points[(i + 2) % polygon.Points.Count];
            var cross = (b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X);
            if (Math.Abs(cross) < 1e-9) continue;
            var current = cross > 0 ? 1 : -1;
            if (sign == 0) sign = current;
            else if (sign != current) return false;
        }
        return true;
    }
}
