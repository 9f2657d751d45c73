/*
 * Replays construction plans through the forward simulator and checks the resulting pieces, waste
 * and diagnostics. Plans are built from operation records whose numeric values sit in a
 * string-keyed Dimensions map and whose text values sit in a Parameters map. Pieces are passed
 * between operations by their output ids. Further tests compare simulated output with a target
 * design, and check the instruction text and the material and cost totals built from a sample
 * project.
 */
using EndGrainDesigner.Domain;
using EndGrainDesigner.Geometry;
using EndGrainDesigner.Persistence;
using EndGrainDesigner.Simulation;
using EndGrainDesigner.Solver;
using static EndGrainDesigner.Tests.SolverTests;

namespace EndGrainDesigner.Tests;

public class SimulationTests
{
    /// <summary>
    /// Builds a CreateStock operation whose single output id names the new piece. Callers can add
    /// position keys such as "x" to its Dimensions afterwards.
    /// </summary>
    private static OperationRecord Stock(int number, string id, string species, double width, double length) => new()
    {
        Number = number, Type = OperationType.CreateStock, Outputs = [id],
        Dimensions = new() { ["width"] = width, ["length"] = length },
        Parameters = new() { ["species"] = species }
    };

    [Fact]
    public void RipCutSplitsAtTheKerfCentreAndCountsTheKerfAsWaste()
    {
        var plan = new ConstructionPlan();
        plan.Operations.Add(Stock(1, "board", "maple", 4.125, 10));
        // The kerf is centred on the cut at 2.0625, so it spans 2.0 to 2.125. That leaves a left
        // piece from 0 to 2 and a right piece from 2.125 to 4.125, each 2 wide.
        plan.Operations.Add(new OperationRecord { Number = 2, Type = OperationType.RipCut, Inputs = ["board"], Outputs = ["left", "right"], Dimensions = new() { ["at"] = 2.0625, ["kerf"] = 0.125 } });

        var result = new ForwardSimulator().Simulate(plan);

        Assert.True(result.Success);
        Assert.Equal(new Rect2D(0, 0, 2, 10), result.Pieces.Single(p => p.Id == "left").Regions.Single().Polygon.Bounds());
        Assert.Equal(new Rect2D(2.125, 0, 2, 10), result.Pieces.Single(p => p.Id == "right").Regions.Single().Polygon.Bounds());
        // The waste is the kerf strip, 0.125 wide by 10 long, which gives 1.25.
        Assert.Equal(1.25, result.WasteArea, 6);
    }

    [Fact]
    public void RotateInPlaceAndMirrorMoveAGluedPanelAsOneBody()
    {
        var plan = new ConstructionPlan();
        plan.Operations.Add(Stock(1, "a", "maple", 1, 3));
        plan.Operations.Add(Stock(2, "b", "walnut", 1, 3));
        // Placing walnut at x = 1 puts it beside maple, so the glued panel is 2 wide and 3 long.
        plan.Operations[1].Dimensions["x"] = 1;
        plan.Operations.Add(new OperationRecord { Number = 3, Type = OperationType.GluePieces, Inputs = ["a", "b"], Outputs = ["panel"] });
        // Input and output share an id, so the rotated panel replaces the original under the same
        // name.
        plan.Operations.Add(new OperationRecord { Number = 4, Type = OperationType.Rotate, Inputs = ["panel"], Outputs = ["panel"] });
        plan.Operations.Add(new OperationRecord { Number = 5, Type = OperationType.Mirror, Inputs = ["panel"], Outputs = ["flipped"] });

        var result = new ForwardSimulator().Simulate(plan);

        Assert.True(result.Success);
        var flipped = result.Pieces.Single();
        // After the turn the panel is 3 wide and 2 long. Only one piece remains, so the mirror
        // consumed the panel.
        Assert.Equal(("flipped", 3.0, 2.0), (flipped.Id, flipped.Width, flipped.Length));
        static Rect2D Rounded(Rect2D b) => new(Math.Round(b.X, 9), Math.Round(b.Y, 9), Math.Round(b.Width, 9), Math.Round(b.Height, 9));
        // The expected bounds show the panel turning about its centre (1, 1.5): its 0..2 by 0..3
        // extent becomes -0.5..2.5 by 0.5..2.5. Rounding to 9 places absorbs floating error from
        // the rotation.
        Assert.Equal(new Rect2D(-0.5, 1.5, 3, 1), Rounded(flipped.Regions.Single(r => r.SpeciesId == "maple").Polygon.Bounds()));
        Assert.Equal(new Rect2D(-0.5, 0.5, 3, 1), Rounded(flipped.Regions.Single(r => r.SpeciesId == "walnut").Polygon.Bounds()));
    }

