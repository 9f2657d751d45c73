/*
 * Turns a project's target design regions into a manufacturing plan made of part definitions, part
 * instances, stock allocations, shortages, remnants and an ordered list of shop operations. Plan
 * runs in a fixed order. It builds definitions, then instances that look those definitions up by
 * the same key, then allocates stock from both lists, then writes operations that read everything
 * produced so far. Regions are batched into one definition when a canonical profile key matches.
 * That key ignores position, 90-degree rotations, mirror images, the starting vertex and the
 * winding direction. Stock comes either from listed inventory boards, which are split into side
 * and height remnants, or from estimated boards filled first-fit by length.
 */
using System.Globalization;
using System.Text;
using EndGrainDesigner.Domain;
using EndGrainDesigner.Geometry;
using EndGrainDesigner.Simulation;

namespace EndGrainDesigner.Solver;

/// <summary>
/// Holds no fields; every call to Plan builds a fresh result, and all helpers below are static.
/// </summary>
public sealed class ManufacturingPlanner
{
    /// <summary>
    /// The returned result's lists are filled in place by the helpers, so the order of the steps
    /// below matters: stock allocation needs instances, and operations need allocations and
    /// shortages.
    /// </summary>
    public ManufacturingPlanResult Plan(EndGrainProject project)
    {
        var result = new ManufacturingPlanResult();
        // Sorting before grouping makes the output deterministic. GroupBy keeps the first-seen
        // order, so groups appear by species, then key, and each group's first element is the
        // region with the lowest label.
        var groups = project.TargetDesign
            .OrderBy(r => r.SpeciesId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => DefinitionKey(r, project.Board))
            .ThenBy(r => r.Label, StringComparer.OrdinalIgnoreCase)
            .GroupBy(r => DefinitionKey(r, project.Board), StringComparer.Ordinal)
            .ToList();
        var definitions = new Dictionary<string, ManufacturingPartDefinition>(StringComparer.Ordinal);
        int nextDefinition = 0;
        foreach (var group in groups)
        {
            // The first region of the group supplies the label, polygon, grain angle and
            // handedness for the whole definition. Every other region in the group differs from it
            // at most by position, rotation, mirroring or winding.
            var region = group.First();
            // The name takes the counter before the increment and the id takes it after. The first
            // group gets "Part A" and "part-def-1", the 27th gets "Part AA" and "part-def-27".
            string name = SpeciesName(region.SpeciesId) + " Part " + Letters(nextDefinition++);
            var crossSection = ManufacturingCrossSection(region.Polygon.Bounds());
            var definition = new ManufacturingPartDefinition(
                "part-def-" + nextDefinition.ToString(CultureInfo.InvariantCulture),
                name,
                region.Label,
                region.SpeciesId,
                project.Board.FinishedThickness,
                CanonicalProfileKey(region.Polygon),
                crossSection.blankWidth,
                crossSection.blankLength,
                region.GrainAngleDegrees,
                region.Polygon.IsClockwise() ? "right-hand" : "left-hand",
                ProfileCutInfo(region.Polygon, project.Board).ToList());
            // Keyed by the same string as the grouping, so the instance pass below can find the
            // definition again by recomputing DefinitionKey for each region.
            definitions[group.Key] = definition;
            result.PartDefinitions.Add(definition);
        }

        // Instances are numbered in block order. Regions without ancestry sort as row 0 and column
        // 0, and ties fall back to the label.
        foreach (var region in project.TargetDesign
            .OrderBy(r => r.Ancestry?.BlockRow ?? 0)
            .ThenBy(r => r.Ancestry?.BlockColumn ?? 0)
            .ThenBy(r => r.Label, StringComparer.OrdinalIgnoreCase))
        {
            // This cannot miss, because every region in TargetDesign was grouped above with the
            // same key function and board.
            var definition = definitions[DefinitionKey(region, project.Board)];
            var bounds = region.Polygon.Bounds();
            // The instance keeps the top-left corner of the region's bounds as its position in the
            // design.
            result.PartInstances.Add(new ManufacturingPartInstance(
                "part-inst-" + (result.PartInstances.Count + 1).ToString(CultureInfo.InvariantCulture),
                definition.Id,
                VisibleInstanceLabel(region),
                region.Ancestry?.BlockRow,
                region.Ancestry?.BlockColumn,
                new Point2D(bounds.X, bounds.Y)));
        }

        // Allocation must run before BuildOperations, which reads StockAllocations for saw inputs
        // and Shortages for verification messages.
        AllocateStock(project, result);
        BuildOperations(project, result);
        return result;
    }

    /// <summary>
    /// Sorts every instance's stock requirement, then either draws from inventory or packs the
    /// requirements first-fit onto estimated boards along their length.
    /// </summary>
    private static void AllocateStock(EndGrainProject project, ManufacturingPlanResult result)
    {
        // Single throws unless exactly one definition has the instance's id. The sort groups
        // species and thickness together and puts the longest blanks first within a width, so
        // larger pieces claim space on a board before smaller ones.
        var requirements = result.PartInstances
            .Select(instance => new StockRequirement(instance, result.PartDefinitions.Single(d => d.Id == instance.PartDefinitionId)))
            .OrderBy(x => x.Definition.SpeciesId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Definition.Thickness)
            .ThenBy(x => x.Definition.BlankWidth)
            .ThenByDescending(x => x.Definition.BlankLength)
            .ThenBy(x => x.Instance.Id, StringComparer.Ordinal)
            .ToList();

        // Only UseAvailableInventory draws on the inventory; any other mode falls through to
        // estimated stock.
        if (project.ManufacturingPlanner.Mode == ManufacturingPlannerMode.UseAvailableInventory)
        {
            AllocateInventoryStock(project, result, requirements);
            return;
        }

        var remnants = new List<MutableRemnant>();
        foreach (var req in requirements)
        {
            // Each piece uses its blank length plus one kerf. For example, a 1.5" blank with a
            // 0.125" kerf needs 1.625".
            double needed = req.Definition.BlankLength + project.Board.SawKerf;
            // First-fit: the earliest opened board of matching species, thickness, width and grain
            // with enough length left is used. The 1e-06 slack keeps rounding from rejecting an
            // exact fit.
            var remnant = remnants.FirstOrDefault(r => r.Compatible(req.Definition, project.ManufacturingPlanner) && r.RemainingLength + 1e-06 >= needed);
            if (remnant is null)
            {
                // A new board is at least as long as one piece. With AssumedLength 36 and 1.625"
                // per piece, 22 pieces fit and leave 0.25", so the 23rd opens a second board.
                double estimatedLength = Math.Max(project.ManufacturingPlanner.AssumedLength, needed);
                remnant = new MutableRemnant($"estimated-stock-{result.StockAllocations.Count + 1}", req.Definition.SpeciesId, RequiredThickness(req.Definition, StockSurfaceState.Surfaced, project.ManufacturingPlanner), req.Definition.BlankWidth, estimatedLength, req.Definition.GrainAngleDegrees, estimated: true);
                remnants.Add(remnant);
                result.StockAllocations.Add(new ManufacturingStockAllocation(remnant.StockId, remnant.SpeciesId, remnant.Thickness, remnant.Width, remnant.OriginalLength, remnant.PartIds));
            }
            if (!result.StockAllocations.Any(a => a.StockId == remnant.StockId))
            {
                result.StockAllocations.Add(new ManufacturingStockAllocation(remnant.StockId, remnant.SpeciesId, remnant.Thickness, remnant.Width, remnant.OriginalLength, remnant.PartIds));
            }
            // Records the piece on the board and shortens what remains. RemainingLength only
            // decreases and can reach zero but is never checked for negative here.
            remnant.PartIds.Add(req.Instance.Id);
            remnant.RemainingLength -= needed;
        }
        // Boards are reported in stock-id order. A leftover is listed as usable only if its
        // remaining length is at least the larger of the minimum strip width and two kerfs.
        foreach (var remnant in remnants.OrderBy(r => r.StockId, StringComparer.Ordinal))
        {
            if (remnant.PartIds.Count == 0 || !remnant.Reusable) continue;
            result.Remnants.Add(new ManufacturingRemnant(
                "remnant-" + remnant.StockId,
                remnant.StockId,
                remnant.SpeciesId,
                remnant.Thickness,
                remnant.Width,
                Math.Max(0, remnant.RemainingLength),
                remnant.GrainAngleDegrees,
                remnant.AngledEndMustBeSquared,
                remnant.RemainingLength >= Math.Max(project.Board.MinimumPracticalStripWidth, project.Board.SawKerf * 2)));
        }
    }


