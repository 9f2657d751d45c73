/*
 * Builds small sample projects in code. Each starts from a new EndGrainProject, clears its default
 * design and fills in hand-built regions.
 */
using EndGrainDesigner.Domain;
using EndGrainDesigner.Geometry;

namespace EndGrainDesigner.Persistence;

public static class SampleProjectFactory
{
    /// <summary>
    /// Each cell is a 1 by 1 square at (col, row) and takes species index (col + row) mod count, so
    /// two species alternate like a checkerboard; row 1, column 2 gets index 1 and label R2C3.
    /// speciesCount and the library must both be non-empty, or the modulo divides by zero.
    /// </summary>
    public static EndGrainProject Checkerboard(int rows = 4, int columns = 4, int speciesCount = 2)
    {
        var project = new EndGrainProject();
        project.TargetDesign.Clear();
        var species = project.SpeciesLibrary.Take(speciesCount).Select(s => s.Id).ToArray();
        for (int row = 0; row < rows; row++)
            for (int col = 0; col < columns; col++)
                project.TargetDesign.Add(new DesignRegion
                {
                    SpeciesId = species[(col + row) % species.Length],
                    Label = $"R{row + 1}C{col + 1}",
                    Polygon = Polygon2D.Rectangle(col, row, 1, 1)
                });
        // The finished size matches the grid, one unit per cell.
        project.Board.FinishedWidth = columns;
        project.Board.FinishedLength = rows;
        project.Notes = $"{speciesCount}-species checkerboard sample.";
        return project;
    }

    /// <summary>
    /// Three regions within 0 to 4 on both axes, using fixed species ids; the board settings keep
    /// their defaults.
    /// </summary>
    public static EndGrainProject Chevron()
    {
        var project = new EndGrainProject();
        project.TargetDesign.Clear();
        project.TargetDesign.Add(new DesignRegion { SpeciesId = "maple", Label = "left chevron", Polygon = new Polygon2D([new Point2D(0,0), new Point2D(2,2), new Point2D(1.5,2.5), new Point2D(0,1)]) });
        project.TargetDesign.Add(new DesignRegion { SpeciesId = "walnut", Label = "right chevron", Polygon = new Polygon2D([new Point2D(4,0), new Point2D(2,2), new Point2D(2.5,2.5), new Point2D(4,1)]) });
        project.TargetDesign.Add(new DesignRegion { SpeciesId = "cherry", Label = "center", Polygon = new Polygon2D([new Point2D(2,2), new Point2D(4,4), new Point2D(0,4)]) });
        return project;
    }
}
