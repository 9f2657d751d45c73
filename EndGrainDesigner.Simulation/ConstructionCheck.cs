/*
 * Grades a construction plan against woodworking rules, setting one status for each of five
 * aspects and collecting readable messages. Evaluate starts every aspect at Pass, except
 * ConstructionValidity, which starts at Fail when the caller passes any diagnostics. It then runs
 * a fixed sequence of plan-wide checks, followed by loops over each stock operation, each cut,
 * each non-stock operation and the starting pieces. Any of these can lower an aspect, and the
 * manual-mosaic case relabels two aspects. NotChecked builds a result with all five aspects set to
 * NotChecked and no messages. Status setters are private, so other code only reads the statuses
 * these factories set.
 */
using EndGrainDesigner.Domain;

namespace EndGrainDesigner.Simulation;

internal sealed class ConstructionCheck
{
    /// <summary>
    /// Messages accumulate in check order, and the loops add one message per offending operation,
    /// so a single operation can contribute several.
    /// </summary>
    public List<string> Messages { get; } = new();
    public VerificationAspectStatus ConstructionValidityStatus { get; private set; }
    public VerificationAspectStatus GrainValidityStatus { get; private set; }
    public VerificationAspectStatus MaterialTraceabilityStatus { get; private set; }
    public VerificationAspectStatus KerfValidityStatus { get; private set; }
    public VerificationAspectStatus PhysicalPlausibilityStatus { get; private set; }

    /// <summary>
    /// Gives all five aspects NotChecked, which is distinct from the Pass defaults that Evaluate
    /// starts from.
    /// </summary>
    public static ConstructionCheck NotChecked()
    {
        return new ConstructionCheck
        {
            ConstructionValidityStatus = VerificationAspectStatus.NotChecked,
            GrainValidityStatus = VerificationAspectStatus.NotChecked,
            MaterialTraceabilityStatus = VerificationAspectStatus.NotChecked,
            KerfValidityStatus = VerificationAspectStatus.NotChecked,
            PhysicalPlausibilityStatus = VerificationAspectStatus.NotChecked
        };
    }

