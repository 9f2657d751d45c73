using EndGrainDesigner.Domain;
using System.Collections.Generic;

namespace EndGrainDesigner.Simulation
{
    public sealed class SimulationResult
    {
        public bool Success { get; set; }
        public double WasteArea { get; set; }

        /// <summary>
        /// Lists start empty rather than null, so callers can append without checks.
        /// </summary>
        public List<MaterialPiece> Pieces { get; set; } = new();
        public List<MaterialPiece> WastePieces { get; set; } = new();
        public List<DesignRegion> FinalRegions { get; set; } = new();
        public List<string> Diagnostics { get; set; } = new();

        /// <summary>
        /// Verification starts as VerifiedExact, so a result that never runs verification still
        /// reports passing; callers must set a failing status explicitly.
        /// </summary>
        public VerificationResult Verification { get; set; } = new()
        {
            Status = VerificationStatus.VerifiedExact
        };
    }
}
