/*
 * Turns a set of design regions into a repeatable master block and lays copies of it out on a
 * grid, applying per-cell rotation, flip, reversal and stagger rules. CreateMasterRegions shifts
 * chosen regions so their joint bounds start at the origin. GenerateFlattenedRegions validates a
 * design, then for each grid cell asks TransformFor for the cell's transform, maps every master
 * polygon through it and offsets the result into place. ApplyToTarget writes that flattened output
 * into the project's target design and board size. DetectSimpleRepeat works the other way,
 * guessing a grid from an existing target design and building a master from its first cell.
 */
using EndGrainDesigner.Geometry;

namespace EndGrainDesigner.Domain;

/// <summary>
/// Holds no state; every method works only from its arguments, so one instance can be shared across
/// calls in any order.
/// </summary>
public sealed class RepeatBlockService
{
    /// <summary>
    /// Copies the source regions, keeping their Ids, and shifts each by minus the min corner of
    /// their joint bounds, so regions spanning x 5..15 end up at 0..10. The unshifted bounds are
    /// returned through sourceBounds. Keeping the Ids lets generated tiles point back at them
    /// through MasterBlockRegionId.
    /// </summary>
    public IReadOnlyList<DesignRegion> CreateMasterRegions(IReadOnlyList<DesignRegion> sourceRegions, out Rect2D sourceBounds)
    {
        // Checked first because BoundsOf takes Min and Max over the list, and those throw on an
        // empty sequence.
        if (sourceRegions.Count == 0)
        {
            throw new InvalidOperationException("A master block needs at least one source region.");
        }

        sourceBounds = BoundsOf(sourceRegions);
        // Regions that are all points, or all lie on one line, give zero width or height, which
        // would make a block with no size.
        if (sourceBounds.Width <= 0 || sourceBounds.Height <= 0)
        {
            throw new InvalidOperationException("A master block needs positive width and height.");
        }

        // An out parameter can't be captured inside a lambda, so the bounds are copied into a
        // local first.
        var bounds = sourceBounds;
        return sourceRegions.Select(r => CloneMasterRegion(r, bounds)).ToList();
    }

    /// <summary>
    /// Builds RepeatCountY × RepeatCountX tiles, with one copy of every master region per tile, in
    /// row-major order by loop cell. The placement pitch is block size plus gap: with width 10 and
    /// gap 0.5, column 2 starts at x = 21, plus any stagger.
    /// </summary>
    public IReadOnlyList<DesignRegion> GenerateFlattenedRegions(RepeatBlockDesign design)
    {
        ValidateMaster(design);
        var output = new List<DesignRegion>();
        for (var row = 0; row < design.RepeatCountY; row++)
        {
            for (var column = 0; column < design.RepeatCountX; column++)
            {
                // The transform and the overrides are looked up by the loop cell. The position
                // uses the destination cell, which differs from the loop cell only under the two
                // reversal rules.
                var transform = TransformFor(design, row, column);
                var destinationColumn = DestinationColumn(design, row, column);
                var destinationRow = DestinationRow(design, row, column);
                var x = destinationColumn * (design.MasterBlockWidth + design.GapBetweenBlocks) + HorizontalStaggerOffset(design, row);
                var y = destinationRow * (design.MasterBlockHeight + design.GapBetweenBlocks) + VerticalStaggerOffset(design, column);
                foreach (var source in design.MasterRegions)
                {
                    // The polygon is transformed inside its own block first, then moved to the
                    // tile origin.
                    var transformed = TransformPolygon(source.Polygon, design.MasterBlockWidth, design.MasterBlockHeight, transform).Translate(x, y);
                    // The first override matching the loop cell wins. A missing override or a null
                    // SpeciesOverride keeps the master region's species.
                    var species = design.Overrides.FirstOrDefault(o => o.Row == row && o.Column == column)?.SpeciesOverride ?? source.SpeciesId;
                    // The label uses 1-based loop indices, so row 0, column 1 gives R1C2. Both
                    // angles add the tile's rotation and are normalized; flips leave them
                    // unchanged. SourceRegionId keeps the earliest known source: the master's
                    // ancestry value when it is not blank, otherwise the master region Id.
                    // Operations is a new list, so the master's own ancestry list is not changed.
                    output.Add(new DesignRegion
                    {
                        SpeciesId = species,
                        Label = $"{source.Label} R{row + 1}C{column + 1}",
                        Polygon = transformed,
                        ShapeRotationDegrees = RegionEditor.NormalizeDegrees(source.ShapeRotationDegrees + transform.RotationDegrees),
                        GrainAngleDegrees = RegionEditor.NormalizeDegrees(source.GrainAngleDegrees + transform.RotationDegrees),
                        Notes = source.Notes,
                        Ancestry = new RegionAncestry
                        {
                            SourcePieceId = source.Ancestry?.SourcePieceId ?? string.Empty,
                            MasterBlockRegionId = source.Id,
                            SourceRegionId = string.IsNullOrWhiteSpace(source.Ancestry?.SourceRegionId) ? source.Id : source.Ancestry!.SourceRegionId,
                            BlockRow = destinationRow,
                            BlockColumn = destinationColumn,
                            AppliedTransform = transform.Label,
                            Operations = (source.Ancestry?.Operations ?? new List<string>()).Concat(new[] { "repeat-block-preview" }).ToList()
                        }
                    });
                }
            }
        }

        return output;
    }

