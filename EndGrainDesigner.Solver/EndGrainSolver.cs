/*
 * Checks a project's target design, runs each configured strategy in turn, keeps the candidates
 * that pass forward simulation, and records why each attempt succeeded or failed.
 * SolveWithDiagnostics stops early with InvalidTarget when validation reports errors. Otherwise it
 * asks each strategy's TrySolve for at most one candidate and sorts the verified candidates by
 * status and then complexity. Strategies built on SolverStrategyBase produce their candidates
 * through Verify, which runs ForwardSimulator and writes the result back onto the plan.
 * ToDisplayText turns the collected diagnostics into a readable report.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using EndGrainDesigner.Domain;
using EndGrainDesigner.Geometry;
using EndGrainDesigner.Simulation;

namespace EndGrainDesigner.Solver;

public sealed class SolverProgress
{
    public string CurrentStrategy { get; set; } = string.Empty;
    /// <summary>
    /// SolveWithDiagnostics fills this with the number of verified candidates found so far, taken
    /// just before each strategy runs.
    /// </summary>
    public int ExploredStates { get; set; }
    public CandidateSolution? BestCandidate { get; set; }
}
/// <summary>
/// Holds one strategy attempt; both counts are only ever 0 or 1, because a strategy returns at most
/// one candidate.
/// </summary>
public sealed class SolverAttemptDiagnostic
{
    public string StrategyName { get; set; } = string.Empty;
    public int CandidatesGenerated { get; set; }
    public int CandidatesRejected { get; set; }
    /// <summary>
    /// Holds the unsupported reason when the strategy returned null, or the verification messages
    /// of a rejected candidate; it stays empty for an accepted candidate.
    /// </summary>
    public List<string> Reasons { get; set; } = [];
}
public sealed class SolverDiagnostics
{
    /// <summary>
    /// Stays at UnsupportedPattern until SolveWithDiagnostics assigns the real outcome.
    /// </summary>
    public SolverOutcome Outcome { get; set; } = SolverOutcome.UnsupportedPattern;
    public int TargetRegionCount { get; set; }
    public int SpeciesCount { get; set; }
    public bool GeometryValid { get; set; }
    public List<string> TargetMessages { get; set; } = [];
    public List<SolverAttemptDiagnostic> Attempts { get; set; } = [];
    /// <summary>
    /// Keys are the exact message texts, counted across all strategies.
    /// </summary>
    public Dictionary<string, int> RejectionReasonCounts { get; set; } = [];
    public List<string> Suggestions { get; set; } = [];
    public bool SearchLimitReached { get; set; }

    public string ToDisplayText()
    {
        // The default arm covers any outcome value not listed above.
        var title = Outcome switch
        {
            SolverOutcome.VerifiedSolutionsFound => "Verified solution found.",
            SolverOutcome.InvalidTarget => "Invalid target geometry.",
            SolverOutcome.UnsupportedPattern => "Valid design, strategy not yet implemented.",
            SolverOutcome.CandidatesFailedVerification => "Valid design, supported strategy failed.",
            SolverOutcome.SearchLimitReached => "Search limit reached.",
            SolverOutcome.ProvenNoSolution => "Proven no solution.",
            _ => "Solver cancelled."
        };
        var lines = new List<string> { title, string.Empty, "Target:",
            $"- Geometry {(GeometryValid ? "valid" : "invalid")}.",
            $"- {TargetRegionCount} regions.",
            $"- {SpeciesCount} species." };
        lines.AddRange(TargetMessages.Select(m => "- " + m));
        lines.Add(string.Empty);
        lines.Add("Strategies:");
        foreach (var attempt in Attempts)
        {
            // An empty reason list means the candidate verified or the attempt recorded nothing,
            // so both cases share one wording.
            var reason = attempt.Reasons.Count == 0 ? "accepted or no diagnostic reason recorded" : string.Join("; ", attempt.Reasons);
            lines.Add($"- {attempt.StrategyName}: {attempt.CandidatesGenerated} candidates generated, {attempt.CandidatesRejected} rejected. {reason}");
        }
        if (Attempts.Count == 0) lines.Add("- No strategies attempted.");
        // The Suggestions heading appears only when there is at least one suggestion.
        if (Suggestions.Count > 0)
        {
            lines.Add(string.Empty);
            lines.Add("Suggestions:");
            lines.AddRange(Suggestions.Select(s => "- " + s));
        }
        return string.Join(Environment.NewLine, lines);
    }
}

/// <summary>
/// The verified candidates, best first, and how each strategy fared.
/// </summary>
public sealed record SolverRunResult(IReadOnlyList<CandidateSolution> Solutions, SolverDiagnostics Diagnostics);

/// <summary>
/// Multi-strategy solver: validate target, attempt strategies, keep verified candidates.
/// </summary>
public sealed class EndGrainSolver
{
    /// <summary>
    /// The order of this list is the order of attempts, which decides which strategies run before
    /// the candidate cap stops the loop.
    /// </summary>
    private readonly List<ISolverStrategy> _strategies;
    public EndGrainSolver(IEnumerable<ISolverStrategy>? strategies = null)
    {
        // A null argument selects the four built-in strategies; any sequence passed in is
        // materialised once with ToList.
        _strategies = strategies?.ToList() ?? [new CheckerboardStrategy(), new StripGlueUpStrategy(), new RectangularRowColumnAssemblyStrategy(), new PolygonComponentAssemblyStrategy()];
    }

    /// <summary>
    /// Runs the full diagnostic solve and returns only the sorted, verified candidates.
    /// </summary>
    public IReadOnlyList<CandidateSolution> Solve(EndGrainProject project, CancellationToken cancellationToken = default, Action<SolverProgress>? progress = null) =>
        SolveWithDiagnostics(project, cancellationToken, progress).Solutions;

    public SolverRunResult SolveWithDiagnostics(EndGrainProject project, CancellationToken cancellationToken = default, Action<SolverProgress>? progress = null)
    {
        var verified = new List<CandidateSolution>();
        // Species ids are compared case-insensitively, so "Oak" and "oak" count as one species.
        var diag = new SolverDiagnostics { TargetRegionCount = project.TargetDesign.Count, SpeciesCount = project.TargetDesign.Select(r => r.SpeciesId).Distinct(StringComparer.OrdinalIgnoreCase).Count() };
        // Only issues whose Severity is exactly "Error" block solving; every other severity is
        // ignored here.
        var targetErrors = new TargetDesignValidator().Validate(project).Where(i => i.Severity == "Error").ToList();
        diag.GeometryValid = targetErrors.Count == 0;
        diag.TargetMessages.AddRange(targetErrors.Select(i => i.Message));
        if (targetErrors.Count > 0)
        {
            diag.Outcome = SolverOutcome.InvalidTarget;
            diag.Suggestions.Add("Fix validation errors before solving.");
            // Returns an empty solution list with no attempts recorded, so the report shows "No
            // strategies attempted."
            return new SolverRunResult(verified, diag);
        }
        foreach (var strategy in _strategies)
        {
            // Cancellation is checked only between strategies and throws instead of returning
            // partial results; anything inside a strategy depends on that strategy honouring the
            // token.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Invoke(new SolverProgress { CurrentStrategy = strategy.Name, ExploredStates = verified.Count });
            var attempt = new SolverAttemptDiagnostic { StrategyName = strategy.Name };
            var candidate = strategy.TrySolve(project, cancellationToken, progress);
            // A null result means the strategy did not take the pattern; the reason text is
            // derived from the target's shape, not from the strategy itself.
            if (candidate is null) attempt.Reasons.Add(UnsupportedReason(project));
            else
            {
                attempt.CandidatesGenerated = 1;
                // Only exact or within-tolerance verification counts; any other status is recorded
                // as a rejection.
                if (candidate.Verification.Status is VerificationStatus.VerifiedExact or VerificationStatus.VerifiedWithinTolerance) verified.Add(candidate);
                else
                {
                    attempt.CandidatesRejected = 1; attempt.Reasons.AddRange(candidate.Verification.Messages);
                    // Identical messages from different strategies share one counter, e.g. two
                    // rejections with the same message give a count of 2.
                    foreach (var reason in candidate.Verification.Messages) diag.RejectionReasonCounts[reason] = diag.RejectionReasonCounts.GetValueOrDefault(reason) + 1;
                }
            }
            diag.Attempts.Add(attempt);
            // The cap is checked after every attempt; with a maximum of 1 the loop ends at the
            // first verified candidate, and with 0 or less it ends after the first strategy
            // whatever that strategy returned.
            if (verified.Count >= project.SolverSettings.MaximumStoredCandidates) break;
        }
        // Sorting relies on the VerificationStatus enum order, so VerifiedExact must be declared
        // before VerifiedWithinTolerance for exact plans to rank first. Ties are broken by
        // Complexity, which is the operation count plus waste area.
        var ordered = verified.OrderBy(c => c.Verification.Status).ThenBy(c => c.Complexity).ToList();
        // CandidatesFailedVerification means at least one strategy produced a candidate and none
        // verified. UnsupportedPattern means every strategy returned null. The outcomes
        // SearchLimitReached and ProvenNoSolution are never set here.
        diag.Outcome = ordered.Count > 0 ? SolverOutcome.VerifiedSolutionsFound : diag.Attempts.Any(a => a.CandidatesGenerated > 0) ? SolverOutcome.CandidatesFailedVerification : SolverOutcome.UnsupportedPattern;
        if (diag.Outcome == SolverOutcome.UnsupportedPattern) diag.Suggestions.Add("This target may be physically constructible, but no implemented solver strategy currently handles its pattern class.");
        if (diag.Outcome == SolverOutcome.CandidatesFailedVerification) diag.Suggestions.Add("Generated candidates failed independent simulation; review dimensions, species order, and kerf settings.");
        return new SolverRunResult(ordered, diag);
    }
    /// <summary>
    /// Picks one generic reason from the target shape: any region without four points wins first;
    /// otherwise differing rounded widths or heights select the row/column message, and uniform
    /// sizes select the strip/grid message.
    /// </summary>
    private static string UnsupportedReason(EndGrainProject project)
    {
        var allQuads = project.TargetDesign.All(r => r.Polygon.Points.Count == 4);
        // Rounding to four decimals keeps floating noise from splitting equal sizes; regions of
        // 2x1 and 1x2 give two widths and so the row/column reason.
        var distinctWidths = project.TargetDesign.Select(r => Math.Round(r.Polygon.Bounds().Width, 4)).Distinct().Count();
        var distinctHeights = project.TargetDesign.Select(r => Math.Round(r.Polygon.Bounds().Height, 4)).Distinct().Count();
        if (!allQuads) return "unsupported because no exact shared-edge convex component strategy accepted this polygon layout.";
        if (distinctWidths > 1 || distinctHeights > 1) return "unsupported because no valid horizontal-row or vertical-column decomposition was found.";
        return "unsupported because no accepted repeated strip/grid pattern was detected.";
    }
}

/// <summary>
/// Shared base for strategies that build a plan and then have it independently checked by
/// simulation through Verify.
/// </summary>
internal abstract class SolverStrategyBase : ISolverStrategy
{
    public abstract string Name { get; }
    public abstract CandidateSolution? TrySolve(EndGrainProject project, CancellationToken cancellationToken, Action<SolverProgress>? progress = null);

    /// <summary>
    /// Simulates the plan against the target and board, copies the verification status and messages
    /// onto the plan itself, and derives the ranking metrics.
    /// </summary>
    protected CandidateSolution Verify(EndGrainProject project, ConstructionPlan plan)
    {
        var result = new ForwardSimulator().Simulate(plan, project.TargetDesign, project.Board);
        plan.VerificationStatus = result.Verification.Status;
        plan.VerificationMessages = result.Verification.Messages;
        return new CandidateSolution
        {
            StrategyName = Name,
            Plan = plan,
            Verification = result.Verification,
            CutCount = plan.Operations.Count(o => o.Type is OperationType.RipCut or OperationType.Crosscut or OperationType.AngleCut),
            GlueUpCount = plan.Operations.Count(o => o.Type.ToString().StartsWith("Glue")),
            StageCount = plan.Operations.Count,
            EstimatedWaste = result.WasteArea,
            NarrowestPiece = project.TargetDesign.Select(r => Math.Min(r.Polygon.Bounds().Width, r.Polygon.Bounds().Height)).DefaultIfEmpty(0).Min(),
            MostDifficultAngle = plan.Operations.Select(o => o.Dimensions.GetValueOrDefault("angle", 0)).DefaultIfEmpty(0).Max(),
            UniqueSetups = plan.Operations.Select(o => o.Type + o.Dimensions.GetValueOrDefault("angle", 0).ToString()).Distinct().Count(),
            Complexity = plan.Operations.Count + result.WasteArea
        };
    }

    /// <summary>
    /// Returns true only when a four-point polygon has the same canonical key as the rectangle
    /// spanning its bounding box, so a rotated square does not match.
    /// </summary>
    protected static bool IsAxisAlignedRectangle(DesignRegion region)
    {
        if (region.Polygon.Points.Count != 4) return false;
        var b = region.Polygon.Bounds();
        return region.Polygon.CanonicalKey() == Polygon2D.Rectangle(b.X,b.Y,b.Width,b.Height).CanonicalKey();
    }
    /// <summary>
    /// Uses invariant culture so the decimal separator is always '.', giving text such as
    /// "0,0;2.5,0".
    /// </summary>
    protected static string PolygonText(Polygon2D polygon) => string.Join(";", polygon.Points.Select(p => p.X.ToString(System.Globalization.CultureInfo.InvariantCulture)+","+p.Y.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    protected static string PositionText(IEnumerable<Point2D> positions) => string.Join(";", positions.Select(p => p.X.ToString(System.Globalization.CultureInfo.InvariantCulture)+","+p.Y.ToString(System.Globalization.CultureInfo.InvariantCulture)));
}