    /// <summary>
    /// Places each requirement on one inventory board or cut remnant, rips the blank out of it, and
    /// puts the leftover side and height pieces back into the pool for later requirements.
    /// </summary>
    private static void AllocateInventoryStock(
        EndGrainProject project,
        ManufacturingPlanResult result,
        IReadOnlyList<StockRequirement> requirements)
    {
        // This is a mutable working pool: chosen rects are removed and cut-off children are
        // appended as the loop runs.
        var boards = InventoryRects(project).ToList();
        var consumedStockIds = new HashSet<string>(StringComparer.Ordinal);
        // The shortage text is added once per definition, but every instance that finds no stock
        // is skipped, so the plan stays incomplete for each missing piece.
        var shortageReported = new HashSet<string>(StringComparer.Ordinal);
        foreach (var req in requirements)
        {
            var instance = req.Instance;
            var definition = req.Definition;
            // Candidates must match species, thickness and grain, and be at least the blank width
            // wide. Pieces already produced by a cut sort first (key 0), then the smallest volume,
            // so offcuts are used up before fresh boards.
            var stock = boards
                .Where(r => r.Compatible(definition, project.ManufacturingPlanner) && r.Width + 1e-06 >= definition.BlankWidth)
                .OrderBy(r => !r.WasProducedByCut ? 1 : 0)
                .ThenBy(r => r.Width * r.Thickness * r.Length)
                .FirstOrDefault();
            if (stock is null)
            {
                if (shortageReported.Add(definition.Id))
                {
                    result.Shortages.Add(ShortageReason(definition, project));
                }
                continue;
            }
            // The chosen rect is consumed whole; its leftovers re-enter the pool only as the
            // children added below.
            boards.Remove(stock);
            consumedStockIds.Add(stock.SourceStockId);
            // A kerf is charged only where material is left beyond the blank. For example, stock
            // 6" wide and 2" thick against a 4" x 1.5" blank with a 0.125" kerf charges both
            // kerfs. A stock exactly 4" wide charges none on that side.
            double thicknessKerf = stock.Width - definition.BlankWidth > project.Board.GeometryTolerance ? project.Board.SawKerf : 0;
            double lengthKerf = stock.Thickness - definition.BlankLength > project.Board.GeometryTolerance ? project.Board.SawKerf : 0;
            // In that example the side remnant is 6 - 4 - 0.125 = 1.875" at full 2" thickness, and
            // the height remnant is 2 - 1.5 - 0.125 = 0.375" at the 4" blank width. Max(0, ...)
            // keeps a near-exact fit from going negative.
            double sideRemnant = Math.Max(0, stock.Width - definition.BlankWidth - thicknessKerf);
            double heightRemnant = Math.Max(0, stock.Thickness - definition.BlankLength - lengthKerf);
            var path = new List<string> { instance.Id };
            // With a 30" length the example gives input 360, useful 180, kerf 7.5 + 15 = 22.5 and
            // remnant 112.5 + 45 = 157.5 cubic inches, which sums back to the input.
            double inputVolume = stock.Width * stock.Thickness * stock.Length;
            double usefulVolume = definition.BlankWidth * definition.BlankLength * stock.Length;
            double kerfVolume = thicknessKerf * stock.Thickness * stock.Length + lengthKerf * definition.BlankWidth * stock.Length;
            double remnantVolume = sideRemnant * stock.Thickness * stock.Length + definition.BlankWidth * heightRemnant * stock.Length;
            // The whole stock length becomes the one stick for this instance.
            result.StockAllocations.Add(new ManufacturingStockAllocation(
                stock.SourceStockId, stock.SpeciesId, stock.Thickness, definition.BlankWidth,
                stock.Length, path, stock.DisplayName, stock.Width, stock.Length,
                definition.BlankWidth, definition.BlankLength, thicknessKerf, 0, sideRemnant, stock.Length,
                definition.BlankWidth, stock.Length, inputVolume, usefulVolume, kerfVolume, remnantVolume,
                lengthKerf, heightRemnant, stock.Length));

            // Leftovers thinner than the geometry tolerance are dropped. Kept children inherit the
            // source board id, so later pieces cut from them still trace back to the same
            // inventory board.
            if (sideRemnant > project.Board.GeometryTolerance)
            {
                boards.Add(stock.Child(stock.Id + "-side", sideRemnant, stock.Thickness, stock.Length, "side remnant"));
            }
            if (heightRemnant > project.Board.GeometryTolerance)
            {
                boards.Add(stock.Child(stock.Id + "-height", definition.BlankWidth, heightRemnant, stock.Length, "height-sizing remnant"));
            }
        }
        // Only leftovers that came from a cut, are marked reusable, and trace to a board actually
        // used are reported. Untouched inventory boards never appear as remnants.
        foreach (var stock in boards
            .Where(r => r.WasProducedByCut && r.Reusable && consumedStockIds.Contains(r.SourceStockId))
            .OrderBy(r => r.SourceStockId, StringComparer.Ordinal)
            .ThenBy(r => r.Kind, StringComparer.Ordinal)
            .ThenByDescending(r => r.Width * r.Length))
        {
            // A remnant is usable when its width reaches the minimum strip width and its length
            // reaches the larger of that width and two kerfs.
            result.Remnants.Add(new ManufacturingRemnant(
                "remnant-" + stock.Id,
                stock.SourceStockId,
                stock.SpeciesId,
                stock.Thickness,
                stock.Width,
                stock.Length,
                stock.GrainAngleDegrees,
                false,
                stock.Width >= project.Board.MinimumPracticalStripWidth && stock.Length >= Math.Max(project.Board.MinimumPracticalStripWidth, project.Board.SawKerf * 2)));
        }
    }