    /// <summary>
    /// Does nothing without a repeat block. Generation runs before any assignment, so a validation
    /// exception leaves the target design and board untouched. On success the target design is
    /// replaced as a whole, and the board takes the design's overall size.
    /// </summary>
    public void ApplyToTarget(EndGrainProject project)
    {
        if (project.RepeatBlock is null)
        {
            return;
        }

        project.TargetDesign = GenerateFlattenedRegions(project.RepeatBlock).ToList();
        project.Board.FinishedWidth = project.RepeatBlock.OverallWidth;
        project.Board.FinishedLength = project.RepeatBlock.OverallHeight;
    }

    /// <summary>
    /// Picks the cell's transform from the rule using row and column parity. An override for that
    /// cell then replaces rotation, horizontal flip and vertical flip separately, wherever its
    /// value is non-null. Rules that share a parity test share an arm; None and any unlisted rule
    /// give the identity.
    /// </summary>
    public RepeatBlockTransform TransformFor(RepeatBlockDesign design, int row, int column)
    {
        // Rotating a rectangle by 90 or 270 swaps its width and height, so the tile would no
        // longer match the grid pitch. Sides within 1e-6 of each other count as equal.
        if (RequiresSquareBase(design.Rule) && Math.Abs(design.MasterBlockWidth - design.MasterBlockHeight) > 0.000001)
        {
            throw new InvalidOperationException("90-degree arrangements require a square base block.");
        }

        var baseTransform = design.Rule switch
        {
            RepeatRule.FlipEveryOtherColumnHorizontal => new RepeatBlockTransform(0, false, column % 2 == 1),
            RepeatRule.FlipEveryOtherRowVertical => new RepeatBlockTransform(0, false, row % 2 == 1),
            RepeatRule.MirrorEveryOtherRowHorizontal => new RepeatBlockTransform(0, row % 2 == 1, false),
            RepeatRule.MirrorEveryOtherColumnVertical => new RepeatBlockTransform(0, column % 2 == 1, false),
            RepeatRule.MirrorEveryOtherBlockHorizontal or RepeatRule.CheckerboardHorizontalMirror => new RepeatBlockTransform(0, (row + column) % 2 == 1, false),
            RepeatRule.FlipEveryOtherBlockVertical or RepeatRule.CheckerboardVerticalFlip => new RepeatBlockTransform(0, false, (row + column) % 2 == 1),
            RepeatRule.RotateEveryOtherBlock180 => new RepeatBlockTransform((row + column) % 2 == 1 ? 180 : 0, false, false),
            RepeatRule.RotateEveryOtherColumn180 => new RepeatBlockTransform(column % 2 == 1 ? 180 : 0, false, false),
            RepeatRule.RotateEveryOtherRow180 => new RepeatBlockTransform(row % 2 == 1 ? 180 : 0, false, false),
            RepeatRule.CheckerboardAlternate180 => new RepeatBlockTransform((row + column) % 2 == 1 ? 180 : 0, false, false),
            RepeatRule.RotateAlternatingRows90Clockwise => new RepeatBlockTransform(row % 2 == 1 ? 90 : 0, false, false),
            RepeatRule.RotateAlternatingRows90Counterclockwise => new RepeatBlockTransform(row % 2 == 1 ? 270 : 0, false, false),
            RepeatRule.RotateAlternatingColumns90Clockwise => new RepeatBlockTransform(column % 2 == 1 ? 90 : 0, false, false),
            RepeatRule.RotateAlternatingColumns90Counterclockwise => new RepeatBlockTransform(column % 2 == 1 ? 270 : 0, false, false),
            RepeatRule.Checkerboard90Clockwise => new RepeatBlockTransform((row + column) % 2 == 1 ? 90 : 0, false, false),
            RepeatRule.Checkerboard90Counterclockwise => new RepeatBlockTransform((row + column) % 2 == 1 ? 270 : 0, false, false),
            RepeatRule.Alternate90ClockwiseCounterclockwise or RepeatRule.Alternate90And270 => new RepeatBlockTransform((row + column) % 2 == 0 ? 90 : 270, false, false),
            RepeatRule.MirrorCheckerboard => new RepeatBlockTransform(0, (row + column) % 2 == 1, false),
            RepeatRule.FourWayRotationalRepeat or RepeatRule.PinwheelClockwise => new RepeatBlockTransform(FourWayClockwise(row, column), false, false),
            RepeatRule.PinwheelCounterclockwise => new RepeatBlockTransform(FourWayCounterclockwise(row, column), false, false),
            RepeatRule.FourWayMirroredTiles => FourWayMirrorTransform(row, column),
            RepeatRule.AlternatingRowReversal => new RepeatBlockTransform(0, row % 2 == 1, false),
            RepeatRule.AlternatingColumnReversal => new RepeatBlockTransform(0, false, column % 2 == 1),
            _ => new RepeatBlockTransform(0, false, false)
        };

        var cell = design.Overrides.FirstOrDefault(o => o.Row == row && o.Column == column);
        if (cell is null)
        {
            return baseTransform;
        }

        return new RepeatBlockTransform(
            cell.RotationDegrees ?? baseTransform.RotationDegrees,
            cell.FlipHorizontal ?? baseTransform.FlipHorizontal,
            cell.FlipVertical ?? baseTransform.FlipVertical);
    }

