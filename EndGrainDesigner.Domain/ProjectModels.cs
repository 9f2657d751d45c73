/*
 * Holds the data model of an end-grain board project. The enums cover units, piece kinds, workflow
 * operations, repeat arrangement rules, and solver and verification states. The classes are plain
 * mutable objects with defaults. EndGrainProject is the root and owns everything else. Pieces,
 * operations and regions refer to each other by string ids, not object references, and many of
 * those ids default to a fresh Guid in "N" format: 32 hex digits with no hyphens.
 * RepeatBlockDesign works out its overall size from counts, gap and stagger, and
 * RepeatBlockTransform describes one cell's rotation and flips for the repeat service.
 */
using EndGrainDesigner.Geometry;

namespace EndGrainDesigner.Domain;

/// <summary>
/// Sets the unit for every length in BoardSettings. The numeric defaults there are meant to go with
/// Inches, which is the default unit.
/// </summary>
public enum MeasurementUnit
{
    Inches,
    Millimeters
}

/// <summary>
/// MaterialPiece starts as FaceGrain. Only the Kind and exposure fields say how a piece is
/// oriented, so changing one does not change the other.
/// </summary>
public enum GrainExposure
{
    FaceGrain,
    EdgeGrain,
    EndGrain
}

/// <summary>
/// Shared by WoodPiece and MaterialPiece, which both start as RawStock.
/// </summary>
public enum PieceKind
{
    RawStock,
    Strip,
    Slice,
    Block,
    Assembly,
    Waste
}

/// <summary>
/// Shared by WorkflowOperation and OperationRecord. OperationRecord.Type has no initializer, so it
/// gets the first member, CreateStock. Reordering the members would change that default.
/// </summary>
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

/// <summary>
/// None comes first so an unset handle means no handle. The eight compass points run clockwise from
/// TopLeft, and Rotation comes last.
/// </summary>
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

/// <summary>
/// Paired with an intersection area in the RegionTopology record.
/// </summary>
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

/// <summary>
/// RepeatBlockService.TransformFor has no case for None or Custom, so both give the untransformed
/// block, and a Custom layout is shaped only by cell overrides. Some members give identical
/// transforms there: RotateEveryOtherBlock180 and CheckerboardAlternate180 are one example, and
/// MirrorEveryOtherBlockHorizontal, CheckerboardHorizontalMirror and MirrorCheckerboard are
/// another. The quarter-turn members are rejected unless the base block is square.
/// </summary>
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

/// <summary>
/// With HalfBlock, EffectiveStaggerOffset halves the block size along the staggered axis. With
/// Custom, it uses CustomStaggerOffset as given.
/// </summary>
public enum RepeatStaggerAmountMode
{
    HalfBlock,
    Custom
}

/// <summary>
/// The repeat service's validation rejects CropToCleanRectangle, so generated layouts can only use
/// KeepFullStaggeredLayout.
/// </summary>
public enum RepeatStaggerEdgeHandling
{
    KeepFullStaggeredLayout,
    CropToCleanRectangle
}

/// <summary>
/// StaggerRows shifts odd rows to the right, and StaggerColumns shifts odd columns down. Even rows
/// and columns, and every cell under Aligned, stay on the plain grid.
/// </summary>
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

/// <summary>
/// VerificationResult gives no initializer to its five aspect statuses, so they start at the first
/// member, NotChecked.
/// </summary>
public enum VerificationAspectStatus
{
    NotChecked,
    Pass,
    Warning,
    Fail,
    ManualMosaicOnly,
    Incomplete
}

