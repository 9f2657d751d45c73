/*
 * Assigns library species to target regions and guards species removal, matching ids
 * case-insensitively throughout. Assignment requires the species to exist in the library; removal
 * requires that no region still uses it.
 */
namespace EndGrainDesigner.Domain;

public sealed class SpeciesAssignmentService
{
    public bool IsUsed(EndGrainProject project, string speciesId) =>
        project.TargetDesign.Any(r => string.Equals(r.SpeciesId, speciesId, StringComparison.OrdinalIgnoreCase));

    public void Assign(EndGrainProject project, IEnumerable<string> regionIds, string speciesId)
    {
        if (project.SpeciesLibrary.All(s => !string.Equals(s.Id, speciesId, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Choose a species from the library before assigning it.");
        }
        // Region ids that match no region are ignored without error.
        var ids = regionIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var region in project.TargetDesign.Where(r => ids.Contains(r.Id)))
        {
            region.SpeciesId = speciesId;
        }
    }

    public void RemoveOrThrow(EndGrainProject project, string speciesId)
    {
        if (IsUsed(project, speciesId))
        {
            throw new InvalidOperationException("This species is used by the target design. Reassign those regions before removing it.");
        }
        // Every library entry matching the id, ignoring case, is removed.
        project.SpeciesLibrary.RemoveAll(s => string.Equals(s.Id, speciesId, StringComparison.OrdinalIgnoreCase));
    }
}
