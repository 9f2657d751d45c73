/*
 * Turns a ConstructionPlan and its VerificationResult into plain-text build instructions, with
 * lines joined by the environment newline. Write chooses between two layouts. If any operation's
 * parameters set plannerSource to ManufacturingPlanner (ignoring case), it hands off to a staged
 * listing of materials, machine setups and production steps. Otherwise it prints summary counts,
 * then every operation in number order as a readable sentence, then the verification notes with
 * duplicates removed. The sentences come from ReadableStep, which uses the dimension and kerf
 * helpers to read each operation's Dimensions map.
 */
using EndGrainDesigner.Domain;

namespace EndGrainDesigner.Simulation;

public sealed class InstructionWriter
{
    public string Write(ConstructionPlan plan, VerificationResult verification)
    {
        if (plan.Operations.Any(o => string.Equals(o.Parameters.GetValueOrDefault("plannerSource"), "ManufacturingPlanner", StringComparison.OrdinalIgnoreCase)))
        {
            return WriteManufacturingPlan(plan, verification);
        }

        // Complexity is the total operation count, plus each rip, crosscut or angle cut counted
        // again, plus each operation whose type name starts with "Glue". For example, 5 operations
        // with 2 rip cuts and 1 GlueStrips score 5 + 2 + 1 = 8. CreateSubassembly counts as a
        // glue-up above but adds nothing extra here.
        var lines = new List<string>
        {
            $"Plan: {plan.Name}",
            $"Verification: {verification.Status}",
            $"Why chosen: {(string.IsNullOrWhiteSpace(plan.Notes) ? "No solver rationale recorded." : plan.Notes)}",
            $"Estimated stock boards: {plan.Operations.Count(o => o.Type == OperationType.CreateStock)}",
            $"Estimated waste: {plan.Operations.Sum(o => o.WasteArea):0.###} operation-recorded square units",
            $"Estimated glue-ups: {plan.Operations.Count(o => o.Type is OperationType.GlueStrips or OperationType.GlueSlices or OperationType.GluePieces or OperationType.CreateSubassembly)}",
            $"Estimated rip cuts: {plan.Operations.Count(o => o.Type == OperationType.RipCut)}",
            $"Estimated crosscuts: {plan.Operations.Count(o => o.Type == OperationType.Crosscut)}",
            $"Estimated angle cuts: {plan.Operations.Count(o => o.Type == OperationType.AngleCut)}",
            $"Estimated complexity: {plan.Operations.Count + plan.Operations.Count(o => o.Type is OperationType.RipCut or OperationType.Crosscut or OperationType.AngleCut) + plan.Operations.Count(o => o.Type.ToString().StartsWith("Glue"))}",
            string.Empty,
            "Build sequence"
        };

        // Stages are sorted by Number, so the printed order does not depend on the order of the
        // list.
        foreach (var step in plan.Operations.OrderBy(o => o.Number))
        {
            lines.Add($"Stage {step.Number}: {ReadableStep(step)}");
            if (step.Parameters.TryGetValue("cutInstructions", out var cutInstructions))
            {
                // Embedded cut instructions are split on line feeds, blank entries are dropped,
                // and each remaining line is indented two spaces under its stage.
                lines.AddRange(cutInstructions.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => "  " + line));
            }

            if (step.Cuts.Count > 0)
            {
                // The retained and waste component names are joined with spaces and printed only
                // when the step recorded at least one cut.
                lines.Add($"  Cut records: {step.Cuts.Count}; retained {string.Join(" ", step.GeneratedComponents)}; waste {string.Join(" ", step.GeneratedWaste)}.");
            }

            if (step.WasteArea > 0)
            {
                lines.Add($"  Estimated waste: {step.WasteArea:0.###} square units.");
            }
        }