    /// <summary>
    /// Expands each inventory item into one MutableRemnant per unit of quantity, in item-id order.
    /// A zero or negative quantity yields nothing.
    /// </summary>
    private static IEnumerable<MutableRemnant> InventoryRemnants(EndGrainProject project)
    {
        foreach (var item in project.StockInventory.OrderBy(i => i.Id, StringComparer.Ordinal))
        {
            for (int n = 0; n < Math.Max(0, item.Quantity); n++)
            {
                string name = InventoryBoardName(item, n, project.StockInventory);
                yield return new MutableRemnant(name, item.SpeciesId, item.Thickness, item.Width, item.Length, item.GrainAngleDegrees, false, item.ReusableRemnant, item.SurfaceState);
            }
        }
    }


    /// <summary>
    /// Expands each inventory item into one rect per unit of quantity, ordered by display name or
    /// species name, then id. The generated board name serves as the rect id, the source stock id
    /// and the display name.
    /// </summary>
    private static IEnumerable<MutableStockRect> InventoryRects(EndGrainProject project)
    {
        foreach (var item in project.StockInventory
            .OrderBy(i => string.IsNullOrWhiteSpace(i.DisplayName) ? SpeciesName(i.SpeciesId) : i.DisplayName, StringComparer.Ordinal)
            .ThenBy(i => i.Id, StringComparer.Ordinal))
        {
            for (int n = 0; n < Math.Max(0, item.Quantity); n++)
            {
                string name = InventoryBoardName(item, n, project.StockInventory);
                yield return new MutableStockRect(name, name, item.SpeciesId, item.Thickness, item.Width, item.Length, item.GrainAngleDegrees, item.ReusableRemnant, item.SurfaceState, false, "inventory board", name);
            }
        }
    }

