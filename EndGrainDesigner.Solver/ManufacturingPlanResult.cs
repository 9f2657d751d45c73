/*
 * Carries a manufacturing plan's output: part definitions and instances, stock allocations,
 * remnants, shortage messages and a construction plan. Every list starts empty rather than null.
 */
namespace EndGrainDesigner.Solver;

public sealed class ManufacturingPlanResult
{
    public List<ManufacturingPartDefinition> PartDefinitions { get; set; } = new();

    public List<ManufacturingPartInstance> PartInstances { get; set; } = new();

    public List<ManufacturingStockAllocation> StockAllocations { get; set; } = new();

    public List<ManufacturingRemnant> Remnants { get; set; } = new();

    public List<string> Shortages { get; set; } = new();

    /// <summary>
    /// Defaults to a new plan already named "Manufacturing planner".
    /// </summary>
    public EndGrainDesigner.Domain.ConstructionPlan ConstructionPlan { get; set; } = new()
    {
        Name = "Manufacturing planner",
    };
}