    /// <summary>
    /// Guesses a plain grid from the target design: the smallest region width and height become the
    /// cell size, and the board must be a near whole multiple of that cell on both axes. Returns
    /// null when there are fewer than four regions, the board doesn't divide evenly, fewer than two
    /// cells fit on either axis, or no region falls in the first cell. Only the board size and the
    /// first cell are examined; the remaining regions are not compared with the master.
    /// </summary>
    public RepeatBlockDesign? DetectSimpleRepeat(EndGrainProject project)
    {
        if (project.TargetDesign.Count < 4)
        {
            return null;
        }

        var bounds = project.TargetDesign.Select(r => r.Polygon.Bounds()).ToList();
        var minW = bounds.Min(b => b.Width);
        var minH = bounds.Min(b => b.Height);
        var board = new BoardEditor().GetBoardBounds(project.Board);
        // Floating-point % leaves small remainders on either side of a whole multiple, so the
        // distance to the nearer multiple is checked. Example: 12 % 4 = 0 passes, 1.2 % 0.4 just
        // under 0.4 passes, 12.5 % 4 = 0.5 fails unless the tolerance is at least 0.5.
        var remX = Math.Abs(board.Width % minW);
        var remY = Math.Abs(board.Height % minH);
        if (Math.Min(remX, minW - remX) > project.Board.GeometryTolerance ||
            Math.Min(remY, minH - remY) > project.Board.GeometryTolerance)
        {
            return null;
        }

        // Rounding absorbs the small remainder accepted above, so a board 40.0001 wide with cells
        // of 10 gives 4.
        var countX = (int)Math.Round(board.Width / minW);
        var countY = (int)Math.Round(board.Height / minH);
        // At least two cells per axis are required, so any detected grid has four or more cells.
        if (countX < 2 || countY < 2)
        {
            return null;
        }

        // The first cell is every region whose bounds start before the next cell, less the
        // tolerance; a region that starts at minW or minH belongs to the next cell.
        var firstCell = project.TargetDesign.Where(r => r.Polygon.Bounds().X < minW - project.Board.GeometryTolerance && r.Polygon.Bounds().Y < minH - project.Board.GeometryTolerance).ToList();
        if (firstCell.Count == 0)
        {
            return null;
        }

        // The master is rebased to the origin. The detected design uses no rule, so generating it
        // repeats the first cell unchanged.
        var master = CreateMasterRegions(firstCell, out var sourceBounds);
        return new RepeatBlockDesign
        {
            MasterBlockWidth = minW,
            MasterBlockHeight = minH,
            RepeatCountX = countX,
            RepeatCountY = countY,
            Rule = RepeatRule.None,
            SourceType = "detected",
            MasterRegions = master.ToList()
        };
    }

