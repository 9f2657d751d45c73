namespace EndGrainDesigner.Solver;

using EndGrainDesigner.Domain;
using EndGrainDesigner.Simulation;

/// <summary>同一セットアップの部材グループ。</summary>
internal sealed record ManufacturingSetupLine(
    ManufacturingPartDefinition Definition,
    ManufacturingCutInfo Cut,
    int Quantity);
