namespace EndGrainDesigner.Solver;

/// <summary>A leftover piece of stock that may be reused.</summary>
public sealed record ManufacturingRemnant(
    string Id,
    string SourceStockId,
    string SpeciesId,
    double Thickness,
    double Width,
    double RemainingLength,
    double GrainAngleDegrees,
    bool AngledEndMustBeSquared,
    bool Usable);
