/*
 * Holds one stock piece's assignment to part instances, with the source, strip and blank sizes,
 * saw kerfs, side, strip and height remnants, and area totals.
 */
namespace EndGrainDesigner.Solver;

using System.Collections.Generic;

/// <summary>
/// Only the first six values must be given; every later sizing, kerf, remnant and area value
/// defaults to zero when left out.
/// </summary>
public sealed record ManufacturingStockAllocation(
    string StockId,
    string SpeciesId,
    double Thickness,
    double StripWidth,
    double OriginalLength,
    IReadOnlyList<string> PartInstanceIds,
    string DisplayName = "",
    double SourceWidth = 0,
    double SourceLength = 0,
    double BlankWidth = 0,
    double BlankLength = 0,
    double RipKerf = 0,
    double CrosscutKerf = 0,
    double SideRemnantWidth = 0,
    double SideRemnantLength = 0,
    double StripRemnantWidth = 0,
    double StripRemnantLength = 0,
    double SourceArea = 0,
    double BlankArea = 0,
    double KerfArea = 0,
    double RemnantArea = 0,
    double HeightSizingKerf = 0,
    double HeightRemnantHeight = 0,
    double StickLength = 0);
