/*
 * Draws the board design on a WPF canvas and turns mouse and keyboard input into edits on the view
 * model. Each redraw clears the canvas and rebuilds the grid, board, regions, repeat preview,
 * in-progress polygon and any drag preview from the view model's project. A shared scale and pan
 * map model coordinates to screen pixels. Mouse down picks a mode (pan, shape drag, polygon click,
 * handle resize or rotate, or move) and stores drag-start state in fields; mouse move acts on that
 * mode, and mouse up or lost capture clears it. View-model events trigger redraws, view resets and
 * preview fitting.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using EndGrainDesigner.Domain;
using EndGrainDesigner.Geometry;
using Microsoft.Win32;

namespace EndGrainDesigner.App;

public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel = new();
    private readonly HandleHitTestService _handleHitTest = new();
    private readonly List<Point2D> _polygonPoints = [];
    /// <summary>
    /// Screen position of the previous pointer event during a drag; panning adds the delta from it,
    /// and while it is null mouse move does nothing beyond cursor updates.
    /// </summary>
    private Point? _lastScreenPoint;
    /// <summary>
    /// Model point where the drag began; a move drag advances it after each step so each
    /// MoveSelected call gets only the new delta.
    /// </summary>
    private Point2D? _dragStartModel;
    /// <summary>
    /// Bounds of the selected region when a handle drag began; resizing always works from these, so
    /// repeated mouse moves do not compound.
    /// </summary>
    private Rect2D? _dragStartBounds;
    private bool _isPanning;
    private bool _isMoving;
    private bool _isRotating;
    private EditorHandleKind _activeHandle = EditorHandleKind.None;
    /// <summary>
    /// Rubber-band shape for the rectangle and triangle tools; its points are in screen pixels and
    /// it is re-added after each canvas clear.
    /// </summary>
    private Shape? _previewShape;
    /// <summary>
    /// Pixels per model unit; ToScreen multiplies by it and ToModel divides by it.
    /// </summary>
    private double _scale = 42;
    /// <summary>
    /// Screen offsets of the model origin, changed by panning, wheel zoom and fitting.
    /// </summary>
    private double _panX = 42;
    private double _panY = 42;
    /// <summary>
    /// Latest pointer position in model units, used for the rubber-band segment of an unfinished
    /// polygon.
    /// </summary>
    private Point2D? _lastPointerModel;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;
        _viewModel.ProjectVisualChanged += (_, _) => RenderDesign();
        _viewModel.DocumentResetRequested += (_, _) => ResetCanvasState();
        _viewModel.FitPreviewRequested += (_, _) => FitPreviewToView();
        // Fitting waits for Loaded so the canvas has a real size to fit into.
        Loaded += (_, _) => ResetCanvasState();
        // The grid extent depends on ActualWidth and ActualHeight, so a size change needs a
        // redraw.
        SizeChanged += (_, _) => RenderDesign();
    }

    /// <summary>
    /// Rebuilds the whole canvas from scratch; the drawing order sets the z-order, so the grid sits
    /// under the board, the board under regions, and previews on top.
    /// </summary>
    private void RenderDesign()
    {
        // Does nothing while the named canvas is not set.
        if (DesignCanvas is null) return;
        DesignCanvas.Children.Clear();
        DrawGrid();
        DrawBoard();

        // Region species ids are matched to the library ignoring case; ToDictionary throws if two
        // library ids differ only by case.
        var speciesById = _viewModel.Project.SpeciesLibrary.ToDictionary(s => s.Id, s => s, StringComparer.OrdinalIgnoreCase);
        foreach (var region in _viewModel.Project.TargetDesign)
        {
            DrawRegion(region, speciesById);
        }

        // Repeat-preview regions are drawn after the real design and get no labels or handles.
        foreach (var region in _viewModel.RepeatPreviewRegions)
        {
            DrawRegion(region, speciesById, preview: true);
        }

        DrawPolygonPreview();
        // Canvas clearing removed the drag preview, so it is added back last to stay on top.
        if (_previewShape is not null) DesignCanvas.Children.Add(_previewShape);
    }

    /// <summary>
    /// Draws the board as a filled rectangle plus a width label above it and a rotated height label
    /// on its left.
    /// </summary>
    private void DrawBoard()
    {
        var board = _viewModel.BoardBounds;
        var topLeft = ToScreen(new Point2D(board.X, board.Y));
        var bottomRight = ToScreen(new Point2D(board.Right, board.Bottom));
        // Math.Max keeps the rectangle at least one pixel in each direction.
        var rect = new Rectangle
        {
            Width = Math.Max(1, bottomRight.X - topLeft.X),
            Height = Math.Max(1, bottomRight.Y - topLeft.Y),
            Fill = new SolidColorBrush(Color.FromRgb(250, 248, 239)),
            Stroke = new SolidColorBrush(Color.FromRgb(35, 78, 80)),
            StrokeThickness = 3,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(rect, topLeft.X);
        Canvas.SetTop(rect, topLeft.Y);
        DesignCanvas.Children.Add(rect);
        // Placed 35 pixels left of the midpoint of the top edge and 24 pixels above it.
        AddText($"{board.Width:0.###} {_viewModel.Board.Unit}", topLeft.X + (bottomRight.X - topLeft.X) / 2 - 35, topLeft.Y - 24, true);
        // Rotated by -90 degrees so the height reads along the left edge, 36 pixels out from it
        // and shifted 35 pixels below its midpoint.
        var side = new TextBlock
        {
            Text = $"{board.Height:0.###} {_viewModel.Board.Unit}",
            FontWeight = FontWeights.Bold,
            Background = Brushes.White,
            Padding = new Thickness(4, 1, 4, 1),
            LayoutTransform = new RotateTransform(-90),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(side, topLeft.X - 36);
        Canvas.SetTop(side, topLeft.Y + (bottomRight.Y - topLeft.Y) / 2 + 35);
        DesignCanvas.Children.Add(side);
    }


    /// <summary>
    /// Draws one region polygon, styled by whether it is a preview, selected or outside the board,
    /// then its label, a grain line and, when selected, its handles.
    /// </summary>
    private void DrawRegion(DesignRegion region, IReadOnlyDictionary<string, WoodSpecies> species, bool preview = false)
    {
        // A region counts as outside when its bounding box is not inside the board within the
        // default tolerance.
        var outside = !new BoardEditor().IsInside(region.Polygon.Bounds(), _viewModel.BoardBounds, GeometryTolerance.Default);
        var selected = !preview && _viewModel.SelectedRegions.Contains(region);
        var shape = CreateRenderedRegionPolygon(region, species, preview, outside, selected, ToScreen);
        DesignCanvas.Children.Add(shape);

        var centroid = region.Polygon.Centroid();
        var pc = ToScreen(centroid);
        if (!preview)
        {
            // Preview copies get no label, so only the real regions carry text.
            AddText(ShortLabel(region, species), pc.X - 22, pc.Y - 12, false);
        }

        // The grain line is a dashed 32-pixel segment through the centroid along the unit X vector
        // rotated by the grain angle; a grain angle of 0 gives a horizontal line from 16 pixels
        // left of the centroid to 16 right of it.
        var angle = Vector2D.UnitX.Rotate(region.GrainAngleDegrees).Normalize();
        DesignCanvas.Children.Add(new Line
        {
            X1 = pc.X - angle.X * 16,
            Y1 = pc.Y - angle.Y * 16,
            X2 = pc.X + angle.X * 16,
            Y2 = pc.Y + angle.Y * 16,
            Stroke = Brushes.Black,
            StrokeThickness = 1.2,
            StrokeDashArray = [3, 3],
            IsHitTestVisible = false
        });

        if (selected) DrawHandles(region);
    }

    

    /// <summary>
    /// Draws a square marker at every handle except Rotation, then a circle at the rotation handle;
    /// markers are offset by half their size so they are centred on the handle point.
    /// </summary>
    private void DrawHandles(DesignRegion region)
    {
        foreach (var handle in _handleHitTest.ModelHandlePoints(region.Polygon.Bounds()).Where(p => p.Key != EditorHandleKind.Rotation))
        {
            var screen = ToScreen(handle.Value);
            var marker = new Rectangle { Width = 9, Height = 9, Fill = Brushes.White, Stroke = Brushes.DeepSkyBlue, StrokeThickness = 2, IsHitTestVisible = false };
            Canvas.SetLeft(marker, screen.X - 4.5);
            Canvas.SetTop(marker, screen.Y - 4.5);
            DesignCanvas.Children.Add(marker);
        }

        var rotate = ToScreen(HandleHitTestService.RotationHandlePoint(region.Polygon.Bounds()));
        var circle = new Ellipse { Width = 12, Height = 12, Fill = Brushes.White, Stroke = Brushes.MediumPurple, StrokeThickness = 2, IsHitTestVisible = false };
        Canvas.SetLeft(circle, rotate.X - 6);
        Canvas.SetTop(circle, rotate.Y - 6);
        DesignCanvas.Children.Add(circle);
    }

    /// <summary>
    /// Draws grid lines one model unit apart, covering at least 900 by 700 pixels.
    /// </summary>
    private void DrawGrid()
    {
        var width = Math.Max(900, ActualWidth);
        var height = Math.Max(700, ActualHeight);
        var gridPixels = _scale;
        // Starting at pan modulo scale lines the grid up with whole model coordinates; at scale 42
        // and pan 100 lines fall at 16, 58 and 100, the last being model x = 0.
        var x = _panX % gridPixels;
        while (x < width)
        {
            DesignCanvas.Children.Add(new Line { X1 = x, Y1 = 0, X2 = x, Y2 = height, Stroke = new SolidColorBrush(Color.FromRgb(210, 210, 205)), StrokeThickness = 1, IsHitTestVisible = false });
            x += gridPixels;
        }
        var y = _panY % gridPixels;
        while (y < height)
        {
            DesignCanvas.Children.Add(new Line { X1 = 0, Y1 = y, X2 = width, Y2 = y, Stroke = new SolidColorBrush(Color.FromRgb(210, 210, 205)), StrokeThickness = 1, IsHitTestVisible = false });
            y += gridPixels;
        }
    }

    /// <summary>
    /// Draws the polygon being placed as a dashed polyline through its vertices and on to the
    /// pointer.
    /// </summary>
    private void DrawPolygonPreview()
    {
        if (_polygonPoints.Count == 0) return;
        var poly = new Polyline { Stroke = Brushes.DeepSkyBlue, StrokeThickness = 2, StrokeDashArray = [4, 3], IsHitTestVisible = false };
        foreach (var point in _polygonPoints) poly.Points.Add(ToScreen(point));
        if (_lastPointerModel is { } pointer) poly.Points.Add(ToScreen(pointer));
        DesignCanvas.Children.Add(poly);
        // With two or more vertices, a fainter line runs from the pointer, or from the last vertex
        // if no pointer is known, back to the first vertex to show how the shape would close.
        if (_polygonPoints.Count >= 2)
        {
            var last = _lastPointerModel ?? _polygonPoints[^1];
            DesignCanvas.Children.Add(new Line
            {
                X1 = ToScreen(last).X, Y1 = ToScreen(last).Y,
                X2 = ToScreen(_polygonPoints[0]).X, Y2 = ToScreen(_polygonPoints[0]).Y,
                Stroke = Brushes.DeepSkyBlue,
                StrokeThickness = 1.4,
                StrokeDashArray = [2, 3],
                IsHitTestVisible = false
            });
        }
    }

    /// <summary>
    /// Adds a label at a screen position on a mostly opaque white background; labels ignore hit
    /// testing so they never block clicks on the canvas.
    /// </summary>
    private void AddText(string text, double x, double y, bool bold)
    {
        var label = new TextBlock
        {
            Text = text,
            FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold,
            Foreground = Brushes.Black,
            Background = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)),
            Padding = new Thickness(3, 1, 3, 1),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(label, x);
        Canvas.SetTop(label, y);
        DesignCanvas.Children.Add(label);
    }

    private void FitBoardToView() => FitBoundsToView(_viewModel.BoardBounds);

    /// <summary>
    /// Falls back to the board when there is no repeat preview, because BoundsOf needs at least one
    /// region.
    /// </summary>
    private void FitPreviewToView()
    {
        if (_viewModel.RepeatPreviewRegions.Count == 0)
        {
            FitBoardToView();
            RenderDesign();
            return;
        }
        FitBoundsToView(BoundsOf(_viewModel.RepeatPreviewRegions));
        RenderDesign();
    }

    /// <summary>
    /// Chooses a scale that fits the bounds with 90 pixels of slack in each direction, clamped to
    /// 12 to 120, and puts the bounds' top-left corner at screen (52, 52).
    /// </summary>
    private void FitBoundsToView(Rect2D bounds)
    {
        // Before layout the canvas reports no size, so 720 by 620 is assumed instead.
        var w = Math.Max(200, DesignCanvas.ActualWidth <= 0 ? 720 : DesignCanvas.ActualWidth);
        var h = Math.Max(200, DesignCanvas.ActualHeight <= 0 ? 620 : DesignCanvas.ActualHeight);
        // Example: a 900 by 700 canvas and 18 by 12 bounds give min(810/18, 610/12) = min(45,
        // 50.8) = 45.
        _scale = Math.Clamp(Math.Min((w - 90) / bounds.Width, (h - 90) / bounds.Height), 12, 120);
        _panX = 52 - bounds.X * _scale;
        _panY = 52 - bounds.Y * _scale;
    }

    /// <summary>
    /// Screen point = pan + model × scale; ToModel is its inverse.
    /// </summary>
    private Point ToScreen(Point2D p) => new(_panX + p.X * _scale, _panY + p.Y * _scale);

    private Point2D ToScreenPoint(Point2D p)
    {
        var s = ToScreen(p);
        return new Point2D(s.X, s.Y);
    }

    /// <summary>
    /// Converts a screen point to model units, rounds it to the nearest 1/16 unless Shift is held,
    /// then applies snapping.
    /// </summary>
    private Point2D ToModel(Point p)
    {
        var raw = new Point2D((p.X - _panX) / _scale, (p.Y - _panY) / _scale);
        // Example: raw x 3.30 becomes round(52.8) / 16 = 53 / 16 = 3.3125.
        var rounded = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
            ? raw
            : new Point2D(Math.Round(raw.X * 16) / 16d, Math.Round(raw.Y * 16) / 16d);
        return Snap(rounded, p);
    }

    /// <summary>
    /// Returns the nearest snap candidate within the pixel tolerance, or the point unchanged; Alt
    /// or the disabled snap setting turns it off.
    /// </summary>
    private Point2D Snap(Point2D model, Point screen)
    {
        if (!_viewModel.SnapEnabled || Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) return model;
        // The tolerance is set in pixels and turned into model units, so 8 pixels at scale 40 is
        // 0.2 units and the snap reach on screen stays the same at every zoom.
        var tolerance = _viewModel.SnapTolerancePixels / _scale;
        var candidates = new List<(Point2D Point, string Label)>();
        var board = _viewModel.BoardBounds;
        candidates.AddRange(new[] { new Point2D(board.X, board.Y), new Point2D(board.Right, board.Y), new Point2D(board.Right, board.Bottom), new Point2D(board.X, board.Bottom) }.Select(p => (p, "board corner")));
        // These four candidates project the point onto each board edge, with clamping keeping them
        // within the edge's span.
        candidates.Add((new Point2D(Math.Clamp(model.X, board.X, board.Right), board.Y), "board edge"));
        candidates.Add((new Point2D(Math.Clamp(model.X, board.X, board.Right), board.Bottom), "board edge"));
        candidates.Add((new Point2D(board.X, Math.Clamp(model.Y, board.Y, board.Bottom)), "board edge"));
        candidates.Add((new Point2D(board.Right, Math.Clamp(model.Y, board.Y, board.Bottom)), "board edge"));
        foreach (var region in _viewModel.Project.TargetDesign)
        {
            candidates.AddRange(region.Polygon.Points.Select(p => (p, "region vertex")));
            // Each edge runs from a vertex to the next, and the modulo joins the last vertex back
            // to the first.
            for (var i = 0; i < region.Polygon.Points.Count; i++)
            {
                var a = region.Polygon.Points[i];
                var b = region.Polygon.Points[(i + 1) % region.Polygon.Points.Count];
                candidates.Add((ClosestPointOnSegment(model, a, b), "region edge"));
            }
        }
        if (_viewModel.GridSpacing > 0)
            candidates.Add((new Point2D(Math.Round(model.X / _viewModel.GridSpacing) * _viewModel.GridSpacing, Math.Round(model.Y / _viewModel.GridSpacing) * _viewModel.GridSpacing), "grid"));

        // OrderBy is stable, so at equal distance the earlier candidate wins: board corners, then
        // board edges, regions, and the grid last.
        var best = candidates.Select(c => new { Point = c.Point, Label = c.Label, Distance = c.Point.DistanceTo(model) })
            .OrderBy(c => c.Distance).FirstOrDefault();
        if (best is not null && best.Distance <= tolerance)
        {
            // A successful snap also writes the status, so it reports on every mouse move that
            // snaps.
            _viewModel.Status = $"Snapped to {best.Label}: {best.Point.X:0.###}, {best.Point.Y:0.###}";
            return best.Point;
        }
        return model;
    }

    /// <summary>
    /// Projects p onto segment a–b and clamps the projection to the segment; a zero-length segment
    /// returns a.
    /// </summary>
    private static Point2D ClosestPointOnSegment(Point2D p, Point2D a, Point2D b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        if (Math.Abs(dx) < 1e-12 && Math.Abs(dy) < 1e-12) return a;
        // Example: a (0,0), b (4,0), p (5,2) gives t = 20 / 16 = 1.25, which is clamped to 1 and
        // returns (4,0).
        var t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / (dx * dx + dy * dy);
        t = Math.Clamp(t, 0, 1);
        return new Point2D(a.X + t * dx, a.Y + t * dy);
    }
    /// <summary>
    /// Zooms by 12 percent per wheel notch, clamped to 12 to 240 pixels per unit, while keeping the
    /// model point under the cursor fixed.
    /// </summary>
    private void DesignCanvas_OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var before = _scale;
        _scale = Math.Clamp(_scale * (e.Delta > 0 ? 1.12 : 0.88), 12, 240);
        var p = e.GetPosition(DesignCanvas);
        // The new pan comes from scaling the cursor's offset from the old pan by the zoom ratio;
        // at pan 0, cursor 100 and scale 40 to 44.8, pan becomes 100 − 100 × 1.12 = −12.
        _panX = p.X - (p.X - _panX) * (_scale / before);
        _panY = p.Y - (p.Y - _panY) * (_scale / before);
        RenderDesign();
    }

    /// <summary>
    /// Picks the drag mode from the tool and what lies under the pointer, records the start state
    /// and captures the mouse so the drag continues outside the canvas.
    /// </summary>
    private void DesignCanvas_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        DesignCanvas.Focus();
        var p = e.GetPosition(DesignCanvas);
        var modelPoint = ToModel(p);
        _lastPointerModel = modelPoint;
        _lastScreenPoint = p;
        _dragStartModel = modelPoint;
        // Holding Space pans with any tool.
        _isPanning = Keyboard.IsKeyDown(Key.Space) || _viewModel.CurrentTool == EditorTool.Pan;
        if (_isPanning)
        {
            DesignCanvas.CaptureMouse();
            return;
        }

        if (_viewModel.CurrentTool is EditorTool.Rectangle or EditorTool.Triangle)
        {
            // The preview starts empty; mouse move fills in its points.
            _previewShape = new Polygon { Stroke = Brushes.DeepSkyBlue, StrokeThickness = 2, Fill = new SolidColorBrush(Color.FromArgb(80, 30, 144, 255)), IsHitTestVisible = false };
            DesignCanvas.CaptureMouse();
            return;
        }

        if (_viewModel.CurrentTool == EditorTool.Polygon)
        {
            // A click within 10 pixels of the first vertex closes the polygon once it has at least
            // three vertices.
            if (_polygonPoints.Count >= 3 && modelPoint.DistanceTo(_polygonPoints[0]) <= 10.0 / _scale)
            {
                CompletePolygon();
                return;
            }
            _polygonPoints.Add(modelPoint);
            // On a double click the second click's point is added first and then the polygon is
            // completed.
            if (e.ClickCount >= 2 && _polygonPoints.Count >= 3) CompletePolygon();
            RenderDesign();
            return;
        }

        var hit = _viewModel.HitTest(modelPoint);
        // Handles of the current selection take priority over the region under the pointer, so a
        // handle that overlaps another region still starts a resize or rotation.
        var handle = HitSelectedHandle(p);
        if (handle != EditorHandleKind.None && _viewModel.SelectedRegion is not null)
        {
            _activeHandle = handle;
            _isRotating = handle == EditorHandleKind.Rotation;
            _isMoving = false;
            _dragStartBounds = _viewModel.SelectedRegion.Polygon.Bounds();
            // The undo scope is opened before the first change so the drag's edits carry this
            // label.
            _viewModel.BeginUndoScope(_isRotating ? "Rotate region" : "Resize region");
            _viewModel.Status = _isRotating ? "Rotating selected region." : $"Resizing selected region from {_activeHandle}.";
            DesignCanvas.CaptureMouse();
            e.Handled = true;
            return;
        }

        if (hit is null)
        {
            _viewModel.ClearSelection();
            return;
        }
        _viewModel.SelectRegion(hit, Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
        // The handle test runs again after selecting, because the click may lie on a handle of the
        // region that was just selected.
        _activeHandle = HitSelectedHandle(p);
        _isRotating = _activeHandle == EditorHandleKind.Rotation;
        // Anything that is not a handle starts a move.
        _isMoving = _activeHandle == EditorHandleKind.None && !_isRotating;
        _dragStartBounds = hit.Polygon.Bounds();
        if (_activeHandle != EditorHandleKind.None && !_isRotating) _viewModel.BeginUndoScope("Resize region");
        if (_isRotating) _viewModel.BeginUndoScope("Rotate region");
        if (_isMoving) _viewModel.BeginUndoScope("Move region");
        _viewModel.Status = _activeHandle != EditorHandleKind.None && !_isRotating ? $"Resizing selected region from {_activeHandle}." : _isRotating ? "Rotating selected region." : "Moving selected region.";
        DesignCanvas.CaptureMouse();
    }

    /// <summary>
    /// Carries out the active drag mode, or only updates the cursor when no drag is active.
    /// </summary>
    private void DesignCanvas_OnMouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(DesignCanvas);
        var model = ToModel(p);
        _lastPointerModel = model;
        // While drawing a polygon each move just redraws the rubber band, unless a pan is in
        // progress.
        if (_viewModel.CurrentTool == EditorTool.Polygon && !_isPanning)
        {
            RenderDesign();
            return;
        }
        // The cursor is only updated when not dragging, so it keeps its shape for the whole drag.
        if (!DesignCanvas.IsMouseCaptured) UpdateCursor(p);
        if (_lastScreenPoint is null) return;
        if (_isPanning && e.LeftButton == MouseButtonState.Pressed)
        {
            _panX += p.X - _lastScreenPoint.Value.X;
            _panY += p.Y - _lastScreenPoint.Value.Y;
            _lastScreenPoint = p;
            RenderDesign();
            return;
        }
        if (_previewShape is Polygon previewPolygon && _dragStartModel is not null && e.LeftButton == MouseButtonState.Pressed)
        {
            previewPolygon.Points.Clear();
            // The preview is rebuilt from the drag start to the current point on every move.
            var points = _viewModel.CurrentTool == EditorTool.Triangle ? TrianglePoints(_dragStartModel.Value, model) : RectanglePoints(_dragStartModel.Value, model);
            foreach (var point in points) previewPolygon.Points.Add(ToScreen(point));
            RenderDesign();
            return;
        }

        if (_activeHandle != EditorHandleKind.None && _activeHandle != EditorHandleKind.Rotation && _dragStartBounds is not null && e.LeftButton == MouseButtonState.Pressed)
        {
            // Shift keeps the aspect ratio here and also turns off 1/16 rounding in ToModel.
            ResizeFromHandle(model, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
            return;
        }

        if (_isRotating && _viewModel.SelectedRegion is not null && e.LeftButton == MouseButtonState.Pressed)
        {
            var c = _viewModel.SelectedRegion.Polygon.Centroid();
            // The +90 makes a pointer straight above the centroid, where atan2 gives −90 because
            // model Y grows downward, come out as 0 degrees.
            var angle = Math.Atan2(model.Y - c.Y, model.X - c.X) * 180 / Math.PI + 90;
            _viewModel.RotateSelectedTo(RegionEditor.NormalizeDegrees(angle));
            return;
        }

        if (_isMoving && _dragStartModel is not null && e.LeftButton == MouseButtonState.Pressed)
        {
            // Deltas are measured from the previous step, not from the first press, since
            // _dragStartModel is moved forward after each step.
            var dx = model.X - _dragStartModel.Value.X;
            var dy = model.Y - _dragStartModel.Value.Y;
            if (Math.Abs(dx) > 0 || Math.Abs(dy) > 0)
            {
                _viewModel.MoveSelected(dx, dy);
                _dragStartModel = model;
            }
        }
    }

    /// <summary>
    /// Commits a rectangle or triangle drag from its start to the release point, then always ends
    /// the drag and redraws.
    /// </summary>
    private void DesignCanvas_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var endModel = ToModel(e.GetPosition(DesignCanvas));
        if (_previewShape is Polygon && _dragStartModel is { } start)
        {
            try
            {
                if (_viewModel.CurrentTool == EditorTool.Triangle)
                    _viewModel.AddDrawnPolygon(TrianglePoints(start, endModel).ToArray());
                else
                    _viewModel.AddDrawnRectangle(start, endModel);
                // The tool returns to Select only after the shape was added; a failure leaves the
                // tool active and shows the error in the status.
                _viewModel.SetTool(EditorTool.Select);
            }
            catch (Exception ex) { _viewModel.Status = ex.Message; }
        }
        ClearDragState();
        RenderDesign();
    }

    private void DesignCanvas_OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        CancelDrawing();
    }

    /// <summary>
    /// Only move, rotate and resize drags are ended here; pan and shape-preview drags keep their
    /// state until the button is released.
    /// </summary>
    private void DesignCanvas_OnLostMouseCapture(object sender, MouseEventArgs e)
    {
        if (_isMoving || _isRotating || _activeHandle != EditorHandleKind.None)
            ClearDragState();
    }

    /// <summary>
    /// Handles editor shortcuts; Ctrl+Shift+Z must be checked before Ctrl+Z, or the plain undo
    /// branch would catch it first.
    /// </summary>
    private void Window_OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CancelDrawing();
            return;
        }
        if (e.Key == Key.Enter && _viewModel.CurrentTool == EditorTool.Polygon && _polygonPoints.Count >= 3)
        {
            CompletePolygon();
            return;
        }
        if (e.Key == Key.Delete)
        {
            _viewModel.BeginUndoScope("Delete regions");
            _viewModel.DeleteSelected();
            return;
        }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.D)
        {
            _viewModel.BeginUndoScope("Duplicate regions");
            _viewModel.DuplicateSelected();
            return;
        }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.C)
        {
            _viewModel.CopySelected();
            return;
        }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.V)
        {
            _viewModel.BeginUndoScope("Paste regions");
            _viewModel.Paste();
            return;
        }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && e.Key == Key.Z)
        {
            _viewModel.RedoCommand.Execute(null);
            return;
        }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Z)
        {
            _viewModel.UndoCommand.Execute(null);
            return;
        }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Y)
        {
            _viewModel.RedoCommand.Execute(null);
            return;
        }
        // Arrow keys nudge the selection by 1/16 unit, or 0.01 with Shift; Up is negative because
        // model Y grows downward on screen.
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 0.01 : (1.0 / 16.0);
        if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down) _viewModel.BeginUndoScope("Nudge regions");
        if (e.Key == Key.Left) _viewModel.MoveSelected(-step, 0);
        if (e.Key == Key.Right) _viewModel.MoveSelected(step, 0);
        if (e.Key == Key.Up) _viewModel.MoveSelected(0, -step);
        if (e.Key == Key.Down) _viewModel.MoveSelected(0, step);
    }

    private void SpeciesGrid_OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Deferred with BeginInvoke because CellEditEnding fires before the edited value is
        // written to the bound item.
        Dispatcher.BeginInvoke(() => _viewModel.RefreshVisualsFromSpeciesEdit());
    }

    private void AboutMenuItem_OnClick(object sender, RoutedEventArgs e)
    {
        // A modal, fixed-size about dialog owned by this window and centred over it.
        var dialog = new Window
        {
            Title = "About End Grain Designer",
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/EndGrainDesigner.ico")),
            Background = Brushes.White,
            Content = CreateAboutContent()
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Builds the about panel with logo, name, version, contact text and a hyperlink that opens its
    /// address through the shell.
    /// </summary>
    private static UIElement CreateAboutContent()
    {
        var panel = new StackPanel { Margin = new Thickness(28), Width = 360 };
        panel.Children.Add(new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/EndGrainDesignerLogo.png")),
            Width = 132,
            Height = 132,
            Margin = new Thickness(0, 0, 0, 14),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        panel.Children.Add(new TextBlock { Text = "End Grain Designer", FontSize = 22, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 2) });
        panel.Children.Add(new TextBlock { Text = "Version " + AppVersion(), FontSize = 11, Foreground = Brushes.DimGray, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 10) });
        panel.Children.Add(new TextBlock { Text = "© 2026 Oakridge Woodshop. All rights reserved.", TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 6) });
        panel.Children.Add(new TextBlock { Text = "Veteran-Owned Business", TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new TextBlock { Text = "Suggestions or questions contact", TextAlignment = TextAlignment.Center });
        panel.Children.Add(new TextBlock { Text = "contact@oakridge-woodshop.example", TextAlignment = TextAlignment.Center, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 12) });
        var website = new TextBlock { TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 18) };
        website.Inlines.Add("Website: ");
        var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run("https://oakridge-woodshop.example/egd")) { NavigateUri = new Uri("https://oakridge-woodshop.example/egd") };
        link.RequestNavigate += (_, args) => { Process.Start(new ProcessStartInfo(args.Uri.AbsoluteUri) { UseShellExecute = true }); args.Handled = true; };
        website.Inlines.Add(link);
        panel.Children.Add(website);
        panel.Children.Add(new Button { Content = "OK", Width = 84, HorizontalAlignment = HorizontalAlignment.Center, IsDefault = true, IsCancel = true });

        // The OK button is the last child; IsDefault and IsCancel let Enter and Escape trigger it,
        // and the click closes whatever window hosts it.
        if (panel.Children[^1] is Button ok)
            ok.Click += (_, _) => Window.GetWindow(ok)?.Close();
        return panel;
    }

    /// <summary>
    /// Prefers the informational version, then the assembly version, then "unknown".
    /// </summary>
    private static string AppVersion()
    {
        var info = typeof(MainWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return info ?? typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "unknown";
    }

    /// <summary>
    /// Sends the placed vertices to the view model as a new region; if that throws, the vertices
    /// are kept so the user can keep drawing or cancel.
    /// </summary>
    private void CompletePolygon()
    {
        try
        {
            _viewModel.AddDrawnPolygon(_polygonPoints);
            _polygonPoints.Clear();
            _lastPointerModel = null;
            _viewModel.SetTool(EditorTool.Select);
        }
        catch (Exception ex) { _viewModel.Status = ex.Message; }
        RenderDesign();
    }

    /// <summary>
    /// Throws away an unfinished polygon and any drag, then returns to the Select tool.
    /// </summary>
    private void CancelDrawing()
    {
        _polygonPoints.Clear();
        _lastPointerModel = null;
        _previewShape = null;
        _viewModel.SetTool(EditorTool.Select);
        ClearDragState();
        RenderDesign();
    }

    /// <summary>
    /// Resets every drag field, releases mouse capture and restores the arrow cursor; called when
    /// every drag ends.
    /// </summary>
    private void ClearDragState()
    {
        _previewShape = null;
        _lastScreenPoint = null;
        _dragStartModel = null;
        _dragStartBounds = null;
        _isPanning = _isMoving = _isRotating = false;
        _activeHandle = EditorHandleKind.None;
        DesignCanvas.ReleaseMouseCapture();
        DesignCanvas.Cursor = Cursors.Arrow;
    }

    /// <summary>
    /// Clears all drawing and drag state and refits the view to the board, as on load or when the
    /// view model asks for a reset.
    /// </summary>
    private void ResetCanvasState()
    {
        _polygonPoints.Clear();
        _lastPointerModel = null;
        ClearDragState();
        FitBoardToView();
        RenderDesign();
    }

    /// <summary>
    /// Tests handles in screen space through ToScreenPoint, so the hit radius stays in pixels at
    /// any zoom.
    /// </summary>
    private EditorHandleKind HitSelectedHandle(Point screen)
    {
        if (_viewModel.SelectedRegion is null) return EditorHandleKind.None;
        var bounds = _viewModel.SelectedRegion.Polygon.Bounds();
        return _handleHitTest.HitTest(bounds, new Point2D(screen.X, screen.Y), ToScreenPoint, HandleHitTestService.DefaultHitRadiusPixels);
    }

    private void UpdateCursor(Point screen)
    {
        DesignCanvas.Cursor = HitSelectedHandle(screen) switch
        {
            EditorHandleKind.TopLeft or EditorHandleKind.BottomRight => Cursors.SizeNWSE,
            EditorHandleKind.TopRight or EditorHandleKind.BottomLeft => Cursors.SizeNESW,
            EditorHandleKind.Top or EditorHandleKind.Bottom => Cursors.SizeNS,
            EditorHandleKind.Left or EditorHandleKind.Right => Cursors.SizeWE,
            EditorHandleKind.Rotation => Cursors.Hand,
            _ => Cursors.Arrow
        };
    }

    /// <summary>
    /// Computes new bounds from the bounds at drag start, the active handle and the pointer, then
    /// resizes the selection to them.
    /// </summary>
    private void ResizeFromHandle(Point2D model, bool preserveAspect)
    {
        if (_dragStartBounds is not Rect2D start) return;
        var target = _handleHitTest.ResizeBounds(start, _activeHandle, model, preserveAspect);
        _viewModel.ResizeSelectedToBounds(target.X, target.Y, target.Width, target.Height);
    }

    /// <summary>
    /// Orders the corners so a drag in any direction gives positive size; start (4,3) and end (1,5)
    /// give x 1, y 3, width 3, height 2.
    /// </summary>
    private static IEnumerable<Point2D> RectanglePoints(Point2D start, Point2D end)
    {
        return Polygon2D.Rectangle(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y)).Points;
    }

    /// <summary>
    /// Puts the base on the end point's row from the start X to the end X, with the apex midway on
    /// the start row; start (0,0) and end (4,3) give (0,3), (2,0), (4,3).
    /// </summary>
    private static IEnumerable<Point2D> TrianglePoints(Point2D start, Point2D end)
    {
        return [new Point2D(start.X, end.Y), new Point2D((start.X + end.X) / 2, start.Y), end];
    }

    /// <summary>
    /// Union of the regions' bounding boxes; Min and Max throw on an empty sequence.
    /// </summary>
    private static Rect2D BoundsOf(IEnumerable<DesignRegion> regions)
    {
        var all = regions.Select(r => r.Polygon.Bounds()).ToList();
        var minX = all.Min(b => b.X); var minY = all.Min(b => b.Y);
        var maxX = all.Max(b => b.Right); var maxY = all.Max(b => b.Bottom);
        return new Rect2D(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Builds the screen polygon for a region; stroke colour is picked in the order preview,
    /// selected, outside, normal, and dashes mark previews and outside regions.
    /// </summary>
    public static Polygon CreateRenderedRegionPolygon(DesignRegion region, IReadOnlyDictionary<string, WoodSpecies> species, bool preview, bool outside, bool selected, Func<Point2D, Point> toScreen)
    {
        var polygon = new Polygon
        {
            Stroke = preview ? Brushes.DodgerBlue : selected ? Brushes.DeepSkyBlue : outside ? Brushes.OrangeRed : Brushes.Black,
            StrokeThickness = selected ? 3.2 : outside ? 2.4 : 1.4,
            StrokeDashArray = (preview || outside) ? [5, 3] : null,
            Fill = BrushFor(region.SpeciesId, species),
            Opacity = preview ? 0.45 : 1,
            ToolTip = $"{region.Label}: {SpeciesName(region.SpeciesId, species)}; rotation {region.ShapeRotationDegrees:0.#}; grain {region.GrainAngleDegrees:0.#}",
            IsHitTestVisible = false
        };
        foreach (var point in region.Polygon.Points)
            polygon.Points.Add(toScreen(point));
        return polygon;
    }

    /// <summary>
    /// Uses the species display colour, grey when the id is unknown, and light grey when the colour
    /// string cannot be parsed.
    /// </summary>
    private static Brush BrushFor(string speciesId, IReadOnlyDictionary<string, WoodSpecies> species)
    {
        var color = species.TryGetValue(speciesId, out var found) ? found.DisplayColor : "#cccccc";
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }
        catch { return Brushes.LightGray; }
    }

    private static string SpeciesName(string speciesId, IReadOnlyDictionary<string, WoodSpecies> species) => species.TryGetValue(speciesId, out var found) ? found.DisplayName : speciesId;

    /// <summary>
    /// Builds upper-case initials from the species name's words, so "Black Walnut" gives "BW"; with
    /// no words it falls back to the first two characters of the id, and any region label goes on
    /// the line above.
    /// </summary>
    private static string ShortLabel(DesignRegion region, IReadOnlyDictionary<string, WoodSpecies> species)
    {
        var name = SpeciesName(region.SpeciesId, species);
        var initials = new string(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p[0]).ToArray()).ToUpper(CultureInfo.InvariantCulture);
        if (initials.Length == 0) initials = region.SpeciesId.Length <= 2 ? region.SpeciesId.ToUpperInvariant() : region.SpeciesId[..2].ToUpperInvariant();
        return string.IsNullOrWhiteSpace(region.Label) ? initials : $"{region.Label}\n{initials}";
    }
}
