namespace EndGrainDesigner.Solver;

/// <summary>再利用候補の余り材。</summary>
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