    /// <summary>
    /// Throws for designs GenerateFlattenedRegions can't lay out: no master regions, a non-positive
    /// block size, or counts under one. It also rejects a custom stagger outside the open range
    /// between zero and the block side it shifts along; with width 10, a custom row offset of 10
    /// fails and 9.99 passes.
    /// </summary>
    private static void ValidateMaster(RepeatBlockDesign design)
    {
        if (design.MasterRegions.Count == 0)
        {
            throw new InvalidOperationException("Create a master block before generating a repeat layout.");
        }

        if (design.MasterBlockWidth <= 0 || design.MasterBlockHeight <= 0)
        {
            throw new InvalidOperationException("Master block dimensions must be positive.");
        }

        if (design.RepeatCountX < 1 || design.RepeatCountY < 1)
        {
            throw new InvalidOperationException("Repeat counts must be at least one.");
        }

        if (design.StaggerEdgeHandling == RepeatStaggerEdgeHandling.CropToCleanRectangle)
        {
            throw new InvalidOperationException("Crop to clean rectangle is coming later; keep full staggered layout is available now.");
        }

        if (design.StaggerLayout == RepeatStaggerLayout.StaggerRows &&
            design.StaggerAmountMode == RepeatStaggerAmountMode.Custom &&
            (design.CustomStaggerOffset <= 0 || design.CustomStaggerOffset >= design.MasterBlockWidth))
        {
            throw new InvalidOperationException("Custom row stagger must be greater than 0 and less than the base-block width.");
        }

        if (design.StaggerLayout == RepeatStaggerLayout.StaggerColumns &&
            design.StaggerAmountMode == RepeatStaggerAmountMode.Custom &&
            (design.CustomStaggerOffset <= 0 || design.CustomStaggerOffset >= design.MasterBlockHeight))
        {
            throw new InvalidOperationException("Custom column stagger must be greater than 0 and less than the base-block height.");
        }
    }