/// <summary>
/// The first member, NotYetVerified, is also the explicit default of ConstructionPlan and
/// VerificationResult.
/// </summary>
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
    /// <summary>
    /// Each new operation gets a fresh 32-character hex id. Input and output lists hold ids like
    /// this as plain strings, not references.
    /// </summary>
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
    /// <summary>
    /// Defaults to "red-oak", which matches one of the ids in WoodSpecies.DefaultLibrary.
    /// </summary>
    public string SpeciesId { get; set; } = "red-oak";
    public PieceKind Kind { get; set; } = PieceKind.RawStock;
    /// <summary>
    /// The new BoardPlacement makes its own PieceId, which is separate from this piece's Id unless
    /// a caller sets both.
    /// </summary>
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
    /// <summary>
    /// Operation names are appended in order. Flattening a repeat block copies the master's list
    /// and adds "repeat-block-preview" at the end, so the master's own list is not changed.
    /// </summary>
    public List<string> Operations { get; set; } = new();
    /// <summary>
    /// Stores RepeatBlockTransform.Label, for example "FlipHorizontal+Rotate180", or "None" for an
    /// untransformed cell.
    /// </summary>
    public string AppliedTransform { get; set; } = string.Empty;
}

/// <summary>
/// The default lot is 2 wide, 1 thick and 48 long, quantity 1. These are the same numbers as the
/// assumed dimensions in ManufacturingPlannerSettings and the defaults of BoardPlacement.
/// </summary>
public sealed class StockInventoryItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string DisplayName { get; set; } = "Inventory lot";
    public string SpeciesId { get; set; } = "red-oak";
    public double Width { get; set; } = 2;
    public double Thickness { get; set; } = 1;
    public double Length { get; set; } = 48;
    public int Quantity { get; set; } = 1;
    public StockSurfaceState SurfaceState { get; set; } = StockSurfaceState.Surfaced;
    public string WorkingNotes { get; set; } = string.Empty;
    public double GrainAngleDegrees { get; set; }
    public double Cost { get; set; }
    public bool ReusableRemnant { get; set; } = true;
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
    /// <summary>
    /// Stored as a free-form string. Its default, "along-length", is the same as
    /// MaterialPiece.LongGrainDirection.
    /// </summary>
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
    /// <summary>
    /// When blocks are flattened, the cell rotation is added to both this angle and
    /// GrainAngleDegrees, and each sum is normalized. A rotated copy therefore keeps its grain
    /// turned along with its shape.
    /// </summary>
    public double ShapeRotationDegrees { get; set; }
    public double GrainAngleDegrees { get; set; }
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// CloneMasterRegion keeps a null ancestry as null, and deep-copies a non-null one so it has
    /// its own list.
    /// </summary>
    public RegionAncestry? Ancestry { get; set; }
}

public sealed class ReusableComponent
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Reusable component";
    /// <summary>
    /// Like WoodPiece.SourceBounds, this defaults to a unit rectangle, so a new component has
    /// positive bounds.
    /// </summary>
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
    /// <summary>
    /// Matched with FirstOrDefault. If two overrides target the same cell, only the one earlier in
    /// the list takes effect, both for the transform and for the species.
    /// </summary>
    public int Row { get; set; }
    public int Column { get; set; }
    /// <summary>
    /// Used as degrees. Point transformation normalizes the angle and handles only 90, 180 and 270,
    /// so any other normalized value leaves the points unrotated, while the label and angle fields
    /// still include it.
    /// </summary>
    public int? RotationDegrees { get; set; }
    public bool? FlipHorizontal { get; set; }
    public bool? FlipVertical { get; set; }
    /// <summary>
    /// Replaces the species of every region in the cell. A null value leaves each region with its
    /// master species.
    /// </summary>
    public string? SpeciesOverride { get; set; }
}

