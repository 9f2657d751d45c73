/*
 * Holds the editor state for one EndGrainProject and turns window commands into edits on it:
 * drawing and selecting regions, species and stock tables, board sizing, repeat-block capture,
 * preview and commit, solving, simulation, and file save, open and export. An undoable edit calls
 * PushUndo first, which stores the whole project as JSON, then changes Project. It then calls
 * MarkTargetChanged, which drops candidate solutions, or SyncCollections, which rebuilds the bound
 * collections from Project and restores the selection by id. Repeat settings pass through
 * EnsureRepeatBlock and OnRepeatChanged, which may regenerate the preview and re-raise every
 * dependent property. Three events ask the view to redraw, reset, or fit the preview.
 */
using EndGrainDesigner.Domain;
using EndGrainDesigner.Geometry;
using EndGrainDesigner.Persistence;
using EndGrainDesigner.Simulation;
using EndGrainDesigner.Solver;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Input;

namespace EndGrainDesigner.App;

/// <summary>
/// Change notices are raised by hand through OnPropertyChanged. Computed properties such as
/// RepeatApplyStatus or SelectedX have no backing field, so any method that changes their inputs
/// has to name them itself, as OnRepeatChanged, OnSelectionChanged and SyncCollections do.
/// </summary>
public sealed class MainWindowViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// FormatWindowTitle appends this text after the project name, the modified marker and a dash.
    /// </summary>
    public const string ProductWindowSuffix = "End Grain Designer — Cedar Hollow Woodworks";
    private readonly ProjectFileService _files = new();
    private readonly BoardEditor _boardEditor = new();
    private readonly RegionEditor _regionEditor = new();
    private readonly SpeciesAssignmentService _speciesAssignment = new();
    private readonly RepeatBlockService _repeatBlocks = new();
    /// <summary>
    /// The constructor ends with LoadSample, which sets Status again, so this text is replaced
    /// before the window can show it.
    /// </summary>
    private string _status = "Ready. Select a tool, draw on the board, or open an .egboard file.";
    private string _instructions = string.Empty;
    /// <summary>
    /// Null means the document has no file yet. SaveAsync then asks for a path, and
    /// FormatWindowTitle falls back to this path's file name only when the project name is blank.
    /// </summary>
    private string? _currentPath;
    /// <summary>
    /// When true, OnRepeatChanged regenerates the preview after each repeat-setting change.
    /// Cancelling the preview turns it off. Capturing, detecting or explicitly previewing a block
    /// turns it back on.
    /// </summary>
    private bool _repeatPreviewAutoRefreshEnabled = true;
    private WoodSpecies? _selectedSpecies;
    private StockInventoryItem? _selectedStockItem;
    private DesignRegion? _selectedRegion;
    private CandidateSolution? _selectedSolution;
    private bool _isModified;
    /// <summary>
    /// This is the 1-based filter index from the last export dialog (1 PDF, 2 PNG, 3 SVG). Export
    /// uses it to choose an extension when the chosen path has none.
    /// </summary>
    private int _lastExportFilterIndex = 1;
    private EditorTool _currentTool;
    /// <summary>
    /// Holds copies made with zero offset, so later edits to the selected regions do not change
    /// what Paste inserts.
    /// </summary>
    private List<DesignRegion> _clipboard = new();
    /// <summary>
    /// Each entry is a full JSON snapshot of Project. Undo and Redo deserialize a snapshot into a
    /// new project object, so any reference kept to the old Project, its regions or its board no
    /// longer points at the live document.
    /// </summary>
    private readonly Stack<string> _undo = new();
    private readonly Stack<string> _redo = new();
    /// <summary>
    /// This is AllVisibleArrangementOptions filtered by whether the base block is square. It starts
    /// empty so that the first RefreshVisibleArrangementOptions reports a change and fills it.
    /// </summary>
    private IReadOnlyList<RepeatArrangementOption> _visibleArrangementOptions = Array.Empty<RepeatArrangementOption>();
    private RepeatApplySizingChoice _repeatApplySizingChoice;
    /// <summary>
    /// ApplyRepeatBlock sets this just before MarkTargetChanged(true). That path reaches
    /// OnRepeatChanged through SyncCollections, which clears the flag instead of rebuilding the
    /// preview that was just cleared.
    /// </summary>
    private bool _suppressNextRepeatPreviewRefresh;
    /// <summary>
    /// While set, OnRepeatChanged leaves the failure text in Status rather than overwriting it with
    /// the setting's own message.
    /// </summary>
    private bool _lastRepeatPreviewFailed;
    /// <summary>
    /// New, sample load, Open, Undo and Redo all replace this object as a whole. Since most
    /// properties read through Project, SyncCollections has to run afterwards to rebind collections
    /// and raise notices.
    /// </summary>
    public EndGrainProject Project { get; private set; } = new();
    /// <summary>
    /// These collections mirror lists inside Project and are rebuilt by SyncCollections. Adding to
    /// them does not change the project; changes must go to Project first and then be synced.
    /// </summary>
    public ObservableCollection<DesignRegion> Regions { get; } = new();
    public ObservableCollection<WoodSpecies> Species { get; } = new();
    public ObservableCollection<StockInventoryItem> StockInventory { get; } = new();
    public ObservableCollection<CandidateSolution> Solutions { get; } = new();
    public ObservableCollection<OperationRecord> Operations { get; } = new();
    public ObservableCollection<ValidationIssue> ValidationIssues { get; } = new();
    /// <summary>
    /// Multi-selection. _selectedRegion is the primary region whose properties the Selected*
    /// bindings show, normally the last one added.
    /// </summary>
    public ObservableCollection<DesignRegion> SelectedRegions { get; } = new();
    /// <summary>
    /// Generated regions shown as a preview only. They enter Project.TargetDesign only when
    /// ApplyRepeatBlock commits a fresh generation.
    /// </summary>
    public ObservableCollection<DesignRegion> RepeatPreviewRegions { get; } = new();
    /// <summary>
    /// Plain auto-properties with no change notice: the view can read them, but it is not told when
    /// they change.
    /// </summary>
    public bool SnapEnabled { get; set; } = true;
    public double SnapTolerancePixels { get; set; } = 12;
    public double GridSpacing { get; set; } = 0.25;
    /// <summary>
    /// Label and value pairs for combo boxes. The Selected*Option properties map between an entry
    /// and the enum stored on the repeat block.
    /// </summary>
    public IReadOnlyList<RepeatStaggerLayoutOption> StaggerLayoutOptions { get; } =
    [
        new("Aligned", RepeatStaggerLayout.Aligned),
        new("Stagger rows", RepeatStaggerLayout.StaggerRows),
        new("Stagger columns", RepeatStaggerLayout.StaggerColumns)
    ];
    public IReadOnlyList<RepeatStaggerAmountOption> StaggerAmountOptions { get; } =
    [
        new("Half block", RepeatStaggerAmountMode.HalfBlock),
        new("Custom", RepeatStaggerAmountMode.Custom)
    ];
    /// <summary>
    /// The second entry is marked disabled. Choosing it still reaches the StaggerEdgeHandling
    /// setter, which refuses it and keeps the full staggered layout.
    /// </summary>
    public IReadOnlyList<RepeatStaggerEdgeHandlingOption> StaggerEdgeHandlingOptions { get; } =
    [
        new("Keep full staggered layout", RepeatStaggerEdgeHandling.KeepFullStaggeredLayout, true),
        new("Crop to clean rectangle (Coming later)", RepeatStaggerEdgeHandling.CropToCleanRectangle, false)
    ];
    /// <summary>
    /// This shorter list has empty descriptions and thumbnails. The selected arrangement, its
    /// description and its labels come from VisibleArrangementOptions, which is derived from
    /// AllVisibleArrangementOptions, not from this list.
    /// </summary>
    public IReadOnlyList<RepeatArrangementOption> ArrangementOptions { get; } = new[]
    {
        new RepeatArrangementOption("None", RepeatRule.None, string.Empty, string.Empty, false),
        new RepeatArrangementOption("Flip every other row", RepeatRule.FlipEveryOtherRowVertical, string.Empty, string.Empty, false),
        new RepeatArrangementOption("Flip every other column", RepeatRule.FlipEveryOtherColumnHorizontal, string.Empty, string.Empty, false),
        new RepeatArrangementOption("Mirror every other row", RepeatRule.MirrorEveryOtherRowHorizontal, string.Empty, string.Empty, false),
        new RepeatArrangementOption("Mirror every other column", RepeatRule.MirrorEveryOtherColumnVertical, string.Empty, string.Empty, false),
        new RepeatArrangementOption("Rotate every other block 180°", RepeatRule.RotateEveryOtherBlock180, string.Empty, string.Empty, false),
        new RepeatArrangementOption("Checkerboard orientation", RepeatRule.CheckerboardAlternate180, string.Empty, string.Empty, false)
    };
    /// <summary>
    /// The entry chosen here decides in ApplyRepeatBlock whether the board takes the repeated
    /// output's size, or the output is scaled into the board.
    /// </summary>
    public IReadOnlyList<RepeatCommitSizingOption> CommitSizingOptions { get; } =
    [
        new("Do not apply", RepeatApplySizingChoice.DoNotApply),
        new("Resize board to repeated output", RepeatApplySizingChoice.ResizeBoardToRepeatedOutput),
        new("Fit repeated output inside current board", RepeatApplySizingChoice.FitRepeatedOutputInsideCurrentBoard)
    ];

    /// <summary>
    /// The commands are created before anything else. Later calls reach RaiseCanExecuteChanged
    /// through "is RelayCommand" checks, which would silently skip a command that is still null.
    /// </summary>
    public MainWindowViewModel()
    {
        NewProjectCommand = new RelayCommand(_ => NewProject());
        LoadSampleCommand = new RelayCommand(_ => LoadSample());
        // The command parameter is parsed as an EditorTool name. A null or unrecognised parameter,
        // for example "xyz", selects the Select tool.
        SetToolCommand = new RelayCommand(p => SetTool(Enum.TryParse<EditorTool>(p?.ToString(), out var t) ? t : EditorTool.Select));
        AddSpeciesCommand = new RelayCommand(_ => AddSpecies());
        // These can-execute predicates are re-checked only where the code raises
        // RaiseCanExecuteChanged, for example in the SelectedSpecies and SelectedStockItem setters
        // and in SelectedRegions_OnCollectionChanged.
        RemoveSpeciesCommand = new RelayCommand(_ => RemoveSpecies(), _ => SelectedSpecies != null);
        AddStockItemCommand = new RelayCommand(_ => AddStockItem());
        DuplicateStockItemCommand = new RelayCommand(_ => DuplicateStockItem(), _ => SelectedStockItem != null);
        RemoveStockItemCommand = new RelayCommand(_ => RemoveStockItem(), _ => SelectedStockItem != null);
        AssignSpeciesCommand = new RelayCommand(_ => AssignSelectedSpecies(), _ => SelectedSpecies != null && SelectedRegions.Count > 0);
        ScaleRegionsToBoardCommand = new RelayCommand(_ => ScaleRegionsToBoard());
        CropOutsideBoardCommand = new RelayCommand(_ => CropOutsideBoard());
        ClipToBoardCommand = new RelayCommand(_ => ClipToBoard());
        FillRemainingBoardAreaCommand = new RelayCommand(_ => FillRemainingBoardArea());
        // ToList takes a snapshot, so the captured source list does not change if TargetDesign is
        // edited while the block is being built. CreateRepeatBlockCommand below does the same
        // capture.
        UseCurrentDesignAsBaseBlockCommand = new RelayCommand(_ => CreateRepeatBlock(Project.TargetDesign.ToList(), "Current design"));
        UseSelectedRegionsAsBaseBlockCommand = new RelayCommand(_ => CreateRepeatBlock(SelectedRegions.ToList(), "Selected regions"), _ => SelectedRegions.Count > 0);
        CreateRepeatBlockCommand = new RelayCommand(_ => CreateRepeatBlock(Project.TargetDesign.ToList(), "Current design"));
        // Previewing turns automatic refresh back on. After that, each later repeat-setting change
        // regenerates the preview again.
        PreviewRepeatBlockCommand = new RelayCommand(_ => EnableAndRefreshRepeatPreview("Repeat preview refreshed."), _ => HasRepeatMaster);
        ApplyRepeatBlockCommand = new RelayCommand(_ => ApplyRepeatBlock(), _ => CanApplyRepeatBlock);
        CancelRepeatPreviewCommand = new RelayCommand(_ => DisableAndClearRepeatPreview("Repeat preview cancelled."), _ => RepeatPreviewRegions.Count > 0);
        DetectRepeatBlockCommand = new RelayCommand(_ => DetectRepeatBlock());
        UndoCommand = new RelayCommand(_ => Undo(), _ => _undo.Count > 0);
        RedoCommand = new RelayCommand(_ => Redo(), _ => _redo.Count > 0);
        RunSolverCommand = new RelayCommand(_ => RunSolver());
        RunSimulationCommand = new RelayCommand(_ => RunSimulation(), _ => SelectedSolution != null);
        // SaveAsync(false) reuses the current path when there is one, while Save As always opens
        // the dialog.
        SaveCommand = new RelayCommand(async _ => await SaveAsync(false));
        SaveAsCommand = new RelayCommand(async _ => await SaveAsync(true));
        OpenCommand = new RelayCommand(async _ => await OpenAsync());
        // Export is enabled while CurrentExportSolution finds any solution. That includes the
        // project's own list when the bound Solutions collection is empty.
        ExportCommand = new RelayCommand(_ => Export(), _ => CurrentExportSolution() != null);
        RunSelfTestCommand = new RelayCommand(async _ => await RunSelfTestAsync());
        // This hook keeps the assign and base-block commands current on every add or remove,
        // including the Clear-then-Add sequences that run before OnSelectionChanged.
        SelectedRegions.CollectionChanged += SelectedRegions_OnCollectionChanged;
        // This must run before LoadSample. SelectedArrangementOption indexes
        // VisibleArrangementOptions[0], which would throw while the list is still empty.
        RefreshVisibleArrangementOptions();
        LoadSample();
    }
    public BoardSettings Board => Project.Board;
    /// <summary>
    /// Both setters go through ResizeBoard and change one dimension while keeping the other. Each
    /// assignment pushes its own undo snapshot, so a binding that writes on every keystroke records
    /// one step per keystroke.
    /// </summary>
    public double BoardWidth { get => Project.Board.FinishedWidth; set => ResizeBoard(value, Project.Board.FinishedLength); }
    public double BoardLength { get => Project.Board.FinishedLength; set => ResizeBoard(Project.Board.FinishedWidth, value); }
    /// <summary>
    /// Choosing a tool also reports it in Status, for example "Tool: Select".
    /// </summary>
    public EditorTool CurrentTool { get => _currentTool; set { _currentTool = value; OnPropertyChanged(); Status = $"Tool: {value}"; } }
    public Rect2D BoardBounds => _boardEditor.GetBoardBounds(Project.Board);
    public string ValidationSummary => ValidationIssues.Count == 0 ? "Target design checks passed." : $"{ValidationIssues.Count} validation issue(s).";
    public RepeatBlockDesign? RepeatBlock => Project.RepeatBlock;
    public bool HasRepeatBlock => Project.RepeatBlock != null;
    /// <summary>
    /// With no repeat block the null-conditional yields null, and null &gt; 0 is false.
    /// </summary>
    public bool HasRepeatMaster => Project.RepeatBlock?.MasterRegions.Count > 0;
    /// <summary>
    /// Counts are clamped to at least 1, so entering 0 stores 1. The repeat-block setters create
    /// the block if it is missing. They push no undo snapshot and do not set IsModified.
    /// </summary>
    public int RepeatCountX { get => Project.RepeatBlock?.RepeatCountX ?? 1; set { EnsureRepeatBlock(); Project.RepeatBlock!.RepeatCountX = Math.Max(1, value); OnRepeatChanged("Repeat block column count updated."); } }
    public int RepeatCountY { get => Project.RepeatBlock?.RepeatCountY ?? 1; set { EnsureRepeatBlock(); Project.RepeatBlock!.RepeatCountY = Math.Max(1, value); OnRepeatChanged("Repeat block row count updated."); } }
    /// <summary>
    /// Negative gaps are clamped, so entering -0.5 stores 0.
    /// </summary>
    public double RepeatGap { get => Project.RepeatBlock?.GapBetweenBlocks ?? 0; set { EnsureRepeatBlock(); Project.RepeatBlock!.GapBetweenBlocks = Math.Max(0, value); OnRepeatChanged("Repeat block gap updated."); } }
    public RepeatStaggerLayout StaggerLayout
    {
        get => Project.RepeatBlock?.StaggerLayout ?? RepeatStaggerLayout.Aligned;
        set
        {
            EnsureRepeatBlock();
            Project.RepeatBlock!.StaggerLayout = value;
            // Switching back to Aligned resets edge handling, because edge handling only matters
            // for a staggered layout.
            if (value == RepeatStaggerLayout.Aligned)
                Project.RepeatBlock.StaggerEdgeHandling = RepeatStaggerEdgeHandling.KeepFullStaggeredLayout;
            OnRepeatChanged("Repeat layout updated.");
        }
    }
    public RepeatStaggerAmountMode StaggerAmountMode { get => Project.RepeatBlock?.StaggerAmountMode ?? RepeatStaggerAmountMode.HalfBlock; set { EnsureRepeatBlock(); Project.RepeatBlock!.StaggerAmountMode = value; OnRepeatChanged("Stagger amount updated."); } }
    /// <summary>
    /// The custom offset is clamped to zero or more. The stagger status text says odd rows or
    /// columns use this offset only when the amount mode is Custom.
    /// </summary>
    public double CustomStaggerOffset { get => Project.RepeatBlock?.CustomStaggerOffset ?? 0; set { EnsureRepeatBlock(); Project.RepeatBlock!.CustomStaggerOffset = Math.Max(0, value); OnRepeatChanged("Custom stagger offset updated."); } }
    public RepeatStaggerEdgeHandling StaggerEdgeHandling
    {
        get => Project.RepeatBlock?.StaggerEdgeHandling ?? RepeatStaggerEdgeHandling.KeepFullStaggeredLayout;
        set
        {
            EnsureRepeatBlock();
            // Cropping is not accepted: the stored value stays at keeping the full layout.
            // OnRepeatChanged then re-raises SelectedStaggerEdgeHandlingOption, so the combo box
            // moves back to the enabled entry.
            if (value == RepeatStaggerEdgeHandling.CropToCleanRectangle)
            {
                Project.RepeatBlock!.StaggerEdgeHandling = RepeatStaggerEdgeHandling.KeepFullStaggeredLayout;
                OnRepeatChanged("Crop to clean rectangle is coming later; keep full staggered layout is available now.");
                return;
            }

            Project.RepeatBlock!.StaggerEdgeHandling = value;
            OnRepeatChanged("Edge handling updated.");
        }
    }
    public RepeatStaggerLayoutOption SelectedStaggerLayoutOption
    {
        // Each lookup falls back to the first entry, so a stored value that no option matches
        // still shows something in the combo box.
        get => StaggerLayoutOptions.FirstOrDefault(o => o.Layout == StaggerLayout) ?? StaggerLayoutOptions[0];
        set { if (value != null && StaggerLayout != value.Layout) StaggerLayout = value.Layout; }
    }
    public RepeatStaggerAmountOption SelectedStaggerAmountOption
    {
        get => StaggerAmountOptions.FirstOrDefault(o => o.Mode == StaggerAmountMode) ?? StaggerAmountOptions[0];
        set { if (value != null && StaggerAmountMode != value.Mode) StaggerAmountMode = value.Mode; }
    }
    public RepeatStaggerEdgeHandlingOption SelectedStaggerEdgeHandlingOption
    {
        get => StaggerEdgeHandlingOptions.FirstOrDefault(o => o.EdgeHandling == StaggerEdgeHandling) ?? StaggerEdgeHandlingOptions[0];
        // A disabled option is sent into the StaggerEdgeHandling setter as CropToCleanRectangle,
        // which refuses it and reports why. An enabled option is assigned only when it differs,
        // which avoids a redundant preview rebuild.
        set { if (value == null) return; if (!value.IsEnabled) StaggerEdgeHandling = RepeatStaggerEdgeHandling.CropToCleanRectangle; else if (StaggerEdgeHandling != value.EdgeHandling) StaggerEdgeHandling = value.EdgeHandling; }
    }
    public bool IsStaggerLayoutSelected => StaggerLayout != RepeatStaggerLayout.Aligned;
    public bool IsCustomStaggerSelected => IsStaggerLayoutSelected && StaggerAmountMode == RepeatStaggerAmountMode.Custom;
    /// <summary>
    /// For example, StaggerRows with HalfBlock describes a shift of half the block width on odd
    /// rows. Any layout other than the two stagger layouts reports that no offset is applied.
    /// </summary>
    public string StaggerLayoutStatus => StaggerLayout switch
    {
        RepeatStaggerLayout.StaggerRows => StaggerAmountMode == RepeatStaggerAmountMode.HalfBlock ? "Odd rows shift horizontally by half the base-block width." : "Odd rows shift horizontally by the custom offset.",
        RepeatStaggerLayout.StaggerColumns => StaggerAmountMode == RepeatStaggerAmountMode.HalfBlock ? "Odd columns shift vertically by half the base-block height." : "Odd columns shift vertically by the custom offset.",
        _ => "Layout is aligned; no stagger offset is applied."
    };
    /// <summary>
    /// The status message uses the arrangement's label from the full catalog, so it matches the
    /// wording in the combo box.
    /// </summary>
    public RepeatRule RepeatRule { get => Project.RepeatBlock?.Rule ?? RepeatRule.None; set { EnsureRepeatBlock(); Project.RepeatBlock!.Rule = value; OnRepeatChanged($"Arrangement set to {ArrangementLabel(value)}."); } }
    public Array RepeatRules => Enum.GetValues(typeof(RepeatRule));
    public IReadOnlyList<RepeatArrangementOption> VisibleArrangementOptions => _visibleArrangementOptions;
    public RepeatArrangementOption SelectedArrangementOption
    {
        // The fallback to entry 0 cannot fail here, because RefreshVisibleArrangementOptions never
        // leaves the visible list empty.
        get => VisibleArrangementOptions.FirstOrDefault(o => o.Rule == RepeatRule) ?? VisibleArrangementOptions[0];
        set
        {
            if (value == null)
                return;

            // The repeat context is recorded before the rule changes, so a crash during the
            // preview rebuild is logged with this selection. The exception is rethrown after
            // logging, so the caller still sees it.
            try
            {
                CrashDiagnostics.SetRepeatContext("Selected arrangement setter: " + value.Label, Project, RepeatPreviewRegions.Count);
                // Comparing first avoids a preview regeneration when the combo box writes back the
                // value it already shows.
                if (RepeatRule != value.Rule)
                    RepeatRule = value.Rule;
            }
            catch (Exception ex)
            {
                CrashDiagnostics.Log(ex, "SelectedArrangementOption setter");
                throw;
            }
        }
    }
    public string ArrangementDescription => SelectedArrangementOption?.Description ?? "Choose an arrangement.";
    public string ArrangementThumbnail => SelectedArrangementOption?.Thumbnail ?? string.Empty;
    /// <summary>
    /// The message appears only once a base block exists whose width and height differ by more than
    /// the board's geometry tolerance.
    /// </summary>
    public string ArrangementAvailabilityMessage => HasRepeatMaster && !IsSquareBaseBlock ? "90-degree arrangements require a square base block." : string.Empty;
    /// <summary>
    /// CanApplyRepeatBlock depends on this choice, so the setter also re-checks the Apply command.
    /// Without that, the button would stay disabled after a sizing option is picked.
    /// </summary>
    public RepeatApplySizingChoice RepeatApplySizingChoice { get => _repeatApplySizingChoice; set { _repeatApplySizingChoice = value; OnPropertyChanged(); OnPropertyChanged(nameof(SelectedCommitSizingOption)); OnPropertyChanged(nameof(RepeatApplyStatus)); OnPropertyChanged(nameof(CanApplyRepeatBlock)); if (ApplyRepeatBlockCommand is RelayCommand r) r.RaiseCanExecuteChanged(); } }
    public Array RepeatApplySizingChoices => Enum.GetValues(typeof(RepeatApplySizingChoice));
    public RepeatCommitSizingOption SelectedCommitSizingOption { get => CommitSizingOptions.FirstOrDefault(o => o.Choice == RepeatApplySizingChoice) ?? CommitSizingOptions[0]; set { if (value != null) RepeatApplySizingChoice = value.Choice; } }
    /// <summary>
    /// Species are counted case-insensitively. For example, ids "Maple", "maple" and "walnut" count
    /// as 2 species.
    /// </summary>
    public string RepeatMasterStatus => Project.RepeatBlock != null && Project.RepeatBlock.MasterRegions.Count > 0 ? $"Base block: {Project.RepeatBlock.MasterBlockWidth:0.###} x {Project.RepeatBlock.MasterBlockHeight:0.###}; Regions: {Project.RepeatBlock.MasterRegions.Count}; Species: {Project.RepeatBlock.MasterRegions.Select(r => r.SpeciesId).Distinct(StringComparer.OrdinalIgnoreCase).Count()}; Source: {Project.RepeatBlock.SourceType}." : "Base block: none.";
    /// <summary>
    /// The generated count is master regions times columns times rows, the same product
    /// ValidatePreview expects. For example, 3 regions repeated 4 by 2 gives 24.
    /// </summary>
    public string RepeatOutputDimensions => Project.RepeatBlock is { } d ? $"Output: {d.OverallWidth:0.###} x {d.OverallHeight:0.###}; Generated regions: {d.MasterRegions.Count * d.RepeatCountX * d.RepeatCountY}." : "Output: none.";
    public string RepeatPreviewStatus => RepeatPreviewRegions.Count > 0 ? $"Preview ready: {RepeatPreviewRegions.Count} generated regions." : "Preview: none.";
    public string RepeatApplyStatus => CanApplyRepeatBlock ? "Commit: ready." : (!HasRepeatMaster ? "Create a base block first." : "Choose a commit-sizing option.");
    /// <summary>
    /// Apply needs a base block, a current preview and a sizing choice other than DoNotApply.
    /// ClearRepeatPreview empties the preview, so Apply is disabled again after a commit.
    /// </summary>
    public bool CanApplyRepeatBlock => HasRepeatMaster && RepeatPreviewRegions.Count > 0 && RepeatApplySizingChoice != RepeatApplySizingChoice.DoNotApply;

    public ManufacturingPlannerMode ManufacturingPlannerMode
    {
        get => Project.ManufacturingPlanner.Mode;
        // The planner mode is written straight to the project without an undo snapshot.
        set { Project.ManufacturingPlanner.Mode = value; OnPropertyChanged(); }
    }

    public Array ManufacturingPlannerModes => Enum.GetValues(typeof(ManufacturingPlannerMode));

    /// <summary>
    /// The block counts as square within the board's geometry tolerance. For example, with
    /// tolerance 0.001, 2.0 by 2.0005 is square and 2.0 by 2.01 is not.
    /// </summary>
    private bool IsSquareBaseBlock => Project.RepeatBlock != null && Math.Abs(Project.RepeatBlock.MasterBlockWidth - Project.RepeatBlock.MasterBlockHeight) <= Project.Board.GeometryTolerance;


    public string BuildIdentityText => $"Build: {BuildIdentity.BuildId}; Commit: {BuildIdentity.CommitHash}; Built: {BuildIdentity.BuildTimestamp}";
    public string ExecutablePathText => "Executable: " + BuildIdentity.ExecutablePath;
    public WoodSpecies? SelectedSpecies
    {
        get => _selectedSpecies;
        // Both the assign and remove commands depend on SelectedSpecies, so both are re-checked
        // whenever it changes.
        set { _selectedSpecies = value; OnPropertyChanged(); if (AssignSpeciesCommand is RelayCommand r) r.RaiseCanExecuteChanged(); if (RemoveSpeciesCommand is RelayCommand rr) rr.RaiseCanExecuteChanged(); }
    }
    public StockInventoryItem? SelectedStockItem
    {
        get => _selectedStockItem;
        set { _selectedStockItem = value; OnPropertyChanged(); if (DuplicateStockItemCommand is RelayCommand d) d.RaiseCanExecuteChanged(); if (RemoveStockItemCommand is RelayCommand x) x.RaiseCanExecuteChanged(); }
    }
    public DesignRegion? SelectedRegion
    {
        get => _selectedRegion;
        // Setting SelectedRegion replaces the whole multi-selection with this one region, or with
        // nothing when the value is null.
        set { _selectedRegion = value; SelectedRegions.Clear(); if (value != null) SelectedRegions.Add(value); OnPropertyChanged(); OnSelectionChanged(); }
    }
    public CandidateSolution? SelectedSolution
    {
        get => _selectedSolution;
        // Changing the solution rebuilds the operation list and the instructions text from that
        // solution's plan.
        set { _selectedSolution = value; OnPropertyChanged(); RefreshOperations(); RefreshPlanCommandStates(); }
    }
    public string Status { get => _status; set { _status = value; OnPropertyChanged(); } }
    public string Instructions { get => _instructions; set { _instructions = value; OnPropertyChanged(); } }
    /// <summary>
    /// The title is refreshed only on a real change, which adds or removes the asterisk that
    /// FormatWindowTitle appends.
    /// </summary>
    public bool IsModified { get => _isModified; private set { if (_isModified == value) return; _isModified = value; OnPropertyChanged(); RefreshWindowTitle(); } }
    /// <summary>Optional export destination provider for shell-specific save dialogs; returns null when the save dialog is cancelled.</summary>
    public Func<string, string?>? ExportPathProvider { get; set; }
    /// <summary>
    /// The file name comes from the project's display name, made file-safe by ExportService, with a
    /// .pdf extension. It is only the starting name offered in the dialog.
    /// </summary>
    public string SuggestedExportFileName => ExportService.SafeExportFileName(ExportService.ProjectDisplayName(Project, _currentPath), ".pdf");


    /// <summary>
    /// ProjectVisualChanged asks the view to redraw, DocumentResetRequested is raised by
    /// ResetDocumentState, and FitPreviewRequested is raised after a successful preview build.
    /// </summary>
    public event System.EventHandler? ProjectVisualChanged;
    public event System.EventHandler? DocumentResetRequested;
    public event System.EventHandler? FitPreviewRequested;
    public string WindowTitle => FormatWindowTitle(Project.ProjectName, _currentPath, IsModified);
    /// <summary>
    /// The name is trimmed before comparing, so entering "  Board  " over "Board" changes nothing
    /// and pushes no undo snapshot.
    /// </summary>
    public string ProjectName { get => Project.ProjectName; set { var v = value.Trim(); if (Project.ProjectName == v) return; PushUndo("Edit project name"); Project.ProjectName = v; OnPropertyChanged(); RefreshWindowTitle(); } }
    /// <summary>
    /// The title base is the trimmed project name, then the file name without extension, then
    /// "Untitled". For example, ("", "boards/cutting.egboard", true) gives "cutting* — " followed
    /// by the suffix.
    /// </summary>
    public static string FormatWindowTitle(string? projectName, string? projectPath, bool isModified)
    {
        var baseName = !string.IsNullOrWhiteSpace(projectName) ? projectName!.Trim()
            : !string.IsNullOrWhiteSpace(projectPath) ? Path.GetFileNameWithoutExtension(projectPath)
            : "Untitled";
        // This second check covers a path whose file name is empty without its extension. For
        // example, ".egboard" yields "", and the title falls back to "Untitled".
        if (string.IsNullOrWhiteSpace(baseName)) baseName = "Untitled";
        return baseName + (isModified ? "*" : string.Empty) + " — " + ProductWindowSuffix;
    }
    /// <summary>
    /// Label and notes edits push an undo snapshot only when the value changes. They go through
    /// NotifyRegionEdited, not MarkTargetChanged, so existing candidate solutions are kept.
    /// </summary>
    public string SelectedLabel { get => SelectedRegion?.Label ?? string.Empty; set { if (SelectedRegion != null && SelectedRegion.Label != value) { PushUndo("Edit region label"); SelectedRegion.Label = value; NotifyRegionEdited(); } } }
    public string SelectedNotes { get => SelectedRegion?.Notes ?? string.Empty; set { if (SelectedRegion != null && SelectedRegion.Notes != value) { PushUndo("Edit region notes"); SelectedRegion.Notes = value; NotifyRegionEdited(); } } }
    /// <summary>
    /// Each getter recomputes the polygon bounds. Each setter changes one of X, Y, width or height
    /// through SetSelectedBounds and keeps the other three.
    /// </summary>
    public double SelectedX { get => SelectedRegion?.Polygon.Bounds().X ?? 0; set => SetSelectedBounds(x: value); }
    public double SelectedY { get => SelectedRegion?.Polygon.Bounds().Y ?? 0; set => SetSelectedBounds(y: value); }
    public double SelectedWidth { get => SelectedRegion?.Polygon.Bounds().Width ?? 0; set => SetSelectedBounds(width: value); }
    public double SelectedHeight { get => SelectedRegion?.Polygon.Bounds().Height ?? 0; set => SetSelectedBounds(height: value); }
    /// <summary>
    /// Rotation pushes an undo snapshot on every assignment, even when the angle is unchanged. It
    /// goes through MarkTargetChanged, which discards candidate solutions.
    /// </summary>
    public double SelectedRotation { get => SelectedRegion?.ShapeRotationDegrees ?? 0; set { if (SelectedRegion != null) { PushUndo("Rotate property"); _regionEditor.SetRotation(SelectedRegion, value); MarkTargetChanged(); } } }
    /// <summary>
    /// Angles within 1e-6 of the current value count as unchanged. A grain edit keeps candidate
    /// solutions, because it uses NotifyRegionEdited.
    /// </summary>
    public double SelectedGrainAngle { get => SelectedRegion?.GrainAngleDegrees ?? 0; set { if (SelectedRegion != null && Math.Abs(SelectedRegion.GrainAngleDegrees - value) > 1e-6) { PushUndo("Edit grain angle"); SelectedRegion.GrainAngleDegrees = value; NotifyRegionEdited(); } } }
    public ICommand NewProjectCommand { get; }
    public ICommand LoadSampleCommand { get; }
    public ICommand SetToolCommand { get; }
    public ICommand AddSpeciesCommand { get; }
    public ICommand RemoveSpeciesCommand { get; }
    public ICommand AddStockItemCommand { get; }
    public ICommand DuplicateStockItemCommand { get; }
    public ICommand RemoveStockItemCommand { get; }
    public ICommand AssignSpeciesCommand { get; }
    public ICommand ScaleRegionsToBoardCommand { get; }
    public ICommand CropOutsideBoardCommand { get; }
    public ICommand ClipToBoardCommand { get; }
    public ICommand FillRemainingBoardAreaCommand { get; }
    public ICommand UseCurrentDesignAsBaseBlockCommand { get; }
    public ICommand UseSelectedRegionsAsBaseBlockCommand { get; }
    public ICommand CreateRepeatBlockCommand { get; }
    public ICommand PreviewRepeatBlockCommand { get; }
    public ICommand ApplyRepeatBlockCommand { get; }
    public ICommand CancelRepeatPreviewCommand { get; }
    public ICommand DetectRepeatBlockCommand { get; }
    public ICommand UndoCommand { get; }
    public ICommand RedoCommand { get; }
    public ICommand RunSolverCommand { get; }
    public ICommand RunSimulationCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand SaveAsCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand RunSelfTestCommand { get; }
    public event PropertyChangedEventHandler? PropertyChanged;
    public void SetTool(EditorTool tool) => CurrentTool = tool;
    /// <summary>
    /// The old dimensions are stored in ViewPreferences with the round-trip "R" format, so
    /// ScaleRegionsToBoard can later scale from them. Regions are not moved here and candidate
    /// solutions are kept.
    /// </summary>
    public void ResizeBoard(double width, double length)
    {
        PushUndo("Resize board");
        var oldWidth = Project.Board.FinishedWidth;
        var oldLength = Project.Board.FinishedLength;
        _boardEditor.ResizeBoard(Project.Board, width, length);
        Project.ViewPreferences["PreviousBoardWidth"] = oldWidth.ToString("R");
        Project.ViewPreferences["PreviousBoardLength"] = oldLength.ToString("R");
        ValidateTarget();
        OnPropertyChanged(nameof(BoardWidth));
        OnPropertyChanged(nameof(BoardLength));
        OnPropertyChanged(nameof(BoardBounds));
        ProjectVisualChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// MoveSelected, ResizeSelectedToBounds and RotateSelectedTo push no snapshot themselves. A
    /// single call here before a series of them makes the whole series one undo step.
    /// </summary>
    public void BeginUndoScope(string description) => PushUndo(description);
    public DesignRegion AddDrawnRectangle(Point2D start, Point2D end)
    {
        // The species is resolved before the snapshot, from the selected species if it is active,
        // otherwise from the first active or first listed species.
        var speciesId = ActiveSpeciesId();
        PushUndo("Create rectangle");
        var region = _regionEditor.CreateRectangle(start, end, speciesId, NextVisibleRegionLabel("Region"));
        // MarkTargetChanged(true) syncs first, so the new region is already in Regions. The
        // non-additive SelectRegion then makes it the only selection.
        Project.TargetDesign.Add(region); MarkTargetChanged(true); SelectRegion(region, false);
        Status = $"Rectangle created at {region.Polygon.Bounds().X:0.###}, {region.Polygon.Bounds().Y:0.###}.";
        return region;
    }
    public DesignRegion AddDrawnPolygon(IReadOnlyList<Point2D> points)
    {
        var speciesId = ActiveSpeciesId();
        PushUndo("Create polygon");
        var region = _regionEditor.CreatePolygon(points, speciesId, NextVisibleRegionLabel("Polygon"));
        Project.TargetDesign.Add(region); MarkTargetChanged(true); SelectRegion(region, false);
        Status = "Polygon created.";
        return region;
    }
    /// <summary>
    /// Regions later in TargetDesign are drawn on top, so the last region containing the point is
    /// the one returned.
    /// </summary>
    public DesignRegion? HitTest(Point2D point) => Project.TargetDesign.LastOrDefault(r => RegionEditor.ContainsPoint(r, point));
    /// <summary>
    /// Without additive, the selection is cleared first. The primary region becomes the last one in
    /// SelectedRegions, so passing null with additive false leaves no selection.
    /// </summary>
    public void SelectRegion(DesignRegion? region, bool additive)
    {
        if (!additive) SelectedRegions.Clear();
        if (region != null && !SelectedRegions.Contains(region)) SelectedRegions.Add(region);
        _selectedRegion = SelectedRegions.LastOrDefault();
        OnSelectionChanged();
    }
    public void ClearSelection() => SelectRegion(null, false);
    /// <summary>
    /// Moves push no snapshot. MarkTargetChanged(false) drops solutions and redraws without
    /// rebuilding the collections, which suits rapid drag updates.
    /// </summary>
    public void MoveSelected(double dx, double dy) { if (SelectedRegions.Count == 0) return; _regionEditor.Move(SelectedRegions, dx, dy); MarkTargetChanged(false); }
    /// <summary>
    /// Width and height are floored at 0.01, so a drag to zero width gives a 0.01-wide region
    /// instead of a degenerate polygon.
    /// </summary>
    public void ResizeSelectedToBounds(double x, double y, double width, double height) { if (SelectedRegion == null) return; _regionEditor.ResizeToBounds(SelectedRegion, x, y, Math.Max(.01, width), Math.Max(.01, height)); MarkTargetChanged(false); }
    public void RotateSelectedTo(double degrees) { if (SelectedRegion == null) return; _regionEditor.SetRotation(SelectedRegion, degrees); MarkTargetChanged(false); }
    /// <summary>
    /// Regions are removed from TargetDesign by reference, and no undo snapshot is taken for the
    /// deletion.
    /// </summary>
    public void DeleteSelected() { foreach (var r in SelectedRegions.ToList()) Project.TargetDesign.Remove(r); ClearSelection(); MarkTargetChanged(true); Status = "Selected regions deleted."; }
    /// <summary>
    /// Copies are offset by 0.25 and given fresh numbered labels. Blank labels and labels starting
    /// with "Polygon" get the "Polygon" prefix, so "Polygon 3" becomes for example "Polygon 9",
    /// while "Accent" becomes "Region 9".
    /// </summary>
    public void DuplicateSelected()
    {
        var copies = SelectedRegions.Select(r => _regionEditor.Duplicate(r, 0.25)).ToList();
        foreach (var copy in copies) copy.Label = NextVisibleRegionLabel(string.IsNullOrWhiteSpace(copy.Label) || copy.Label.StartsWith("Polygon", StringComparison.OrdinalIgnoreCase) ? "Polygon" : "Region");
        Project.TargetDesign.AddRange(copies); MarkTargetChanged(true);
        // After the sync, the copies replace the selection, with the last copy as primary, so a
        // following move drags the duplicates and not the originals.
        SelectedRegions.Clear(); foreach (var c in copies) SelectedRegions.Add(c); _selectedRegion = copies.LastOrDefault(); OnSelectionChanged();
        Status = $"Selected regions duplicated.";
    }
    public void CopySelected() => _clipboard = SelectedRegions.Select(r => _regionEditor.Duplicate(r, 0)).ToList();
    /// <summary>
    /// Paste offsets each clipboard copy by 0.25 from its copied position. Pasted regions keep
    /// their copied labels, are not selected, and no undo snapshot is taken.
    /// </summary>
    public void Paste() { var copies = _clipboard.Select(r => _regionEditor.Duplicate(r, 0.25)).ToList(); Project.TargetDesign.AddRange(copies); MarkTargetChanged(true); Status = "Copied regions pasted."; }
    public void AssignSelectedSpecies()
    {
        if (SelectedSpecies == null || SelectedRegions.Count == 0) return;
        PushUndo("Assign species");
        // Only ids are passed, so the assignment service works on the project's own regions by id.
        _speciesAssignment.Assign(Project, SelectedRegions.Select(r => r.Id), SelectedSpecies.Id);
        MarkTargetChanged(); Status = $"Assigned {SelectedSpecies.DisplayName} to {SelectedRegions.Count} region(s)."; }
    /// <summary>
    /// For species edits made in place in the table: regions are revalidated and redrawn, but the
    /// collections are not rebuilt.
    /// </summary>
    public void RefreshVisualsFromSpeciesEdit() { ValidateTarget(); ProjectVisualChanged?.Invoke(this, EventArgs.Empty); }
    /// <summary>
    /// ResetDocumentState runs before SyncCollections, so no stale selection ids from the old
    /// document are carried over when selection is restored by id.
    /// </summary>
    private void NewProject()
    {
        Project = new EndGrainProject();
        Project.TargetDesign.Clear();
        _currentPath = null;
        ResetDocumentState();
        SyncCollections();
        RefreshWindowTitle();
        Status = "New project created.";
    }
    private void LoadSample()
    {
        // Plans and candidate solutions that come with the sample are cleared, so the first run
        // starts without solver output.
        Project = SampleProjectFactory.Checkerboard(4, 4, 2);
        Project.ConstructionPlans.Clear(); Project.CandidateSolutions.Clear();
        _currentPath = null;
        ResetDocumentState();
        SyncCollections();
        RefreshWindowTitle();
        Status = "Loaded first-run checkerboard sample.";
    }
    private void AddSpecies()
    {
        // The number goes up past any id already in the library, so a removed species leaves no clash.
        var number = Species.Count + 1;
        while (Project.SpeciesLibrary.Any(s => string.Equals(s.Id, "species-" + number, StringComparison.OrdinalIgnoreCase))) number++;
        // For example, with species-1 to species-3 and species-2 removed, Species.Count is 2. The
        // loop tries species-3, finds it taken, and settles on species-4.
        PushUndo("Add species"); Project.SpeciesLibrary.Add(new WoodSpecies { Id = "species-" + number, DisplayName = "New species", DisplayColor = "#88aadd", CostPerBoardFoot = 0 }); SyncCollections(); Status = "Species added; edit its name, color, stock, and cost in the table.";
    }
    private void RemoveSpecies()
    {
        // RemoveOrThrow reports a refusal as an exception, whose message becomes the status.
        // SyncCollections runs whether or not removal succeeded.
        if (SelectedSpecies == null) return;
        try { PushUndo("Remove species"); _speciesAssignment.RemoveOrThrow(Project, SelectedSpecies.Id); Status = "Unused species removed."; }
        catch (Exception ex) { Status = ex.Message; }
        SyncCollections();
    }
    private void AddStockItem()
    {
        PushUndo("Add stock inventory");
        var speciesId = ActiveSpeciesId();
        // The new item takes its thickness, width and length from the planner's assumed stock
        // sizes, and its name from NextStockDisplayName.
        var item = new StockInventoryItem { DisplayName = NextStockDisplayName(speciesId), SpeciesId = speciesId, Thickness = Project.ManufacturingPlanner.AssumedThickness, Width = Project.ManufacturingPlanner.AssumedWidth, Length = Project.ManufacturingPlanner.AssumedLength };
        Project.StockInventory.Add(item);
        SyncCollections();
        // SyncCollections rebuilt the collection, so the new item is found again by Id before it
        // is selected.
        SelectedStockItem = StockInventory.FirstOrDefault(i => i.Id == item.Id);
        Status = "Stock inventory item added.";
    }
    private void DuplicateStockItem()
    {
        if (SelectedStockItem == null) return;
        PushUndo("Duplicate stock inventory");
        // Only the listed fields are copied. Any others keep the defaults of a new
        // StockInventoryItem.
        var copy = new StockInventoryItem { DisplayName = NextStockDisplayName(SelectedStockItem.SpeciesId), SpeciesId = SelectedStockItem.SpeciesId, Quantity = SelectedStockItem.Quantity, Thickness = SelectedStockItem.Thickness, Width = SelectedStockItem.Width, Length = SelectedStockItem.Length, SurfaceState = SelectedStockItem.SurfaceState, GrainAngleDegrees = SelectedStockItem.GrainAngleDegrees, Cost = SelectedStockItem.Cost, ReusableRemnant = SelectedStockItem.ReusableRemnant };
        Project.StockInventory.Add(copy);
        SyncCollections();
        SelectedStockItem = StockInventory.FirstOrDefault(i => i.Id == copy.Id);
        Status = "Stock inventory item duplicated.";
    }
    private void RemoveStockItem()
    {
        if (SelectedStockItem == null) return;
        PushUndo("Remove stock inventory");
        // Items are matched by Id ignoring case, so every entry with that id is removed.
        Project.StockInventory.RemoveAll(i => string.Equals(i.Id, SelectedStockItem.Id, StringComparison.OrdinalIgnoreCase));
        SyncCollections();
        Status = "Stock inventory item removed.";
    }
    /// <summary>
    /// ResizeBoard has to have recorded the previous dimensions first. Without both keys, or if
    /// either fails to parse, the method does nothing and gives no status.
    /// </summary>
    private void ScaleRegionsToBoard()
    {
        if (!Project.ViewPreferences.TryGetValue("PreviousBoardWidth", out var widthText) || !Project.ViewPreferences.TryGetValue("PreviousBoardLength", out var lengthText)) return;
        if (double.TryParse(widthText, out var oldWidth) && double.TryParse(lengthText, out var oldLength)) { PushUndo("Scale regions to board"); _boardEditor.ScaleRegionsToBoard(Project, oldWidth, oldLength); MarkTargetChanged(true); Status = "Existing regions scaled to the current board dimensions."; }
    }
    /// <summary>
    /// A count of zero still leaves an undo snapshot and resyncs the collections.
    /// </summary>
    private void CropOutsideBoard() { PushUndo("Delete fully outside regions"); var removed = _boardEditor.DeleteFullyOutsideBoard(Project); MarkTargetChanged(true); Status = removed == 0 ? "No fully outside regions were removed." : $"Deleted {removed} fully outside region(s)."; }
    private void ClipToBoard() { PushUndo("Clip to board"); var changed = _boardEditor.ClipRegionsToBoard(Project); MarkTargetChanged(true); Status = changed == 0 ? "No regions needed clipping." : $"Clipped or removed {changed} region(s) at the board boundary."; }
    private void FillRemainingBoardArea()
    {
        // Exactly one region is needed. With none or several, only the status changes.
        if (Project.TargetDesign.Count != 1) { Status = "Fill remaining board area currently supports one existing polygon region."; return; }
        var board = _boardEditor.GetBoardBounds(Project.Board);
        var existing = Project.TargetDesign[0];
        // Board corners are kept only when they lie outside the existing region and do not
        // coincide with one of its vertices. The new polygon is then built from those corners plus
        // the region's vertices that lie on a board edge, leaving out each vertex whose two
        // neighbouring edges both run along the board's boundary (a corner the region covers).
        var corners = new[] { new Point2D(board.X, board.Y), new Point2D(board.Right, board.Y), new Point2D(board.Right, board.Bottom), new Point2D(board.X, board.Bottom) }.Where(c => !RegionEditor.ContainsPoint(existing, c) && !existing.Polygon.Points.Any(p => p.DistanceTo(c) <= Project.Board.GeometryTolerance)).ToList();
        bool OnBoardEdge(Point2D p) => Math.Abs(p.X - board.X) <= Project.Board.GeometryTolerance || Math.Abs(p.X - board.Right) <= Project.Board.GeometryTolerance || Math.Abs(p.Y - board.Y) <= Project.Board.GeometryTolerance || Math.Abs(p.Y - board.Bottom) <= Project.Board.GeometryTolerance;
        bool AlongBoardEdge(Point2D a, Point2D b) => OnBoardEdge(a) && OnBoardEdge(b) && OnBoardEdge(new Point2D((a.X + b.X) / 2, (a.Y + b.Y) / 2));
        var vertices = existing.Polygon.Points;
        // Example: board 0..10 by 0..10 with the region (0,0),(5,0),(5,10),(0,10). (0,0) and
        // (0,10) have both neighbouring edges on the board boundary and are dropped. (5,0) and
        // (5,10) are kept, because their edge at x=5 is inside the board. The corners (10,0) and
        // (10,10) lie outside the region and are kept.
        var edgePoints = vertices.Where((p, i) => OnBoardEdge(p) && !(AlongBoardEdge(vertices[(i + vertices.Count - 1) % vertices.Count], p) && AlongBoardEdge(p, vertices[(i + 1) % vertices.Count]))).ToList();
        // Distinct removes repeated points, for example a vertex that lies on two board edges and
        // also passes the filter.
        var points = edgePoints.Concat(corners).Distinct().ToList();
        // Vertices inside the board are not part of the polygon, so a region with one can leave
        // the polygon covering part of it; that stops here as well.
        if (points.Count < 3 || new PolygonTopologyService().IntersectionArea(new Polygon2D(OrderAroundCentroid(points)), existing.Polygon) > GeometryTolerance.Default.Area) { Status = "Could not derive a non-overlapping remaining polygon."; return; }
        PushUndo("Fill remaining board area");
        // The point list is ordered again here, the same way as in the overlap check, so the
        // stored polygon is the one that was tested.
        var region = _regionEditor.CreatePolygon(OrderAroundCentroid(points), ActiveSpeciesId(), "Remaining board area");
        Project.TargetDesign.Add(region); MarkTargetChanged(true); Status = "Remaining board area filled.";
    }
    private void RunSolver()
    {
        // Validation runs first, and any issue with Severity "Error" stops the solver before
        // existing solutions are cleared.
        ValidateTarget();
        if (ValidationIssues.Any(i => i.Severity == "Error")) { Status = "Solver stopped: fix target design errors first."; return; }
        try
        {
            // Solutions are cleared before solving. If the solver throws, the project is left with
            // no candidate solutions.
            Project.CandidateSolutions.Clear();
            var diagnostics = new EndGrainSolver().SolveWithDiagnostics(Project);
            var plannerCandidate = BuildManufacturingPlannerCandidate();
            // The planner candidate is always placed first, so CandidateSolutions holds at least
            // one entry after a successful run; the diagnostics show when the solver found none.
            Project.CandidateSolutions = new[] { plannerCandidate }.Concat(diagnostics.Solutions).ToList();
            SyncCollections();
            // The planner candidate is found by the strategy name that
            // BuildManufacturingPlannerCandidate gives it, with the first solution as fallback.
            SelectedSolution = Solutions.FirstOrDefault(s => string.Equals(s.StrategyName, "Batched manufacturing planner", StringComparison.OrdinalIgnoreCase)) ?? Solutions.FirstOrDefault();
            if (diagnostics.Solutions.Count == 0)
            {
                // When no solver solution exists, the diagnostic text replaces Instructions, so
                // the reason is shown where the steps would appear.
                Instructions = diagnostics.Diagnostics.ToDisplayText();
                Status = $"Solver outcome: {diagnostics.Diagnostics.Outcome}. See Instructions for details.";
            }
            else
                Status = $"Solver returned {diagnostics.Solutions.Count} physically checked solution(s) and one batched manufacturing plan.";
        }
        catch (OperationCanceledException) { Status = "Solver stopped by user."; }
        catch (Exception ex) { Status = "Solver failed: " + ex.Message; Log(ex); }
    }

    private void CreateRepeatBlock(IReadOnlyList<DesignRegion> source, string sourceType)
    {
        // The message depends on which command supplied the source, which is why sourceType is
        // compared to the exact text passed in the constructor.
        if (source.Count == 0) { Status = sourceType == "Selected regions" ? "Select one or more regions before using selected regions as a base block." : "Draw the base block design first."; return; }
        var regions = _repeatBlocks.CreateMasterRegions(source, out var bounds).ToList();
        PushUndo("Create repeat block");
        Project.RepeatBlock = new RepeatBlockDesign
        {
            MasterBlockWidth = bounds.Width,
            MasterBlockHeight = bounds.Height,
            RepeatCountX = Math.Max(1, (int)Math.Round(Project.Board.FinishedWidth / Math.Max(bounds.Width, .001))),
            RepeatCountY = Math.Max(1, (int)Math.Round(Project.Board.FinishedLength / Math.Max(bounds.Height, .001))),
            SourceType = sourceType,
            MasterRegions = regions
        };
        // Auto refresh is turned on before OnRepeatChanged, so the new block's preview is
        // generated at once.
        _repeatPreviewAutoRefreshEnabled = true;
        OnRepeatChanged();
        Status = $"Base block captured from {sourceType}: {bounds.Width:0.###} x {bounds.Height:0.###}, {source.Count} regions, {Project.RepeatBlock.MasterRegions.Select(r => r.SpeciesId).Distinct(StringComparer.OrdinalIgnoreCase).Count()} species.";
    }

    private CandidateSolution BuildManufacturingPlannerCandidate()
    {
        // These verification statuses are set to fixed values here, not computed. Physical
        // plausibility alone is left as NotChecked, and RunSimulation overwrites all of them with
        // simulated results.
        var planner = new ManufacturingPlanner().Plan(Project);
        var verification = new VerificationResult
        {
            Status = VerificationStatus.VerifiedExact,
            GeometryMatchStatus = VerificationStatus.VerifiedExact,
            ConstructionValidityStatus = VerificationAspectStatus.Pass,
            GrainValidityStatus = VerificationAspectStatus.Pass,
            MaterialTraceabilityStatus = VerificationAspectStatus.Pass,
            KerfValidityStatus = VerificationAspectStatus.Pass,
            PhysicalPlausibilityStatus = VerificationAspectStatus.NotChecked,
            Messages = new List<string> { "Manufacturing planner output batches part definitions, stock allocation, cuts, remnants, and assembly order; it is not a forward-simulated geometric proof." }
        };
        // CutCount counts rip, cross and angle cuts, and GlueUpCount counts operation types named
        // "Glue...". Waste sums width times remaining length over unusable remnants.
        // NarrowestPiece and MostDifficultAngle fall back to 0 when there are no parts or cuts.
        // Complexity is operations plus part definitions, so 10 operations and 4 parts give 14.
        return new CandidateSolution
        {
            StrategyName = "Batched manufacturing planner",
            Plan = planner.ConstructionPlan,
            Verification = verification,
            CutCount = planner.ConstructionPlan.Operations.Count(o => o.Type is OperationType.RipCut or OperationType.Crosscut or OperationType.AngleCut),
            GlueUpCount = planner.ConstructionPlan.Operations.Count(o => o.Type.ToString().StartsWith("Glue")),
            StageCount = planner.ConstructionPlan.Operations.Count,
            EstimatedWaste = planner.Remnants.Where(r => !r.Usable).Sum(r => r.Width * r.RemainingLength),
            NarrowestPiece = planner.PartDefinitions.Select(d => Math.Min(d.BlankWidth, d.BlankLength)).DefaultIfEmpty(0).Min(),
            MostDifficultAngle = planner.PartDefinitions.SelectMany(d => d.Cuts).Select(c => c.MiterAngleDegrees).DefaultIfEmpty(0).Max(),
            UniqueSetups = planner.ConstructionPlan.Operations.Count(o => o.Parameters.GetValueOrDefault("machineSetup") == "true"),
            Complexity = planner.ConstructionPlan.Operations.Count + planner.PartDefinitions.Count
        };
    }

    private void ApplyRepeatBlock()
    {
        if (Project.RepeatBlock == null || Project.RepeatBlock.MasterRegions.Count == 0)
        {
            Status = "Create a base block first.";
            OnRepeatChanged();
            return;
        }

        var layoutWidth = Project.RepeatBlock.OverallWidth;
        var layoutHeight = Project.RepeatBlock.OverallHeight;
        // The layout differs when either dimension is off by more than the board tolerance. For
        // example, with board 12 by 12, a 12 by 12.0005 layout and tolerance 0.001, it does not
        // differ.
        var differs = Math.Abs(Project.Board.FinishedWidth - layoutWidth) > Project.Board.GeometryTolerance ||
                      Math.Abs(Project.Board.FinishedLength - layoutHeight) > Project.Board.GeometryTolerance;

        // This check works even though the command's own enable rule already requires a sizing
        // choice, so a direct call cannot commit a mismatched layout without one.
        if (differs && RepeatApplySizingChoice == RepeatApplySizingChoice.DoNotApply)
        {
            Status = "Choose a commit-sizing option.";
            return;
        }

        PushUndo("Apply repeat block");
        CrashDiagnostics.SetRepeatContext("Commit repeated board", Project, RepeatPreviewRegions.Count);
        // The committed regions are generated and validated again rather than copied from
        // RepeatPreviewRegions. A settings change whose preview failed therefore cannot commit the
        // older preview.
        var generated = _repeatBlocks.GenerateFlattenedRegions(Project.RepeatBlock).ToList();
        // ValidatePreview throws before TargetDesign or Board are replaced, so an invalid layout
        // leaves the design and board unchanged.
        ValidatePreview(generated, Project.RepeatBlock, Project.Board.GeometryTolerance);

        if (differs && RepeatApplySizingChoice == RepeatApplySizingChoice.FitRepeatedOutputInsideCurrentBoard)
            generated = ScaleToBoard(generated, layoutWidth, layoutHeight, Project.Board.FinishedWidth, Project.Board.FinishedLength).ToList();

        Project.TargetDesign = generated;
        // When the sizes only match within tolerance, the board still takes the exact layout size,
        // so the regions and board edges line up.
        if (!differs || RepeatApplySizingChoice == RepeatApplySizingChoice.ResizeBoardToRepeatedOutput)
        {
            Project.Board.FinishedWidth = layoutWidth;
            Project.Board.FinishedLength = layoutHeight;
        }

        ClearRepeatPreview();
        // This is set after ClearRepeatPreview and before MarkTargetChanged, whose sync would
        // otherwise rebuild the preview that was just committed.
        _suppressNextRepeatPreviewRefresh = true;
        MarkTargetChanged(true);
        Status = $"Repeated board committed: {Project.TargetDesign.Count} regions; board {Project.Board.FinishedWidth:0.###} x {Project.Board.FinishedLength:0.###}.";
    }

    private void DetectRepeatBlock()
    {
        // A null result means no motif was found. In that case no snapshot is pushed and the
        // current repeat block is kept.
        var repeat = _repeatBlocks.DetectSimpleRepeat(Project);
        if (repeat == null) { Status = "No simple repeated block motif detected."; return; }
        PushUndo("Detect repeat block");
        Project.RepeatBlock = repeat;
        _repeatPreviewAutoRefreshEnabled = true;
        OnRepeatChanged();
        Status = $"Detected simple repeat block: {repeat.RepeatCountX} by {repeat.RepeatCountY}.";
    }


    private void RunSimulation()
    {
        if (SelectedSolution == null) return;
        // Simulation runs the plan against the current target design and board. Its verification
        // then replaces the fixed values set by BuildManufacturingPlannerCandidate.
        var report = new ForwardSimulator().Simulate(SelectedSolution.Plan, Project.TargetDesign, Project.Board);
        SelectedSolution.Verification = report.Verification;
        SelectedSolution.Plan.VerificationStatus = report.Verification.Status;
        Instructions = new InstructionWriter().Write(SelectedSolution.Plan, report.Verification);
        Status = "Simulation complete: " + report.Verification.Status;
        RefreshOperations();
    }
    private async Task SaveAsync(bool saveAs)
    {
        // A dialog is shown for Save As or when there is no path yet. Cancelling it leaves the
        // path, the modified flag and the file untouched.
        if (saveAs || string.IsNullOrWhiteSpace(_currentPath))
        {
            var dialog = new SaveFileDialog { Filter = "End Grain Designer Project (*.egboard)|*.egboard|JSON (*.json)|*.json", FileName = "board.egboard", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
            if (dialog.ShowDialog() != true) return;
            _currentPath = dialog.FileName;
            RefreshWindowTitle();
        }
        await _files.SaveAsync(Project, _currentPath!);
        // The modified flag is cleared only after the write has completed.
        IsModified = false;
        RefreshWindowTitle();
        Status = "Saved " + _currentPath;
    }
    private async Task OpenAsync()
    {
        var dialog = new OpenFileDialog { Filter = "End Grain Designer Project (*.egboard)|*.egboard|JSON (*.json)|*.json", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
        if (dialog.ShowDialog() != true) return;
        ProjectLoadResult result;
        // A failed load is only reported. Project, path and undo history stay as they were.
        try { result = await _files.LoadAsync(dialog.FileName); }
        catch (Exception ex) { Status = "Open failed: " + ex.Message; Log(ex); return; }
        // The loaded project replaces Project before ResetDocumentState runs, so the reset clears
        // the new project's candidate solutions and the undo history.
        Project = result.Project; _currentPath = dialog.FileName; ResetDocumentState();
        SyncCollections();
        IsModified = false;
        RefreshWindowTitle();
        // Load warnings, when there are any, replace the "Opened" message in Status.
        Status = result.Warnings.Count == 0 ? "Opened " + dialog.FileName : string.Join(" ", result.Warnings);
    }
    private void Export()
    {
        var solution = CurrentExportSolution();
        if (solution == null) return;
        var path = ChooseExportPath();
        if (string.IsNullOrWhiteSpace(path)) return;

        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(ext))
        {
            // A path without an extension takes the extension of the last dialog filter. For
            // example, typing "plan" with the PNG filter gives "plan.png". Paths from
            // ExportPathProvider keep the earlier index, which starts at 1, meaning PDF.
            ext = _lastExportFilterIndex == 3 ? ".svg" : _lastExportFilterIndex == 2 ? ".png" : ".pdf";
            path = Path.ChangeExtension(path, ext);
        }

        if (ext == ".pdf")
        {
            var pages = ExportService.ExportBuildSheetPdf(Project, solution.Plan, solution.Verification, path, _currentPath);
            // The page word is pluralised, for example "1 page" and "3 pages".
            Status = $"Exported PDF build sheet ({pages} page{(pages == 1 ? string.Empty : "s")}) to {path}";
        }
        else if (ext == ".png")
        {
            ExportService.ExportBoardPng(Project, path, false, 160);
            Status = "Exported PNG board image to " + path;
        }
        else if (ext == ".svg")
        {
            // Species ids that differ only in case are treated as the same key when looking up
            // colours for the SVG.
            var speciesById = Project.SpeciesLibrary.ToDictionary(s => s.Id, StringComparer.OrdinalIgnoreCase);
            ExportService.ExportSvg(Project.TargetDesign, speciesById, path);
            Status = "Exported SVG board image to " + path;
        }
        else
        {
            Status = "Export cancelled: choose PDF, PNG, or SVG.";
        }
    }

    /// <summary>
    /// The chain tries the selected solution, then the first bound solution, then the project's
    /// first stored candidate.
    /// </summary>
    private CandidateSolution? CurrentExportSolution() => SelectedSolution ?? Solutions.FirstOrDefault() ?? Project.CandidateSolutions.FirstOrDefault();

    private string? ChooseExportPath()
    {
        var suggested = SuggestedExportFileName;
        // When a provider is set, no dialog is shown and _lastExportFilterIndex is left unchanged.
        if (ExportPathProvider != null)
            return ExportPathProvider(suggested);

        var dialog = new SaveFileDialog
        {
            Title = "Export current plan",
            Filter = "PDF build sheet (*.pdf)|*.pdf|PNG board image (*.png)|*.png|SVG board image (*.svg)|*.svg",
            FileName = suggested,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            AddExtension = true,
            OverwritePrompt = true
        };

        if (dialog.ShowDialog() != true) return null;
        _lastExportFilterIndex = dialog.FilterIndex;
        return dialog.FileName;
    }
    private async Task RunSelfTestAsync()
    {
        try
        {
            var root = FindProjectRoot();
            // The self-test gets the located root folder, and the value it returns is shown as the
            // report location.
            var report = await new DiagnosticsService().RunSelfTestAsync(root);
            Status = "Self-test report saved to " + report;
        }
        catch (Exception ex) { Status = "Self-test failed: " + ex.Message; Log(ex); }
    }
    /// <summary>
    /// The search walks up from the application folder to the first ancestor that contains a
    /// "samples" folder. When none is found up to the filesystem root, the current working
    /// directory is used.
    /// </summary>
    private static string FindProjectRoot()
    {
        var current = AppContext.BaseDirectory;
        while (!string.IsNullOrWhiteSpace(current))
        {
            if (Directory.Exists(Path.Combine(current, "samples"))) return current;
            var parent = Directory.GetParent(current);
            if (parent == null) break;
            current = parent.FullName;
        }
        return Directory.GetCurrentDirectory();
    }
    /// <summary>
    /// Only the parts that are passed change. For example, setting SelectedWidth to 4 keeps the old
    /// X, Y and height. Every call pushes an undo snapshot.
    /// </summary>
    private void SetSelectedBounds(double? x = null, double? y = null, double? width = null, double? height = null)
    {
        if (SelectedRegion == null) return;
        var oldBounds = SelectedRegion.Polygon.Bounds();
        PushUndo("Edit region bounds");
        _regionEditor.ResizeToBounds(SelectedRegion, x ?? oldBounds.X, y ?? oldBounds.Y, width ?? oldBounds.Width, height ?? oldBounds.Height);
        MarkTargetChanged();
    }
    private void SyncCollections()
    {
        Regions.Clear(); foreach (var r in Project.TargetDesign) Regions.Add(r);
        Species.Clear(); foreach (var s in Project.SpeciesLibrary) Species.Add(s);
        StockInventory.Clear(); foreach (var item in Project.StockInventory) StockInventory.Add(item);
        Solutions.Clear(); foreach (var s in Project.CandidateSolutions) Solutions.Add(s);
        // Selections are matched by Id in the rebuilt collections. When the old item is gone, the
        // first entry is chosen. Going through the setters also re-checks the commands that depend
        // on them.
        SelectedSpecies = Species.FirstOrDefault(s => SelectedSpecies?.Id == s.Id) ?? Species.FirstOrDefault();
        SelectedStockItem = StockInventory.FirstOrDefault(s => SelectedStockItem?.Id == s.Id) ?? StockInventory.FirstOrDefault();
        // Regions are reselected by Id as well; a region that is gone drops out of the selection.
        var selectedIds = SelectedRegions.Select(r => r.Id).ToList();
        var primaryId = _selectedRegion?.Id;
        SelectedRegions.Clear(); foreach (var r in selectedIds.Select(id => Regions.FirstOrDefault(x => x.Id == id)).OfType<DesignRegion>()) SelectedRegions.Add(r);
        _selectedRegion = SelectedRegions.FirstOrDefault(r => r.Id == primaryId) ?? SelectedRegions.LastOrDefault(); OnSelectionChanged();
        // Syncing raises notices for the project, name, board and planner properties, and also
        // calls OnRepeatChanged, which can regenerate the repeat preview as part of any sync.
        ValidateTarget(); OnPropertyChanged(nameof(Project)); OnPropertyChanged(nameof(ProjectName)); OnPropertyChanged(nameof(Board)); OnPropertyChanged(nameof(BoardWidth)); OnPropertyChanged(nameof(BoardLength)); OnPropertyChanged(nameof(BoardBounds)); OnPropertyChanged(nameof(ManufacturingPlannerMode)); OnPropertyChanged(nameof(ManufacturingPlannerModes)); OnRepeatChanged(); ProjectVisualChanged?.Invoke(this, EventArgs.Empty); RefreshOperations(); RefreshWindowTitle();
    }
    private void RefreshOperations()
    {
        Operations.Clear();
        // Operations are listed by their Number, whatever their order in the plan.
        if (SelectedSolution != null) foreach (var op in SelectedSolution.Plan.Operations.OrderBy(o => o.Number)) Operations.Add(op);
        Instructions = SelectedSolution == null ? string.Empty : new InstructionWriter().Write(SelectedSolution.Plan, SelectedSolution.Verification);
        ProjectVisualChanged?.Invoke(this, EventArgs.Empty);
        RefreshPlanCommandStates();
    }
    private void RefreshPlanCommandStates()
    {
        if (RunSimulationCommand is RelayCommand simulation) simulation.RaiseCanExecuteChanged();
        if (ExportCommand is RelayCommand export) export.RaiseCanExecuteChanged();
    }
    private void RefreshWindowTitle() => OnPropertyChanged(nameof(WindowTitle));
    /// <summary>
    /// Any change to the design drops candidate solutions, since they were planned for the old
    /// design. Use sync true when regions are added or removed, and false for edits made in place.
    /// </summary>
    private void MarkTargetChanged(bool sync = false) { Project.CandidateSolutions.Clear(); SelectedSolution = null; if (sync) SyncCollections(); else NotifyRegionEdited(); }
    private void NotifyRegionEdited() { ValidateTarget(); OnSelectionChanged(); ProjectVisualChanged?.Invoke(this, EventArgs.Empty); RefreshPlanCommandStates(); }
    /// <summary>
    /// The issues are replaced on each call, so the summary always reflects the latest validation.
    /// </summary>
    private void ValidateTarget() { ValidationIssues.Clear(); foreach (var issue in new TargetDesignValidator().Validate(Project)) ValidationIssues.Add(issue); OnPropertyChanged(nameof(ValidationSummary)); }
    private void OnSelectionChanged()
    {
        // Every Selected* property is derived from the primary region, so all of them are
        // re-raised together whenever the selection or its geometry changes.
        OnPropertyChanged(nameof(SelectedRegion)); OnPropertyChanged(nameof(SelectedLabel)); OnPropertyChanged(nameof(SelectedNotes)); OnPropertyChanged(nameof(SelectedX)); OnPropertyChanged(nameof(SelectedY));
        OnPropertyChanged(nameof(SelectedWidth)); OnPropertyChanged(nameof(SelectedHeight)); OnPropertyChanged(nameof(SelectedRotation)); OnPropertyChanged(nameof(SelectedGrainAngle));
        if (UseSelectedRegionsAsBaseBlockCommand is RelayCommand rb) rb.RaiseCanExecuteChanged();
        if (AssignSpeciesCommand is RelayCommand assign) assign.RaiseCanExecuteChanged();
        ProjectVisualChanged?.Invoke(this, EventArgs.Empty);
    }
    private void SelectedRegions_OnCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) { if (AssignSpeciesCommand is RelayCommand assign) assign.RaiseCanExecuteChanged(); if (UseSelectedRegionsAsBaseBlockCommand is RelayCommand rb) rb.RaiseCanExecuteChanged(); }
    /// <summary>
    /// Resetting also clears undo and redo, so a new, sample or opened document cannot be undone
    /// back to the previous one.
    /// </summary>
    private void ResetDocumentState()
    {
        SelectedRegions.Clear();
        _selectedRegion = null;
        _selectedSolution = null;
        _clipboard.Clear();
        _undo.Clear(); _redo.Clear();
        IsModified = false;
        CurrentTool = EditorTool.Select;
        Project.CandidateSolutions.Clear();
        Operations.Clear();
        Instructions = string.Empty;
        DocumentResetRequested?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// A snapshot is taken before each mutation, and any new edit clears the redo history. Only
    /// what System.Text.Json serializes by default survives an undo or redo round trip.
    /// </summary>
    private void PushUndo(string description) { _undo.Push(JsonSerializer.Serialize(Project)); _redo.Clear(); IsModified = true; if (UndoCommand is RelayCommand u) u.RaiseCanExecuteChanged(); if (RedoCommand is RelayCommand r) r.RaiseCanExecuteChanged(); }
    /// <summary>
    /// The current state goes onto the redo stack before restoring. If deserialization yields null,
    /// the current project is kept. The document stays marked modified even when undo returns to
    /// the saved state.
    /// </summary>
    private void Undo() { if (_undo.Count == 0) return; _redo.Push(JsonSerializer.Serialize(Project)); Project = JsonSerializer.Deserialize<EndGrainProject>(_undo.Pop()) ?? Project; SyncCollections(); IsModified = true; if (UndoCommand is RelayCommand u) u.RaiseCanExecuteChanged(); if (RedoCommand is RelayCommand r) r.RaiseCanExecuteChanged(); Status = "Undo."; }
    private void Redo() { if (_redo.Count == 0) return; _undo.Push(JsonSerializer.Serialize(Project)); Project = JsonSerializer.Deserialize<EndGrainProject>(_redo.Pop()) ?? Project; SyncCollections(); IsModified = true; if (UndoCommand is RelayCommand u) u.RaiseCanExecuteChanged(); if (RedoCommand is RelayCommand r) r.RaiseCanExecuteChanged(); Status = "Redo."; }
    /// <summary>
    /// The fallback order is the selected species if active, then the first active species, then
    /// the first listed species, and finally the literal id "maple" when the library is empty.
    /// </summary>
    private string ActiveSpeciesId() => SelectedSpecies?.IsActive == true ? SelectedSpecies.Id : Species.FirstOrDefault(s => s.IsActive)?.Id ?? Species.FirstOrDefault()?.Id ?? "maple";
    private string NextVisibleRegionLabel(string prefix)
    {
        // The counter is raised past the highest trailing number among current labels. For
        // example, with "Region 2" and "Polygon 7" and a counter of 3, the counter becomes 8. An
        // empty design gives 0 + 1.
        Project.NextRegionNumber = Math.Max(Project.NextRegionNumber, Project.TargetDesign.Select(r => TrailingNumber(r.Label)).DefaultIfEmpty().Max() + 1);
        string label;
        // The loop also skips any label that is already taken ignoring case, and leaves the
        // counter one past the label it returns.
        do { label = $"{prefix} {Project.NextRegionNumber++}"; }
        while (Project.TargetDesign.Any(r => string.Equals(r.Label, label, StringComparison.OrdinalIgnoreCase)));
        return label;
    }
    private string NextStockDisplayName(string speciesId)
    {
        // The prefix is the first word of the species display name, for example "Black" from
        // "Black Walnut". If the species is missing, the species id is used, and "Stock" when that
        // has no words.
        var prefix = (Project.SpeciesLibrary.FirstOrDefault(s => string.Equals(s.Id, speciesId, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? speciesId).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "Stock";
        var used = Project.StockInventory.Select(s => s.DisplayName).Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var i = 1;
        string name;
        // Numbering restarts at 1 and takes the first free name. With "Black W1" and "Black W3" in
        // use, the result is "Black W2".
        do { name = $"{prefix} W{i++}"; } while (used.Contains(name));
        return name;
    }
    /// <summary>
    /// Only digits at the very end count. "Region 12" gives 12, while "Region" and "A12b" give 0. A
    /// digit run too long for an int also gives 0, because TryParse fails.
    /// </summary>
    private static int TrailingNumber(string text) { var m = new string((text ?? string.Empty).Reverse().TakeWhile(char.IsDigit).Reverse().ToArray()); return int.TryParse(m, out var n) ? n : 0; }
    /// <summary>
    /// A placeholder block with no master regions lets repeat settings be edited before capture,
    /// while HasRepeatMaster stays false.
    /// </summary>
    private void EnsureRepeatBlock() => Project.RepeatBlock ??= new RepeatBlockDesign { SourceType = "not captured" };

    private void OnRepeatChanged(string? status = null)
    {
        // The options are refreshed first, because they may reset the rule to None before the
        // preview is generated with it.
        var arrangementsChanged = RefreshVisibleArrangementOptions();
        if (_suppressNextRepeatPreviewRefresh)
            _suppressNextRepeatPreviewRefresh = false;
        else if (_repeatPreviewAutoRefreshEnabled)
            RefreshRepeatPreview();
        OnPropertyChanged(nameof(RepeatBlock));
        OnPropertyChanged(nameof(HasRepeatBlock));
        OnPropertyChanged(nameof(HasRepeatMaster));
        OnPropertyChanged(nameof(RepeatCountX));
        OnPropertyChanged(nameof(RepeatCountY));
        OnPropertyChanged(nameof(RepeatGap));
        OnPropertyChanged(nameof(StaggerLayout));
        OnPropertyChanged(nameof(StaggerAmountMode));
        OnPropertyChanged(nameof(CustomStaggerOffset));
        OnPropertyChanged(nameof(StaggerEdgeHandling));
        OnPropertyChanged(nameof(StaggerLayoutOptions));
        OnPropertyChanged(nameof(StaggerAmountOptions));
        OnPropertyChanged(nameof(StaggerEdgeHandlingOptions));
        OnPropertyChanged(nameof(SelectedStaggerLayoutOption));
        OnPropertyChanged(nameof(SelectedStaggerAmountOption));
        OnPropertyChanged(nameof(SelectedStaggerEdgeHandlingOption));
        OnPropertyChanged(nameof(IsStaggerLayoutSelected));
        OnPropertyChanged(nameof(IsCustomStaggerSelected));
        OnPropertyChanged(nameof(StaggerLayoutStatus));
        OnPropertyChanged(nameof(RepeatRule));
        OnPropertyChanged(nameof(RepeatRules));
        if (arrangementsChanged)
            OnPropertyChanged(nameof(VisibleArrangementOptions));
        OnPropertyChanged(nameof(ArrangementOptions));
        OnPropertyChanged(nameof(SelectedArrangementOption));
        OnPropertyChanged(nameof(ArrangementDescription));
        OnPropertyChanged(nameof(ArrangementThumbnail));
        OnPropertyChanged(nameof(ArrangementAvailabilityMessage));
        OnPropertyChanged(nameof(RepeatApplySizingChoice));
        OnPropertyChanged(nameof(RepeatApplySizingChoices));
        OnPropertyChanged(nameof(CommitSizingOptions));
        OnPropertyChanged(nameof(SelectedCommitSizingOption));
        OnPropertyChanged(nameof(RepeatMasterStatus));
        OnPropertyChanged(nameof(RepeatOutputDimensions));
        OnPropertyChanged(nameof(RepeatPreviewStatus));
        OnPropertyChanged(nameof(RepeatApplyStatus));
        OnPropertyChanged(nameof(CanApplyRepeatBlock));
        if (PreviewRepeatBlockCommand is RelayCommand p)
            p.RaiseCanExecuteChanged();
        if (ApplyRepeatBlockCommand is RelayCommand a)
            a.RaiseCanExecuteChanged();
        if (CancelRepeatPreviewCommand is RelayCommand c)
            c.RaiseCanExecuteChanged();
        // After a failed preview, the error stays in Status. Without a base block, the message
        // gets a hint to create one.
        if (status != null && !_lastRepeatPreviewFailed)
            Status = Project.RepeatBlock?.MasterRegions.Count > 0 ? status : status + " Create a base block first.";
    }

    private bool RefreshVisibleArrangementOptions()
    {
        // Options that need a square block are hidden for a non-square block. For example, a 3 by
        // 4 block hides every 90-degree rule.
        var visible = AllVisibleArrangementOptions
            .Where(o => !o.RequiresSquare || IsSquareBaseBlock)
            .ToList();

        // At least one option is kept, so that indexing entry 0 in SelectedArrangementOption
        // cannot fail.
        if (visible.Count == 0)
            visible.Add(AllVisibleArrangementOptions[0]);

        // A change is detected by comparing the rule sequences element by element, so the notice
        // is raised only when the visible list actually differs.
        var changed = _visibleArrangementOptions.Count != visible.Count ||
            _visibleArrangementOptions.Zip(visible).Any(pair => pair.First.Rule != pair.Second.Rule);

        if (changed)
        {
            _visibleArrangementOptions = visible;

            // A rule that is now hidden is reset to None by writing the field directly. Going
            // through the setter would start OnRepeatChanged again while it is already running.
            if (Project.RepeatBlock != null && !_visibleArrangementOptions.Any(o => o.Rule == Project.RepeatBlock.Rule))
                Project.RepeatBlock.Rule = RepeatRule.None;
        }

        return changed;
    }

    private void RefreshRepeatPreview(string? status = null)
    {
        // With no master regions, generation is skipped and the existing preview, possibly empty,
        // stays as it is.
        if (Project.RepeatBlock?.MasterRegions.Count > 0)
        {
            try
            {
                CrashDiagnostics.SetRepeatContext(status ?? "Refresh repeat preview", Project, RepeatPreviewRegions.Count);
                var generated = _repeatBlocks.GenerateFlattenedRegions(Project.RepeatBlock).ToList();

                // If generation or validation fails, leave the previous RepeatPreviewRegions intact.
                ValidatePreview(generated, Project.RepeatBlock, Project.Board.GeometryTolerance);
                ReplaceRepeatPreview(generated);
                _lastRepeatPreviewFailed = false;
                Status = status ?? $"Preview ready: {generated.Count} generated regions.";
                // The view is asked to fit the preview only after a successful rebuild.
                FitPreviewRequested?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _lastRepeatPreviewFailed = true;
                Status = "Repeat preview failed; previous preview kept: " + ex.Message;
                // The repeat block is passed for the log, but without a path, Log hands off to
                // CrashDiagnostics and does not write the repeat fields.
                Log(ex, Project.RepeatBlock);
            }
        }
        OnPropertyChanged(nameof(RepeatPreviewStatus));
        OnPropertyChanged(nameof(RepeatApplyStatus));
        OnPropertyChanged(nameof(CanApplyRepeatBlock));
        if (ApplyRepeatBlockCommand is RelayCommand apply)
            apply.RaiseCanExecuteChanged();
        if (CancelRepeatPreviewCommand is RelayCommand cancel)
            cancel.RaiseCanExecuteChanged();
        ProjectVisualChanged?.Invoke(this, EventArgs.Empty);
    }


    private void EnableAndRefreshRepeatPreview(string? status = null)
    {
        _repeatPreviewAutoRefreshEnabled = true;
        RefreshRepeatPreview(status);
    }

    private void DisableAndClearRepeatPreview(string? status = null)
    {
        _repeatPreviewAutoRefreshEnabled = false;
        ClearRepeatPreview(status);
    }

    private void ReplaceRepeatPreview(IReadOnlyList<DesignRegion> generated)
    {
        RepeatPreviewRegions.Clear();
        foreach (var d in generated)
            RepeatPreviewRegions.Add(d);
    }


    public static void ValidatePreview(IReadOnlyList<DesignRegion> generated, RepeatBlockDesign design, double tolerance)
    {
        // The area tolerance is the square of the length tolerance. For example, 0.001 gives 1e-6.
        var geometryTolerance = new GeometryTolerance(tolerance, tolerance * tolerance, GeometryTolerance.Default.AngleDegrees);
        var expected = design.MasterRegions.Count * design.RepeatCountX * design.RepeatCountY;
        if (generated.Count != expected) throw new InvalidOperationException($"Preview generated {generated.Count} regions; expected {expected}.");
        // Ids are compared ignoring case, so "R1" and "r1" count as duplicates.
        if (generated.GroupBy(r => r.Id, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } id) throw new InvalidOperationException($"Preview contains duplicate generated region ids.");
        foreach (var region in generated)
        {
            if (string.IsNullOrWhiteSpace(region.Id)) throw new InvalidOperationException("Preview contains a region with no id.");
            if (string.IsNullOrWhiteSpace(region.SpeciesId)) throw new InvalidOperationException("Preview contains a region with no species.");
            if (region.Polygon.Points.Any(p => double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.X) || double.IsInfinity(p.Y))) throw new InvalidOperationException("Preview contains non-finite coordinates.");
            var polygonErrors = region.Polygon.Validate(geometryTolerance).ToList();
            if (polygonErrors.Count > 0) throw new InvalidOperationException("Preview contains invalid polygon geometry: " + string.Join(" ", polygonErrors));
        }
        // Two regions with the same canonical key under this tolerance are treated as duplicate
        // geometry.
        if (generated.GroupBy(r => r.Polygon.CanonicalKey(geometryTolerance)).FirstOrDefault(g => g.Count() > 1) is not null) throw new InvalidOperationException("Preview contains duplicate geometry.");
        var topology = new PolygonTopologyService();
        // Every pair is checked once. For example, 24 regions give 276 pairs, so the cost grows
        // with the square of the count.
        for (var i = 0; i < generated.Count; i++)
        for (var j = i + 1; j < generated.Count; j++)
            if (topology.Classify(generated[i].Polygon, generated[j].Polygon, geometryTolerance).Kind is RegionTopologyKind.InteriorOverlap or RegionTopologyKind.DuplicateGeometry)
                throw new InvalidOperationException($"Preview contains overlapping geometry between {generated[i].Label} and {generated[j].Label}.");
        var bounds = BoundsOf(generated);
        // The generated layout has to start at the origin and span exactly the block's overall
        // width and height, within tolerance.
        if (Math.Abs(bounds.X) > tolerance || Math.Abs(bounds.Y) > tolerance || Math.Abs(bounds.Width - design.OverallWidth) > tolerance || Math.Abs(bounds.Height - design.OverallHeight) > tolerance)
            throw new InvalidOperationException($"Preview bounds {bounds.Width:0.###} x {bounds.Height:0.###} do not match expected {design.OverallWidth:0.###} x {design.OverallHeight:0.###}.");
        foreach (var region in generated)
        {
            if (region.Ancestry == null) throw new InvalidOperationException("Preview region is missing repeat-cell ancestry.");
            var horizontalOffset = PreviewHorizontalStaggerOffset(design, region.Ancestry.BlockRow);
            var verticalOffset = PreviewVerticalStaggerOffset(design, region.Ancestry.BlockColumn);
            // Each region has to stay inside its own cell. For example, a 2 by 3 block with gap
            // 0.25 on a row-staggered layout with offset 1 places row 1, column 2 at x = 2 × 2.25
            // + 1 = 5.5, y = 1 × 3.25 = 3.25.
            var cell = new Rect2D(
                region.Ancestry.BlockColumn * (design.MasterBlockWidth + design.GapBetweenBlocks) + horizontalOffset,
                region.Ancestry.BlockRow * (design.MasterBlockHeight + design.GapBetweenBlocks) + verticalOffset,
                design.MasterBlockWidth,
                design.MasterBlockHeight);
            if (!new BoardEditor().IsInside(region.Polygon.Bounds(), cell, geometryTolerance)) throw new InvalidOperationException("Preview region " + region.Label + " extends outside its repeat cell.");
            var source = design.MasterRegions.FirstOrDefault(r => r.Id == region.Ancestry.MasterBlockRegionId);
            // A generated region must not share its vertex list with its master region, or editing
            // one would change the other.
            if (source != null && ReferenceEquals(source.Polygon.Points, region.Polygon.Points)) throw new InvalidOperationException("Preview region shares a vertex collection with the base block.");
        }
    }

    private static double PreviewHorizontalStaggerOffset(RepeatBlockDesign design, int row)
    {
        // The shift applies only to odd rows, and only in the row-staggered layout. Row 3 is
        // shifted, while rows 0 and 2 are not.
        if (design.StaggerLayout != RepeatStaggerLayout.StaggerRows || row % 2 != 1)
            return 0;
        return design.EffectiveStaggerOffset;
    }

    private static double PreviewVerticalStaggerOffset(RepeatBlockDesign design, int column)
    {
        // The column-staggered case is the same check with odd columns and a vertical shift.
        if (design.StaggerLayout != RepeatStaggerLayout.StaggerColumns || column % 2 != 1)
            return 0;
        return design.EffectiveStaggerOffset;
    }

    /// <summary>
    /// Clearing the preview does not change the auto-refresh flag. Only
    /// DisableAndClearRepeatPreview turns it off.
    /// </summary>
    private void ClearRepeatPreview(string? status = null)
    {
        RepeatPreviewRegions.Clear();
        if (status != null) Status = status;
        OnPropertyChanged(nameof(RepeatPreviewStatus));
        OnPropertyChanged(nameof(RepeatApplyStatus));
        OnPropertyChanged(nameof(CanApplyRepeatBlock));
        if (ApplyRepeatBlockCommand is RelayCommand apply)
            apply.RaiseCanExecuteChanged();
        if (CancelRepeatPreviewCommand is RelayCommand cancel)
            cancel.RaiseCanExecuteChanged();
        ProjectVisualChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// The union of all region bounds is returned as one rectangle from the minimum corners to the
    /// maximum edges.
    /// </summary>
    private static Rect2D BoundsOf(IReadOnlyList<DesignRegion> regions) { var b = regions.Select(r => r.Polygon.Bounds()).ToList(); var minX = b.Min(p => p.X); var minY = b.Min(p => p.Y); var maxX = b.Max(p => p.Right); var maxY = b.Max(p => p.Bottom); return new Rect2D(minX, minY, maxX - minX, maxY - minY); }
    private bool RepeatLayoutDiffersFromBoard() => Project.RepeatBlock != null && (Math.Abs(Project.Board.FinishedWidth - Project.RepeatBlock.OverallWidth) > Project.Board.GeometryTolerance || Math.Abs(Project.Board.FinishedLength - Project.RepeatBlock.OverallHeight) > Project.Board.GeometryTolerance);
    private static IEnumerable<DesignRegion> ScaleToBoard(IEnumerable<DesignRegion> regions, double layoutWidth, double layoutHeight, double boardWidth, double boardHeight)
    {
        // The scale factors are computed separately for each axis, and the 1e-6 floor keeps a
        // zero-size layout from dividing by zero.
        var sx = boardWidth / Math.Max(layoutWidth, 1e-6); var sy = boardHeight / Math.Max(layoutHeight, 1e-6);
        foreach (var r in regions)
        {
            // Each region is rebuilt with new, scaled points. Its ancestry is copied and gets a
            // "fit-repeat-to-board" step added, so the change can be traced. The results are
            // produced lazily, so callers call ToList to fix them.
            yield return new DesignRegion { Id = r.Id, SpeciesId = r.SpeciesId, Label = r.Label, Polygon = new Polygon2D(r.Polygon.Points.Select(p => new Point2D(p.X * sx, p.Y * sy)).ToArray()), ShapeRotationDegrees = r.ShapeRotationDegrees, GrainAngleDegrees = r.GrainAngleDegrees, Notes = r.Notes, Ancestry = r.Ancestry == null ? null : new RegionAncestry { SourcePieceId = r.Ancestry.SourcePieceId, SourceRegionId = r.Ancestry.SourceRegionId, MasterBlockRegionId = r.Ancestry.MasterBlockRegionId, BlockRow = r.Ancestry.BlockRow, BlockColumn = r.Ancestry.BlockColumn, AppliedTransform = r.Ancestry.AppliedTransform, Operations = r.Ancestry.Operations.Concat(new[] { "fit-repeat-to-board" }).ToList() } };
        }
    }
    /// <summary>
    /// Points are sorted by angle around their average. For the square (5,0),(10,0),(10,10),(5,10)
    /// with centre (7.5,5), the angles are about -2.03, -1.11, 1.11 and 2.03, which keeps that
    /// order.
    /// </summary>
    private static IReadOnlyList<Point2D> OrderAroundCentroid(IReadOnlyList<Point2D> points) { var c = new Point2D(points.Average(p => p.X), points.Average(p => p.Y)); return points.OrderBy(p => Math.Atan2(p.Y - c.Y, p.X - c.X)).ToArray(); }
    /// <summary>
    /// Labels come from the full catalog, and a rule missing from it shows its enum name.
    /// </summary>
    private string ArrangementLabel(RepeatRule rule) => AllVisibleArrangementOptions.FirstOrDefault(o => o.Rule == rule)?.Label ?? rule.ToString();

    /// <summary>
    /// This is the full arrangement catalog. The final flag marks rules that need a square base
    /// block. Thumbnails are small text grids with "\n" between rows.
    /// </summary>
    public static IReadOnlyList<RepeatArrangementOption> AllVisibleArrangementOptions { get; } = new[]
    {
        new RepeatArrangementOption("None", RepeatRule.None, "Repeats the base block unchanged.", "-> ->\n-> ->", false),
        new RepeatArrangementOption("Flip vertically on alternating rows", RepeatRule.FlipEveryOtherRowVertical, "Flips every other row of base blocks vertically.", "-> ->\nv  v", false),
        new RepeatArrangementOption("Flip vertically on alternating columns", RepeatRule.FlipEveryOtherColumnHorizontal, "Flips every other column of base blocks vertically.", "-> v\n-> v", false),
        new RepeatArrangementOption("Mirror horizontally on alternating rows", RepeatRule.MirrorEveryOtherRowHorizontal, "Mirrors every other row of base blocks horizontally.", "-> ->\n<- <-", false),
        new RepeatArrangementOption("Mirror horizontally on alternating columns", RepeatRule.MirrorEveryOtherColumnVertical, "Mirrors every other column of base blocks horizontally.", "-> <-\n-> <-", false),
        new RepeatArrangementOption("Mirror every other block horizontally", RepeatRule.CheckerboardHorizontalMirror, "Mirrors alternating base blocks horizontally in checkerboard order.", "-> <-\n<- ->", false),
        new RepeatArrangementOption("Flip every other block vertically", RepeatRule.CheckerboardVerticalFlip, "Flips alternating base blocks vertically in checkerboard order.", "-> v\nv  ->", false),
        new RepeatArrangementOption("Rotate every other block 180 degrees", RepeatRule.RotateEveryOtherBlock180, "Rotates alternating base blocks by 180 degrees. Symmetric base blocks may appear unchanged.", "-> <-\n<- ->", false),
        new RepeatArrangementOption("Checkerboard horizontal mirror", RepeatRule.MirrorEveryOtherBlockHorizontal, "Mirrors alternating checkerboard blocks horizontally.", "-> <-\n<- ->", false),
        new RepeatArrangementOption("Checkerboard vertical flip", RepeatRule.FlipEveryOtherBlockVertical, "Flips alternating checkerboard blocks vertically.", "-> v\nv  ->", false),
        new RepeatArrangementOption("Checkerboard 180-degree rotation", RepeatRule.CheckerboardAlternate180, "Rotates alternating checkerboard blocks by 180 degrees.", "-> <-\n<- ->", false),
        new RepeatArrangementOption("Four-way mirrored tiles", RepeatRule.FourWayMirroredTiles, "Uses none, horizontal mirror, vertical flip, and 180-degree rotation in each 2x2 group.", "-> <-\nv  ^", false),
        new RepeatArrangementOption("Alternating row reversal", RepeatRule.AlternatingRowReversal, "Reverses odd row order and mirrors those blocks horizontally. With identical repeated blocks this may look the same as horizontal row mirror.", "1 2 3\n<3 <2 <1", false),
        new RepeatArrangementOption("Alternating column reversal", RepeatRule.AlternatingColumnReversal, "Reverses odd column order and flips those blocks vertically. With identical repeated blocks this may look the same as vertical column flip.", "1 v\n2 v\n3 v", false),
        new RepeatArrangementOption("Rotate alternating rows 90 degrees clockwise", RepeatRule.RotateAlternatingRows90Clockwise, "Rotates every other row 90 degrees clockwise. Requires a square base block.", "-> ->\nv  v", true),
        new RepeatArrangementOption("Rotate alternating rows 90 degrees counterclockwise", RepeatRule.RotateAlternatingRows90Counterclockwise, "Rotates every other row 90 degrees counterclockwise. Requires a square base block.", "-> ->\n^  ^", true),
        new RepeatArrangementOption("Rotate alternating columns 90 degrees clockwise", RepeatRule.RotateAlternatingColumns90Clockwise, "Rotates every other column 90 degrees clockwise. Requires a square base block.", "-> v\n-> v", true),
        new RepeatArrangementOption("Rotate alternating columns 90 degrees counterclockwise", RepeatRule.RotateAlternatingColumns90Counterclockwise, "Rotates every other column 90 degrees counterclockwise. Requires a square base block.", "-> ^\n-> ^", true),
        new RepeatArrangementOption("Checkerboard 90 degrees clockwise", RepeatRule.Checkerboard90Clockwise, "Rotates alternating checkerboard blocks 90 degrees clockwise. Requires a square base block.", "-> v\nv  ->", true),
        new RepeatArrangementOption("Checkerboard 90 degrees counterclockwise", RepeatRule.Checkerboard90Counterclockwise, "Rotates alternating checkerboard blocks 90 degrees counterclockwise. Requires a square base block.", "-> ^\n^  ->", true),
        new RepeatArrangementOption("Alternate 90 degrees clockwise/counterclockwise", RepeatRule.Alternate90ClockwiseCounterclockwise, "Alternates 90-degree clockwise and counterclockwise rotations. Requires a square base block.", "v  ^\n^  v", true),
        new RepeatArrangementOption("Four-way rotation", RepeatRule.FourWayRotationalRepeat, "Applies 0, 90, 180, and 270 degrees by repeat-cell parity. Requires a square base block.", "-> v\n^  <-", true),
        new RepeatArrangementOption("Pinwheel clockwise", RepeatRule.PinwheelClockwise, "Creates clockwise 2x2 pinwheel orientation groups. Requires a square base block.", "-> v\n^  <-", true),
        new RepeatArrangementOption("Pinwheel counterclockwise", RepeatRule.PinwheelCounterclockwise, "Creates counterclockwise 2x2 pinwheel orientation groups. Requires a square base block.", "-> ^\nv  <-", true)
    };
    /// <summary>
    /// This public entry point lets other code write the same exception record, with an explicit
    /// file path.
    /// </summary>
    public static void LogExceptionForDiagnostics(Exception ex, RepeatBlockDesign? repeatBlock, string? path = null)
    {
        Log(ex, repeatBlock, path);
    }

    private static void Log(Exception ex, RepeatBlockDesign? repeatBlock = null, string? path = null)
    {
        // Without a path, CrashDiagnostics does the logging. With a path, the file path below
        // writes a text block instead.
        if (path == null) { CrashDiagnostics.Log(ex, "Repeat Block ViewModel"); return; }
        var target = path ?? Path.Combine("logs", "errors.log");
        Directory.CreateDirectory(Path.GetDirectoryName(target) ?? "logs");
        // Each entry is a timestamp, the exception type, message and stack, then the repeat
        // settings, with a blank line to separate it from the next entry.
        var lines = new List<string>
        {
            DateTime.Now.ToString("O"),
            "ExceptionType: " + ex.GetType().FullName,
            "Message: " + ex.Message,
            "StackTrace:",
            ex.StackTrace ?? ex.ToString(),
            "RepeatSettings:",
            "MasterExists: " + (repeatBlock?.MasterRegions.Count > 0),
            "RepeatX: " + repeatBlock?.RepeatCountX,
            "RepeatY: " + repeatBlock?.RepeatCountY,
            "Gap: " + repeatBlock?.GapBetweenBlocks.ToString("R"),
            "Pattern: " + repeatBlock?.Rule,
            string.Empty
        };
        File.AppendAllLines(target, lines);
    }
    /// <summary>
    /// CallerMemberName supplies the calling property's name, so the setters can call this without
    /// arguments.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