    /// <summary>
    /// Explains a failed requirement by comparing it with the single same-species inventory item
    /// whose width and thickness are closest. Every failing check is joined into one sentence.
    /// </summary>
    private static string ShortageReason(ManufacturingPartDefinition definition, EndGrainProject project)
    {
        // The distance is |width difference| + |thickness difference|. Only this closest item is
        // examined, even if other items of the species would fail for different reasons.
        var sameSpecies = project.StockInventory
            .Where(i => string.Equals(i.SpeciesId, definition.SpeciesId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(i => Math.Abs(i.Width - definition.BlankWidth) + Math.Abs(i.Thickness - definition.Thickness))
            .FirstOrDefault();
        // With no item of the species at all, the message states the minimum stick the part would
        // need.
        if (sameSpecies is null)
        {
            return $"{definition.Label} shortage: No {SpeciesName(definition.SpeciesId)} inventory is available. " +
                $"Minimum finished stock: {definition.BlankLength:0.###}\" thick, {definition.BlankWidth:0.###}\" wide, at least {project.Board.FinishedThickness:0.###}\" long for slicing.";
        }

        var reasons = new List<string>();
        // Index 0 names the first board of the item, for example "Maple W1" or the display name.
        string sourceName = InventoryBoardName(sameSpecies, 0, project.StockInventory);
        double requiredThickness = RequiredThickness(definition, sameSpecies.SurfaceState, project.ManufacturingPlanner);
        if (sameSpecies.Thickness + 0.0001 < requiredThickness)
            reasons.Add($"{SpeciesName(definition.SpeciesId)} inventory exists, but it is too thin: {sameSpecies.Thickness:0.###}\" available; {requiredThickness:0.###}\" finished stock thickness required");
        if (sameSpecies.Width + 0.0001 < definition.BlankWidth)
            reasons.Add($"insufficient width: {definition.BlankWidth:0.###}\" required; {sourceName} is {sameSpecies.Width:0.###}\" wide");
        if (sameSpecies.Length + 0.0001 < project.Board.FinishedThickness)
            reasons.Add($"insufficient length for slicing: at least one {project.Board.FinishedThickness:0.###}\" slice required; {sourceName} is {sameSpecies.Length:0.###}\" long");
        if (Math.Abs(sameSpecies.GrainAngleDegrees - definition.GrainAngleDegrees) > 0.0001)
            reasons.Add($"incompatible grain direction: stock {sameSpecies.GrainAngleDegrees:0.###} degrees, part {definition.GrainAngleDegrees:0.###} degrees");
        // If the closest item passes every check, the stock existed but earlier requirements in
        // this run used it up.
        if (reasons.Count == 0)
            reasons.Add($"no compatible remaining long stock after earlier allocations. Minimum finished stock: {definition.BlankLength:0.###}\" thick, {definition.BlankWidth:0.###}\" wide, at least {project.Board.FinishedThickness:0.###}\" long for slicing");
        return definition.Label + " shortage: " + string.Join("; ", reasons) + ".";
    }

    /// <summary>
    /// Appends operations in shop order: stock preparation, one saw operation per distinct machine
    /// setup, loaf glue-up, slicing, rearranging, final glue-up and flattening. Operation numbers
    /// come from one running counter, n.
    /// </summary>
    private static void BuildOperations(EndGrainProject project, ManufacturingPlanResult result)
    {
        var plan = result.ConstructionPlan;
        plan.Name = "Batched manufacturing planner";
        plan.Notes = $"Planner source: ManufacturingPlanner. Mode: {project.ManufacturingPlanner.Mode}. Part definitions: {result.PartDefinitions.Count}. " +
            $"Part instances: {result.PartInstances.Count}. Identical manufacturing requirements are batched before assembly.";
        if (result.Shortages.Count > 0)
        {
            plan.VerificationMessages.Add("Plan incomplete: inventory cannot currently supply all long sticks.");
        }
        int n = 1;
        string stockPrep;
        // Maps each definition id to how many instances use it; this count is the batch quantity
        // for stock prep and saw setups.
        var quantities = result.PartDefinitions.ToDictionary(d => d.Id, d => result.PartInstances.Count(i => i.PartDefinitionId == d.Id), StringComparer.Ordinal);
        // Both modes end in the same per-definition summary, because the inventory variant
        // recomputes these quantities and delegates to StockPrepSummary.
        stockPrep = project.ManufacturingPlanner.Mode == ManufacturingPlannerMode.UseAvailableInventory ?
            InventoryStockPrepSummary(result) : StockPrepSummary(result.PartDefinitions, quantities);
        plan.Operations.Add(new OperationRecord
        {
            Number = n++,
            Type = OperationType.CreateStock,
            Description = "Prepare stock by part family.",
            Dimensions = new Dictionary<string, double>
            {
                ["partDefinitions"] = result.PartDefinitions.Count,
                ["partInstances"] = result.PartInstances.Count
            },
            Parameters = new Dictionary<string, string>
            {
                ["planner"] = "manufacturing",
                ["plannerSource"] = "ManufacturingPlanner",
                ["stockPrepSummary"] = stockPrep,
            }
        });
        // Cuts whose bevel cannot be made are reported here and excluded from the saw setups
        // below.
        foreach (var invalid in result.PartDefinitions.SelectMany(d => d.Cuts).Where(c => c.CutKind == "invalid-bevel"))
        {
            plan.VerificationMessages.Add($"Manufacturing error: unsafe bevel geometry for edge {invalid.EdgeIndex + 1}; required bevel run {invalid.RequiredBevelRun:0.###}\" is not smaller than the {invalid.ReferenceEdgeLength:0.###}\" stock width.");
        }

        var setupNumber = 1;
        // Cuts from different definitions that share the same saw settings land in one group, so
        // the saw is set up once for all of them. Groups run in order of miter, then bevel, then
        // key.
        var sawGroups = result.PartDefinitions
            .SelectMany(d => Enumerable.Range(0, d.Cuts.Count).Select(index => new ManufacturingSetupLine(d, d.Cuts[index], quantities[d.Id])))
            .Where(line => line.Cut.CutKind != "invalid-bevel")
            .GroupBy(line => SawSetupKey(line.Cut), StringComparer.Ordinal)
            .OrderBy(g => g.First().Cut.MiterAngleDegrees)
            .ThenBy(g => g.First().Cut.BladeBevelDegrees)
            .ThenBy(g => g.Key, StringComparer.Ordinal);
        foreach (var group in sawGroups)
        {
            // Sorting by label and edge keeps the listed lines and the numbered Cuts stable from
            // run to run. The first line's cut supplies the shared settings for the whole
            // operation.
            var lines = group.OrderBy(line => line.Definition.Label, StringComparer.Ordinal).ThenBy(line => line.Cut.EdgeIndex).ToList();
            var cut = lines[0].Cut;
            plan.Operations.Add(new OperationRecord
            {
                Number = n++,
                Type = cut.CutKind == "square" ? OperationType.Crosscut : OperationType.AngleCut,
                Inputs = result.StockAllocations.Select(a => a.StockId).Distinct(StringComparer.Ordinal).ToList(),
                Outputs = lines.Select(line => line.Definition.Id + "-edge-" + (line.Cut.EdgeIndex + 1).ToString(CultureInfo.InvariantCulture)).Distinct(StringComparer.Ordinal).ToList(),
                Description = SawSetupDescription(setupNumber, cut, lines),
                Dimensions = new Dictionary<string, double>
                {
                    ["quantity"] = lines.Sum(line => line.Quantity),
                    ["referenceEdge"] = cut.ReferenceEdgeLength,
                    ["miter"] = cut.MiterAngleDegrees,
                    ["bladeBevel"] = cut.BladeBevelDegrees,
                    ["bladeTilt"] = cut.TableSawBladeTiltDegrees,
                    ["fencePosition"] = cut.TableSawFencePosition,
                    ["stockThickness"] = cut.StockThickness,
                    ["bevelRun"] = cut.RequiredBevelRun,
                    ["kerf"] = project.Board.SawKerf
                },
                Parameters = new Dictionary<string, string>
                {
                    ["planner"] = "manufacturing",
                    ["plannerSource"] = "ManufacturingPlanner",
                    ["machineSetup"] = "true",
                    ["setupNumber"] = setupNumber.ToString(CultureInfo.InvariantCulture),
                    ["setupSummary"] = PrimarySetupLine(lines),
                    ["setupDetails"] = string.Join("\n", lines.Select(DetailSetupLine)),
                    ["quantity"] = lines.Sum(line => line.Quantity).ToString(CultureInfo.InvariantCulture)
                },
                Cuts = lines.Select((line, index) => new CutOperation
                {
                    Order = index + 1,
                    Line = $"edge {line.Cut.EdgeIndex + 1}",
                    Direction = line.Cut.CutKind,
                    Kerf = line.Cut.KerfAllowance
                }).ToList()
            });
            setupNumber++;
        }

        // Shortage messages follow the invalid-bevel messages in VerificationMessages.
        foreach (var shortage in result.Shortages)
        {
            plan.VerificationMessages.Add("Inventory: " + shortage);
        }

        // The remaining operations chain by name: the loaf feeds slicing, the slices feed the
        // dry-fit layout, the layout feeds the glue-up, and the glue-up feeds flattening.
        plan.Operations.Add(new OperationRecord
        {
            Number = n++,
            Type = OperationType.GlueStrips,
            Inputs = result.PartDefinitions.Select(d => d.Id + "-stick").ToList(),
            Outputs = ["long-grain-loaf"],
            Description = "Glue the sticks into one long-grain loaf.",
            Parameters = new Dictionary<string, string>
            {
                ["planner"] = "manufacturing",
                ["plannerSource"] = "ManufacturingPlanner",
                ["loafAssembly"] = "true",
                ["visibleLabels"] = string.Join(",", result.PartDefinitions.Select(d => d.Label))
            }
        });
        plan.Operations.Add(new OperationRecord
        {
            Number = n++,
            Type = OperationType.Crosscut,
            Inputs = ["long-grain-loaf"],
            Outputs = ["end-grain-slices"],
            Description = $"Crosscut the loaf into {project.Board.FinishedThickness:0.###}\" slices.",
            Dimensions = new Dictionary<string, double>
            {
                ["sliceThickness"] = project.Board.FinishedThickness,
                ["kerf"] = project.Board.SawKerf
            },
            Parameters = new Dictionary<string, string>
            {
                ["planner"] = "manufacturing",
                ["plannerSource"] = "ManufacturingPlanner",
                ["loafSlicing"] = "true"
            }
        });
        plan.Operations.Add(new OperationRecord
        {
            Number = n++,
            Type = OperationType.Rearrange,
            Inputs = ["end-grain-slices"],
            Outputs = ["dry-fit-layout"],
            Description = "Flip and arrange the slices according to the design.",
            Parameters = new Dictionary<string, string>
            {
                ["planner"] = "manufacturing",
                ["plannerSource"] = "ManufacturingPlanner",
                ["visibleLabels"] = string.Join(",", result.PartDefinitions.Select(d => d.Label))
            }
        });
        // True when any instance carries both block row and column. That choice selects the
        // glue-up output name and assembly choice, and flattening must take the same name as
        // input.
        bool hasRepeatableBlocks = result.PartInstances.Any(i => i.Row is not null && i.Column is not null);
        plan.Operations.Add(new OperationRecord
        {
            Number = n++,
            Type = OperationType.GlueSlices,
            Inputs = ["dry-fit-layout"],
            Outputs = [hasRepeatableBlocks ? "repeated-block-subassemblies" : "full-board-glue-up"],
            Description = "Glue the final board.",
            Parameters = new Dictionary<string, string>
            {
                ["planner"] = "manufacturing",
                ["plannerSource"] = "ManufacturingPlanner",
                ["assemblyChoice"] = hasRepeatableBlocks ? "repeat-blocks-first" : "full-board"
            }
        });
        // Records half of the flattening allowance as the loss.
        plan.Operations.Add(new OperationRecord
        {
            Number = n++,
            Type = OperationType.Flatten,
            Inputs = [hasRepeatableBlocks ? "repeated-block-subassemblies" : "full-board-glue-up"],
            Outputs = ["finished-board"],
            Description = "Flatten and finish.",
            Dimensions = new Dictionary<string, double>
            {
                ["loss"] = project.Board.FlatteningAllowance / 2
            },
            Parameters = new Dictionary<string, string>
            {
                ["planner"] = "manufacturing",
                ["plannerSource"] = "ManufacturingPlanner",
                ["finalOnly"] = "true"
            }
        });
    }

    /// <summary>
    /// Lists one entry per definition, sorted by species then label. A single 1.5" x 4" stick of
    /// oak appears as "Oak" followed by "- One 1.5" x 4" stick".
    /// </summary>
    private static string StockPrepSummary(IEnumerable<ManufacturingPartDefinition> definitions, IReadOnlyDictionary<string, int> quantities)
    {
        return string.Join("\n", definitions
            .OrderBy(d => d.SpeciesId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(d => d.Label, StringComparer.Ordinal)
            .Select(d => $"{SpeciesName(d.SpeciesId)}\n- {QuantityText(quantities[d.Id])} {d.BlankLength:0.###}\" x {d.BlankWidth:0.###}\" stick"));
    }

    private static string InventoryStockPrepSummary(ManufacturingPlanResult result)
    {
        var quantities = result.PartDefinitions.ToDictionary(d => d.Id, d => result.PartInstances.Count(i => i.PartDefinitionId == d.Id), StringComparer.Ordinal);
        return StockPrepSummary(result.PartDefinitions, quantities);
    }

    /// <summary>
    /// Two cuts share a setup when kind, blade tilt and fence position (each rounded to four
    /// decimals) and the five text settings all match. Miter, bevel and stock thickness are not in
    /// the key.
    /// </summary>
    private static string SawSetupKey(ManufacturingCutInfo cut) => string.Join("|", cut.CutKind,
        Math.Round(cut.TableSawBladeTiltDegrees, 4).ToString(CultureInfo.InvariantCulture),
        Math.Round(cut.TableSawFencePosition, 4).ToString(CultureInfo.InvariantCulture),
        cut.FenceSide, cut.BladeTiltDirection, cut.MiterGaugeOrSled, cut.FaceOrientation);

    /// <summary>
    /// Builds the operator instructions for one setup. Thickness and bevel run are printed once
    /// when all lines agree to four decimals; otherwise they read "varies by listed stick".
    /// </summary>
    private static string SawSetupDescription(int setupNumber, ManufacturingCutInfo cut, IReadOnlyList<ManufacturingSetupLine> lines)
    {
        if (cut.CutKind == "table-saw-bevel")
        {
            return string.Join("\n",
                $"Table Saw Setup #{setupNumber} -- {cut.TableSawBladeTiltDegrees:0.###}-degree Bevel",
                "Fence: Right side of blade",
                $"Blade tilt: {cut.TableSawBladeTiltDegrees:0.###} degrees left",
                "Blade tilts away from fence",
                "Reference face: " + cut.ReferenceFace,
                "Reference edge: " + cut.ReferenceEdgeLabel,
                lines.Select(l => Math.Round(l.Cut.StockThickness, 4)).Distinct().Count() == 1 ? $"Stock thickness: {cut.StockThickness:0.###}\"" : "Stock thickness: varies by listed stick",
                lines.Select(l => Math.Round(l.Cut.RequiredBevelRun, 4)).Distinct().Count() == 1 ? $"Required bevel run: {cut.RequiredBevelRun:0.###}\"" : "Required bevel run: varies by listed stick",
                $"Fence layout dimension: {cut.TableSawFencePosition:0.###}\" ({cut.FenceMeasurementReference})",
                "Finished side: " + cut.FinishedSide,
                "Waste side: " + cut.WasteSide + "; kerf stays on the waste side",
                "Make one test cut and verify the profile before cutting the full batch.",
                cut.SetupDiagram);
        }
        // Every non-bevel group reaching here is a square cut, because invalid bevels were
        // filtered out before grouping.
        return $"Table Saw Setup #{setupNumber}\nSquare profile cut.";
    }

    /// <summary>
    /// The heading names the distinct species, case-insensitively, and one line per stick follows
    /// with its quantity and saw dimensions.
    /// </summary>
    private static string PrimarySetupLine(IReadOnlyList<ManufacturingSetupLine> lines)
    {
        string heading = "Cut the " + JoinLabels(lines.Select(l => SpeciesName(l.Definition.SpeciesId)).Distinct(StringComparer.OrdinalIgnoreCase)) + " sticks as shown.";
        var details = lines.Select(line =>
            $"  {line.Definition.Label}: {line.Quantity} piece(s); stock thickness {line.Cut.StockThickness:0.###}\"; required bevel run {line.Cut.RequiredBevelRun:0.###}\"; fence layout {line.Cut.TableSawFencePosition:0.###}\"; keep {line.Cut.RetainedPiece}; discard {line.Cut.Offcut}.").ToList();
        return string.Join("\n", new[] { heading }.Concat(details));
    }

    /// <summary>
    /// Spells out one as "One" and prints larger counts as digits.
    /// </summary>
    private static string QuantityText(int quantity) => quantity == 1 ? "One" : quantity.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Joins names as readable English: none gives "listed", two give "Oak and Maple", and three or
    /// more give "Oak, Maple, and Cherry".
    /// </summary>
    private static string JoinLabels(IEnumerable<string> labels)
    {
        var values = labels.ToList();
        if (values.Count == 0) return "listed";
        if (values.Count == 1) return values[0];
        if (values.Count == 2) return values[0] + " and " + values[1];
        return string.Join(", ", values.Take(values.Count - 1)) + ", and " + values[^1];
    }

    private static string DetailSetupLine(ManufacturingSetupLine line) =>
        $"{line.Definition.Label} ({line.Definition.SourceLabel}), profile edge {line.Cut.EdgeIndex + 1}: right-side fence; blade tilt {line.Cut.TableSawBladeTiltDegrees:0.###} degrees left, away from the fence; bevel run {line.Cut.RequiredBevelRun:0.###}\" from {line.Cut.StockThickness:0.###}\" stock; fence layout {line.Cut.TableSawFencePosition:0.###}\"; kerf on {line.Cut.WasteSide}; {line.Cut.Handedness}.";

    /// <summary>
    /// Regions with equal keys become one definition. The key holds the lower-cased species, slice
    /// thickness, canonical profile, blank width and length, and grain angle, with numbers rounded
    /// to four decimals so float noise does not split a batch.
    /// </summary>
    private static string DefinitionKey(DesignRegion region, BoardSettings board)
    {
        var cross = ManufacturingCrossSection(region.Polygon.Bounds());
        return string.Join("|", region.SpeciesId.ToLowerInvariant(),
            Math.Round(board.FinishedThickness, 4).ToString(CultureInfo.InvariantCulture),
            CanonicalProfileKey(region.Polygon),
            Math.Round(cross.blankWidth, 4).ToString(CultureInfo.InvariantCulture),
            Math.Round(cross.blankLength, 4).ToString(CultureInfo.InvariantCulture),
            Math.Round(region.GrainAngleDegrees, 4).ToString(CultureInfo.InvariantCulture),
            "orientation-independent");
    }



    /// <summary>
    /// Gives a position-independent key by shifting points to the bounds origin and rounding.
    /// Unlike CanonicalProfileKey, it still depends on orientation, starting vertex and winding.
    /// </summary>
    private static string NormalizedProfileKey(Polygon2D polygon)
    {
        var bounds = polygon.Bounds();
        return string.Join(";", polygon.Points.Select(p => $"{Math.Round(p.X - bounds.X, 4):0.####},{Math.Round(p.Y - bounds.Y, 4):0.####}"));
    }

    /// <summary>
    /// For bounds 1.5" wide and 4" tall this returns a blank width of 4 and a blank length of 1.5.
    /// </summary>
    private static (double blankWidth, double blankLength) ManufacturingCrossSection(Rect2D bounds)
    {
        // The longest blank dimension becomes the blank width and the
        // shortest becomes the blank length (the stock thickness).
        return (Math.Max(bounds.Width, bounds.Height), Math.Min(bounds.Width, bounds.Height));
    }

    /// <summary>
    /// Moves the polygon to the origin, applies all eight symmetry transforms, and keeps the
    /// smallest ordinal string over every transform, start vertex and direction. A shape and its
    /// mirrored or rotated copy therefore get the same key.
    /// </summary>
    private static string CanonicalProfileKey(Polygon2D polygon)
    {
        var bounds = polygon.Bounds();
        var normalized = polygon.Points
            .Select(p => new Point2D(p.X - bounds.X, p.Y - bounds.Y))
            .ToList();
        var variants = new List<List<Point2D>>();
        // Each variant is renormalized because a transform can move the shape off the origin.
        foreach (var transform in DihedralTransforms(bounds.Width, bounds.Height))
        {
            variants.Add(NormalizeTransformed(normalized.Select(transform).ToList()));
        }
        return variants
            .Select(CanonicalSequence)
            .OrderBy(s => s, StringComparer.Ordinal)
            .First();
    }

    /// <summary>
    /// Yields the identity, the three mirrorings and flips, and four transposed forms. Together
    /// these cover the rotations and reflections of the bounding rectangle.
    /// </summary>
    private static IEnumerable<Func<Point2D, Point2D>> DihedralTransforms(double width, double height)
    {
        yield return p => new Point2D(p.X, p.Y);
        yield return p => new Point2D(width - p.X, p.Y);
        yield return p => new Point2D(p.X, height - p.Y);
        yield return p => new Point2D(width - p.X, height - p.Y);
        yield return p => new Point2D(p.Y, p.X);
        yield return p => new Point2D(height - p.Y, p.X);
        yield return p => new Point2D(p.Y, width - p.X);
        yield return p => new Point2D(height - p.Y, width - p.X);
    }

    /// <summary>
    /// Shifts the minimum X and Y to zero and rounds to four decimals, so equal shapes compare
    /// equal as strings.
    /// </summary>
    private static List<Point2D> NormalizeTransformed(List<Point2D> points)
    {
        double minX = points.Min(p => p.X);
        double minY = points.Min(p => p.Y);
        return points.Select(p => new Point2D(Math.Round(p.X - minX, 4), Math.Round(p.Y - minY, 4))).ToList();
    }

    /// <summary>
    /// Picks the smallest string among every starting vertex in both directions. For a unit square
    /// this is "0,0;0,1;1,1;1,0", which comes from the reversed order.
    /// </summary>
    private static string CanonicalSequence(IReadOnlyList<Point2D> points)
    {
        var forward = Rotations(points).ToList();
        var backward = Rotations(points.Reverse().ToList()).ToList();
        return forward.Concat(backward).OrderBy(s => s, StringComparer.Ordinal).First();
    }

    /// <summary>
    /// Yields one string per starting index, wrapping around with the modulo.
    /// </summary>
    private static IEnumerable<string> Rotations(IReadOnlyList<Point2D> points)
    {
        for (int start = 0; start < points.Count; start++)
        {
            yield return string.Join(";", Enumerable.Range(0, points.Count)
                .Select(i => points[(start + i) % points.Count])
                .Select(p => $"{p.X:0.####},{p.Y:0.####}"));
        }
    }

    /// <summary>
    /// Yields one cut description per polygon edge that does not lie on the bounding rectangle.
    /// Each description includes the angle, the blade bevel, the bevel run and the fence setting
    /// measured against the blank's stock thickness and width.
    /// </summary>
    private static IEnumerable<ManufacturingCutInfo> ProfileCutInfo(Polygon2D polygon, BoardSettings board)
    {
        var bounds = polygon.Bounds();
        bool clockwise = polygon.IsClockwise();
        for (int i = 0; i < polygon.Points.Count; i++)
        {
            // The edge runs from point i to i+1. The points before and after it supply the
            // incoming and outgoing edges used for included angles and the reference edge.
            var previous = polygon.Points[(i - 1 + polygon.Points.Count) % polygon.Points.Count];
            var start = polygon.Points[i];
            var end = polygon.Points[(i + 1) % polygon.Points.Count];
            var next = polygon.Points[(i + 2) % polygon.Points.Count];
            // Edges lying on a side of the bounds are already the square faces of the blank and
            // need no cut.
            if (CoincidesWithBlankPerimeter(start, end, bounds, board.GeometryTolerance)) continue;
            var vector = new Vector2D(end.X - start.X, end.Y - start.Y);
            var incoming = new Vector2D(start.X - previous.X, start.Y - previous.Y);
            var outgoing = new Vector2D(next.X - end.X, next.Y - end.Y);
            // The longer neighbouring edge serves as the reference edge.
            var referenceEdge = incoming.Length >= outgoing.Length ? incoming : outgoing;
            // The angle is measured in degrees within [0, 360). An edge from (0,0) to (1,2) gives
            // 63.4349, which becomes 63.4349 as a physical angle, or 26.5651 when the bounds are
            // taller than wide.
            double edgeAngle = NormalizeAngle(Math.Atan2(vector.Y, vector.X) * 180 / Math.PI);
            double incomingIncludedAngle = IncludedAngle(incoming, vector);
            double outgoingIncludedAngle = IncludedAngle(vector, outgoing);
            double absoluteRelativeAngle = Math.Abs(NormalizeSigned(edgeAngle));
            // A line's two physical edges are the same table-saw setup:
            // 89 degrees and 91 degrees differ only by which side is retained.
            double physicalEdgeAngle = Math.Min(absoluteRelativeAngle, 180 - absoluteRelativeAngle);
            // The angle is taken from the blank width, which runs along Y when the bounds are
            // taller than wide.
            if (bounds.Height > bounds.Width) physicalEdgeAngle = 90 - physicalEdgeAngle;
            // Edges at a multiple of 90 degrees are square cuts with zero bevel, run and fence
            // setting.
            bool axisAlignedCut = IsAxisAligned(edgeAngle);
            double bladeBevelDegrees = axisAlignedCut
                ? 0
                : Math.Round(physicalEdgeAngle, 4);
            double fenceReferenceAngle = axisAlignedCut ? 0 : Math.Round(physicalEdgeAngle, 4);
            double stockThickness = ManufacturingCrossSection(bounds).blankLength;
            double blankWidth = ManufacturingCrossSection(bounds).blankWidth;
            // Bevel run is the stock thickness divided by tan(angle). For 1.5" stock at 45 degrees
            // it is 1.5", so a 4" blank gives a fence layout of 2.5".
            double bevelRun = axisAlignedCut ? 0 : Math.Round(BevelRun(stockThickness, fenceReferenceAngle), 4);
            // A bevel is impossible when its run is undefined, at or below tolerance, or longer
            // than the blank is wide. For example, 1.5" stock at 10 degrees needs about 8.507",
            // more than a 4" blank.
            bool geometricallyImpossible = !axisAlignedCut
                && (double.IsNaN(bevelRun) || double.IsInfinity(bevelRun) || bevelRun <= board.GeometryTolerance
                    || bevelRun > blankWidth + board.GeometryTolerance);
            double fenceLayout = axisAlignedCut ? 0 : Math.Round(Math.Max(0, blankWidth - bevelRun), 4); // distance from the right fence to the blade at the table surface before kerf allowance
            yield return new ManufacturingCutInfo(
                i,
                PointText(new Point2D(start.X - bounds.X, start.Y - bounds.Y)),
                PointText(new Point2D(end.X - bounds.X, end.Y - bounds.Y)),
                CornerName(new Point2D(start.X - bounds.X, start.Y - bounds.Y), bounds.Width, bounds.Height, board.GeometryTolerance),
                CornerName(new Point2D(end.X - bounds.X, end.Y - bounds.Y), bounds.Width, bounds.Height, board.GeometryTolerance),
                vector.Length,
                referenceEdge.Length,
                edgeAngle,
                Math.Round(Math.Min(incomingIncludedAngle, outgoingIncludedAngle), 4),
                0,
                bladeBevelDegrees,
                fenceReferenceAngle,
                fenceLayout,
                "left, away from the fence",
                "not used",
                "against right-side rip fence",
                "lengthwise along the rip fence",
                "large shaped piece",
                "small triangular offcut",
                geometricallyImpossible ? "invalid-bevel" : axisAlignedCut ? "square" : "table-saw-bevel",
                "waste triangular offcut",
                "Place the stick flat with the reference face down and the reference edge against the right-side fence; feed straight through with the blade tilted left away from the fence.",
                "face-up",
                clockwise ? "right-handed" : "left-handed",
                0,
                board.SawKerf,
                board.SandingAllowance,
                "right side of blade",
                "Down",
                stockThickness,
                bevelRun,
                "distance from the right-side fence to the blade at the table surface before kerf; verify with a test cut",
                "Keep the beveled stick; discard the triangular offcut.",
                "Diagram: feed forward; finished stick rides against right fence; blade leans left away from fence; triangular waste falls on the left side of the blade.");
        }
    }

    /// <summary>
    /// A tangent within 1e-06 of zero returns infinity, which ProfileCutInfo then marks as invalid.
    /// </summary>
    private static double BevelRun(double stockThickness, double bevelAngleDegrees)
    {
        double tangent = Math.Tan(bevelAngleDegrees * Math.PI / 180.0);
        return Math.Abs(tangent) <= 1e-06
            ? double.PositiveInfinity
            : stockThickness / tangent;
    }


    /// <summary>
    /// True only when both endpoints lie within tolerance of the same side, so a diagonal edge that
    /// touches two sides at its ends is not skipped.
    /// </summary>
    private static bool CoincidesWithBlankPerimeter(Point2D a, Point2D b, Rect2D bounds, double tolerance)
    {
        bool left = Math.Abs(a.X - bounds.X) <= tolerance && Math.Abs(b.X - bounds.X) <= tolerance;
        bool right = Math.Abs(a.X - bounds.Right) <= tolerance && Math.Abs(b.X - bounds.Right) <= tolerance;
        bool top = Math.Abs(a.Y - bounds.Y) <= tolerance && Math.Abs(b.Y - bounds.Y) <= tolerance;
        bool bottom = Math.Abs(a.Y - bounds.Bottom) <= tolerance && Math.Abs(b.Y - bounds.Bottom) <= tolerance;
        return left || right || top || bottom;
    }

    /// <summary>
    /// Describes a point in bounds-local coordinates, where Y = 0 is the top. A point at (1.25, 0)
    /// reads "1.25" from the upper-left corner", and an interior point falls back to its
    /// coordinates.
    /// </summary>
    private static string CornerName(Point2D local, double width, double height, double tolerance)
    {
        bool left = Math.Abs(local.X) <= tolerance;
        bool right = Math.Abs(local.X - width) <= tolerance;
        bool top = Math.Abs(local.Y) <= tolerance;
        bool bottom = Math.Abs(local.Y - height) <= tolerance;
        if (left && top) return "upper-left corner";
        if (right && top) return "upper-right corner";
        if (left && bottom) return "lower-left corner";
        if (right && bottom) return "lower-right corner";
        if (top) return $"{local.X:0.###}\" from the upper-left corner";
        if (bottom) return $"{local.X:0.###}\" from the lower-left corner";
        if (left) return $"{local.Y:0.###}\" down from the upper-left corner";
        if (right) return $"{local.Y:0.###}\" down from the upper-right corner";
        return PointText(local);
    }

    /// <summary>
    /// Returns the longer side of the bounds.
    /// </summary>
    private static double BlankLengthFenceSetting(Rect2D bounds)
    {
        return Math.Max(bounds.Width, bounds.Height);
    }

    /// <summary>
    /// Returns the same label whatever the bounds.
    /// </summary>
    private static string ReferenceEdgeLabel(Rect2D bounds)
    {
        return "stick length";
    }

    /// <summary>
    /// Expects an angle in [0, 360). A remainder near 0, or just under 90, counts as aligned, which
    /// catches 89.99995-style rounding.
    /// </summary>
    private static bool IsAxisAligned(double angle)
    {
        return Math.Abs(angle % 90) < 0.0001 || Math.Abs((angle % 90) - 90) < 0.0001;
    }


    /// <summary>
    /// Returns 180 minus the angle between the two direction vectors, so a straight continuation
    /// gives 180 and a right-angle turn gives 90. The clamp keeps Acos defined when rounding pushes
    /// the dot product past ±1.
    /// </summary>
    private static double IncludedAngle(Vector2D a, Vector2D b)
    {
        Vector2D normalizedA = a.Normalize();
        Vector2D normalizedB = b.Normalize();
        double cos = Math.Clamp(normalizedA.X * normalizedB.X + normalizedA.Y * normalizedB.Y, -1, 1);
        return Math.Round(180 - Math.Acos(cos) * 180 / Math.PI, 4);
    }

    /// <summary>
    /// Maps any angle into [0, 360); -30 becomes 330.
    /// </summary>
    private static double NormalizeAngle(double degrees) => ((degrees % 360) + 360) % 360;

    private static string PointText(Point2D p) => $"({p.X:0.###},{p.Y:0.###})";

    private static double RequiredThickness(ManufacturingPartDefinition definition, StockSurfaceState surfaceState, ManufacturingPlannerSettings settings)
    {
        // The required stock thickness is the blank length; the surface state
        // does not change it.
        return definition.BlankLength;
    }

    /// <summary>
    /// Maps into (-180, 180]; 330 becomes -30.
    /// </summary>
    private static double NormalizeSigned(double degrees)
    {
        double angle = NormalizeAngle(degrees);
        return angle > 180 ? angle - 360 : angle;
    }

    /// <summary>
    /// Capitalizes only the first character, so "oak" becomes "Oak". A blank or null id becomes
    /// "Wood".
    /// </summary>
    private static string SpeciesName(string species)
    {
        return string.IsNullOrWhiteSpace(species) ? "Wood" : char.ToUpperInvariant(species[0]) + species[1..];
    }

    /// <summary>
    /// With a display name, a single board keeps it and several become "Name-1", "Name-2". Without
    /// one, numbers run across every same-species item in id order. Items a (quantity 2) and b
    /// (quantity 1) of maple give Maple W1, W2 and W3.
    /// </summary>
    private static string InventoryBoardName(StockInventoryItem item, int quantityIndex, IReadOnlyList<StockInventoryItem> inventory)
    {
        if (!string.IsNullOrWhiteSpace(item.DisplayName))
        {
            return item.Quantity <= 1 ? item.DisplayName : $"{item.DisplayName}-{quantityIndex + 1}";
        }

        int position = 1;
        foreach (var candidate in inventory.Where(i => string.Equals(i.SpeciesId, item.SpeciesId, StringComparison.OrdinalIgnoreCase)).OrderBy(i => i.Id, StringComparer.Ordinal))
        {
            // The match is by reference, so the item must be the same object held in the inventory
            // list. Otherwise the loop finishes and the fallback numbering is used.
            if (ReferenceEquals(candidate, item))
            {
                return $"{SpeciesName(item.SpeciesId)} W{position + quantityIndex}";
            }
            position += Math.Max(1, candidate.Quantity);
        }
        return $"{SpeciesName(item.SpeciesId)} W{quantityIndex + 1}";
    }

    /// <summary>
    /// Counts like spreadsheet columns: 0 gives "A", 25 gives "Z", 26 gives "AA" and 27 gives "AB".
    /// The "- 1" after each division makes the numbering have no zero digit.
    /// </summary>
    private static string Letters(int index)
    {
        var sb = new StringBuilder();
        do
        {
            sb.Insert(0, (char)('A' + index % 26));
            index = index / 26 - 1;
        } while (index >= 0);
        return sb.ToString();
    }

    /// <summary>
    /// Block row and column are stored from zero and shown from one, so row 0 and column 1 give
    /// "Label R1C2".
    /// </summary>
    private static string VisibleInstanceLabel(DesignRegion region)
    {
        if (region.Ancestry is null)
        {
            return region.Label;
        }
        int row = region.Ancestry.BlockRow;
        int column = region.Ancestry.BlockColumn;
        return $"{region.Label} R{row + 1}C{column + 1}";
    }

    /// <summary>
    /// Joins the instances' visible labels, or returns "no instances" for an empty list.
    /// </summary>
    private static string InstanceRange(IReadOnlyList<ManufacturingPartInstance> instances)
    {
        return instances.Count == 0 ? "no instances" : string.Join(", ", instances.Select(i => i.VisibleLabel));
    }

    /// <summary>
    /// Pairs an instance with its definition so that the allocation sort can order by definition
    /// fields.
    /// </summary>
    private sealed record StockRequirement(ManufacturingPartInstance Instance, ManufacturingPartDefinition Definition);

    /// <summary>
    /// An immutable rectangle of stock in the inventory pool. Cutting it creates new children
    /// rather than changing it.
    /// </summary>
    private sealed class MutableStockRect
    {
        public MutableStockRect(string id, string sourceStockId, string speciesId, double thickness, double width, double length, double grainAngleDegrees, bool reusable, StockSurfaceState surfaceState, bool wasProducedByCut, string kind, string displayName)
            => (Id, SourceStockId, SpeciesId, Thickness, Width, Length, GrainAngleDegrees, Reusable, SurfaceState, WasProducedByCut, Kind, DisplayName) = (id, sourceStockId, speciesId, thickness, width, length, grainAngleDegrees, reusable, surfaceState, wasProducedByCut, kind, displayName);

        public string Id { get; }
        public string SourceStockId { get; }
        public string SpeciesId { get; }
        public double Thickness { get; }
        public double Width { get; }
        public double Length { get; }
        public double GrainAngleDegrees { get; }
        public bool Reusable { get; }
        public StockSurfaceState SurfaceState { get; }
        public bool WasProducedByCut { get; }
        public string Kind { get; }
        public string DisplayName { get; }

        /// <summary>
        /// Width is not checked here; the caller compares it with the blank width separately.
        /// </summary>
        public bool Compatible(ManufacturingPartDefinition definition, ManufacturingPlannerSettings settings)
            => string.Equals(SpeciesId, definition.SpeciesId, StringComparison.OrdinalIgnoreCase) &&
               Thickness + 0.0001 >= RequiredThickness(definition, SurfaceState, settings) &&
               Math.Abs(GrainAngleDegrees - definition.GrainAngleDegrees) < 0.0001;

        /// <summary>
        /// A child keeps the parent's source board, species, grain, reuse flag, surface state and
        /// display name, and is always marked as produced by a cut, which gives it priority in
        /// later selection.
        /// </summary>
        public MutableStockRect Child(string id, double width, double thickness, double length, string kind)
            => new(id, SourceStockId, SpeciesId, thickness, width, length, GrainAngleDegrees, Reusable, SurfaceState, true, kind, DisplayName);
    }

    /// <summary>
    /// An estimated or inventory board consumed along its length. PartIds collects the instances
    /// placed on it, and RemainingLength starts equal to OriginalLength.
    /// </summary>
    private sealed class MutableRemnant
    {
        public List<string> PartIds { get; } = [];

        public MutableRemnant(string stockId, string speciesId, double thickness, double width, double originalLength, double grainAngleDegrees, bool estimated, bool reusable = true, StockSurfaceState surfaceState = StockSurfaceState.Surfaced)
            => (StockId, SpeciesId, Thickness, Width, OriginalLength, RemainingLength, GrainAngleDegrees, Estimated, Reusable, SurfaceState) = (stockId, speciesId, thickness, width, originalLength, originalLength, grainAngleDegrees, estimated, reusable, surfaceState);

        public string StockId { get; }
        public string SpeciesId { get; }
        public double Thickness { get; }
        public double Width { get; }
        public double OriginalLength { get; }
        public double RemainingLength { get; set; }
        public double GrainAngleDegrees { get; }
        public bool Estimated { get; }
        public bool Reusable { get; }
        public StockSurfaceState SurfaceState { get; }
        public bool AngledEndMustBeSquared { get; set; }

        /// <summary>
        /// Unlike the stock rect check, this also requires the board to be at least the blank width
        /// wide, within 0.0001.
        /// </summary>
        public bool Compatible(ManufacturingPartDefinition definition, ManufacturingPlannerSettings settings)
            => string.Equals(SpeciesId, definition.SpeciesId, StringComparison.OrdinalIgnoreCase) &&
               Thickness + 0.0001 >= RequiredThickness(definition, SurfaceState, settings) &&
               Width + 0.0001 >= definition.BlankWidth &&
               Math.Abs(GrainAngleDegrees - definition.GrainAngleDegrees) < 0.0001;
    }
}