/// <summary>
/// The whole document: board, species library, target design, repeat block, stock inventory and
/// the plans and candidates produced for it. It is saved and undone as one JSON graph.
/// </summary>
public sealed class EndGrainProject
{
    public string ProjectName { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public BoardSettings Board { get; set; } = new();
    /// <summary>
    /// DefaultLibrary builds a new list on every call, so species edits in one project do not show
    /// up in another.
    /// </summary>
    public List<WoodSpecies> SpeciesLibrary { get; set; } = WoodSpecies.DefaultLibrary();
    /// <summary>
    /// ApplyToTarget replaces this list as a whole with the flattened repeat output. Regions drawn
    /// earlier are not merged in.
    /// </summary>
    public List<DesignRegion> TargetDesign { get; set; } = new();
    /// <summary>
    /// Null means there is no repeat block, and ApplyToTarget then returns without touching the
    /// design or the board.
    /// </summary>
    public RepeatBlockDesign? RepeatBlock { get; set; }
    public List<StockInventoryItem> StockInventory { get; set; } = new();
    public ManufacturingPlannerSettings ManufacturingPlanner { get; set; } = new();
    public SolverSettings SolverSettings { get; set; } = new();
    public List<ConstructionPlan> ConstructionPlans { get; set; } = new();
    public List<CandidateSolution> CandidateSolutions { get; set; } = new();
    public Dictionary<string, string> ViewPreferences { get; set; } = new();
    public int NextRegionNumber { get; set; } = 1;
}

/// <summary>
/// ApplyToTarget overwrites FinishedWidth with the repeat layout's OverallWidth and FinishedLength
/// with its OverallHeight.
/// </summary>
public sealed class BoardSettings
{
    public MeasurementUnit Unit { get; set; } = MeasurementUnit.Inches;
    public double FinishedWidth { get; set; } = 12;
    public double FinishedLength { get; set; } = 16;
    public double FinishedThickness { get; set; } = 1.5;
    public double PreferredStockThickness { get; set; } = 1.75;
    public double SawKerf { get; set; } = 0.125;
    public double FlatteningAllowance { get; set; } = 0.125;
    public double SandingAllowance { get; set; } = 0.0625;
    public double MinimumPracticalStripWidth { get; set; } = 0.5;
    /// <summary>
    /// DetectSimpleRepeat uses this value twice: as the allowed remainder when checking the board
    /// against the smallest region size, and as the margin when choosing the first cell's regions.
    /// </summary>
    public double GeometryTolerance { get; set; } = 0.001;
}

public sealed class WoodSpecies
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string DisplayColor { get; set; } = "#cccccc";
    public double CostPerBoardFoot { get; set; }
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Returns four active species with zero cost. SpeciesId fields elsewhere refer to them by the
    /// lowercase, hyphenated ids, such as "red-oak".
    /// </summary>
    public static List<WoodSpecies> DefaultLibrary() =>
    [
        new() { Id = "maple", DisplayName = "Maple", DisplayColor = "#e8d6ad" },
        new() { Id = "walnut", DisplayName = "Walnut", DisplayColor = "#5a3d2b" },
        new() { Id = "cherry", DisplayName = "Cherry", DisplayColor = "#a8553a" },
        new() { Id = "red-oak", DisplayName = "Red Oak", DisplayColor = "#c9936b" }
    ];
}

public sealed class ManufacturingPlannerSettings
{
    public ManufacturingPlannerMode Mode { get; set; } = ManufacturingPlannerMode.EstimateRequiredStock;
    public double AssumedWidth { get; set; } = 2;
    public double AssumedThickness { get; set; } = 1;
    public double AssumedLength { get; set; } = 48;
}

public sealed class SolverSettings
{
    public int MaximumStoredCandidates { get; set; } = 10;
}

public sealed class PlanningRules
{
}

public sealed class CandidateSolution
{
    public string StrategyName { get; set; } = string.Empty;
    public ConstructionPlan Plan { get; set; } = new();
    public VerificationResult Verification { get; set; } = new();
    public int CutCount { get; set; }
    public int GlueUpCount { get; set; }
    public int StageCount { get; set; }
    public double EstimatedWaste { get; set; }
    public double NarrowestPiece { get; set; }
    public double MostDifficultAngle { get; set; }
    public int UniqueSetups { get; set; }
    public double Complexity { get; set; }
}

