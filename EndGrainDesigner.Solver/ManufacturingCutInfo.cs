/*
 * Holds one edge's cut data as a value: an index, text fields for points, corners, directions and
 * labels, and numeric lengths, angles and allowances. No rules or calculations are attached.
 */
namespace EndGrainDesigner.Solver
{
    /// <summary>
    /// Each of the 34 parameters becomes an init-only property, and nothing checks the values, so
    /// strings may be null. Two instances are equal only when every value matches. Doubles are
    /// compared with the default comparer, so a NaN angle still equals NaN. A with-expression
    /// copies an instance with some values changed.
    /// </summary>
    public sealed record ManufacturingCutInfo(
        int EdgeIndex,
        string StartPoint,
        string EndPoint,
        string StartCorner,
        string EndCorner,
        double FinishedEdgeLength,
        double ReferenceEdgeLength,
        double AngleToStockAxisDegrees,
        double IncludedPolygonAngleDegrees,
        double MiterAngleDegrees,
        double BladeBevelDegrees,
        double TableSawBladeTiltDegrees,
        double TableSawFencePosition,
        string BladeTiltDirection,
        string MiterGaugeOrSled,
        string ReferenceEdgeLabel,
        string FeedDirection,
        string RetainedPiece,
        string Offcut,
        string CutKind,
        string WasteSide,
        string RequiredOrientation,
        string FaceOrientation,
        string Handedness,
        double GrainAngleDegrees,
        double KerfAllowance,
        double TrimAllowance,
        string FenceSide,
        string ReferenceFace,
        double StockThickness,
        double RequiredBevelRun,
        string FenceMeasurementReference,
        string FinishedSide,
        string SetupDiagram);
}
