/*
 * Estimates lumber volume and cost per species from region polygons and the board's finished
 * thickness. Regions come from the plan's starting pieces when a plan is given, and from the
 * target design otherwise.
 */
using EndGrainDesigner.Domain;

namespace EndGrainDesigner.Simulation;

public sealed class MaterialCalculator
{
    public MaterialSummary Calculate(EndGrainProject project, ConstructionPlan? plan = null)
    {
        var designRegions = plan?.StartingPieces.SelectMany(p => p.Regions).ToList() ?? project.TargetDesign;
        // Dividing by 144 turns square inches times inches into board feet; for example, a 12
        // square inch region at 1.5 thickness gives 0.125.
        var byRegion = designRegions.GroupBy(r => r.SpeciesId).ToDictionary(g => g.Key, g => g.Sum(r => r.Polygon.Area() * project.Board.FinishedThickness / 144.0));
        // A species missing from the library costs 0.
        var costByRegion = byRegion.ToDictionary(kvp => kvp.Key, kvp => kvp.Value * (project.SpeciesLibrary.FirstOrDefault(s => s.Id == kvp.Key)?.CostPerBoardFoot ?? 0));
        // Finished area always uses the target design, even when a plan is supplied.
        return new MaterialSummary
        {
            BoardFeetBySpecies = byRegion,
            CostBySpecies = costByRegion,
            TotalCost = costByRegion.Values.Sum(),
            FinishedArea = project.TargetDesign.Sum(r => r.Polygon.Area())
        };
    }
}

public sealed class MaterialSummary
{
    public Dictionary<string, double> BoardFeetBySpecies { get; set; } = new();
    public Dictionary<string, double> CostBySpecies { get; set; } = new();
    public double TotalCost { get; set; }
    public double FinishedArea { get; set; }
}