    [Fact]
    public void FailedOperationIsRecordedAndLaterOperationsStillRun()
    {
        var plan = new ConstructionPlan();
        // The input id is not produced by any earlier operation, so the very first operation
        // fails.
        plan.Operations.Add(new OperationRecord { Number = 1, Type = OperationType.Crosscut, Inputs = ["missing"], Outputs = ["a", "b"] });
        plan.Operations.Add(Stock(2, "board", "walnut", 1, 1));

        var result = new ForwardSimulator().Simulate(plan);

        Assert.False(result.Success);
        // Failures are recorded as "Operation {number} {type} failed: {message}".
        Assert.Contains("Operation 1 Crosscut failed: Input piece missing.", result.Diagnostics);
        // The stock operation after the failure still ran, leaving one piece.
        Assert.Single(result.Pieces);
    }

    [Fact]
    public void CompareRejectsASwappedSpeciesAndAGlueUpWithoutCuts()
    {
        var target = new List<DesignRegion> { Cell("maple", 0, 0, 1, 1) };
        var settings = new BoardSettings();
        var simulator = new ForwardSimulator();

        // The geometry is identical but the species differs, and the comparison still reports the
        // geometry match as Invalid.
        Assert.Equal(VerificationStatus.Invalid, simulator.Compare(target, [Cell("walnut", 0, 0, 1, 1)], settings).GeometryMatchStatus);

        // The right shape glued straight from solver-made stock, with no cut, is a forbidden shortcut.
        var plan = new ConstructionPlan();
        plan.Operations.Add(Stock(1, "board", "maple", 1, 1));
        // This flag marks the stock as made by the solver, which the verification below then
        // treats as untraceable material.
        plan.Operations[0].Parameters["solverGenerated"] = "true";
        plan.Operations.Add(new OperationRecord { Number = 2, Type = OperationType.GluePieces, Inputs = ["board"], Outputs = ["glued"] });
        var shortcut = simulator.Simulate(plan, target, settings).Verification;

        // An exact shape match alone does not make the overall status valid. The construction and
        // traceability aspects fail, and that turns the overall status Invalid.
        Assert.Equal(VerificationStatus.VerifiedExact, shortcut.GeometryMatchStatus);
        Assert.Equal(VerificationStatus.Invalid, shortcut.Status);
        Assert.Equal(VerificationAspectStatus.Fail, shortcut.ConstructionValidityStatus);
        Assert.Equal(VerificationAspectStatus.Fail, shortcut.MaterialTraceabilityStatus);
    }

    [Fact]
    public void SolverPlanInstructionsListEachStageAndTheVerification()
    {
        var project = SampleProjectFactory.Checkerboard(2, 2, 2);
        // Takes the first solution for the 2 by 2 sample.
        var solution = new EndGrainSolver().Solve(project)[0];

        var text = new InstructionWriter().Write(solution.Plan, solution.Verification);

        Assert.Contains("Verification: VerifiedExact", text);
        Assert.Contains("Estimated rip cuts: 2", text);
        // The closing flatten-and-square stage carries a number equal to the plan's operation
        // count.
        Assert.Contains($"Stage {solution.Plan.Operations.Count}: Flatten and square the assembly faces.", text);
    }

    [Fact]
    public void MaterialCalculatorGivesBoardFeetAndCostBySpecies()
    {
        var project = SampleProjectFactory.Checkerboard(4, 4, 2);
        // Only walnut is given a price per board foot.
        project.SpeciesLibrary.Single(s => s.Id == "walnut").CostPerBoardFoot = 12;

        var summary = new MaterialCalculator().Calculate(project);

        // Maple needs 8 * 1.5 / 144 board feet.
        Assert.Equal(8 * 1.5 / 144, summary.BoardFeetBySpecies["maple"], 9);
        // The total equals that same volume at walnut's price. The expected figure therefore
        // assumes walnut needs as much as maple and maple adds no cost.
        Assert.Equal(8 * 1.5 / 144 * 12, summary.TotalCost, 9);
        // The finished area is the 4 by 4 board, 16 square units.
        Assert.Equal(16, summary.FinishedArea, 9);
    }
}