public sealed class ConstructionPlan
{
    public string Name { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public List<MaterialPiece> StartingPieces { get; set; } = new();
    public List<OperationRecord> Operations { get; set; } = new();
    /// <summary>
    /// Starts as NotYetVerified, and VerificationMessages starts empty, until a check fills them
    /// in.
    /// </summary>
    public VerificationStatus VerificationStatus { get; set; } = VerificationStatus.NotYetVerified;
    public List<string> VerificationMessages { get; set; } = new();
}

/// <summary>
/// One numbered step of a construction plan. Inputs and Outputs name pieces by id; Dimensions hold
/// numbers such as "width", "at" and "kerf", Parameters hold texts such as "species".
/// </summary>
public sealed class OperationRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public int Number { get; set; }
    public OperationType Type { get; set; }
    public string Description { get; set; } = string.Empty;
    public List<string> Inputs { get; set; } = new();
    public List<string> Outputs { get; set; } = new();
    public Dictionary<string, double> Dimensions { get; set; } = new();
    public Dictionary<string, string> Parameters { get; set; } = new();
    public List<CutOperation> Cuts { get; set; } = new();
    public List<string> ConsumedPieces { get; set; } = new();
    public List<string> GeneratedComponents { get; set; } = new();
    public List<string> GeneratedWaste { get; set; } = new();
    public double WasteArea { get; set; }
}

public sealed class CutOperation
{
    public int Order { get; set; }
    public string Line { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public double Kerf { get; set; }
    public Polygon2D RetainedPolygon { get; set; } = Polygon2D.EmptyDefault();
    public List<Polygon2D> WastePolygons { get; set; } = new();
}

/// <summary>
/// A piece of wood as the forward simulator tracks it, with the design regions it carries.
/// </summary>
public sealed class MaterialPiece
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Label { get; set; } = string.Empty;
    public string SpeciesId { get; set; } = string.Empty;
    public PieceKind Kind { get; set; } = PieceKind.RawStock;
    public double Width { get; set; }
    public double Length { get; set; }
    public double Thickness { get; set; }
    public GrainExposure GrainExposure { get; set; } = GrainExposure.FaceGrain;
    public string LongGrainDirection { get; set; } = "along-length";
    public string? ParentAssemblyId { get; set; }
    public string SourceOperationId { get; set; } = string.Empty;
    public string SourcePieceId { get; set; } = string.Empty;
    public List<DesignRegion> Regions { get; set; } = new();
    public List<string> TransformationHistory { get; set; } = new();
}

public sealed class VerificationResult
{
    public VerificationStatus Status { get; set; } = VerificationStatus.NotYetVerified;
    public VerificationStatus GeometryMatchStatus { get; set; } = VerificationStatus.NotYetVerified;
    public double GeometricMismatch { get; set; }
    public int SpeciesMismatchCount { get; set; }
    public VerificationAspectStatus ConstructionValidityStatus { get; set; }
    public VerificationAspectStatus GrainValidityStatus { get; set; }
    public VerificationAspectStatus MaterialTraceabilityStatus { get; set; }
    public VerificationAspectStatus KerfValidityStatus { get; set; }
    public VerificationAspectStatus PhysicalPlausibilityStatus { get; set; }
    public List<string> Messages { get; set; } = new();
}

