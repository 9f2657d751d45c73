/*
 * Turns a project, its construction plan and its verification result into a multi-page PDF build
 * sheet, and writes that PDF directly without a PDF library. BuildSheetPdf lays out the title, the
 * board size, a scaled drawing of the target design, the filtered instruction text and, when a
 * repeat block exists, an assembly reference. It moves a y cursor down from the top of a 612 by
 * 792 point page and adds a page when room runs out. Each PdfPage only collects content-stream
 * operators. SimplePdf.Save later numbers the objects, adds a footer to each page and writes the
 * cross-reference table, so pages can still change until Save is called.
 */
using System.Globalization;
using System.Text;
using EndGrainDesigner.Domain;
using EndGrainDesigner.Geometry;
using EndGrainDesigner.Simulation;

namespace EndGrainDesigner.Persistence;

internal static class BuildSheetPdf
{
    /// <summary>
    /// Coordinates are PDF points with the origin at the bottom left, so y starts near the top of
    /// the page and drops after each line. The result is only built in memory; the caller must call
    /// Save.
    /// </summary>
    public static SimplePdf Create(EndGrainProject project, ConstructionPlan plan, VerificationResult verification, string projectName)
    {
        var pdf = new SimplePdf();
        var page = pdf.AddPage();
        double y = 742;
        page.Text(48, y, 18, projectName, true);
        y -= 28;
        page.Text(48, y, 10, $"Finished board: {Fmt(project.Board.FinishedWidth)}\" x {Fmt(project.Board.FinishedLength)}\" x {Fmt(project.Board.FinishedThickness)}\"", false);
        y -= 16;
        page.Text(48, y, 10, $"Exported: {DateTime.Now:yyyy-MM-dd}", false);
        y -= 18;
        page.DrawBoard(project.TargetDesign, project.SpeciesLibrary, 48, y - 210, 320, 200, project.Board, true);
        // The design box's bottom edge is 210 below the cursor and its width label sits 24 below
        // that, at 234, so dropping 235 clears the label.
        y -= 235;
        foreach (var raw in CleanInstructionLines(new InstructionWriter().Write(plan, verification)).ToList())
        {
            // A new page starts when fewer than 74 points remain. The check runs once per
            // instruction line, before that line's wrapped pieces are drawn.
            if (y < 74)
            {
                page = pdf.AddPage();
                y = 742;
            }
            // Headings are 12-point bold wrapped at 72 characters, and body text is 9 point
            // wrapped at 88. Each piece moves the cursor by its size plus 4, so 16 or 13 points,
            // and a heading gets 4 more below it.
            int size = IsHeading(raw) ? 12 : 9;
            foreach (var line in Wrap(raw, IsHeading(raw) ? 72 : 88))
            {
                page.Text(48, y, size, line, IsHeading(raw));
                y -= size + 4;
            }
            if (IsHeading(raw)) y -= 4;
        }
        if (project.RepeatBlock is not null)
        {
            // The assembly reference is only started with at least 210 points left: a heading, a
            // summary line, and drawings whose 110-point boxes end 120 below the cursor.
            if (y < 210)
            {
                page = pdf.AddPage();
                y = 742;
            }
            page.Text(48, y, 12, "Assembly Reference", true);
            y -= 18;
            page.Text(48, y, 9, $"{project.RepeatBlock.RepeatCountX} columns x {project.RepeatBlock.RepeatCountY} rows; arrangement: {project.RepeatBlock.Rule}.", false);
            y -= 16;
            // The master block and the full design sit side by side without dimensions, each
            // scaled to fit its own box.
            page.DrawBoard(project.RepeatBlock.MasterRegions, project.SpeciesLibrary, 48, y - 120, 150, 110, project.Board, false);
            page.DrawBoard(project.TargetDesign, project.SpeciesLibrary, 230, y - 120, 260, 110, project.Board, false);
        }
        return pdf;
    }

