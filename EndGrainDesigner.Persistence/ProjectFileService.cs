using System.Text.Json;
using EndGrainDesigner.Domain;

namespace EndGrainDesigner.Persistence;

public sealed record ProjectLoadResult(EndGrainProject Project, IReadOnlyList<string> Warnings);

/// <summary>
/// Reads and writes .egboard files: the project as indented JSON, in the same shape as the App's
/// undo snapshots.
/// </summary>
public sealed class ProjectFileService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public async Task SaveAsync(EndGrainProject project, string path)
    {
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, project, Options);
    }

    /// <summary>
    /// Each region whose species is missing from the file's own species library yields a warning.
    /// </summary>
    public async Task<ProjectLoadResult> LoadAsync(string path)
    {
        await using var stream = File.OpenRead(path);
        var project = await JsonSerializer.DeserializeAsync<EndGrainProject>(stream, Options)
            ?? throw new InvalidDataException($"{Path.GetFileName(path)} holds no project.");
        var known = project.SpeciesLibrary.Select(s => s.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var warnings = project.TargetDesign
            .Where(r => !known.Contains(r.SpeciesId))
            .Select(r => $"Region '{r.Label}' uses species '{r.SpeciesId}', which is not in the file's species library.")
            .ToList();
        return new ProjectLoadResult(project, warnings);
    }
}
