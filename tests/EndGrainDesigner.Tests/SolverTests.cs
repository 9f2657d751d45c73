/*
 * Tests the end-grain solver: which strategy solves which layout, how invalid or unsupported
 * targets are reported, and the finished thickness after replaying a plan. It also tests the
 * manufacturing planner's material list, bevel cuts and inventory shortages, and a JSON round trip
 * of a solved project. The internal Cell and Board builders defined here are shared with the other
 * test classes through static imports. Solutions are checked by their verification status or by
 * replaying their plan in the forward simulator.
 */
using System.Text.Json;
using EndGrainDesigner.Domain;
using EndGrainDesigner.Geometry;
using EndGrainDesigner.Persistence;
using EndGrainDesigner.Simulation;
using EndGrainDesigner.Solver;

namespace EndGrainDesigner.Tests;

public class SolverTests
{
    /// <summary>
    /// Makes an axis-aligned rectangle region labelled with its species and origin.
    /// </summary>
    internal static DesignRegion Cell(string species, double x, double y, double w, double h) =>
        new() { SpeciesId = species, Label = $"{species} {x},{y}", Polygon = Polygon2D.Rectangle(x, y, w, h) };

    /// <summary>
    /// Sets only the finished size and target regions; every other project setting keeps its
    /// default.
    /// </summary>
    internal static EndGrainProject Board(double width, double length, params DesignRegion[] regions)
    {
        var project = new EndGrainProject();
        project.Board.FinishedWidth = width;
        project.Board.FinishedLength = length;
        project.TargetDesign.AddRange(regions);
        return project;
    }

    [Fact]
    public void CheckerboardIsSolvedByTheStripStrategiesAndVerifiedExact()
    {
        // The diagnostics variant returns the solutions together with the outcome and the
        // per-strategy attempts.
        var run = new EndGrainSolver().SolveWithDiagnostics(SampleProjectFactory.Checkerboard(4, 4, 2));

        Assert.Equal(SolverOutcome.VerifiedSolutionsFound, run.Diagnostics.Outcome);
        // The checkerboard strategy must rank first, with the straight strip glue-up also among
        // the solutions.
        Assert.Equal("Checkerboard decomposition", run.Solutions[0].StrategyName);
        Assert.Contains(run.Solutions, s => s.StrategyName == "Straight strip glue-up");
        Assert.All(run.Solutions, s => Assert.Equal(VerificationStatus.VerifiedExact, s.Verification.Status));
    }

    [Fact]
    public void RowsOfUnequalCellsAreSolvedByRowColumnAssembly()
    {
        // The bottom row splits at x = 1 and the top row at x = 3. Because the column boundaries
        // don't line up, the layout is not a plain grid.
        var project = Board(4, 3,
            Cell("maple", 0, 0, 1, 1), Cell("walnut", 1, 0, 3, 1),
            Cell("cherry", 0, 1, 3, 2), Cell("maple", 3, 1, 1, 2));

        var run = new EndGrainSolver().SolveWithDiagnostics(project);

        var solution = Assert.Single(run.Solutions);
        Assert.Equal("Rectangular row/column assembly", solution.StrategyName);
        Assert.Equal(VerificationStatus.VerifiedExact, solution.Verification.Status);
        // 1.75" stock less the whole 0.125" flattening allowance.
        Assert.Equal(1.625, new ForwardSimulator().Simulate(solution.Plan).Pieces.Single().Thickness);
    }

    [Fact]
    public void TwoTrianglesAreSolvedByPolygonComponentAssembly()
    {
        // The walnut triangle ends as a double-click leaves it, with its last point twice.
        var project = Board(4, 4,
            new DesignRegion { SpeciesId = "maple", Polygon = new Polygon2D([new(0, 0), new(4, 0), new(0, 4)]) },
            new DesignRegion { SpeciesId = "walnut", Polygon = new Polygon2D([new(4, 0), new(4, 4), new(0, 4), new(0, 4)]) });

        var solution = Assert.Single(new EndGrainSolver().SolveWithDiagnostics(project).Solutions);

        // The two triangles share the diagonal from (4,0) to (0,4).
        Assert.Equal("Convex polygon component assembly", solution.StrategyName);
        Assert.Equal(VerificationStatus.VerifiedExact, solution.Verification.Status);
        // The replayed piece ends at the same 1.625 thickness as the row/column plan.
        Assert.Equal(1.625, new ForwardSimulator().Simulate(solution.Plan).Pieces.Single().Thickness);
    }

    [Fact]
    public void OverlappingDesignStopsAsInvalidTarget()
    {
        // Maple spans 0 to 1.5 and walnut 1 to 2, so they overlap between 1 and 1.5. The solver
        // stops with InvalidTarget and no solutions.
        var project = Board(2, 1, Cell("maple", 0, 0, 1.5, 1), Cell("walnut", 1, 0, 1, 1));

        var run = new EndGrainSolver().SolveWithDiagnostics(project);

        Assert.Equal(SolverOutcome.InvalidTarget, run.Diagnostics.Outcome);
        Assert.Empty(run.Solutions);
        Assert.Contains(run.Diagnostics.TargetMessages, m => m.Contains("overlaps"));
    }