    /// <summary>
    /// Normalizes line endings and trims trailing spaces, but keeps blank lines as empty strings so
    /// they still take one body row. Lines starting with Plan: or Verification, or containing
    /// Inventory, remnant, shortage or stock-, are dropped, all ignoring case.
    /// </summary>
    private static IEnumerable<string> CleanInstructionLines(string text)
    {
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (string.IsNullOrWhiteSpace(line))
            {
                yield return string.Empty;
            }
            else if (!line.StartsWith("Plan:", StringComparison.OrdinalIgnoreCase)
                  && !line.StartsWith("Verification", StringComparison.OrdinalIgnoreCase)
                  && !line.Contains("Inventory", StringComparison.OrdinalIgnoreCase)
                  && !line.Contains("remnant", StringComparison.OrdinalIgnoreCase)
                  && !line.Contains("shortage", StringComparison.OrdinalIgnoreCase)
                  && !line.Contains("stock-", StringComparison.OrdinalIgnoreCase))
            {
                yield return line;
            }
        }
    }

    private static bool IsHeading(string line) => line.StartsWith("Material Needed", StringComparison.OrdinalIgnoreCase) || line.StartsWith("Stage ", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Breaks at the last space at or before index width; if there is none, or it falls before
    /// index 24, it cuts hard at width. Continuation pieces start with two spaces. Example: width
    /// 88 and a 120-character line whose last space in range is at 80 gives the first 80
    /// characters, then two spaces plus the remaining 39.
    /// </summary>
    private static IEnumerable<string> Wrap(string line, int width)
    {
        if (string.IsNullOrWhiteSpace(line)) { yield return string.Empty; yield break; }
        var remaining = line.TrimEnd();
        while (remaining.Length > width)
        {
            int cut = remaining.LastIndexOf(' ', width);
            if (cut < 24) cut = width;
            yield return remaining[..cut];
            remaining = "  " + remaining[cut..].TrimStart();
        }
        yield return remaining;
    }

    /// <summary>
    /// Uses at most three decimals and always a period: 12.5 prints as 12.5 and 1.0 as 1.
    /// </summary>
    private static string Fmt(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}

internal sealed class SimplePdf
{
    private readonly List<PdfPage> _pages = [];
    public int PageCount => _pages.Count;
    public PdfPage AddPage() { var page = new PdfPage(); _pages.Add(page); return page; }

    /// <summary>
    /// Object numbers follow position: 1 is the catalog, 2 the page tree, 3 regular Helvetica, then
    /// page i is 4 + 2i and its content stream 5 + 2i, which the Kids list and each /Contents
    /// reference assume. With two pages, Kids is 4 0 R 6 0 R.
    /// </summary>
    public void Save(string path)
    {
        var objects = new List<byte[]>();
        objects.Add(Ascii("<< /Type /Catalog /Pages 2 0 R >>"));
        var kids = string.Join(" ", Enumerable.Range(0, _pages.Count).Select(i => $"{4+i*2} 0 R"));
        objects.Add(Ascii($"<< /Type /Pages /Kids [{kids}] /Count {_pages.Count} >>"));
        objects.Add(Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"));
        for (int i = 0; i < _pages.Count; i++)
        {
            int contentObject = 4 + i*2 + 1;
            // Every page gets the same footer 28 points from the bottom, with "Page n of N" at x
            // 520.
            var stamp = $"BT /F1 8 Tf 48 28 Td ({Esc("End Grain Designer by Acme Woodcraft")}) Tj ET\nBT /F1 8 Tf 520 28 Td ({Esc($"Page {i + 1} of {_pages.Count}")}) Tj ET\n";
            var content = Ascii(_pages[i].Content + stamp);
            // Bold F2 is defined inline in each page's resources, while F1 refers to the shared
            // object 3.
            objects.Add(Ascii($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R /F2 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >> >> >> /Contents {contentObject} 0 R >>"));
            // Length is the ASCII byte count, one byte per character.
            objects.Add(Ascii($"<< /Length {content.Length} >>\nstream\n{Encoding.ASCII.GetString(content)}endstream"));
        }

        using var fs = File.Create(path);
        // The leading 0 keeps offsets[n] matching object number n. It is skipped when writing,
        // because entry 0 is the fixed free entry.
        var offsets = new List<long> { 0 };
        WriteAscii(fs, "%PDF-1.4\n");
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(fs.Position);
            WriteAscii(fs, $"{i + 1} 0 obj\n");
            fs.Write(objects[i]);
            WriteAscii(fs, "\nendobj\n");
        }
        long xref = fs.Position;
        // Each xref entry is exactly 20 bytes: a 10-digit offset, a space, a 5-digit generation, a
        // space, a type letter, a space and a newline.
        WriteAscii(fs, $"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets.Skip(1)) WriteAscii(fs, $"{offset:0000000000} 00000 n \n");
        WriteAscii(fs, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
    }

    internal static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);
    internal static void WriteAscii(Stream stream, string text) => stream.Write(Ascii(text));
    /// <summary>
    /// Replaces characters outside printable ASCII with spaces, then escapes backslashes before
    /// parentheses so the backslashes added for parentheses are not doubled. For example, a(b)
    /// becomes a\(b\) inside a PDF literal string.
    /// </summary>
    internal static string Esc(string text) => new string(text.Select(c => c >= 32 && c <= 126 ? c : ' ').ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
}

internal sealed class PdfPage
{
    private readonly StringBuilder _content = new();
    public string Content => _content.ToString();

    /// <summary>
    /// F1 is the regular font and F2 the bold one; x and y are written in invariant form with up to
    /// three decimals.
    /// </summary>
    public void Text(double x, double y, int size, string text, bool bold = false)
        => _content.Append(CultureInfo.InvariantCulture, $"BT /{(bold ? "F2" : "F1")} {size} Tf {x:0.###} {y:0.###} Td ({SimplePdf.Esc(text)}) Tj ET\n");

    /// <summary>
    /// Fits all regions into the box at one uniform scale and flips the y axis, so the smallest
    /// design y lands at the top of the box. Example: 4 by 4 bounds in a 320 by 200 box give scale
    /// min(80, 50) = 50, a 200 by 200 drawing at the box's left and top. Species ids must be unique
    /// ignoring case, or ToDictionary throws.
    /// </summary>
    public void DrawBoard(IReadOnlyList<DesignRegion> regions, IReadOnlyList<WoodSpecies> species, double x, double y, double width, double height, BoardSettings board, bool includeDimensions)
    {
        if (regions.Count == 0) return;
        var bounds = BoundsOf(regions);
        // The .001 floor keeps a zero-width or zero-height outline from dividing by zero.
        double scale = Math.Min(width / Math.Max(bounds.Width, .001), height / Math.Max(bounds.Height, .001));
        var speciesById = species.ToDictionary(s => s.Id, s => s, StringComparer.OrdinalIgnoreCase);
        // The q and Q pair keeps this fill colour, stroke colour and line width from affecting
        // later text; the white rectangle paints the box background.
        _content.Append("q\n1 1 1 rg\n");
        _content.Append(CultureInfo.InvariantCulture, $"{x:0.###} {y:0.###} {width:0.###} {height:0.###} re f\n");
        foreach (var region in regions)
        {
            var color = speciesById.TryGetValue(region.SpeciesId, out var s) ? s.DisplayColor : "#cccccc";
            var rgb = Rgb(color);
            _content.Append(CultureInfo.InvariantCulture, $"{rgb.r:0.###} {rgb.g:0.###} {rgb.b:0.###} rg\n");
            _content.Append("0.08 0.08 0.08 RG\n0.5 w\n");
            for (int i = 0; i < region.Polygon.Points.Count; i++)
            {
                var p = region.Polygon.Points[i];
                double px = x + (p.X - bounds.X) * scale;
                double py = y + height - (p.Y - bounds.Y) * scale;
                _content.Append(CultureInfo.InvariantCulture, $"{px:0.###} {py:0.###} {(i == 0 ? "m" : "l")}\n");
            }
            // h closes the outline and B both fills and strokes it.
            _content.Append("h B\n");
        }
        if (includeDimensions)
        {
            _content.Append("0 0 0 RG\n0.5 w\n");
            // The width rule runs 12 points under the box, as long as the drawn width, with its
            // label 24 points under the box.
            _content.Append(CultureInfo.InvariantCulture, $"{x:0.###} {y - 12:0.###} m {x + bounds.Width*scale:0.###} {y - 12:0.###} l S\n");
            Text(x, y - 24, 8, string.Create(CultureInfo.InvariantCulture, $"{board.FinishedWidth:0.###}\" wide"));
            // The drawing hangs from the top of the box, so the length line runs down from there.
            _content.Append(CultureInfo.InvariantCulture, $"{x + bounds.Width*scale + 12:0.###} {y + height - bounds.Height*scale:0.###} m {x + bounds.Width*scale + 12:0.###} {y + height:0.###} l S\n");
            // The length label sits 18 points right of the drawing, halfway down its drawn height.
            Text(x + bounds.Width*scale + 18, y + height - bounds.Height*scale/2, 8, string.Create(CultureInfo.InvariantCulture, $"{board.FinishedLength:0.###}\" long"));
        }
        _content.Append("Q\n");
    }
    private static Rect2D BoundsOf(IReadOnlyList<DesignRegion> regions)
    {
        // Merges all region bounding boxes into one. DrawBoard's empty check matters here, because
        // Min and Max throw on an empty list.
        var boxes = regions.Select(r => r.Polygon.Bounds()).ToList();
        var minX = boxes.Min(b => b.X); var minY = boxes.Min(b => b.Y); var maxX = boxes.Max(b => b.Right); var maxY = boxes.Max(b => b.Bottom);
        return new Rect2D(minX, minY, maxX - minX, maxY - minY);
    }
    private static (double r,double g,double b) Rgb(string value)
    {
        // Parses #rrggbb into channels from 0 to 1, so #ff8000 gives 1, 0.502, 0. Any other form
        // gives 0.8 grey.
        if (value.Length == 7 && value[0]=='#') return (byte.Parse(value.Substring(1,2),NumberStyles.HexNumber)/255.0, byte.Parse(value.Substring(3,2),NumberStyles.HexNumber)/255.0, byte.Parse(value.Substring(5,2),NumberStyles.HexNumber)/255.0);
        return (.8,.8,.8);
    }
}
