/*
 * Holds one shared line of text about the latest repeat-block action. SetRepeatContext replaces it
 * whole, and Log appends it to every exception it records, so each crash entry shows the repeat
 * settings that were last in use.
 */
using System.IO;
using EndGrainDesigner.Domain;

namespace EndGrainDesigner.App;

/// <summary>
/// Keeps the last repeat-block action as context and appends exceptions with it to
/// logs/crash.log beside the executable.
/// </summary>
public static class CrashDiagnostics
{
    /// <summary>
    /// Until SetRepeatContext is first called, every logged crash carries this placeholder.
    /// </summary>
    private static string _repeatContext = "No repeat action recorded.";

    public static void SetRepeatContext(string action, EndGrainProject project, int previewRegionCount)
    {
        var r = project.RepeatBlock;
        _repeatContext = r is null
            ? $"{action}; no repeat block; preview regions: {previewRegionCount}"
            : $"{action}; base block {r.MasterBlockWidth:0.###} x {r.MasterBlockHeight:0.###} with {r.MasterRegions.Count} region(s); repeat {r.RepeatCountX} x {r.RepeatCountY}; gap {r.GapBetweenBlocks:0.###}; stagger {r.StaggerLayout}; rule {r.Rule}; preview regions: {previewRegionCount}";
    }

    public static void Log(Exception ex, string source)
    {
        // CreateDirectory also returns a folder that already exists, so the first crash creates
        // logs and later crashes reuse it.
        var folder = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "logs")).FullName;
        File.AppendAllLines(Path.Combine(folder, "crash.log"),
        [
            DateTime.Now.ToString("O"),
            "Source: " + source,
            "Repeat context: " + _repeatContext,
            ex.ToString(),
            string.Empty
        ]);
    }
}
