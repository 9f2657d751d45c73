namespace EndGrainDesigner.Solver;

using EndGrainDesigner.Domain;
using EndGrainDesigner.Simulation;

/// <summary>Parts that share one saw setup.</summary>
internal sealed record ManufacturingSetupLine(
    ManufacturingPartDefinition Definition,
    ManufacturingCutInfo Cut,
    int Quantity);
