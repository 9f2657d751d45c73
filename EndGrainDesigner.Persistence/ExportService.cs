using System.Globalization;
using System.Text;
using EndGrainDesigner.Domain;
using EndGrainDesigner.Geometry;
using SkiaSharp;

namespace EndGrainDesigner.Persistence;

/// <summary>
/// Writes the selected plan as a PDF build sheet and the board as a PNG or SVG image.
/// </summary>
public static class ExportService
{
    private const string UnknownColor = "#cccccc";
    private const string OutlineColor = "#141414";

    /// <summary>
    /// The project name, else the file name without extension, else "Untitled".
    /// </summary>
    public static string ProjectDisplayName(EndGrainProject project, string? currentPath)
    {
        if (!string.IsNullOrWhiteSpace(project.ProjectName)) return project.ProjectName.Trim();
        var fileName = string.IsNullOrWhiteSpace(currentPath) ? string.Empty : Path.GetFileNameWithoutExtension(currentPath);
        return string.IsNullOrWhiteSpace(fileName) ? "Untitled" : fileName;
    }

    /// <summary>
    /// Characters that a Windows or Unix file name cannot hold become underscores.
    /// </summary>
    public static string SafeExportFileName(string name, string extension)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
        var safe = new string(name.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim();
        return (safe.Length == 0 ? "Untitled" : safe) + extension;
    }

    public static int ExportBuildSheetPdf(EndGrainProject project, ConstructionPlan plan, VerificationResult verification, string path, string? currentPath)
    {
        var pdf = BuildSheetPdf.Create(project, plan, verification, ProjectDisplayName(project, currentPath));
        pdf.Save(path);
        return pdf.PageCount;
    }

    /// <summary>
    /// The board at pixelsPerUnit pixels per model unit, each region filled with its species
    /// colour and outlined in near-black.
    /// </summary>
    public static void ExportBoardPng(EndGrainProject project, string path, bool transparentBackground, int pixelsPerUnit)
    {
        var width = Math.Max(1, (int)Math.Ceiling(project.Board.FinishedWidth * pixelsPerUnit));
        var height = Math.Max(1, (int)Math.Ceiling(project.Board.FinishedLength * pixelsPerUnit));
        var species = project.SpeciesLibrary.ToDictionary(s => s.Id, StringComparer.OrdinalIgnoreCase);
        using var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(transparentBackground ? SKColors.Transparent : SKColors.White);
            using var fill = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = true };
            using var outline = new SKPaint { Style = SKPaintStyle.Stroke, IsAntialias = true, StrokeWidth = Math.Max(1, pixelsPerUnit / 80f), Color = SKColor.Parse(OutlineColor) };
            foreach (var region in project.TargetDesign.Where(r => r.Polygon.Points.Count >= 3))
            {
                using var builder = new SKPathBuilder();
                builder.AddPoly(region.Polygon.Points.Select(p => new SKPoint((float)(p.X * pixelsPerUnit), (float)(p.Y * pixelsPerUnit))).ToArray(), close: true);
                using var shape = builder.Detach();
                fill.Color = SKColor.Parse(ColorOf(region.SpeciesId, species));
                canvas.DrawPath(shape, fill);
                canvas.DrawPath(shape, outline);
            }
        }
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var file = File.Create(path);
        data.SaveTo(file);
    }

    /// <summary>
    /// One filled polygon per region, in model units, with the view box around the regions.
    /// </summary>
    public static void ExportSvg(IReadOnlyList<DesignRegion> regions, IReadOnlyDictionary<string, WoodSpecies> speciesById, string path)
    {
        var points = regions.SelectMany(r => r.Polygon.Points).ToList();
        var box = new Polygon2D(points).Bounds();
        var svg = new StringBuilder();
        svg.AppendLine(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"{box.X:0.####} {box.Y:0.####} {Math.Max(box.Width, 1):0.####} {Math.Max(box.Height, 1):0.####}\">");
        foreach (var region in regions)
        {
            var coordinates = string.Join(" ", region.Polygon.Points.Select(p => string.Create(CultureInfo.InvariantCulture, $"{p.X:0.####},{p.Y:0.####}")));
            svg.AppendLine(CultureInfo.InvariantCulture, $"  <polygon points=\"{coordinates}\" fill=\"{ColorOf(region.SpeciesId, speciesById)}\" stroke=\"{OutlineColor}\" stroke-width=\"0.02\" />");
        }
        svg.AppendLine("</svg>");
        File.WriteAllText(path, svg.ToString());
    }

    /// <summary>
    /// Only "#rrggbb" is taken; an unknown species or any other colour text gives light grey, as on
    /// the build sheet.
    /// </summary>
    private static string ColorOf(string speciesId, IReadOnlyDictionary<string, WoodSpecies> species) =>
        species.TryGetValue(speciesId, out var found) && found.DisplayColor.Length == 7 && found.DisplayColor[0] == '#'
            && int.TryParse(found.DisplayColor.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)
            ? found.DisplayColor
            : UnknownColor;
}