    /// <summary>
    /// Gives a new region with the same Id and a separate ancestry copy, shifted by minus the
    /// bounds' min corner.
    /// </summary>
    private static DesignRegion CloneMasterRegion(DesignRegion region, Rect2D bounds)
    {
        return new DesignRegion
        {
            Id = region.Id,
            SpeciesId = region.SpeciesId,
            Label = region.Label,
            Polygon = region.Polygon.Translate(-bounds.X, -bounds.Y),
            ShapeRotationDegrees = region.ShapeRotationDegrees,
            GrainAngleDegrees = region.GrainAngleDegrees,
            Notes = region.Notes,
            Ancestry = CloneAncestry(region.Ancestry)
        };
    }

    /// <summary>
    /// Transforming the block's four corners shows where the whole block lands. Subtracting that
    /// min corner from each transformed point keeps the tile's top-left at (0,0), so the caller's
    /// translation alone sets its place.
    /// </summary>
    private static Polygon2D TransformPolygon(Polygon2D polygon, double width, double height, RepeatBlockTransform transform)
    {
        var raw = new[]
        {
            new Point2D(0, 0),
            new Point2D(width, 0),
            new Point2D(width, height),
            new Point2D(0, height)
        }.Select(p => TransformPoint(p, width, height, transform)).ToArray();
        var blockBounds = new Polygon2D(raw).Bounds();
        return new Polygon2D(polygon.Points.Select(p => TransformPoint(p, width, height, transform).Translate(-blockBounds.X, -blockBounds.Y)).ToArray());
    }

    /// <summary>
    /// Flips happen before rotation and mirror about the block's own width and height. Rotation
    /// maps into the rotated frame: at 90, corner (4,0) of a 4×2 block goes to (2,4), giving a tile
    /// 2 wide and 4 tall. Normalized angles other than 90, 180 or 270 leave the point unchanged.
    /// </summary>
    private static Point2D TransformPoint(Point2D point, double width, double height, RepeatBlockTransform transform)
    {
        var x = transform.FlipHorizontal ? width - point.X : point.X;
        var y = transform.FlipVertical ? height - point.Y : point.Y;
        var p = new Point2D(x, y);
        return RegionEditor.NormalizeDegrees(transform.RotationDegrees) switch
        {
            90 => new Point2D(height - p.Y, p.X),
            180 => new Point2D(width - p.X, height - p.Y),
            270 => new Point2D(p.Y, width - p.X),
            _ => p
        };
    }

    /// <summary>
    /// Lists the rules that can give a 90 or 270 degree tile. Rules that use only 0 and 180 degrees
    /// or flips work with any rectangle. TransformFor enforces this check for every cell.
    /// </summary>
    public static bool RequiresSquareBase(RepeatRule rule) =>
        rule is RepeatRule.RotateAlternatingRows90Clockwise or
            RepeatRule.RotateAlternatingRows90Counterclockwise or
            RepeatRule.RotateAlternatingColumns90Clockwise or
            RepeatRule.RotateAlternatingColumns90Counterclockwise or
            RepeatRule.Checkerboard90Clockwise or
            RepeatRule.Checkerboard90Counterclockwise or
            RepeatRule.Alternate90ClockwiseCounterclockwise or
            RepeatRule.Alternate90And270 or
            RepeatRule.FourWayRotationalRepeat or
            RepeatRule.PinwheelClockwise or
            RepeatRule.PinwheelCounterclockwise;

    /// <summary>
    /// Going (0,0), (0,1), (1,1), (1,0) around each 2×2 group adds 90 degrees at every step.
    /// </summary>
    private static int FourWayClockwise(int row, int column) => (row % 2, column % 2) switch
    {
        (0, 0) => 0,
        (0, 1) => 90,
        (1, 1) => 180,
        _ => 270
    };

    /// <summary>
    /// Takes the same walk as FourWayClockwise but subtracts 90 at each step, so (0,1) gets 270 and
    /// (1,0) gets 90.
    /// </summary>
    private static int FourWayCounterclockwise(int row, int column) => (row % 2, column % 2) switch
    {
        (0, 0) => 0,
        (0, 1) => 270,
        (1, 1) => 180,
        _ => 90
    };