    [Fact]
    public void UnsupportedLayoutReportsEveryStrategyRejection()
    {
        // A concave L-shaped region is left by every strategy.
        var project = Board(2, 2,
            new DesignRegion { SpeciesId = "maple", Polygon = new Polygon2D([new(0, 0), new(2, 0), new(2, 1), new(1, 1), new(1, 2), new(0, 2)]) },
            Cell("walnut", 1, 1, 1, 1));

        var run = new EndGrainSolver().SolveWithDiagnostics(project);

        Assert.Equal(SolverOutcome.UnsupportedPattern, run.Diagnostics.Outcome);
        // Four attempts are expected in the diagnostics for this layout.
        Assert.Equal(4, run.Diagnostics.Attempts.Count);
        Assert.Contains("Valid design, strategy not yet implemented.", run.Diagnostics.ToDisplayText());
    }

    [Fact]
    public void ManufacturingPlanListsTheCheckerboardSticks()
    {
        var plan = new ManufacturingPlanner().Plan(SampleProjectFactory.Checkerboard(4, 4, 2));

        var text = new InstructionWriter().Write(plan.ConstructionPlan, new VerificationResult());

        // Slicing from the "Material Needed" heading keeps the matches below within that section.
        var material = text[text.IndexOf("Material Needed", StringComparison.Ordinal)..];
        // Each species needs 8 one-inch-square sticks, listed under the species' capitalised
        // display name.
        Assert.Contains("Maple" + Environment.NewLine + "  - 8 1\" x 1\" stick", material);
        Assert.Contains("Walnut" + Environment.NewLine + "  - 8 1\" x 1\" stick", material);
        Assert.Equal(2, plan.PartDefinitions.Count);
    }

    [Fact]
    public void ManufacturingPlanMeasuresATallPartsBevelFromItsBlankWidth()
    {
        // Each triangle's blank is 2" wide along Y and 1" thick along X; the slanted edge crosses
        // the whole width, so it leans 26.57 degrees from the width, as the same part turned wide.
        var project = Board(1, 2,
            new DesignRegion { SpeciesId = "maple", Polygon = new Polygon2D([new(0, 0), new(1, 0), new(0, 2)]) },
            new DesignRegion { SpeciesId = "walnut", Polygon = new Polygon2D([new(1, 0), new(1, 2), new(0, 2)]) });

        var plan = new ManufacturingPlanner().Plan(project);

        // Any cut not marked "square" counts as a bevel, and two are expected here.
        var bevels = plan.PartDefinitions.SelectMany(d => d.Cuts).Where(c => c.CutKind != "square").ToList();
        Assert.Equal(2, bevels.Count);
        // A rise of 1 over a run of 2 gives atan(1/2), about 26.5651 degrees, with the run of 2.0
        // as the required bevel run.
        Assert.All(bevels, c => Assert.Equal((26.5651, 2.0, "table-saw-bevel"), (c.TableSawBladeTiltDegrees, c.RequiredBevelRun, c.CutKind)));
    }

    [Fact]
    public void InventoryModeReportsAShortageForAMissingSpecies()
    {
        var project = SampleProjectFactory.Checkerboard(2, 2, 2);
        project.ManufacturingPlanner.Mode = ManufacturingPlannerMode.UseAvailableInventory;
        // The only stock is one maple board, 2 wide, 1 thick and 24 long, so walnut has no source.
        project.StockInventory.Add(new StockInventoryItem { DisplayName = "Maple W1", SpeciesId = "maple", Width = 2, Thickness = 1, Length = 24 });

        var plan = new ManufacturingPlanner().Plan(project);

        // Every allocation draws on that single maple item.
        Assert.Equal("Maple W1", Assert.Single(plan.StockAllocations.Select(a => a.StockId).Distinct()));
        Assert.Contains(plan.Shortages, s => s.Contains("No Walnut inventory is available"));
        // A plan is still produced, but its verification messages mark it incomplete.
        Assert.Contains("Plan incomplete: inventory cannot currently supply all long sticks.", plan.ConstructionPlan.VerificationMessages);
    }

    [Fact]
    public void SolvedProjectSurvivesTheUndoJsonRoundTrip()
    {
        var project = Board(4, 4,
            new DesignRegion { SpeciesId = "maple", Polygon = new Polygon2D([new(0, 0), new(4, 0), new(0, 4)]) },
            new DesignRegion { SpeciesId = "walnut", Polygon = new Polygon2D([new(4, 0), new(4, 4), new(0, 4)]) });
        project.CandidateSolutions = new EndGrainSolver().Solve(project).ToList();
        // Adds a candidate carrying the manufacturing planner's plan, so both kinds of plan go
        // through serialization.
        project.CandidateSolutions.Add(new CandidateSolution { Plan = new ManufacturingPlanner().Plan(project).ConstructionPlan });

        var copy = JsonSerializer.Deserialize<EndGrainProject>(JsonSerializer.Serialize(project))!;

        // Regions are compared by species plus the polygon's canonical key rather than by
        // reference. This shows the geometry survives the round trip.
        Assert.Equal(project.TargetDesign.Select(r => r.SpeciesId + r.Polygon.CanonicalKey()), copy.TargetDesign.Select(r => r.SpeciesId + r.Polygon.CanonicalKey()));
        Assert.Equal(project.SpeciesLibrary.Count, copy.SpeciesLibrary.Count);
        Assert.Equal(project.CandidateSolutions.Select(c => c.Plan.Operations.Count), copy.CandidateSolutions.Select(c => c.Plan.Operations.Count));
    }
}