        if (verification.Messages.Count > 0)
        {
            lines.Add(string.Empty);
            lines.Add("Verification notes");
            // Distinct drops messages that repeat exactly, so each note appears once in the order
            // it was first seen.
            foreach (var message in verification.Messages.Distinct())
            {
                lines.Add($"- {message}");
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    private static string WriteManufacturingPlan(ConstructionPlan plan, VerificationResult verification)
    {
        // Operations flagged as a shortage are removed before any grouping, so they never get a
        // stage.
        var operations = plan.Operations
            .Where(o => o.Parameters.GetValueOrDefault("shortage") != "true")
            .OrderBy(o => o.Number)
            .ToList();
        // Only the first operation that carries a stockPrepSummary is used, and its lines fill the
        // Material Needed section.
        var stockPrep = operations.FirstOrDefault(o => o.Parameters.ContainsKey("stockPrepSummary"));
        var machineSetup = operations.Where(o => o.Parameters.GetValueOrDefault("machineSetup") == "true").ToList();
        // Production steps are whatever is neither stock prep nor machine setup, so no operation
        // is listed in two sections.
        var productionSteps = operations.Where(o => !o.Parameters.ContainsKey("stockPrepSummary") && o.Parameters.GetValueOrDefault("machineSetup") != "true").ToList();
        var lines = new List<string>
        {
            $"Plan: {plan.Name}",
            string.Empty,
            "Material Needed"
        };
        // A single counter runs through all three sections, so stage numbers continue from stock
        // prep through setup into production.
        var stage = 1;
        if (stockPrep is not null)
        {
            lines.AddRange(stockPrep.Parameters["stockPrepSummary"].Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => "  " + line));
            lines.Add(string.Empty);
            lines.Add($"Stage {stage++}");
            lines.Add("Prepare the sticks listed above.");
            lines.Add(string.Empty);
        }

        foreach (var step in machineSetup)
        {
            lines.Add($"Stage {stage++}");
            lines.Add(step.Description);
            if (step.Parameters.TryGetValue("setupSummary", out var setupSummary))
            {
                lines.AddRange(setupSummary.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => "  " + line));
            }

            lines.Add(string.Empty);
        }

        // Remnant operations are left out of the printed production stages.
        foreach (var step in productionSteps.Where(o => o.Parameters.GetValueOrDefault("remnant") != "true"))
        {
            lines.Add($"Stage {stage++}");
            lines.Add(step.Description);
            lines.Add(string.Empty);
        }

        return string.Join(Environment.NewLine, lines);
    }

    private static bool IsManufacturingPlan(ConstructionPlan plan) => plan.Operations.Any(o => string.Equals(o.Parameters.GetValueOrDefault("planner"), "manufacturing", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Operations tagged with planner "manufacturing" keep their own description. Other operations
    /// get a fixed sentence for their type, and unlisted types fall back to the description, or to
    /// the enum name when the description is blank.
    /// </summary>
    private static string ReadableStep(OperationRecord op)
    {
        if (string.Equals(op.Parameters.GetValueOrDefault("planner"), "manufacturing", StringComparison.OrdinalIgnoreCase))
        {
            return op.Description;
        }

        return op.Type switch
        {
            OperationType.CreateStock => $"Prepare {op.Parameters.GetValueOrDefault("species", "wood")} stock {DimensionText(op)}.",
            OperationType.RipCut => $"Rip the stock into lengthwise strip stock {KerfText(op)}.",
            OperationType.Crosscut => $"Crosscut the strip assembly into a slice {KerfText(op)}.",
            OperationType.GlueStrips => "Glue matching long-grain strips into a reusable striped panel.",
            OperationType.GlueSlices => "Glue the crosscut slices into the finished end-grain layout.",
            OperationType.Rearrange => "Rearrange the slices into the target sequence before glue-up.",
            OperationType.Flatten => "Flatten and square the assembly faces.",
            OperationType.SandTrim => "Sand, trim, and finish to final board dimensions.",
            OperationType.UseReusableComponent => "Use an audited physical reusable component from inventory.",
            _ => string.IsNullOrWhiteSpace(op.Description) ? op.Type.ToString() : op.Description
        };
    }

    private static string DimensionText(OperationRecord op)
    {
        var width = op.Dimensions.GetValueOrDefault("width");
        var length = op.Dimensions.GetValueOrDefault("length");
        // Both values must be positive or no dimension text is produced. For example, width 10 and
        // length 20.5 give "(10 by 20.5)", with up to three decimals shown.
        return width > 0 && length > 0 ? $"({width:0.###} by {length:0.###})" : string.Empty;
    }

    private static string KerfText(OperationRecord op)
    {
        var kerf = op.Dimensions.GetValueOrDefault("kerf");
        // A kerf of 0.125 reads "with 0.125 kerf". A missing or non-positive kerf reads as the
        // generic configured-kerf phrase.
        return kerf > 0 ? $"with {kerf:0.###} kerf" : "with the configured kerf";
    }
}
