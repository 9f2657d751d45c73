/*
 * Immutable records for manufacturing output: part definitions carry blank size, grain angle and
 * cuts, while instances link to a definition by its Id string and give a position.
 */
using System.Collections.Generic;
using EndGrainDesigner.Domain;
using EndGrainDesigner.Geometry;
using EndGrainDesigner.Simulation;

namespace EndGrainDesigner.Solver;

public sealed record ManufacturingPartDefinition(
    string Id,
    string Label,
    string SourceLabel,
    string SpeciesId,
    double Thickness,
    string ProfileKey,
    double BlankWidth,
    double BlankLength,
    double GrainAngleDegrees,
    string Handedness,
    IReadOnlyList<ManufacturingCutInfo> Cuts);

/// <summary>
/// Row and Column are nullable, so an instance may have no grid slot while still having a Position.
/// </summary>
public sealed record ManufacturingPartInstance(
    string Id,
    string PartDefinitionId,
    string VisibleLabel,
    int? Row,
    int? Column,
    Point2D Position);
