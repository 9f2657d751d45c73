/*
 * Immutable records, one kind per repeat setting, each pairing a label with its domain enum value;
 * arrangement entries also carry a description, a thumbnail string and a flag for needing a
 * square.
 */
using EndGrainDesigner.Domain;

namespace EndGrainDesigner.App;

public sealed record RepeatArrangementOption(string Label, RepeatRule Rule, string Description, string Thumbnail, bool RequiresSquare);

public sealed record RepeatStaggerLayoutOption(string Label, RepeatStaggerLayout Layout);

public sealed record RepeatStaggerAmountOption(string Label, RepeatStaggerAmountMode Mode);

public sealed record RepeatStaggerEdgeHandlingOption(string Label, RepeatStaggerEdgeHandling EdgeHandling, bool IsEnabled);

public sealed record RepeatCommitSizingOption(string Label, RepeatApplySizingChoice Choice);
