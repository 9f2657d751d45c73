/*
 * Tests saving, loading, PDF, PNG and SVG export and the self-test report, all against real files.
 * Each test instance gets its own temporary folder, which Dispose deletes with everything in it.
 */
using System.Text;
using System.Text.RegularExpressions;
using EndGrainDesigner.Domain;
using EndGrainDesigner.Persistence;
using EndGrainDesigner.Solver;
using SkiaSharp;

namespace EndGrainDesigner.Tests;

public sealed class PersistenceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so no two tests share this folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("egd-tests-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task SavedProjectOpensWithTheSameDesign()
    {
        var project = SampleProjectFactory.Chevron();
        project.ProjectName = "Chevron";
        var path = Path.Combine(_folder, "chevron.egboard");

        await new ProjectFileService().SaveAsync(project, path);
        var loaded = await new ProjectFileService().LoadAsync(path);

        Assert.Empty(loaded.Warnings);
        Assert.Equal("Chevron", loaded.Project.ProjectName);
        // Regions are compared in order by id, label, species and canonical key, so geometry must
        // match only up to start vertex, winding and the 0.001 step.
        Assert.Equal(project.TargetDesign.Select(r => (r.Id, r.Label, r.SpeciesId, r.Polygon.CanonicalKey())),
            loaded.Project.TargetDesign.Select(r => (r.Id, r.Label, r.SpeciesId, r.Polygon.CanonicalKey())));
    }

    [Fact]
    public async Task RegionWithAnUnknownSpeciesLoadsWithAWarning()
    {
        var project = SampleProjectFactory.Checkerboard(2, 2, 2);
        // "ebony" is not in the sample's library, so exactly one warning is expected, naming both
        // the region label and the species.
        project.TargetDesign[0].SpeciesId = "ebony";
        var path = Path.Combine(_folder, "unknown.egboard");
        await new ProjectFileService().SaveAsync(project, path);

        var loaded = await new ProjectFileService().LoadAsync(path);

        var warning = Assert.Single(loaded.Warnings);
        Assert.Contains("'R1C1'", warning);
        Assert.Contains("'ebony'", warning);
    }

    [Fact]
    public void BuildSheetPdfHasThePagesItReports()
    {
        var project = SampleProjectFactory.Checkerboard(4, 4, 2);
        var solution = new EndGrainSolver().Solve(project)[0];
        var path = Path.Combine(_folder, "sheet.pdf");

        var pages = ExportService.ExportBuildSheetPdf(project, solution.Plan, solution.Verification, path, null);

        // The page count that is returned must equal the number of page objects in the file text.
        // With a null path and no project name, the title is "Untitled".
        var text = Encoding.ASCII.GetString(File.ReadAllBytes(path));
        Assert.StartsWith("%PDF", text);
        Assert.True(pages >= 1);
        Assert.Equal(pages, Regex.Matches(text, "/Type /Page /Parent").Count);
        Assert.Contains("(Untitled) Tj", text);
    }

    [Fact]
    public void DisplayAndFileNamesFallBackAndLoseUnsafeCharacters()
    {
        var project = new EndGrainProject();

        Assert.Equal("Untitled", ExportService.ProjectDisplayName(project, null));
        Assert.Equal("oak", ExportService.ProjectDisplayName(project, "/boards/oak.egboard"));
        project.ProjectName = " Walnut: v2? ";
        // " Walnut: v2? " is trimmed to "Walnut: v2?", the name wins over the path, and ':' and
        // '?' become underscores.
        Assert.Equal("Walnut_ v2_.svg", ExportService.SafeExportFileName(ExportService.ProjectDisplayName(project, "/boards/oak.egboard"), ".svg"));
    }

    [Fact]
    public void PngShowsTheBoardInSpeciesColours()
    {
        var project = SampleProjectFactory.Checkerboard(2, 2, 2);
        var path = Path.Combine(_folder, "board.png");

        // At 160 pixels per unit a 320 by 320 image is expected. The pixels at (80,80) and
        // (240,80) fall inside the two top cells, which should have different species colours.
        ExportService.ExportBoardPng(project, path, false, 160);

        using var bitmap = SKBitmap.Decode(path);
        Assert.Equal((320, 320), (bitmap.Width, bitmap.Height));
        Assert.Equal(SKColor.Parse("#e8d6ad"), bitmap.GetPixel(80, 80));
        Assert.Equal(SKColor.Parse("#5a3d2b"), bitmap.GetPixel(240, 80));
    }

    [Fact]
    public void SvgHasOneFilledPolygonPerRegion()
    {
        var project = SampleProjectFactory.Checkerboard(2, 2, 2);
        // Ebony is not in the library, so the fourth polygon falls back to the light grey #cccccc.
        project.TargetDesign[3].SpeciesId = "ebony";
        var path = Path.Combine(_folder, "board.svg");

        ExportService.ExportSvg(project.TargetDesign, project.SpeciesLibrary.ToDictionary(s => s.Id), path);

        var fills = Regex.Matches(File.ReadAllText(path), "<polygon points=\"[^\"]+\" fill=\"(#[0-9a-f]{6})\"").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(["#e8d6ad", "#5a3d2b", "#5a3d2b", "#cccccc"], fills);
    }

    [Fact]
    public async Task SelfTestReportNamesTheSamplesAndTheVerifiedCheckerboard()
    {
        // Walks up from the test output folder to the first folder that has a samples subfolder.
        // The samples are copied into the temporary folder, so the report lands in its logs.
        var samples = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(samples, "samples"))) samples = Path.GetDirectoryName(samples)!;
        Directory.CreateDirectory(Path.Combine(_folder, "samples"));
        foreach (var file in Directory.GetFiles(Path.Combine(samples, "samples"), "*.egboard"))
            File.Copy(file, Path.Combine(_folder, "samples", Path.GetFileName(file)));

        var report = await new DiagnosticsService().RunSelfTestAsync(_folder);

        Assert.Equal(Path.Combine(_folder, "logs"), Path.GetDirectoryName(report));
        var text = File.ReadAllText(report);
        Assert.Contains("Sample: chevron.egboard", text);
        // WriteAllLinesAsync ends each line with Environment.NewLine. The validation line directly
        // following the sample name also shows that the checkerboard sample loads with no
        // warnings.
        Assert.Contains("Sample: checkerboard.egboard" + Environment.NewLine + "  Validation issues: 0" + Environment.NewLine + "  Solver outcome: VerifiedSolutionsFound" + Environment.NewLine + "  Solution: Checkerboard decomposition; verification VerifiedExact", text);
    }
}
