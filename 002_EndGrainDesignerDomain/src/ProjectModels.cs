using EndGrainDesigner.Geometry;

namespace EndGrainDesigner.Domain;

public enum MeasurementUnit
{
    Inches,
    Millimeters
}

public enum GrainExposure
{
    FaceGrain,
    EdgeGrain,
    EndGrain
}

public enum PieceKind
{
    RawStock,
    Strip,
    Slice,
    Block,
    Assembly,
    Waste
}

public enum OperationType
{
    CreateStock,
    RipCut,
    Crosscut,
    AngleCut,
    BevelCut,
    Resaw,
    Plane,
    JointTrim,
    Rotate,
    Flip,
    Mirror,
    Translate,
    Rearrange,
    GluePieces,
    GlueStrips,
    GlueSlices,
    CreateSubassembly,
    Flatten,
    SandTrim,
    ApplyKerfLoss,
    Repeat,
    UseReusableComponent
}

public enum EditorHandleKind
{
    None,
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
    Rotation
}

public enum EditorTool
{
    Select,
    Rectangle,
    Polygon,
    Triangle,
    Pan
}

public enum ManufacturingPlannerMode
{
    EstimateRequiredStock,
    UseAvailableInventory
}

public enum RegionTopologyKind
{
    Disjoint,
    TouchingAtVertex,
    SharingBoundaryEdge,
    InteriorOverlap,
    Containment,
    DuplicateGeometry
}

public enum RepeatApplySizingChoice
{
    DoNotApply,
    ResizeBoardToRepeatedOutput,
    FitRepeatedOutputInsideCurrentBoard
}

public enum RepeatOffsetMode
{
    None,
    HalfBlock,
    Custom
}

public enum RepeatRule
{
    None,
    FlipEveryOtherColumnHorizontal,
    FlipEveryOtherRowVertical,
    MirrorEveryOtherRowHorizontal,
    MirrorEveryOtherColumnVertical,
    MirrorEveryOtherBlockHorizontal,
    FlipEveryOtherBlockVertical,
    RotateEveryOtherBlock180,
    RotateEveryOtherColumn180,
    RotateEveryOtherRow180,
    CheckerboardHorizontalMirror,
    CheckerboardVerticalFlip,
    CheckerboardAlternate180,
    RotateAlternatingRows90Clockwise,
    RotateAlternatingRows90Counterclockwise,
    RotateAlternatingColumns90Clockwise,
    RotateAlternatingColumns90Counterclockwise,
    Checkerboard90Clockwise,
    Checkerboard90Counterclockwise,
    Alternate90ClockwiseCounterclockwise,
    FourWayRotationalRepeat,
    PinwheelClockwise,
    PinwheelCounterclockwise,
    FourWayMirroredTiles,
    AlternatingRowReversal,
    AlternatingColumnReversal,
    Alternate90And270,
    MirrorCheckerboard,
    Custom
}

public enum RepeatSizingAuthority
{
    BlockSize,
    RepeatCount
}

public enum RepeatStaggerAmountMode
{
    HalfBlock,
    Custom
}

public enum RepeatStaggerEdgeHandling
{
    KeepFullStaggeredLayout,
    CropToCleanRectangle
}

public enum RepeatStaggerLayout
{
    Aligned,
    StaggerRows,
    StaggerColumns
}

public enum SolverOutcome
{
    InvalidTarget,
    UnsupportedPattern,
    SearchLimitReached,
    CandidatesFailedVerification,
    ProvenNoSolution,
    VerifiedSolutionsFound,
    Cancelled
}

public enum StockSurfaceState
{
    Rough,
    Surfaced
}

public enum VerificationAspectStatus
{
    NotChecked,
    Pass,
    Warning,
    Fail,
    ManualMosaicOnly,
    Incomplete
}

public enum VerificationStatus
{
    NotYetVerified,
    VerifiedExact,
    VerifiedWithinTolerance,
    Invalid,
    Incomplete
}

/// <summary>
/// A single step in the workflow, linking input piece ids to output piece ids. Parameters holds its
/// settings as plain strings.
/// </summary>
public sealed class WorkflowOperation
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public OperationType Type { get; set; } = OperationType.CreateStock;
    public List<string> InputPieceIds { get; set; } = new();
    public List<string> OutputPieceIds { get; set; } = new();
    public Dictionary<string, string> Parameters { get; set; } = new();
    public string Notes { get; set; } = string.Empty;
}

