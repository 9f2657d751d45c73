/*
 * Collects errors and warnings for a project's target design instead of stopping at the first
 * problem. Each region is checked alone for valid geometry, a known species and fit within the
 * board; then every pair is classified for overlap, and finally the union of all regions is
 * compared with the board area unless the document is a motif. The board's own tolerance sets the
 * linear tolerance for these checks.
 */
using EndGrainDesigner.Geometry;

namespace EndGrainDesigner.Domain;

public sealed class TargetDesignValidator
{
    public IReadOnlyList<ValidationIssue> Validate(EndGrainProject project)
    {
        var issues = new List<ValidationIssue>();
        var boardEditor = new BoardEditor();
        var board = boardEditor.GetBoardBounds(project.Board);
        var speciesIds = project.SpeciesLibrary.Select(s => s.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The area tolerance is the board tolerance but never below the default area tolerance;
        // the angle tolerance stays at its default.
        var tolerance = new GeometryTolerance(
            project.Board.GeometryTolerance,
            Math.Max(GeometryTolerance.Default.Area, project.Board.GeometryTolerance),
            GeometryTolerance.Default.AngleDegrees);
        var topology = new PolygonTopologyService();

        foreach (var region in project.TargetDesign)
        {
            foreach (var error in region.Polygon.Validate(tolerance))
            {
                issues.Add(new ValidationIssue { Severity = "Error", RegionId = region.Id, Message = $"{region.Label}: {error}" });
            }
            if (!speciesIds.Contains(region.SpeciesId))
            {
                issues.Add(new ValidationIssue { Severity = "Error", RegionId = region.Id, Message = $"{region.Label}: species '{region.SpeciesId}' is not in the active library." });
            }
            if (!boardEditor.IsInside(region.Polygon.Bounds(), board, tolerance))
            {
                issues.Add(new ValidationIssue { Severity = "Error", RegionId = region.Id, Message = $"{region.Label}: region is outside the board boundary." });
            }
        }

        // Each pair is checked once, and its issue is attached to the earlier region only.
        for (var i = 0; i < project.TargetDesign.Count; i++)
        {
            var a = project.TargetDesign[i];
            for (var j = i + 1; j < project.TargetDesign.Count; j++)
            {
                var b = project.TargetDesign[j];
                var result = topology.Classify(a.Polygon, b.Polygon, tolerance);
                if (result.Kind == RegionTopologyKind.DuplicateGeometry)
                {
                    issues.Add(new ValidationIssue { Severity = "Warning", RegionId = a.Id, Message = $"{a.Label}: duplicate region geometry." });
                    // Duplicate geometry is only a warning and skips the overlap and containment
                    // checks for that pair.
                    continue;
                }
                if (result.Kind == RegionTopologyKind.InteriorOverlap)
                {
                    issues.Add(new ValidationIssue { Severity = "Error", RegionId = a.Id, Message = $"{a.Label} overlaps {b.Label} by {result.IntersectionArea:0.###} square units." });
                }
                if (result.Kind == RegionTopologyKind.Containment)
                {
                    issues.Add(new ValidationIssue { Severity = "Error", RegionId = a.Id, Message = $"{a.Label} contains or is contained by {b.Label}." });
                }
            }
        }

        // A missing DocumentKind entry gives null, which is not a motif, so coverage is still
        // checked.
        var documentKind = project.ViewPreferences.GetValueOrDefault("DocumentKind");
        var isMotif = string.Equals(documentKind, "Motif", StringComparison.OrdinalIgnoreCase);
        var unionArea = topology.UnionArea(project.TargetDesign.Select(r => r.Polygon).ToList(), tolerance);
        // The allowed gap is the larger of the tolerance and one percent of the board area;
        // example: a 10 by 10 board allows 1, so a union of 98.5 is reported.
        if (!isMotif && Math.Abs(unionArea - board.Area) > Math.Max(project.Board.GeometryTolerance, board.Area * 0.01))
        {
            issues.Add(new ValidationIssue { Severity = "Error", Message = $"Target region union covers {unionArea:0.###} square units, board area is {board.Area:0.###}; gaps or overfill may exist." });
        }
        return issues;
    }
}
