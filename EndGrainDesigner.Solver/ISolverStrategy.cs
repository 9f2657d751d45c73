/*
 * Sets the contract every solver strategy follows: a display name, and an attempt that returns a
 * candidate or null.
 */
using System;
using System.Threading;
using EndGrainDesigner.Domain;

namespace EndGrainDesigner.Solver;

public interface ISolverStrategy
{
    string Name { get; }
    CandidateSolution? TrySolve(EndGrainProject project, CancellationToken cancellationToken, Action<SolverProgress>? progress = null);
}
