/*
 * For each sample, the file is loaded with ProjectFileService, the project is checked by
 * TargetDesignValidator, and it is then solved by EndGrainSolver, in that order. Each result is
 * added as indented lines under the sample's name. A failure at any step stops only that sample,
 * so the later samples still run and the report is always written.
 */
using EndGrainDesigner.Domain;
using EndGrainDesigner.Solver;

namespace EndGrainDesigner.Persistence;

/// <summary>
/// The self-test: loads every sample project, validates and solves it, and writes a plain-text
/// report into the logs folder.
/// </summary>
public sealed class DiagnosticsService
{
    /// <summary>
    /// Reads root/samples/*.egboard and returns the path of the report written into root/logs.
    /// </summary>
    public async Task<string> RunSelfTestAsync(string root)
    {
        var folder = Path.Combine(root, "samples");
        var lines = new List<string> { $"End Grain Designer self-test, {DateTime.Now:yyyy-MM-dd HH:mm:ss}", "Samples folder: " + folder };
        // An ordinal sort fixes the report's order whatever order the file system lists files in,
        // and a missing folder gives an empty list, not an exception.
        var samples = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.egboard").OrderBy(p => p, StringComparer.Ordinal).ToList() : [];
        if (samples.Count == 0) lines.Add("No .egboard samples found.");
        foreach (var sample in samples)
        {
            lines.Add(string.Empty);
            lines.Add("Sample: " + Path.GetFileName(sample));
            // Lines already added for a sample, such as load warnings, stay when a later step
            // throws, and the "Failed" line comes after them.
            try
            {
                var loaded = await new ProjectFileService().LoadAsync(sample);
                lines.AddRange(loaded.Warnings.Select(w => "  Load warning: " + w));
                var issues = new TargetDesignValidator().Validate(loaded.Project);
                lines.Add($"  Validation issues: {issues.Count}");
                lines.AddRange(issues.Select(i => $"  - {i.Severity}: {i.Message}"));
                var run = new EndGrainSolver().SolveWithDiagnostics(loaded.Project);
                lines.Add($"  Solver outcome: {run.Diagnostics.Outcome}");
                lines.AddRange(run.Solutions.Select(s => $"  Solution: {s.StrategyName}; verification {s.Verification.Status}"));
            }
            catch (Exception ex)
            {
                lines.Add("  Failed: " + ex.Message);
            }
        }
        // The logs folder is created even when no samples were found, so a report exists for every
        // run.
        var logs = Directory.CreateDirectory(Path.Combine(root, "logs")).FullName;
        // Each run gets its own file, named by the local time to the second.
        var report = Path.Combine(logs, $"self-test-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        await File.WriteAllLinesAsync(report, lines);
        return report;
    }
}