public sealed class ValidationIssue
{
    public string Severity { get; set; } = "Error";
    public string? RegionId { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed record RegionTopology(RegionTopologyKind Kind, double IntersectionArea);

/// <summary>
/// A base block and how it repeats: counts, gap, stagger and arrangement rule. Master regions are
/// stored relative to the block's top-left corner.
/// </summary>
public sealed class RepeatBlockDesign
{
    public string SourceType { get; set; } = string.Empty;
    /// <summary>
    /// CreateMasterRegions fills this list with copies shifted so their shared bounds start at
    /// (0,0). The copies keep the original region ids, and flattened copies record those ids as
    /// MasterBlockRegionId.
    /// </summary>
    public List<DesignRegion> MasterRegions { get; set; } = new();
    /// <summary>
    /// Must be positive before a layout is generated. DetectSimpleRepeat fills both sizes from the
    /// smallest region bounds, not from the master's shifted bounds.
    /// </summary>
    public double MasterBlockWidth { get; set; }
    public double MasterBlockHeight { get; set; }
    /// <summary>
    /// Defaults to one block on each axis. Generation rejects counts below 1.
    /// </summary>
    public int RepeatCountX { get; set; } = 1;
    public int RepeatCountY { get; set; } = 1;
    /// <summary>
    /// Added only between neighbouring blocks, never at the outer edges. With 3 blocks there are 2
    /// gaps.
    /// </summary>
    public double GapBetweenBlocks { get; set; }
    public RepeatRule Rule { get; set; } = RepeatRule.None;
    public RepeatStaggerLayout StaggerLayout { get; set; } = RepeatStaggerLayout.Aligned;
    public RepeatStaggerAmountMode StaggerAmountMode { get; set; } = RepeatStaggerAmountMode.HalfBlock;
    /// <summary>
    /// Read only when StaggerAmountMode is Custom. With HalfBlock, this value is ignored.
    /// </summary>
    public double CustomStaggerOffset { get; set; }
    public RepeatStaggerEdgeHandling StaggerEdgeHandling { get; set; } = RepeatStaggerEdgeHandling.KeepFullStaggeredLayout;
    /// <summary>
    /// Keyed by source row and column, before any row or column reversal moves the cell to a
    /// different position.
    /// </summary>
    public List<RepeatBlockInstanceOverride> Overrides { get; set; } = new();

    /// <summary>
    /// Half the block along the staggered axis, or the custom offset.
    /// </summary>
    public double EffectiveStaggerOffset => StaggerAmountMode == RepeatStaggerAmountMode.Custom
        ? CustomStaggerOffset
        : (StaggerLayout == RepeatStaggerLayout.StaggerColumns ? MasterBlockHeight : MasterBlockWidth) / 2;

    /// <summary>
    /// Blocks and gaps across, plus the shift of the odd rows when rows are staggered and there is
    /// an odd row.
    /// </summary>
    public double OverallWidth => (RepeatCountX * MasterBlockWidth) + (Math.Max(0, RepeatCountX - 1) * GapBetweenBlocks)
        + (StaggerLayout == RepeatStaggerLayout.StaggerRows && RepeatCountY > 1 ? EffectiveStaggerOffset : 0);

    /// <summary>
    /// Uses the same formula as OverallWidth, but along the vertical axis. Example: 3 rows of
    /// height 4 with gap 0.5, staggered by columns with 2 columns at half-block, give 12 + 1 + 2 =
    /// 15. With a single column there is no odd column, so no stagger is added.
    /// </summary>
    public double OverallHeight => (RepeatCountY * MasterBlockHeight) + (Math.Max(0, RepeatCountY - 1) * GapBetweenBlocks)
        + (StaggerLayout == RepeatStaggerLayout.StaggerColumns && RepeatCountX > 1 ? EffectiveStaggerOffset : 0);
}

/// <summary>
/// A record, so two transforms with equal rotation and flags compare equal. RotationDegrees is not
/// normalized here.
/// </summary>
public sealed record RepeatBlockTransform(int RotationDegrees, bool FlipHorizontal, bool FlipVertical)
{
    /// <summary>
    /// Parts are listed in a fixed order: horizontal flip, vertical flip, then rotation. This is
    /// the same order in which points are flipped and then rotated. Example: (180, true, false)
    /// gives "FlipHorizontal+Rotate180", and (360, false, false) gives "None" because 360 % 360 is
    /// 0.
    /// </summary>
    public string Label
    {
        get
        {
            var parts = new List<string>();
            if (FlipHorizontal) parts.Add("FlipHorizontal");
            if (FlipVertical) parts.Add("FlipVertical");
            if (RotationDegrees % 360 != 0) parts.Add($"Rotate{RotationDegrees}");
            return parts.Count == 0 ? "None" : string.Join("+", parts);
        }
    }
}
