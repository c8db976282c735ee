/*
 * Code-behind for the annotation editor window. It decodes the capture's PNG into the backdrop and
 * sizes the canvas host, image and shape layer to its pixel size. It wires tool tiles, colour
 * swatches, shortcuts and output buttons to an EditorViewModel. Tool and colour changes go from
 * handlers into the viewmodel and come back to the chrome through its PropertyChanged event, which
 * toggles .active classes and relabels the properties header. A left-button drag builds an
 * in-flight Shape that is redrawn on each move and handed to the viewmodel's State on release,
 * unless it moved under 3 px. Copy, Save and PureRef all start from ExportPng and report the
 * outcome through Toaster.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using RefDrop.Editor;
using RefDrop.Services;
using RefDrop.ViewModels;
using ToolId = RefDrop.Editor.ToolId;
using Shape = RefDrop.Editor.Shape;
using Path = Avalonia.Controls.Shapes.Path;

namespace RefDrop.Views;

/// <summary>
/// Annotation editor: tool tiles (Select/Arrow/Rect/Ellipse/Text/Blur), drag-to-draw,
/// Undo/Redo, colour palette, Copy/Save/PureRef actions. The canvas is sized at runtime
/// to whatever PNG dimensions the capture flow hands in.
/// </summary>
public partial class EditorWindow : Window
{
    /// <summary>
    /// Single source of truth for the active tool, stroke colour and width, and undo state; every
    /// handler below reads or writes through it.
    /// </summary>
    private readonly EditorViewModel _vm;
    private readonly byte[] _sourcePng;

    // Runtime hooks into the XAML tree (set after InitializeComponent).
    private Image _backdrop = null!;
    /// <summary>
    /// These fields are filled by name lookups in the constructor. The `!` only silences nullable
    /// warnings, so a name missing from the XAML leaves the field null until first use.
    /// </summary>
    private Canvas _shapeLayer = null!;
    private Grid _canvasHost = null!;
    private StackPanel _swatchRow = null!;
    /// <summary>
    /// Tool tiles show selection purely through the "active" style class, which UpdateToolButtons
    /// toggles.
    /// </summary>
    private Button _btnSelect = null!, _btnArrow = null!, _btnRect = null!, _btnEllipse = null!, _btnText = null!, _btnBlur = null!;
    private Path _propHeaderIcon = null!;
    private TextBlock _propHeaderText = null!;

    // Current drag preview — committed to the VM on pointer-release.
    private Shape? _inFlight;
    /// <summary>
    /// Drag start in shape-layer coordinates; it also becomes the in-flight shape's Start.
    /// </summary>
    private Point _pressOrigin;

    // Active text editor — non-null while the user is typing into an overlay TextBox.
    private TextBox? _textEditor;
    private Point _textEditorOrigin;

    /// <summary>
    /// Parameterless constructor kept only for the XAML designer. Production callers
    /// use the byte-carrying constructor.
    /// </summary>
    public EditorWindow() : this(Array.Empty<byte>(), null) { }

    /// <param name="pngBytes">PNG image to use as the editor backdrop. Empty = demo/design-time.</param>
    /// <param name="settings">Passed through to the viewmodel.</param>
    public EditorWindow(byte[] pngBytes, SettingsService? settings = null)
    {
        // Must run before the FindControl lookups below, since the named controls only exist once
        // the XAML is loaded.
        InitializeComponent();
        _vm = new EditorViewModel(settings);
        // Makes the viewmodel available to the XAML bindings.
        DataContext = _vm;
        _sourcePng = pngBytes;

        // Lookups are by x:Name, so renaming a control in the XAML breaks them without a compile
        // error.
        _backdrop = this.FindControl<Image>("Backdrop")!;
        _shapeLayer = this.FindControl<Canvas>("ShapeLayer")!;
        _canvasHost = this.FindControl<Grid>("CanvasHost")!;
        _swatchRow = this.FindControl<StackPanel>("SwatchRow")!;
        _btnSelect = this.FindControl<Button>("BtnToolSelect")!;
        _btnArrow = this.FindControl<Button>("BtnToolArrow")!;
        _btnRect = this.FindControl<Button>("BtnToolRect")!;
        _btnEllipse = this.FindControl<Button>("BtnToolEllipse")!;
        _btnText = this.FindControl<Button>("BtnToolText")!;
        _btnBlur = this.FindControl<Button>("BtnToolBlur")!;
        _propHeaderIcon = this.FindControl<Path>("PropHeaderIcon")!;
        _propHeaderText = this.FindControl<TextBlock>("PropHeaderText")!;

        // An empty array skips decoding entirely, so the controls keep their XAML sizes (the
        // designer path).
        if (pngBytes.Length > 0)
        {
            using var ms = new MemoryStream(pngBytes);
            var bmp = new Bitmap(ms);
            _backdrop.Source = bmp;
            // Image, host and shape layer all get the bitmap's pixel size. Shape coordinates taken
            // from the shape layer therefore line up 1:1 with image pixels, e.g. a 1920×1080
            // capture gives a 1920×1080 canvas.
            _backdrop.Width = bmp.PixelSize.Width;
            _backdrop.Height = bmp.PixelSize.Height;
            _canvasHost.Width = bmp.PixelSize.Width;
            _canvasHost.Height = bmp.PixelSize.Height;
            _shapeLayer.Width = bmp.PixelSize.Width;
            _shapeLayer.Height = bmp.PixelSize.Height;
        }

        // Chrome is built and synced to the viewmodel's initial values before subscribing, so it
        // starts correct without waiting for a change event.
        BuildSwatches();
        UpdateToolButtons();
        UpdatePropertiesHeader();

        _vm.PropertyChanged += (_, e) =>
        {
            // A colour change also refreshes tool tiles and a tool change also refreshes swatches;
            // only a tool change relabels the header.
            if (e.PropertyName is nameof(EditorViewModel.ActiveTool) or nameof(EditorViewModel.StrokeColor))
            {
                UpdateToolButtons();
                UpdateSwatchSelection();
            }
            if (e.PropertyName == nameof(EditorViewModel.ActiveTool))
                UpdatePropertiesHeader();
        };
        _vm.Shapes.CollectionChanged += OnShapesChanged;
        // LanguageChanged is static and would otherwise keep this window reachable after close, so
        // the Closed handler detaches it.
        LocalizationService.LanguageChanged += OnLanguageChanged;
        Closed += (_, _) => LocalizationService.LanguageChanged -= OnLanguageChanged;

        // Window-level handler, so shortcuts work regardless of which child has focus, except
        // while a text editor is open (see OnKeyDown).
        KeyDown += OnKeyDown;
    }

    private void OnLanguageChanged()
    {
        // Re-pin the header label whenever the chrome language flips.
        UpdatePropertiesHeader();
    }

    /// <summary>
    /// Rebuilds the whole swatch row from scratch. It contains one ring-wrapped button per palette
    /// colour, then one custom-colour button.
    /// </summary>
    private void BuildSwatches()
    {
        _swatchRow.Children.Clear();
        foreach (var color in PaletteColors)
        {
            var btn = new Button
            {
                Classes = { "swatch" },
                Background = new SolidColorBrush(color),
                Tag = color,
            };
            // foreach gives each iteration its own `color`, so every button sets its own colour
            // rather than the last one.
            btn.Click += (_, _) => _vm.StrokeColor = color;

            // Outer wrapper that draws the halo (rounded border). The button itself is
            // the coloured disc; the wrapper paints the ring around it.
            var wrapper = new Border
            {
                CornerRadius = new CornerRadius(15),
                Padding = new Thickness(2),
                BorderThickness = new Thickness(1.5),
                BorderBrush = Brushes.Transparent,
                Child = btn,
                Tag = "ring",
            };
            // UpdateSwatchSelection later finds these wrappers by their "ring" Tag.
            _swatchRow.Children.Add(wrapper);
        }

        // Custom-color swatch — appended after the presets, showing a "+" icon.
        var borderMuted = Application.Current?.FindResource("BorderDefault") as IBrush
                          ?? Brushes.Gray;
        // Theme resources may be absent (e.g. no Application in the designer); gray is the
        // fallback for both brushes.
        var textMuted = Application.Current?.FindResource("TextTertiary") as IBrush
                        ?? Brushes.Gray;
        var customIcon = Application.Current?.FindResource("IconPlus") as Geometry;
        var customBtn = new Button
        {
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(13),
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            BorderBrush = borderMuted,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // The tooltip string is resolved once, when the row is built.
        ToolTip.SetTip(customBtn, LocalizationService.Get("Editor.Properties.CustomColor.Tip"));
        if (customIcon is not null)
        {
            customBtn.Content = new Path
            {
                Width = 12,
                Height = 12,
                Stretch = Stretch.Uniform,
                Data = customIcon,
                Stroke = textMuted,
                StrokeThickness = 1.7,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
            };
        }
        // Clicking the custom swatch only shows an info toast; it does not change StrokeColor.
        customBtn.Click += (_, _) => Toaster.Info(
            LocalizationService.Get("Editor.Toast.CustomColor.Title"),
            LocalizationService.Get("Editor.Toast.CustomColor.Body"));
        // Added bare, without a ring wrapper, so selection updates skip it.
        _swatchRow.Children.Add(customBtn);

        UpdateSwatchSelection();
    }

    /// <summary>
    /// Marks the swatch whose Tag colour equals the viewmodel's StrokeColor. If no preset matches,
    /// no swatch is marked.
    /// </summary>
    private void UpdateSwatchSelection()
    {
        // Resolve accent halo brush from live resources (theme-friendly).
        if (Application.Current?.FindResource("Accent") is not ISolidColorBrush accentBrush)
        {
            // Used only when the theme has no solid "Accent" brush; only its RGB is kept below.
            accentBrush = new SolidColorBrush(Color.FromArgb(77, 91, 141, 239));
        }
        // The halo reuses the accent RGB but forces alpha 77 of 255 (about 30%), whatever the
        // theme brush's own opacity.
        var haloBrush = new SolidColorBrush(Color.FromArgb(
            77, accentBrush.Color.R, accentBrush.Color.G, accentBrush.Color.B));

        foreach (var child in _swatchRow.Children)
        {
            // Filters out the custom-colour button and anything else not built as a ring wrapper.
            if (child is not Border wrapper || wrapper.Tag as string != "ring") continue;
            if (wrapper.Child is not Button btn) continue;
            if (btn.Tag is not Color color) continue;
            var isActive = color == _vm.StrokeColor;
            if (isActive) btn.Classes.Add("active");
            else btn.Classes.Remove("active");
            wrapper.BorderBrush = isActive ? haloBrush : Brushes.Transparent;
        }
    }

    /// <summary>
    /// At most one tile gets "active"; a tool value outside these six clears them all.
    /// </summary>
    private void UpdateToolButtons()
    {
        SetTileActive(_btnSelect, _vm.ActiveTool == ToolId.Select);
        SetTileActive(_btnArrow, _vm.ActiveTool == ToolId.Arrow);
        SetTileActive(_btnRect, _vm.ActiveTool == ToolId.Rect);
        SetTileActive(_btnEllipse, _vm.ActiveTool == ToolId.Ellipse);
        SetTileActive(_btnText, _vm.ActiveTool == ToolId.Text);
        SetTileActive(_btnBlur, _vm.ActiveTool == ToolId.Blur);
    }

    private static void SetTileActive(Button b, bool active)
    {
        // We just toggle the .active class here; the styles do the rest.
        if (active) b.Classes.Add("active");
        else b.Classes.Remove("active");
    }

    /// <summary>
    /// Maps the active tool to a localization key and an icon resource; unknown tools fall back to
    /// the generic header key with the pointer icon.
    /// </summary>
    private void UpdatePropertiesHeader()
    {
        var (key, iconKey) = _vm.ActiveTool switch
        {
            ToolId.Select  => ("Editor.Tool.Select.Label",  "IconPointer"),
            ToolId.Arrow   => ("Editor.Tool.Arrow.Label",   "IconArrowTool"),
            ToolId.Rect    => ("Editor.Tool.Rect.Label",    "IconRect"),
            ToolId.Ellipse => ("Editor.Tool.Ellipse.Label", "IconEllipse"),
            ToolId.Text    => ("Editor.Tool.Text.Label",    "IconType"),
            ToolId.Blur    => ("Editor.Tool.Blur.Label",    "IconDroplet"),
            _              => ("Editor.Properties.Header",  "IconPointer"),
        };
        // The label is looked up on each call, which is why language changes re-run this method.
        _propHeaderText.Text = LocalizationService.Get(key);
        // If the icon resource is missing, the previous icon stays in place.
        if (Application.Current?.FindResource(iconKey) is Geometry g)
            _propHeaderIcon.Data = g;
    }

    // ---- Tool buttons ----
    private void OnToolSelect(object sender, RoutedEventArgs e) => _vm.ActiveTool = ToolId.Select;
    /// <summary>
    /// Setting ActiveTool raises PropertyChanged, which updates tiles, swatches and header through
    /// the constructor's subscription.
    /// </summary>
    private void OnToolArrow(object sender, RoutedEventArgs e) => _vm.ActiveTool = ToolId.Arrow;
    private void OnToolRect(object sender, RoutedEventArgs e) => _vm.ActiveTool = ToolId.Rect;
    private void OnToolEllipse(object sender, RoutedEventArgs e) => _vm.ActiveTool = ToolId.Ellipse;
    private void OnToolText(object sender, RoutedEventArgs e) => _vm.ActiveTool = ToolId.Text;
    private void OnToolBlur(object sender, RoutedEventArgs e) => _vm.ActiveTool = ToolId.Blur;

    /// <summary>
    /// Only shows a localized info toast; no editor state changes.
    /// </summary>
    private void OnToolStub(object sender, RoutedEventArgs e)
    {
        Toaster.Info(
            LocalizationService.Get("Editor.Toast.ToolStub.Title"),
            LocalizationService.Get("Editor.Toast.ToolStub.Body"));
    }

    /// <summary>
    /// Same undo/redo entry points as the Ctrl+Z / Ctrl+Y shortcuts in OnKeyDown.
    /// </summary>
    private void OnUndoClick(object sender, RoutedEventArgs e) => _vm.State.Undo();
    private void OnRedoClick(object sender, RoutedEventArgs e) => _vm.State.Redo();

    // ---- Zoom — placeholder toast ----
    private void OnZoomInClick(object sender, RoutedEventArgs e) =>
        Toaster.Info(LocalizationService.Get("Editor.Toast.ZoomComing.Title"),
                     LocalizationService.Get("Editor.Toast.ZoomComing.Body"));
    private void OnZoomOutClick(object sender, RoutedEventArgs e) =>
        Toaster.Info(LocalizationService.Get("Editor.Toast.ZoomComing.Title"),
                     LocalizationService.Get("Editor.Toast.ZoomComing.Body"));

    // ---- Final action buttons ----
    [SupportedOSPlatform("windows6.1")]
    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        // A null export ends the action silently, with no toast.
        var bytes = ExportPng();
        if (bytes is null) return;
        try
        {
            OutputService.CopyToClipboard(bytes);
            // The toast body is the canvas size as integers, e.g. "1920×1080".
            Toaster.Success(
                LocalizationService.Get("Editor.Toast.Copied.Title"),
                $"{(int)_canvasHost.Width}×{(int)_canvasHost.Height}");
        }
        catch (Exception ex)
        {
            Toaster.Error(
                LocalizationService.Get("Editor.Toast.CopyFailed.Title"),
                ex.Message);
        }
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var bytes = ExportPng();
        if (bytes is null) return;
        try
        {
            // SaveToFile picks the path; the toast shows only its file name.
            var path = OutputService.SaveToFile(bytes);
            Toaster.Success(
                LocalizationService.Get("Editor.Toast.Saved.Title"),
                System.IO.Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            Toaster.Error(
                LocalizationService.Get("Editor.Toast.SaveFailed.Title"),
                ex.Message);
        }
    }

    /// <summary>
    /// Platform annotation, as on OnCopyClick, because both handlers reach the clipboard.
    /// </summary>
    [SupportedOSPlatform("windows6.1")]
    private async void OnPureRefClick(object sender, RoutedEventArgs e)
    {
        var bytes = ExportPng();
        if (bytes is null) return;
        try
        {
            // Run on a background thread so the round-trip never stalls the UI. The
            // continuation runs back on the UI thread for the Toaster call.
            var ok = await Task.Run(() => OutputService.TryPasteToPureRef(bytes));
            // A false result means the paste didn't happen, so the image goes to the clipboard
            // instead and a warning is shown.
            if (ok)
            {
                Toaster.Success(
                    LocalizationService.Get("Editor.Toast.SentToPureRef.Title"),
                    $"{(int)_canvasHost.Width}×{(int)_canvasHost.Height}");
            }
            else
            {
                // If this fallback copy throws, the catch below reports it under the PureRef
                // failure title.
                OutputService.CopyToClipboard(bytes);
                Toaster.Warning(
                    LocalizationService.Get("Editor.Toast.PureRefNotRunning.Title"),
                    LocalizationService.Get("Editor.Toast.PureRefNotRunning.Body"));
            }
        }
        catch (Exception ex)
        {
            Toaster.Error(
                LocalizationService.Get("Editor.Toast.PureRefFailed.Title"),
                ex.Message);
        }
    }

    // ---- Drag pipeline — in-flight preview, commit on release ----
    private void OnCanvasPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // GetCurrentPoint is used to read button state; right or middle presses are ignored.
        var p = e.GetCurrentPoint(_shapeLayer);
        if (!p.Properties.IsLeftButtonPressed) return;

        // Text is single-shot: click to place an editing box, then type. Drag is
        // ignored entirely.
        if (_vm.ActiveTool == ToolId.Text)
        {
            // If a previous editor is still open, commit/close it before starting a new one.
            if (_textEditor is not null) CommitTextEditor();
            // The click point is in shape-layer coordinates, matching image pixels.
            BeginTextEditor(e.GetPosition(_shapeLayer));
            e.Handled = true;
            return;
        }

        // Blur commits the same way as Rect/Ellipse.
        var shapeType = _vm.ActiveTool switch
        {
            ToolId.Arrow => ShapeType.Arrow,
            ToolId.Rect => ShapeType.Rect,
            ToolId.Ellipse => ShapeType.Ellipse,
            ToolId.Blur => ShapeType.Blur,
            _ => (ShapeType?)null,
        };
        // Select, and any tool not mapped above, starts no drag: no preview and no pointer
        // capture.
        if (shapeType is null) return;

        _pressOrigin = e.GetPosition(_shapeLayer);
        // Colour and width are snapshotted at press time, so later palette changes don't affect
        // this shape.
        _inFlight = new Shape
        {
            Type = shapeType.Value,
            Start = _pressOrigin,
            End = _pressOrigin,
            Stroke = _vm.StrokeColor,
            StrokeWidth = _vm.StrokeWidth,
        };
        RedrawShapes();
        // Capture keeps move and release events coming even if the pointer leaves the layer
        // mid-drag.
        e.Pointer.Capture(_shapeLayer);
    }

    private void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
    {
        // Moves without a drag in progress (hover, Select tool) do nothing.
        if (_inFlight is null) return;
        _inFlight.End = e.GetPosition(_shapeLayer);
        RedrawShapes();
    }

    private void OnCanvasPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_inFlight is null) return;
        // The field is cleared before anything else, so a later move can't keep updating a shape
        // that is being committed.
        var committed = _inFlight;
        _inFlight = null;
        e.Pointer.Capture(null);

        // Discard accidental clicks (no drag) — keep the canvas clean.
        var dx = committed.End.X - committed.Start.X;
        var dy = committed.End.Y - committed.Start.Y;
        // Compares squared length with 3² to avoid a square root. A drag of (2,2) gives 8 and is
        // dropped; a drag of (3,0) gives 9 and is kept.
        if (dx * dx + dy * dy < 9) // < 3 px drag
        {
            RedrawShapes(); // remove the in-flight painter
            return;
        }

        // Hands the shape to the undoable state.
        _vm.State.Commit(committed);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Modifiers are read before the text-editor check, but only the shortcut branches below
        // use them.
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // While the text editor is open, leave keys to the TextBox (typing letters/Ctrl+Z
        // must not trigger app shortcuts).
        if (_textEditor is not null) return;
        // Ctrl+Z undoes; Ctrl+Shift+Z and Ctrl+Y both redo.
        if (ctrl && e.Key == Key.Z && !shift) { _vm.State.Undo(); e.Handled = true; }
        else if (ctrl && e.Key == Key.Z && shift) { _vm.State.Redo(); e.Handled = true; }
        else if (ctrl && e.Key == Key.Y) { _vm.State.Redo(); e.Handled = true; }
        else if (!ctrl && !shift && _inFlight is null)
        {
            switch (e.Key)
            {
                case Key.V: _vm.ActiveTool = ToolId.Select; e.Handled = true; break;
                case Key.A: _vm.ActiveTool = ToolId.Arrow; e.Handled = true; break;
                case Key.R: _vm.ActiveTool = ToolId.Rect; e.Handled = true; break;
                case Key.O: _vm.ActiveTool = ToolId.Ellipse; e.Handled = true; break;
                case Key.T: _vm.ActiveTool = ToolId.Text; e.Handled = true; break;
                case Key.B: _vm.ActiveTool = ToolId.Blur; e.Handled = true; break;
            }
        }
        else if (e.Key == Key.Escape && _inFlight is not null)
        {
            // Dropping the in-flight shape and redrawing removes the preview without committing
            // anything.
            _inFlight = null;
            RedrawShapes();
            e.Handled = true;
        }
    }
}