/// <summary>
/// A physical piece in the workflow. Parent and child id lists let cut and glue lineage be traced
/// in both directions.
/// </summary>
public sealed class WoodPiece
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Raw stock";
    public string SpeciesId { get; set; } = "red-oak";
    public PieceKind Kind { get; set; } = PieceKind.RawStock;
    public BoardPlacement Dimensions { get; set; } = new();
    public List<string> ParentPieceIds { get; set; } = new();
    public List<string> ChildPieceIds { get; set; } = new();
    public string SourceOperationId { get; set; } = string.Empty;
    public string? SourceRegionId { get; set; }
    public string? SourceComponentInstanceId { get; set; }
    public string? SourceComponentName { get; set; }
    public string? MasterBlockRegionId { get; set; }
    /// <summary>
    /// The default is a unit rectangle, never empty, so a new piece has positive bounds.
    /// </summary>
    public Rect2D SourceBounds { get; set; } = new(0, 0, 1, 1);
    public Dictionary<string, double> Measurements { get; set; } = new();
    public bool UsedGlue { get; set; }
    public bool IsSanded { get; set; }
    public bool IsAssembly { get; set; }
}

/// <summary>
/// Records where a generated region came from. Empty strings mean the link is not known.
/// </summary>
public sealed class RegionAncestry
{
    public string SourcePieceId { get; set; } = string.Empty;
    public string SourceRegionId { get; set; } = string.Empty;
    public string MasterBlockRegionId { get; set; } = string.Empty;
    /// <summary>
    /// Holds the destination block position, which may differ from the source grid cell under the
    /// reversal rules.
    /// </summary>
    public int BlockRow { get; set; }
    public int BlockColumn { get; set; }
    public List<string> Operations { get; set; } = new();
    public string AppliedTransform { get; set; } = string.Empty;
}

public sealed class StockLot
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Inventory lot";
    public string SpeciesId { get; set; } = "red-oak";
    public double Width { get; set; } = 2;
    public double Thickness { get; set; } = 1;
    public double Length { get; set; } = 48;
    public int Quantity { get; set; } = 1;
    public StockSurfaceState SurfaceState { get; set; } = StockSurfaceState.Surfaced;
    public string WorkingNotes { get; set; } = string.Empty;
}

public sealed class BoardPlacement
{
    public string PieceId { get; set; } = Guid.NewGuid().ToString("N");
    public string PieceName { get; set; } = "Inventory stock";
    public double Length { get; set; } = 48;
    public double Width { get; set; } = 2;
    public double Thickness { get; set; } = 1;
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// These are aliases of X and Y and share the same storage.
    /// </summary>
    public double XOffset { get => X; set => X = value; }
    public double YOffset { get => Y; set => Y = value; }
    public string GrainDirection { get; set; } = "along-length";
    public string SourceOperationId { get; set; } = string.Empty;
    public bool UsedGlue { get; set; }

    /// <summary>
    /// These currently return the raw dimensions unchanged.
    /// </summary>
    public double EffectiveLength => Length;
    public double EffectiveWidth => Width;
}

public sealed class DesignRegion
{
    /// <summary>
    /// A new Guid per instance, so copies must set Id explicitly to keep identity.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Label { get; set; } = "Region";
    public string SpeciesId { get; set; } = "red-oak";
    public Polygon2D Polygon { get; set; } = Polygon2D.EmptyDefault();
    public double ShapeRotationDegrees { get; set; }
    public double GrainAngleDegrees { get; set; }
    public string Notes { get; set; } = string.Empty;
    public RegionAncestry? Ancestry { get; set; }
}

public sealed class ReusableComponent
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Reusable component";
    public Rect2D Bounds { get; set; } = new(0, 0, 1, 1);
    public List<DesignRegion> Regions { get; set; } = new();
    public Dictionary<string, string?> DefaultSpeciesOverrides { get; set; } = new();
    public PlanningRules PlanningRules { get; set; } = new();
    public string Notes { get; set; } = string.Empty;
}

/// <summary>
/// Targets one grid cell by its source row and column, both 0-based. Each null field keeps the
/// repeat rule's value.
/// </summary>
public sealed class RepeatBlockInstanceOverride
{
    public int Row { get; set; }
    public int Column { get; set; }
    public int? RotationDegrees { get; set; }
    public bool? FlipHorizontal { get; set; }
    public bool? FlipVertical { get; set; }
    public string? SpeciesOverride { get; set; }
}