    /// <summary>
    /// Each 2×2 group holds the original, a horizontal mirror, a vertical mirror, and at (1,1) a
    /// 180 turn, which equals flipping on both axes.
    /// </summary>
    private static RepeatBlockTransform FourWayMirrorTransform(int row, int column) => (row % 2, column % 2) switch
    {
        (0, 0) => new RepeatBlockTransform(0, false, false),
        (0, 1) => new RepeatBlockTransform(0, true, false),
        (1, 0) => new RepeatBlockTransform(0, false, true),
        _ => new RepeatBlockTransform(180, false, false)
    };

    /// <summary>
    /// Under AlternatingRowReversal, odd rows fill in reverse column order: with four columns, loop
    /// column 0 lands in column 3. TransformFor also mirrors those rows.
    /// </summary>
    private static int DestinationColumn(RepeatBlockDesign design, int row, int column)
    {
        if (design.Rule == RepeatRule.AlternatingRowReversal && row % 2 == 1)
        {
            return design.RepeatCountX - 1 - column;
        }

        return column;
    }

    /// <summary>
    /// Under AlternatingColumnReversal, odd columns fill in reverse row order, and TransformFor
    /// flips those columns vertically.
    /// </summary>
    private static int DestinationRow(RepeatBlockDesign design, int row, int column)
    {
        if (design.Rule == RepeatRule.AlternatingColumnReversal && column % 2 == 1)
        {
            return design.RepeatCountY - 1 - row;
        }

        return row;
    }

    /// <summary>
    /// Only odd loop rows shift, by EffectiveStaggerOffset along x. Even rows and non-row layouts
    /// get 0.
    /// </summary>
    private static double HorizontalStaggerOffset(RepeatBlockDesign design, int row)
    {
        if (design.StaggerLayout != RepeatStaggerLayout.StaggerRows || row % 2 != 1)
        {
            return 0;
        }

        return design.EffectiveStaggerOffset;
    }

    /// <summary>
    /// Only odd loop columns shift, by EffectiveStaggerOffset along y. Even columns and non-column
    /// layouts get 0.
    /// </summary>
    private static double VerticalStaggerOffset(RepeatBlockDesign design, int column)
    {
        if (design.StaggerLayout != RepeatStaggerLayout.StaggerColumns || column % 2 != 1)
        {
            return 0;
        }

        return design.EffectiveStaggerOffset;
    }

    /// <summary>
    /// Null stays null. The Operations list is copied, so changes to the clone's list don't reach
    /// the source.
    /// </summary>
    private static RegionAncestry? CloneAncestry(RegionAncestry? ancestry)
    {
        if (ancestry is null)
        {
            return null;
        }

        return new RegionAncestry
        {
            SourcePieceId = ancestry.SourcePieceId,
            SourceRegionId = ancestry.SourceRegionId,
            MasterBlockRegionId = ancestry.MasterBlockRegionId,
            BlockRow = ancestry.BlockRow,
            BlockColumn = ancestry.BlockColumn,
            AppliedTransform = ancestry.AppliedTransform,
            Operations = ancestry.Operations.ToList()
        };
    }

    /// <summary>
    /// Returns the union of every region's bounding box: boxes (0,0,4,2) and (3,1,5,5), given as x,
    /// y, width, height, give (0,0,8,6). Callers make sure the list is not empty.
    /// </summary>
    private static Rect2D BoundsOf(IReadOnlyList<DesignRegion> regions)
    {
        var bounds = regions.Select(r => r.Polygon.Bounds()).ToList();
        var minX = bounds.Min(b => b.X);
        var minY = bounds.Min(b => b.Y);
        var maxX = bounds.Max(b => b.Right);
        var maxY = bounds.Max(b => b.Bottom);
        return new Rect2D(minX, minY, maxX - minX, maxY - minY);
    }
}