    /// <summary>
    /// Later checks overwrite earlier statuses, so when several rules hit the same aspect the last
    /// one applied wins (ManualMosaicOnly set for a manual-mosaic plan replaces an earlier Fail).
    /// </summary>
    public static ConstructionCheck Evaluate(ConstructionPlan plan, IReadOnlyList<string> diagnostics, int targetRegionCount)
    {
        // Caller-supplied diagnostics set the starting construction status: any entry means Fail,
        // and the diagnostics are copied into Messages before any rule message.
        var result = new ConstructionCheck
        {
            ConstructionValidityStatus = diagnostics.Count == 0 ? VerificationAspectStatus.Pass : VerificationAspectStatus.Fail,
            GrainValidityStatus = VerificationAspectStatus.Pass,
            MaterialTraceabilityStatus = VerificationAspectStatus.Pass,
            KerfValidityStatus = VerificationAspectStatus.Pass,
            PhysicalPlausibilityStatus = VerificationAspectStatus.Pass
        };
        if (diagnostics.Count > 0) result.Messages.AddRange(diagnostics);
        // Operations are sorted by type into stock creation, the four cut types and the four
        // assembly types; operations of other types fall into none of these lists but are still
        // checked for inputs further down.
        var stock = plan.Operations.Where(o => o.Type == OperationType.CreateStock).ToList();
        var cuts = plan.Operations.Where(o => o.Type == OperationType.RipCut ||
                                              o.Type == OperationType.Crosscut ||
                                              o.Type == OperationType.AngleCut ||
                                              o.Type == OperationType.BevelCut).ToList();
        var assemblies = plan.Operations.Where(o => o.Type == OperationType.GlueStrips ||
                                                    o.Type == OperationType.GlueSlices ||
                                                    o.Type == OperationType.GluePieces ||
                                                    o.Type == OperationType.CreateSubassembly).ToList();
        // A plan counts as solver-generated when any operation carries solverGenerated=true,
        // matched case-insensitively; the shortcut rules below apply only to such plans.
        var solverGenerated = plan.Operations.Any(o => string.Equals(o.Parameters.GetValueOrDefault("solverGenerated"), "true", StringComparison.OrdinalIgnoreCase));
        // This flag is true when any operation carries manualMosaic=true; it drives the
        // ManualMosaicOnly statuses below.
        var manualMosaic = plan.Operations.Any(o => string.Equals(o.Parameters.GetValueOrDefault("manualMosaic"), "true", StringComparison.OrdinalIgnoreCase));
        // Only a plan with neither operations nor starting pieces is treated as empty, and it
        // becomes Incomplete rather than Fail.
        if (plan.Operations.Count == 0 && plan.StartingPieces.Count == 0)
        {
            result.ConstructionValidityStatus = VerificationAspectStatus.Incomplete;
            result.MaterialTraceabilityStatus = VerificationAspectStatus.Incomplete;
            result.PhysicalPlausibilityStatus = VerificationAspectStatus.Incomplete;
            result.Messages.Add("Construction plan is empty; final geometry comparison alone is not a verified woodworking process.");
        }
        if (solverGenerated && cuts.Count == 0)
        {
            result.ConstructionValidityStatus = VerificationAspectStatus.Fail;
            result.Messages.Add("Automatic construction has no modeled cuts; final appearance alone is not a meaningful end-grain process.");
        }
        // Stock and glue operations with no cut between them mean raw blanks were glued straight
        // into the design, which breaks material traceability.
        if (solverGenerated && stock.Count > 0 && assemblies.Count > 0 && cuts.Count == 0)
        {
            result.MaterialTraceabilityStatus = VerificationAspectStatus.Fail;
            result.Messages.Add("Automatic solver attempted direct raw-stock-to-final-region glue-up.");
        }
        var sharedStock = stock.Any(o => string.Equals(o.Parameters.GetValueOrDefault("sharedStock"), "true", StringComparison.OrdinalIgnoreCase));
        // All returns true for an empty stock list, but the next rule needs at least one stock
        // operation because targetRegionCount must be positive, so that case never reaches it.
        var polygonComponentStock = stock.All(o => string.Equals(o.Parameters.GetValueOrDefault("componentAssemblyKind"), "polygon", StringComparison.OrdinalIgnoreCase));
        // Example: four target regions and four unshared blanks that are not all polygon kind fail
        // both construction and traceability, while three blanks for four regions, or any blank
        // marked sharedStock, pass this rule.
        if (solverGenerated && targetRegionCount > 0 && stock.Count >= targetRegionCount && !sharedStock && !polygonComponentStock)
        {
            result.ConstructionValidityStatus = VerificationAspectStatus.Fail;
            result.MaterialTraceabilityStatus = VerificationAspectStatus.Fail;
            result.Messages.Add("Automatic solver created one or more starting stock blanks per final target region; this is a forbidden shortcut.");
        }
        // A label such as R2C3 matches. StartsWith ignores case but Contains('C') matches only an
        // uppercase C, and a missing label defaults to empty and never matches.
        if (solverGenerated && stock.Any(o => o.Parameters.GetValueOrDefault("label", "").StartsWith("R", StringComparison.OrdinalIgnoreCase) &&
                                          o.Parameters.GetValueOrDefault("label", "").Contains('C')))
        {
            result.PhysicalPlausibilityStatus = VerificationAspectStatus.Fail;
            result.Messages.Add("CreateStock operations are labeled like final target cells, indicating cell-sized stock fabrication instead of shared strip construction.");
        }
        if (manualMosaic)
        {
            result.ConstructionValidityStatus = VerificationAspectStatus.ManualMosaicOnly;
            result.PhysicalPlausibilityStatus = VerificationAspectStatus.ManualMosaicOnly;
            result.Messages.Add("Plan is labeled manual mosaic only and is excluded from normal automatic cutting-board solution ranking.");
        }
        foreach (var stockOperation in stock)
        {
            // A missing width or length defaults to 0, so stock without both positive dimensions
            // fails traceability unless it is marked premanufactured.
            var inputWidth = stockOperation.Dimensions.GetValueOrDefault("width", 0);
            var inputLength = stockOperation.Dimensions.GetValueOrDefault("length", 0);
            var premanufactured = string.Equals(stockOperation.Parameters.GetValueOrDefault("premanufactured"), "true", StringComparison.OrdinalIgnoreCase);
            if (inputWidth <= 0 || inputLength <= 0)
            {
                if (!premanufactured)
                {
                    result.MaterialTraceabilityStatus = VerificationAspectStatus.Fail;
                    result.Messages.Add($"Operation {stockOperation.Number}: raw stock requires positive rectangular lumber dimensions.");
                }
            }
        }
        // Each cut needs at least one input and at least two outputs, since a cut splits a piece;
        // a missing kerf dimension defaults to 0 and fails the kerf aspect.
        foreach (var cut in cuts)
        {
            if (cut.Inputs.Count == 0 || cut.Outputs.Count < 2)
            {
                result.ConstructionValidityStatus = VerificationAspectStatus.Fail;
                result.Messages.Add($"Operation {cut.Number}: cut operations require one input and at least two outputs.");
            }
            if (cut.Dimensions.GetValueOrDefault("kerf", 0) <= 0)
            {
                result.KerfValidityStatus = VerificationAspectStatus.Fail;
                result.Messages.Add($"Operation {cut.Number}: cut must account for positive kerf.");
            }
        }
        // Every non-stock operation must consume a tracked input, except SandTrim and JointTrim,
        // which may have none.
        foreach (var operation in plan.Operations.Where(o => o.Type != OperationType.CreateStock))
        {
            if (operation.Inputs.Count == 0 && operation.Type != OperationType.SandTrim && operation.Type != OperationType.JointTrim)
            {
                result.MaterialTraceabilityStatus = VerificationAspectStatus.Fail;
                result.Messages.Add($"Operation {operation.Number}: operation has no traceable input.");
            }
        }
        // Raw stock is exempt; any other starting piece that does not expose end grain fails grain
        // validity.
        if (plan.StartingPieces.Any(p => p.GrainExposure != GrainExposure.EndGrain && p.Kind != PieceKind.RawStock))
        {
            result.GrainValidityStatus = VerificationAspectStatus.Fail;
            result.Messages.Add("A non-raw piece exposes something other than end grain.");
        }
        return result;
    }
}
