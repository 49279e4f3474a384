/*
 * Implements a rich-text editing surface drawn with Direct2D. Paragraphs live in a DxTextStorage
 * and are rendered into an offscreen bitmap by PostRedraw; DxPaint then composites selection
 * fills, IME clause underlines, that bitmap and the caret onto the host control. Key, character,
 * mouse and IME packets reach the On* overrides and become SetSelection calls or paragraph edits.
 * Each edit is wrapped in an UndoPointData trap that snapshots the paragraph list and caret before
 * and after, and TrapOperation holds TextChanged and SelectionChanged back until the outermost
 * operation ends. Caret, selection rectangles and selection format are cached, cleared whenever
 * selection or layout changes, and rebuilt lazily.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Quaratia.Component;
using Quaratia.Constants;
using Quaratia.Core.Utils;
using Quaratia.Event;
using Quaratia.Linq;
using Quaratia.MathLib;
using Quaratia.Platform.Controls;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.ObjectPersistanceContext.Saving;
using Quaratia.Platform.RichTextServices;
using static Quaratia.Platform.Theme;
using Quaratia.Platform.WindowlessControls;
using Quaratia.Utils;
using Quaratia.Win32Wrapper;
using Quaratia.Win32Wrapper.Drawing;
using Quaratia.Win32Wrapper.Imm32;
using Quaratia.Win32Wrapper.User32;
using Quaratia.Win32Wrapper.Windows;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.DirectComposition;
using SharpDX.DirectWrite;
using SharpDX.Mathematics.Interop;
using DrawingPoint = Quaratia.Platform.Drawing.Point;
using Rect = Quaratia.Platform.Drawing.Rect;
using Size = Quaratia.Platform.Drawing.Size;

namespace Quaratia.Platform.Win32.Direct2d.Text;

using Core = Quaratia.Core;

/// <summary>
/// Works as a windowless control extension: the host forwards paint, key, character, mouse and IME
/// packets to the overrides below, and the editor draws into the host's Direct2D context.
/// </summary>
public class DxTextEditor : DxControlExtensionBase, IDxFocusable, IHandlesOwnUndo, ISupportsEdit, IDisposable
{
    /// <summary>
    /// Zero, so the padding terms in SetScrollPosition reduce to keeping the caret just inside the
    /// visible width.
    /// </summary>
    private const double SCROLL_PADDING = 0.0;
    /// <summary>
    /// Backing store for Data; the Data setter disposes the previous storage before replacing it.
    /// </summary>
    private DxTextStorage _Data;
    /// <summary>
    /// Created lazily by UpdateCaretTimer and disposed in Dispose; each tick flips _CaretBlinkOn
    /// and invalidates only the caret rectangle.
    /// </summary>
    public ITimer _CaretTimer;
    /// <summary>
    /// Horizontal scroll in unscaled layout units. Only SetScrollPosition changes it, and it is
    /// only called for single-line editors. DxPaint multiplies it by Scale; PostRedraw applies it
    /// before the scaling transform.
    /// </summary>
    private double ScrollOffset;
    /// <summary>
    /// Formatting given to newly typed text. UpdateCaretFormatting fills it from the character
    /// before the caret, and ApplyFormat updates it. It stays null until the first selection
    /// change.
    /// </summary>
    private DxTextFormat CaretFormat { get; set; }
    /// <summary>
    /// The caret is drawn only while this is true; UpdateCaretTimer resets it and the blink timer
    /// toggles it.
    /// </summary>
    public bool _CaretBlinkOn = true;

    /// <summary>
    /// Window handle of the drawing control, or zero when there is none; used for the IME
    /// association and for CreateCaret.
    /// </summary>
    public nint HostHandle
    {
        get
        {
            var control = DrawingControl;
            return control == null ? IntPtr.Zero : control.Handle;
        }
    }

    public LineHeightOptions LineHeightOption { get; private set; }

    public bool IsFocused { get; private set; }

    public bool IsEmpty => _Data.IsEmpty;

    /// <summary>
    /// Extra zoom factor multiplied into Scale on top of the control's own scale.
    /// </summary>
    private double _Magnification = 1.0;

    /// <summary>
    /// Selection rectangles in scaled coordinates relative to the editor origin; null means stale,
    /// and the SelectionRects getter rebuilds it.
    /// </summary>
    private List<Rect> _CachedSelectionRects { get; set; }
    /// <summary>
    /// Merged format of the current selection; a null Format marks it stale for SelectionFormat.
    /// </summary>
    private DxTextMaskedFormat _CachedSelectionFormat { get; set; }
    /// <summary>
    /// Caret rectangle in host coordinates; Rect.EMPTY marks it stale for GetCachedCaretRect.
    /// </summary>
    private Rect _CachedCaretRect;

    private IDxControl _DrawingControl;

    public IDxControl DrawingControl
    {
        get => _DrawingControl;
        // Changing the control recreates the offscreen bitmap through UpdateState, because the
        // bitmap must come from the new control's Direct2D context.
        set
        {
            _DrawingControl = value;
            UpdateState();
        }
    }

    private AxColor _BackgroundColor;

    /// <summary>
    /// Besides the redraw, the background drives CaretColor and TextBoxSelectionColor, so changing
    /// it also recolours the caret and selection.
    /// </summary>
    public AxColor BackgroundColor
    {
        get => _BackgroundColor;
        set
        {
            _BackgroundColor = value;
            PostRedraw();
        }
    }

    public PackageObject Owner { get; set; }

    /// <summary>
    /// Optional clip in host coordinates; TrapClipIfNecessary applies it only when it cuts into the
    /// editor rectangle.
    /// </summary>
    public Rect? ClipRect { get; set; }

    private DrawingPoint _EditorLocation;

    /// <summary>
    /// Top-left corner of the editor in host coordinates. The setter only re-renders; the bitmap is
    /// resized only through EditorSize, Magnification or DrawingControl.
    /// </summary>
    public DrawingPoint EditorLocation
    {
        get => _EditorLocation;
        set
        {
            _EditorLocation = value;
            PostRedraw();
        }
    }

    private Size? _EditorSize;

    /// <summary>
    /// While this is null, UpdateState and PostRedraw return at once, so nothing is rendered until
    /// a size is assigned.
    /// </summary>
    public Size? EditorSize
    {
        get => _EditorSize;
        set
        {
            _EditorSize = value;
            UpdateState();
            PostRedraw();
        }
    }

    /// <summary>
    /// Falls back to the drawing control's size and then to an empty size. For example, location
    /// (10,20) with no EditorSize on a 300×40 control gives (10,20,300,40).
    /// </summary>
    public Rect EffectiveEditorRect => new Rect(EditorLocation, EditorSize ?? DrawingControl?.Rect.Size ?? Size.EMPTY);

    /// <summary>
    /// When the control is attached to a root, the editor rectangle is clipped to the control's
    /// absolute rectangle. This clipped size is what UpdateState allocates for the bitmap.
    /// </summary>
    public Rect VisibleEditorRect =>
        DrawingControl?.Root is not null ? EffectiveEditorRect.Intersection(DrawingControl.AbsoluteRect()) : EffectiveEditorRect;

    /// <summary>
    /// Only used as part of the translation in GetViewMatrix.
    /// </summary>
    public DrawingPoint EditorScroll { get; set; }

    /// <summary>
    /// Converts Rotation from degrees; 90 becomes π/2.
    /// </summary>
    public float RotationRadians => Rotation * (float)Math.PI / 180f;

    public float Rotation { get; set; }

    private bool _Visible;

    public bool Visible
    {
        get => _Visible;
        set
        {
            _Visible = value;
            PostRedraw();
        }
    }

    /// <summary>
    /// Scales the unscaled editor point, adds the editor location, then converts it from root
    /// client to screen coordinates. For example, (10,5) at scale 2 with location (100,50) becomes
    /// client point (120,60) before the conversion.
    /// </summary>
    public DrawingPoint EditorPointToScreenPoint(DrawingPoint editorPoint)
    {
        return DrawingControl.Root.ClientToScreen(editorPoint * Scale + EditorLocation);
    }

    /// <summary>
    /// Offscreen target made in UpdateState; PostRedraw draws text into it and DxPaint composites
    /// the matching D2dBitmap.
    /// </summary>
    public DeviceContext BitmapContext { get; private set; }

    public SharpDX.Direct2D1.Bitmap D2dBitmap { get; private set; }

    private bool _IsReadOnly;
    /// <summary>
    /// True when the bitmap holds the current text; DxPaint re-renders first when it is false.
    /// </summary>
    private bool _HasDrawn;

    /// <summary>
    /// Each event uses a weak event store, so subscribing does not by itself keep the subscriber
    /// alive.
    /// </summary>
    private readonly Event.AxWeakEvent<AxCancelEventArgs> _BeforePaste = new();

    /// <summary>
    /// Handlers may set Handled to cancel the paste; Paste checks it afterwards. With a Japanese
    /// layout, any pending IME composition is committed first so pasted text does not mix with
    /// uncommitted input.
    /// </summary>
    public virtual void OnBeforePaste(AxCancelEventArgs e)
    {
        _BeforePaste.Invoke(this, e);
        if (_IsJapanese)
        {
            FinishPendingImeEdit();
        }
    }
    public event EventHandler<AxCancelEventArgs> BeforePaste { add => _BeforePaste.Add(value, true); remove => _BeforePaste.Remove(value); }

    private readonly Event.AxWeakEvent<AxTextInputEventArgs> _TextInput = new();

    /// <summary>
    /// Raised by DoKeyChar before the characters are inserted; a handler that sets Handled stops
    /// the insertion.
    /// </summary>
    public virtual void OnTextInput(AxTextInputEventArgs e)
    {
        _TextInput.Invoke(this, e);
    }
    public event EventHandler<AxTextInputEventArgs> TextInput { add => _TextInput.Add(value, true); remove => _TextInput.Remove(value); }


    private readonly Event.AxWeakEvent _TextChanged = new();

    public virtual void OnTextChanged(EventArgs e)
    {
        _TextChanged.Invoke(this, e);
    }

    public event EventHandler TextChanged { add => _TextChanged.Add(value, true); remove => _TextChanged.Remove(value); }

    private readonly Event.AxWeakEvent _SelectionChanged = new();

    public virtual void OnSelectionChanged(EventArgs e)
    {
        _SelectionChanged.Invoke(this, e);
    }
    public event EventHandler SelectionChanged { add => _SelectionChanged.Add(value, true); remove => _SelectionChanged.Remove(value); }


    /// <summary>
    /// While an edit or operation is open, only a flag is set. RaiseQueuedEvents then fires a
    /// single TextChanged when the outermost TrapOperation ends, however many changes happened
    /// inside it.
    /// </summary>
    private void QueueTextChanged()
    {
        if (IsEditInProgress || _OperationInProgress)
        {
            _TextDidChange = true;
        }
        else
        {
            OnTextChanged(EventArgs.Empty);
        }
    }

    /// <summary>
    /// Same deferral as QueueTextChanged, applied to SelectionChanged.
    /// </summary>
    private void QueueSelectionChanged()
    {
        if (IsEditInProgress || _OperationInProgress)
        {
            _SelectionDidChange = true;
        }
        else
        {
            OnSelectionChanged(EventArgs.Empty);
        }
    }

    private readonly Event.AxWeakEvent _UpdateRequested = new();

    /// <summary>
    /// Raised after IME composition text has been inserted inline, so hosts can refresh.
    /// </summary>
    public virtual void OnUpdateRequested(EventArgs e)
    {
        _UpdateRequested.Invoke(this, e);
    }

    public event EventHandler UpdateRequested { add => _UpdateRequested.Add(value, true); remove => _UpdateRequested.Remove(value); }


    private readonly Event.AxWeakEvent _RightClick = new();

    /// <summary>
    /// Raised from DoMouseRelease with the unscaled, editor-relative point of a right-button
    /// release.
    /// </summary>
    public virtual void OnRightClick(AxPointEventArgs e)
    {
        _RightClick.Invoke(this, e);
    }

    public event EventHandler<AxPointEventArgs> RightClick { add => _RightClick.Add(value, true); remove => _RightClick.Remove(value); }

    /// <summary>
    /// Nesting-aware guard. It saves the current flag, sets it, and on disposal restores the saved
    /// value. Queued events are raised only when the saved value was false. For example, Cut opens
    /// one trap and DeleteSelection opens another: the inner disposal raises nothing, and the outer
    /// one raises TextChanged once.
    /// </summary>
    private IDisposable TrapOperation()
    {
        var oldVal = _OperationInProgress;
        _OperationInProgress = true;
        return new Trapper(new AxAction(() =>
        {
            _OperationInProgress = oldVal;
            if (!oldVal)
            {
                RaiseQueuedEvents();
            }
        }
            ));
    }

    /// <summary>
    /// Raises text before selection, then clears both flags so the next operation starts clean.
    /// </summary>
    private void RaiseQueuedEvents()
    {
        if (_TextDidChange)
        {
            OnTextChanged(EventArgs.Empty);
        }
        _TextDidChange = false;
        if (_SelectionDidChange)
        {
            OnSelectionChanged(EventArgs.Empty);
        }
        _SelectionDidChange = false;
    }

    private readonly Event.AxWeakEvent<AxKeyEventArgs> _CommandKeyPressed = new();

    /// <summary>
    /// Marks the args as coming from the text editor. A handler that sets Handled makes DoKeyPress
    /// stop before its own key handling.
    /// </summary>
    public virtual void OnCommandKeyPressed(AxKeyEventArgs e)
    {
        e.IsFromTextEditor = true;
        _CommandKeyPressed.Invoke(this, e);
    }

    public event EventHandler<AxKeyEventArgs> CommandKeyPressed { add => _CommandKeyPressed.Add(value, true); remove => _CommandKeyPressed.Remove(value); }

    /// <summary>
    /// In overwrite mode the caret is as wide as the next character, at least CARET_WIDTH, so it
    /// covers the character to be replaced; otherwise it uses the system caret width.
    /// </summary>
    private double CaretWidth => UseOverwriteCaret ? GetNextCharWidthForCaret() : CARET_WIDTH;

    /// <summary>
    /// A normal caret is centred on the insertion point by shifting it left by half its width; the
    /// overwrite block starts at the character's left edge.
    /// </summary>
    private double CaretOffset => UseOverwriteCaret ? 0 : CARET_WIDTH / 2.0;

    public bool AllowUndoRedo { get; set; } = true;
    /// <summary>
    /// Undo and redo stacks whose last element is the top; every TrapEdit clears the redo stack.
    /// </summary>
    private List<UndoPointData> _UndoPoints = [];
    private List<UndoPointData> _RedoPoints = [];

    /// <summary>
    /// One undoable edit: shallow copies of the paragraph list before and after it, the edited
    /// paragraph's content before and after it, and the caret tuples. Undo and Redo swap the list
    /// back and reset the edited paragraph's content, since the DxParagraph objects in the list are
    /// shared and changed in place.
    /// </summary>
    private class UndoPointData
    {
        private IDisposable CurrentEditTrapper;

        /// <summary>
        /// Order matters here. Any open edit is finished first, so it lands on the undo stack
        /// before this one. Then redo is cleared, this becomes the current edit, and the list and
        /// caret are snapshotted. startPar's content is captured before StartEdit. On disposal the
        /// after state is captured, offsets are recomputed from startPar, and the point is pushed.
        /// </summary>
        public IDisposable TrapEdit(DxTextEditor editor, DxParagraph startPar)
        {
            editor.FinishCurrentEdit();
            editor._RedoPoints.Clear();
            editor.CurrentEdit = this;
            ParagraphsBefore = [.. editor.Data.Paragraphs];
            PreCaret = (editor._CaretAnchor, editor._CaretAnchorOffset, editor._CaretPosition, editor._CaretPositionOffset);
            // Only startPar's content is snapshotted; other paragraphs are restored by swapping
            // the whole list back.
            var startParAxPar = startPar.GetAxParagraph(null, false);

            startPar.StartEdit();

            return new Trapper(new AxAction(() =>
            {
                startPar.FinishEdit();
                PostCaret = (editor._CaretAnchor, editor._CaretAnchorOffset, editor._CaretPosition, editor._CaretPositionOffset);
                var endParAxPar = startPar.GetAxParagraph(null, false);
                EditedDxParagraph = startPar;
                EditedParagraphBefore = startParAxPar;
                EditedParagraphAfter = endParAxPar;
                ParagraphsAfter = [.. editor.Data.Paragraphs];
                editor.Data.UpdateParagraphOffsets(startPar);
                editor._UndoPoints.Add(this);
                editor.CurrentEdit = null;
            }
                ));
        }

        /// <summary>
        /// Opens an edit that stays pending across calls until FinishEdit, so consecutive typed
        /// characters merge into one undo point.
        /// </summary>
        public void StartEdit(DxTextEditor editor, DxParagraph startPar)
        {
            editor._RedoPoints.Clear();
            CurrentEditTrapper = TrapEdit(editor, startPar);
        }

        public void FinishEdit()
        {
            CurrentEditTrapper.Dispose();
            CurrentEditTrapper = null;
        }

        public List<DxParagraph> ParagraphsBefore { get; set; }
        public List<DxParagraph> ParagraphsAfter { get; set; }
        public DxParagraph EditedDxParagraph { get; set; }
        public AxParagraph EditedParagraphBefore { get; set; }
        public AxParagraph EditedParagraphAfter { get; set; }
        /// <summary>
        /// Tuple order: anchor, anchor offset, caret position, caret position offset.
        /// </summary>
        public (TextPosition, int, TextPosition, int) PreCaret { get; set; }
        public (TextPosition, int, TextPosition, int) PostCaret { get; set; }
    }

    /// <summary>
    /// Captures a paragraph's content and computed size together with the paragraph object it came
    /// from.
    /// </summary>
    private struct ParRestoreInfo
    {
        public AxParagraph AxParagraph { get; set; }
        public Size ComputedSize { get; set; }
        public DxParagraph OriginalDxParagraph { get; set; }

        public ParRestoreInfo(DxParagraph dxPar)
        {
            OriginalDxParagraph = dxPar;
            AxParagraph = dxPar.GetAxParagraph(null, false);
            ComputedSize = dxPar.ComputedSize;
        }
    }

    public enum ParOperation
    {
        Edit, Delete, Add
    }

    /// <summary>
    /// Starts with blank storage. The system caret width is written into a local, so 2 remains if
    /// the call leaves it unchanged.
    /// </summary>
    public unsafe DxTextEditor(RichTextServices.LineHeightOptions lineHeightOption)
    {
        LineHeightOption = lineHeightOption;
        _Data = DxTextStorage.Blank(lineHeightOption);
        int result = 2;
        User32Helpers.SystemParametersInfo(SystemParametersWindowInfo.SPI_GETCARETWIDTH, 0, new IntPtr(&result), SystemParamtersInfoFlags.None);
        CARET_WIDTH = result;
    }

    /// <summary>
    /// Releases storage, bitmap, device context and timer. Clearing _HasDrawn makes any later paint
    /// re-render.
    /// </summary>
    public void Dispose()
    {
        _Data?.Dispose();
        _Data = null;

        D2dBitmap?.Dispose();
        BitmapContext?.Dispose();

        D2dBitmap = null;
        BitmapContext = null;

        _CaretTimer?.Dispose();
        _CaretTimer = null;
        _HasDrawn = false;
    }

    public bool IsReadOnly { get => false; set { if (value) { AxPlatform.NotImplemented(0); } } }

    public bool IsRichText { get; set; }

    /// <summary>
    /// The previous storage is disposed before the new one is installed. The password flag is
    /// copied onto the new storage, and the wrap width is re-applied for the current size and
    /// scale.
    /// </summary>
    public DxTextStorage Data
    {
        get => _Data;
        set
        {
            _Data?.Dispose();
            value.IsPassword = IsPasswordField;
            _Data = value;
            SetDataWidth();
            PostRedraw();
        }
    }

    /// <summary>
    /// Control scale times magnification, or just magnification when there is no control. For
    /// example, 1.5 × 2 = 3.
    /// </summary>
    public double Scale => (DrawingControl?.Scale() ?? 1) * Magnification;

    /// <summary>
    /// Drops the offscreen bitmap and, when attached to a root, recreates it at the visible size
    /// rounded away from zero. For example, 100.4×20.5 becomes 100×21. The caret timer and wrap
    /// width are refreshed even without a root.
    /// </summary>
    public void UpdateState()
    {
        if (EditorSize == null)
        {
            return;
        }
        BitmapContext?.Dispose();
        D2dBitmap?.Dispose();
        BitmapContext = null;
        D2dBitmap = null;
        _HasDrawn = false;
        UpdateCaretTimer();
        SetDataWidth();
        if (DrawingControl?.Root != null)
        {
            using (var rtTemp = new SharpDX.Direct2D1.BitmapRenderTarget(DrawingControl.D2D.Context, CompatibleRenderTargetOptions.None, VisibleEditorRect.Size.Round(0, MidpointRounding.AwayFromZero).ToSize2F()))
            {
                // The bitmap and device context are taken from the temporary render target before
                // the using block disposes it.
                D2dBitmap = rtTemp.Bitmap;
                BitmapContext = rtTemp.QueryInterface<DeviceContext>();
                _HasDrawn = false;
            }
        }
    }

    public double Magnification
    {
        get => _Magnification;
        set
        {
            // Changes smaller than 1e-05 are ignored, so setting an equal value does not rebuild
            // the bitmap.
            if (!_Magnification.DeltaEquals(value, 1e-05))
            {
                _Magnification = value;
                UpdateState();
                PostRedraw();
            }
        }
    }

    /// <summary>
    /// Multiline text wraps at the editor width converted to layout units. For example, width 300
    /// at scale 1.5 wraps at 200. Without an EditorSize, or for single-line editors, the width is
    /// float.MaxValue, so text never wraps.
    /// </summary>
    private void SetDataWidth()
    {
        if (Multiline)
        {
            Data.Width = EditorSize?.Width / Scale ?? float.MaxValue;
        }
        else
        {
            Data.Width = float.MaxValue;
        }
    }

    /// <summary>
    /// Bottom of the last paragraph, found from its offset plus its height; it reads the last
    /// element, so storage is expected to hold at least one paragraph.
    /// </summary>
    public double TextHeight
    {
        get
        {
            var lastPar = Data.Paragraphs[Data.ParagraphCount - 1];
            return lastPar.ComputedOffsetY + lastPar.ComputedSize.Height;
        }
    }

    /// <summary>
    /// Blinking is allowed only with no selection, focus and a drawing control. _CaretBlinkOn takes
    /// the same value, so the caret shows at once when allowed and hides otherwise. A blink time of
    /// zero or infinite stops the timer. Stop then Start restarts the blink phase after each caret
    /// move.
    /// </summary>
    public void UpdateCaretTimer()
    {
        uint result = User32Methods.GetCaretBlinkTime();
        bool canUse = _CaretBlinkOn = SelectionRects.IsEmpty() && IsFocused && DrawingControl is not null;
        if (result > 0 && !result.IsWin32Infinite() && canUse)
        {
            if (_CaretTimer == null)
            {
                _CaretTimer = AxPlatform.Services.GetTimer(nameof(DxTextEditor));
                _CaretTimer.Tick += CaretTimer_Tick;
                _CaretTimer.Interval = (int)result;
                _CaretTimer.Repeats = true;
            }
            _CaretTimer?.Stop();
            _CaretTimer.Start();
        }
        else
        {
            _CaretTimer?.Stop();
        }
    }

    private void CaretTimer_Tick(object sender, EventArgs e)
    {
        _CaretBlinkOn = !_CaretBlinkOn;
        var rect = GetCachedCaretRect();
        DrawingControl?.Root?.Invalidate(rect);
    }

    /// <summary>
    /// Returns null, which a using statement ignores, when there is no clip or the clip already
    /// contains the whole editor; otherwise it intersects the clip until disposal.
    /// </summary>
    private IDisposable TrapClipIfNecessary(Platform.Drawing.IGraphics gfx)
    {
        if (ClipRect == null)
        {
            return null;
        }
        Rect xreg = (Rect)ClipRect;
        Rect editorRect = EffectiveEditorRect;
        if (xreg.Contains(editorRect))
        {
            return null;
        }
        return gfx.TrapClip(xreg, Platform.Drawing.CombineMode.Intersect);
    }

    /// <summary>
    /// Both colours are derived from the background so the caret and selection stay visible against
    /// it.
    /// </summary>
    private AxColor CaretColor => ColorProfileBase.GetCaretColor(BackgroundColor, IgnoreTransparencyForCaretColor);
    private AxColor TextBoxSelectionColor => ColorProfileBase.GetTextBoxSelectionColor(BackgroundColor, IgnoreTransparencyForCaretColor);

    /// <summary>
    /// Painting order matters. Selection fills and IME underlines go first, the text bitmap is
    /// composited over them with SourceOver so text sits on top of the highlight, and the normal
    /// caret goes last. The overwrite block is filled before the bitmap, so the character it covers
    /// stays readable.
    /// </summary>
    public override bool DxPaint(Platform.Drawing.IGraphics gfx, List<Rect> controlInvalidRects)
    {
        if (!_HasDrawn)
        {
            // Re-renders without invalidating, since a paint is already under way.
            PostRedraw(false);
        }

        double scale = Scale;
        DrawingPoint editorLoc = EditorLocation;
        Rect otherEditorRect = VisibleEditorRect;
        if (otherEditorRect.IsEmpty(false))
        {
            return true;
        }

        using (TrapClipIfNecessary(gfx))
        {
            foreach (Rect rect in SelectionRects)
            {
                // Selection rectangles are scaled and relative to the editor, so the editor
                // location is added and the scaled scroll subtracted. For example, ScrollOffset 10
                // at scale 2 moves them 20 pixels left.
                Rect selRect = rect + editorLoc - new DrawingPoint(ScrollOffset * scale, 0.0);
                selRect = selRect.Intersection(otherEditorRect);
                gfx.FillRect(TextBoxSelectionColor.ToAxBrush(), selRect);
            }
            // The selected IME clause is underlined with a 2-pixel line at the bottom edge; the
            // other clauses below get a 1-pixel line one pixel higher. Both are inset one pixel at
            // each end.
            if (_IMESelectedClauseRects != null)
            {
                foreach (Rect rect2 in _IMESelectedClauseRects)
                {
                    Rect imeSelRect = rect2 + editorLoc - new DrawingPoint(ScrollOffset * scale, 0.0);
                    imeSelRect = imeSelRect.Intersection(otherEditorRect);
                    gfx.DrawLine(new AxPen(CaretColor.WithAlpha(204), 2.0), imeSelRect.Left + 1.0, imeSelRect.Bottom, imeSelRect.Right - 1.0, imeSelRect.Bottom);
                }
            }
            if (_IMEClauseRects != null)
            {
                foreach (Rect rect3 in _IMEClauseRects)
                {
                    Rect imeClauseRect = rect3 + editorLoc - new DrawingPoint(ScrollOffset * scale, 0.0);
                    imeClauseRect = imeClauseRect.Intersection(otherEditorRect);
                    gfx.DrawLine(new AxPen(CaretColor.WithAlpha(204), 1.0), imeClauseRect.Left + 1.0, imeClauseRect.Bottom - 1.0, imeClauseRect.Right - 1.0, imeClauseRect.Bottom - 1.0);
                }
            }

            // only draw caret if selection is empty
            bool drawCaret = _CachedSelectionRects.Count == 0 && _CaretBlinkOn;

            if (drawCaret && UseOverwriteCaret)
            {
                // skip drawing caret for overwrite mode; we are drawing selection rect instead
                drawCaret = false;
                // The overwrite block uses the cached caret rectangle, which already spans the
                // next character's width, shifted by the scaled scroll.
                Rect overwriteCaretRect = GetCachedCaretRect();
                overwriteCaretRect.X -= ScrollOffset * scale;
                gfx.FillRect(ColorProfile.TextBoxSelectionColor.ToAxBrush(), overwriteCaretRect);
            }
            // The bitmap is placed at the floored visible location; PostRedraw adds back the
            // fractional part of EditorLocation through its transform, so text keeps sub-pixel
            // placement.
            DrawingControl.D2D?.Context.DrawImage(D2dBitmap, otherEditorRect.Location.Floor().ToRawVector2(), InterpolationMode.Linear, CompositeMode.SourceOver);

            if (drawCaret)
            {
                Rect caretRect = GetCachedCaretRect();
                caretRect.X -= ScrollOffset * scale;
                gfx.FillRect(CaretColor.ToAxBrush(), caretRect);
            }
        }
        return true;
    }

    /// <summary>
    /// Built on first access after a clear and left empty when nothing is selected. PostRedraw and
    /// SetSelection clear it.
    /// </summary>
    private List<Rect> SelectionRects
    {
        get
        {
            if (_CachedSelectionRects != null)
            {
                return _CachedSelectionRects;
            }
            bool hasSelection = HasSelectedRange;

            _CachedSelectionRects = [];
            if (hasSelection)
            {
                foreach ((int, Core.Utils.Range) selItem in GetSelectionRanges())
                {
                    (int index, Core.Utils.Range range) = selItem;
                    _CachedSelectionRects.AddRange(GetRangeRectangles(Data[index], range));
                }
            }
            return _CachedSelectionRects;
        }
    }

    /// <summary>
    /// Asks DirectWrite for one rectangle per line the range covers, scales it, and adds the list
    /// indent and the paragraph's vertical offset. In Flow mode lines can be shunted down, so each
    /// rectangle also gets its line's CumulativeShunt. Past the last line, default metrics give a
    /// shunt of zero.
    /// </summary>
    private List<Rect> GetRangeRectangles(DxParagraph par, Core.Utils.Range range)
    {
        List<Rect> results = [];

        double scale = Scale;
        double indent = par.ListInfo.IndentPixels * scale;
        bool isFlow = LineHeightOption == LineHeightOptions.Flow;
        HitTestMetrics[] emptyTextRangeMetrics = par.Layout.HitTestTextRange(range.Start, range.Length, 0, 0);
        if (emptyTextRangeMetrics.Length != 0)
        {
            var lineMetrics = par.LineMetrics;
            int shuntingIndex = 0;
            int currentIndex = 0;
            // Finds the line containing range.Start. For example, with three 10-character lines
            // and start 25, the running totals go 10, 20, 30, and the walk stops at line index 2.
            if (isFlow)
            {
                for (; shuntingIndex < lineMetrics.Length; shuntingIndex++)
                {
                    ShuntedLineMetrics metrics = lineMetrics[shuntingIndex];
                    var newIndex = currentIndex + metrics.Metrics.Length;
                    if (newIndex > range.Start)
                    {
                        break;
                    }
                    currentIndex = newIndex;
                }
            }
            // Each hit-test rectangle is taken to belong to the next line in order, so the shunt
            // index advances once per rectangle.
            foreach (HitTestMetrics metrics in emptyTextRangeMetrics)
            {
                var anchorMetrics = isFlow && shuntingIndex < lineMetrics.Length ? lineMetrics[shuntingIndex] : default;
                var shuntAmount = isFlow ? anchorMetrics.CumulativeShunt : 0;
                var selRect = metrics.ToAxRect() * scale;
                selRect.Location = new DrawingPoint(selRect.X + indent, selRect.Y + shuntAmount + (par.ComputedOffsetY * scale));
                results.Add(selRect);
                if (isFlow)
                {
                    currentIndex += anchorMetrics.Metrics.Length;
                    shuntingIndex++;
                }
            }
        }
        return results;
    }

    /// <summary>
    /// Clears the cached selection and caret, then re-renders every paragraph into the offscreen
    /// bitmap. Without an EditorSize it does nothing, not even clear the caches. Without a bitmap
    /// it clears the caches but cannot render. Pass false when already painting, to skip the
    /// invalidate.
    /// </summary>
    private void PostRedraw(bool invalidate = true)
    {
        if (EditorSize == null)
        {
            return;
        }
        _CachedSelectionRects = null;
        _CachedCaretRect = Rect.EMPTY;
        if (BitmapContext == null)
        {
            return;
        }

        using (BitmapContext.TrapDraw())
        {
            using (BitmapContext.TrapSave())
            {
                float scale = (float)Scale;

                RawMatrix3x2 transform = BitmapContext.Transform;
                // The fractional part of EditorLocation, compensating for DxPaint drawing the
                // bitmap at a floored position. It is divided by scale because the translation is
                // applied before scaling.
                DrawingPoint diff = EditorLocation - EditorLocation.Floor();

                diff /= scale;

                var visibleRect = VisibleEditorRect;
                // How far the visible rectangle starts past the editor origin when the editor is
                // clipped. For example, editor at x 10 clipped to start at x 50, scale 1, gives
                // 40, shifting content left 40 so the bitmap origin matches the visible area.
                var beginingDelta = visibleRect.Location - EditorLocation;

                beginingDelta /= scale;

                // SharpDX composes left to right, so placing the translation in front of the
                // scaling makes the translation apply in unscaled layout units.
                transform = Matrix3x2.Scaling(scale) * transform;

                transform = Matrix3x2.Translation((float)(-ScrollOffset) + (float)(diff.X) - (float)(beginingDelta.X), (float)(diff.Y) - (float)(beginingDelta.Y)) * transform;

                BitmapContext.Transform = transform;
                // Clearing with no colour leaves untouched areas transparent, so the selection
                // drawn beneath in DxPaint shows through.
                BitmapContext.Clear(null);
                // The last argument limits rendering to the visible part, given in layout units.
                DxRichTextGraphics.RenderParagraphs(BitmapContext, Data, EffectiveEditorRect.Size.AtOrigin(), AxStringAlignment.Leading, false, new Rect(beginingDelta, visibleRect.Size/Scale));
            }
        }

        _HasDrawn = true;
        if (invalidate)
        {
            DrawingControl.Root?.Invalidate(EffectiveEditorRect);
        }
    }

    public bool CanUndo => AllowUndoRedo && _UndoPoints.Count > 0;

    public bool CanRedo => AllowUndoRedo && _RedoPoints.Count > 0;

    public void ClearUndoStack()
    {
        _UndoPoints.Clear();
        _RedoPoints.Clear();
    }

    /// <summary>
    /// Any pending typing edit is finished first so it becomes the top undo point. The paragraph
    /// list is then restored to its before snapshot and the edited paragraph's content is reset.
    /// Its size is recomputed at the current width, offsets are updated from the caret's old
    /// paragraph, and layouts are recreated. The caret is restored and the point moves to redo. The
    /// two QueueTextChanged calls collapse into one event inside the trap.
    /// </summary>
    public void Undo()
    {
        using (TrapOperation())
        {
            FinishCurrentEdit();
            if (_UndoPoints.Count == 0)
            {
                return;
            }

            UndoPointData point = _UndoPoints[^1];

            Data.Paragraphs.Clear(false);
            Data.Paragraphs.AddRange(point.ParagraphsBefore);
            point.EditedDxParagraph.SetAxParagraph(point.EditedParagraphBefore, new Size());
            DxRichTextGraphics.UpdateParagraphSize(point.EditedDxParagraph, (float)Data.Width);
            Data.UpdateParagraphOffsets(point.PreCaret.Item1.ParagraphIndex);
            QueueTextChanged();
            Data.RecreateLayoutsIfNeeded();

            _CaretAnchor = point.PreCaret.Item1;
            _CaretAnchorOffset = point.PreCaret.Item2;
            _CaretPosition = point.PreCaret.Item3;
            _CaretPositionOffset = point.PreCaret.Item4;
            _UndoPoints.RemoveAt(_UndoPoints.Count - 1);
            _RedoPoints.Add(point);
            QueueTextChanged();
            PostRedraw();
        }
    }

    /// <summary>
    /// Mirrors Undo with the after snapshot and post-edit caret, moving the point back onto the
    /// undo stack.
    /// </summary>
    public void Redo()
    {
        using (TrapOperation())
        {
            FinishCurrentEdit();
            if (_RedoPoints.Count == 0)
            {
                return;
            }

            UndoPointData point = _RedoPoints[^1];

            Data.Paragraphs.Clear(false);
            Data.Paragraphs.AddRange(point.ParagraphsAfter);
            point.EditedDxParagraph.SetAxParagraph(point.EditedParagraphAfter, new Size());
            Data.UpdateParagraphOffsets(point.PostCaret.Item1.ParagraphIndex);
            Data.RecreateLayoutsIfNeeded();

            _CaretAnchor = point.PostCaret.Item1;
            _CaretAnchorOffset = point.PostCaret.Item2;
            _CaretPosition = point.PostCaret.Item3;
            _CaretPositionOffset = point.PostCaret.Item4;
            _RedoPoints.RemoveAt(_RedoPoints.Count - 1);
            _UndoPoints.Add(point);
            QueueTextChanged();
            PostRedraw();
        }
    }

    public bool IsEditInProgress => CurrentEdit != null;

    /// <summary>
    /// The pending edit; while it is non-null, text and selection events stay queued.
    /// </summary>
    private UndoPointData CurrentEdit = null;
    private bool _OperationInProgress;
    private bool _TextDidChange;
    private bool _SelectionDidChange;

    /// <summary>
    /// Leaves the new undo point open; TrapEdit has already made it CurrentEdit, and the assignment
    /// repeats that.
    /// </summary>
    public void StartEdit(DxParagraph par)
    {
        var curEdit = new UndoPointData();
        curEdit.StartEdit(this, par);
        CurrentEdit = curEdit;
    }

    /// <summary>
    /// Closing the pending edit pushes it onto the undo stack.
    /// </summary>
    public void FinishCurrentEdit()
    {
        if (!IsEditInProgress)
        {
            return;
        }

        CurrentEdit.FinishEdit();
        CurrentEdit = null;
    }

    public void DeleteSelection()
    {
        using (TrapOperation())
        {
            DeleteSelection(true);
        }
    }

    /// <summary>
    /// First moves the caret to the selection start, then deletes. For one paragraph it deletes the
    /// range. Otherwise it saves the last paragraph's text after the selection and deletes the tail
    /// of the first. It appends the saved text to the first paragraph and removes the paragraphs in
    /// between and the last. For example, (1,3) to (3,2) keeps par 3 from index 2 on and removes
    /// two paragraphs starting at index 2.
    /// </summary>
    private void DeleteSelection(bool setUndoPoint)
    {
        var selections = GetSelectionRanges();
        // A collapsed caret yields one zero-length range, so there is nothing to delete.
        if (selections.Count == 0 || (selections.Count == 1 && selections[0].Item2.Length == 0))
        {
            return;
        }

        // With false, no undo point is recorded for the deletion itself.
        var undoOp = setUndoPoint ? new UndoPointData() : null;

        (int firstPar, Core.Utils.Range firstRange) = selections[0];
        (int lastPar, Core.Utils.Range lastRange) = selections.Last();

        using (undoOp?.TrapEdit(this, Data[firstPar]))
        {
            SetSelection(SetSelectionMode.AbsoluteLeading, false, (TextPosition)(firstPar, firstRange.Start));

            var firstParObj = Data[firstPar];
            if (selections.Count == 1)
            {
                firstParObj.DeleteRange(firstRange);
            }
            else
            {
                var lastParObj = Data[lastPar];
                int stuffAfterRangeStart = lastRange.End;
                var oldLastPar = lastParObj.GetAxParagraph((Core.Utils.Range)(stuffAfterRangeStart, lastParObj.TextLength - stuffAfterRangeStart), true);
                firstParObj.DeleteRange(firstRange);
                var newFirstPar = firstParObj.GetAxParagraph(null, true);
                newFirstPar.Inlines.AddRange(oldLastPar.Inlines);
                firstParObj.SetAxParagraph(newFirstPar, new Size());
                var rangeStart = selections[1].Item1;
                Data.RemoveParagraphs(rangeStart, selections.Count - 1);
            }
            QueueTextChanged();
        }
        PostRedraw();
    }

    public bool AllowCutCopy => !IsReadOnly;

    public bool AllowPaste => !IsReadOnly;

    public bool AllowDuplicate => !IsReadOnly;

    public bool CanDuplicate => false;

    public bool AllowDelete => !IsReadOnly;

    public bool AllowSelectAll => !IsReadOnly;

    /// <summary>
    /// The copy runs before the deletion, so the clipboard holds the selected content.
    /// </summary>
    public void Cut()
    {
        Copy();
        using (TrapOperation())
        {
            DeleteSelection();
        }
    }

    /// <summary>
    /// Serialises the selected rich text, with formatting, onto the clipboard.
    /// </summary>
    public void Copy()
    {
        AxDataObject axDataObject = new AxDataObject();
        SavingFunctions.SaveToData(SelectedAttributedString, axDataObject);
        AxPlatform.Services.Clipboard.SetDataObject(axDataObject);
    }

    public void Paste()
    {
        Paste(false);
    }

    public void Duplicate()
    {
    }

    /// <summary>
    /// BeforePaste can cancel. A rich-text editor first tries an attributed string from the
    /// clipboard and adapts it to Capabilities and the selection style. Otherwise Unicode text is
    /// preferred over plain Text, tabs are removed, and single-line editors turn newlines into
    /// spaces.
    /// </summary>
    public void Paste(bool plainText)
    {
        using (TrapOperation())
        {
            if (IsReadOnly)
            {
                return;
            }

            var args = new AxCancelEventArgs();

            OnBeforePaste(args);
            if (args.Handled)
            {
                return;
            }

            AxDataObject dataObject = AxPlatform.Services.Clipboard.GetDataObject();

            if (!plainText && IsRichText)
            {
                AxAttributedString attributedString = dataObject.LoadAttrStringFromData(Owner);
                if (attributedString != default)
                {
                    attributedString.SyncToCapabilities(Capabilities, GetSelectionStyle());
                    InsertAttributedString(attributedString);
                    return;
                }
            }
            string text = (string)(dataObject.GetDataPresent("UnicodeText") ? dataObject.GetData("UnicodeText") : dataObject.GetData("Text"));
            if (text != null)
            {
                DeleteSelection();
                string str = text.RemoveTabs();
                if (!Multiline)
                {
                    str = str.RemoveNewlines(" ");
                }
                InsertText(str);
            }
        }
    }

    /// <summary>
    /// Text is split on runs of CR/LF, so blank lines collapse: "a\r\n\r\nb" gives "a\n" and "b".
    /// Every piece but the last gets a newline, and each becomes a paragraph in the selection's
    /// style. With StripsNewlines the whole text becomes one paragraph with spaces for newlines.
    /// </summary>
    private void InsertText(string text, bool select = false)
    {
        string[] strings;
        if (StripsNewlines)
        {
            strings = [text.RemoveNewlines(" ")];
        }
        else
        {
            var regex = new System.Text.RegularExpressions.Regex("[\r\n]+");
            strings = regex.Split(text);
            for (var i = 0; i < strings.Length - 1; i++)
            {
                strings[i] += "\n";
            }
        }
        var style = GetSelectionStyle();
        var attrString = new AxAttributedString(strings.Select(x => new AxParagraph(x, style)).ToList());
        InsertAttributedString(attrString, select);
    }

    /// <summary>
    /// Splits the caret paragraph at the caret into left and right parts. The first inserted
    /// paragraph joins the left part, middle paragraphs go in unchanged, and the right part is
    /// appended to the last inserted paragraph. Trailing newlines on the inserted string are
    /// stripped first. The selection is deleted beforehand, outside this undo point.
    /// </summary>
    private void InsertAttributedString(AxAttributedString attrString, bool select = false)
    {
        attrString.RemoveTrailingNewlines();
        using (TrapOperation())
        {
            DeleteSelection(false);
            var currentPosition = CaretPositionWithOffset;
            var parIndex = currentPosition.ParagraphIndex;
            DxParagraph dxPar = Data.Paragraphs[parIndex];
            UndoPointData undoData = new();
            using (undoData.TrapEdit(this, dxPar))
            {
                AxParagraph firstPar = attrString.Paragraphs[0];

                // The deconstruction reads the caret's location within its paragraph as the length
                // of the left part.
                var (_, firstChunkLength) = currentPosition;

                AxParagraph leftPar = dxPar.GetAxParagraph((Core.Utils.Range)(0, firstChunkLength), true);
                AxParagraph rightPar = dxPar.GetAxParagraph((Core.Utils.Range)(firstChunkLength, dxPar.TextLength - firstChunkLength), true);

                leftPar.Inlines.AddRange(attrString.Paragraphs[0].Inlines);

                // Becomes the caret's location in its final paragraph. With several paragraphs it
                // is the last inserted paragraph's length, read before the right part is appended.
                // With one, it is left plus inserted length. For example, inserting "XY" at (0,2)
                // in "abcd" gives "abXYcd" with the caret at (0,4).
                var lastChunkLength = 0;
                List<AxParagraph> toInsert = [];
                if (attrString.Paragraphs.Count > 2)
                {
                    toInsert.AddRange(attrString.Paragraphs.Skip(1).Take(attrString.Paragraphs.Count - 2));
                }
                if (attrString.Paragraphs.Count > 1)
                {
                    var lastPar = attrString.Paragraphs.Last();
                    lastChunkLength = lastPar.Length;
                    lastPar.Inlines.AddRange(rightPar.Inlines);
                    toInsert.Add(lastPar);
                }

                if (attrString.Paragraphs.Count == 1)
                {
                    lastChunkLength = leftPar.Length;
                    leftPar.Inlines.AddRange(rightPar.Inlines);
                }

                QueueTextChanged();
                dxPar.SetAxParagraph(leftPar, new Size());

                if (toInsert.Count > 0)
                {
                    Data.InsertParagraphs(parIndex + 1, toInsert);
                }

                var newPosition = (parIndex + toInsert.Count, lastChunkLength);

                // With select, the anchor stays at the old caret position and the caret moves to
                // the end of the inserted text.
                if (select)
                {
                    SetSelection(SetSelectionMode.AbsoluteLeading, false, currentPosition);
                    SetSelection(SetSelectionMode.AbsoluteLeading, true, (TextPosition)newPosition);
                }
                else
                {
                    SetSelection(SetSelectionMode.AbsoluteLeading, false, (TextPosition)newPosition);
                }
            }
        }
        PostRedraw();
    }

    public void SelectAll()
    {
        SetSelection(SetSelectionMode.All, true, finishEdit: true);
    }

    public void Delete()
    {
        using (TrapOperation())
        {
            DeleteSelection();
        }
    }

    private readonly Event.AxWeakEvent<AxKeyEventArgs> _KeyUp = new();

    public event EventHandler<AxKeyEventArgs> KeyUp { add => _KeyUp.Add(value, true); remove => _KeyUp.Remove(value); }

    /// <summary>
    /// The key-down result is remembered so the matching key-up is also reported handled; key-ups
    /// additionally raise KeyUp.
    /// </summary>
    public override bool OnKey(EventedWindowCore window, ref KeyPacket packet)
    {
        if (packet.IsKeyDown)
        {
            return _HandledLastKeyDown = DoKeyPress(ref packet);
        }

        var keyEvent = packet.ToKeyEventArgs(false);

        _KeyUp.Invoke(this, keyEvent);

        return _HandledLastKeyDown || base.OnKey(window, ref packet);
    }

    private bool _HandledLastKeyDown;

    /// <summary>
    /// Modifier state is read with GetKeyState when the packet is processed. all_but_shift is Ctrl
    /// held without Shift or Alt, used for the clipboard and undo shortcuts.
    /// </summary>
    private bool DoKeyPress(ref KeyPacket packet) //key down
    {
        bool held_shift, held_control, held_alt, all_but_shift;
        KeyState keyState = User32Methods.GetKeyState(VirtualKey.SHIFT);
        held_shift = keyState.IsPressed;
        keyState = User32Methods.GetKeyState(VirtualKey.CONTROL);
        held_control = keyState.IsPressed;
        keyState = User32Methods.GetKeyState(VirtualKey.MENU);
        held_alt = keyState.IsPressed;
        all_but_shift = held_control && !(held_shift || held_alt);

        // Tab is consumed only when DoTab changes a list indent; otherwise it falls through to
        // command handling.
        if (packet.Key == VirtualKey.TAB)
        {
            using (TrapOperation())
            {
                if (DoTab(held_shift))
                {
                    return true;
                }
            }
        }

        // Every key except a Return the editor will accept goes to CommandKeyPressed first, so the
        // host can claim shortcuts before the editor acts on them.
        if ((packet.Key != VirtualKey.RETURN) || !AcceptsReturn || !Multiline || IsReadOnly)
        {
            var keyArgs = packet.ToKeyEventArgs(false);
            this.OnCommandKeyPressed(keyArgs);
            if (keyArgs.Handled)
            {
                return true;
            }
        }

        using (TrapOperation())
        {
            switch (packet.Key)
            {
                case VirtualKey.RETURN:
                    if (AcceptsReturn && Multiline)
                    {
                        DoReturn(held_shift, held_alt);
                    }
                    // Return is reported handled even when the editor does not insert a break.
                    return true;

                case VirtualKey.BACK:
                    DoBackspace(all_but_shift);
                    return true;

                case VirtualKey.DELETE:
                    DoForwardDelete(setUndoPoint: true, controlHotKey: all_but_shift);
                    return true;

                // Ctrl+Alt is excluded from word moves so that combination falls back to character
                // moves.
                case VirtualKey.LEFT:
                    SetSelection(held_control && !held_alt ? SetSelectionMode.LeftWord : SetSelectionMode.Left, held_shift, finishEdit: true);
                    return true;

                case VirtualKey.RIGHT:
                    SetSelection(held_control && !held_alt ? SetSelectionMode.RightWord : SetSelectionMode.Right, held_shift, finishEdit: true);
                    return true;

                case VirtualKey.UP:
                    SetSelection(SetSelectionMode.Up, held_shift, finishEdit: true);
                    return true;

                case VirtualKey.DOWN:
                    SetSelection(SetSelectionMode.Down, held_shift, finishEdit: true);
                    return true;

                case VirtualKey.HOME:
                    SetSelection(held_control && !held_alt ? SetSelectionMode.First : SetSelectionMode.Home, held_shift, finishEdit: true);
                    return true;

                case VirtualKey.END:
                    SetSelection(held_control && !held_alt ? SetSelectionMode.Last : SetSelectionMode.End, held_shift, finishEdit: true);
                    return true;

                // Without plain Ctrl the key is left unhandled, so the character arrives through
                // OnKeyChar.
                case VirtualKey.C:
                    if (all_but_shift)
                    {
                        Copy();
                    }
                    return all_but_shift;

                case VirtualKey.INSERT:
                    IsOverwriteMode = !IsOverwriteMode;
                    return true;

                case VirtualKey.V:
                    if (all_but_shift)
                    {
                        Paste();
                    }
                    return all_but_shift;

                case VirtualKey.X:
                    if (all_but_shift)
                    {
                        Cut();
                    }
                    return all_but_shift;

                case VirtualKey.A:
                    if (all_but_shift)
                    {
                        SetSelection(SetSelectionMode.All, true, finishEdit: true);
                    }
                    return all_but_shift;

                case VirtualKey.Z:
                    if (all_but_shift)
                    {
                        Undo();
                    }
                    return all_but_shift;

                case VirtualKey.Y:
                    if (all_but_shift)
                    {
                        Redo();
                    }
                    return all_but_shift;

                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// A block caret is used in overwrite mode and while a Korean composition inserts without
    /// moving the caret.
    /// </summary>
    private bool UseOverwriteCaret => IsOverwriteMode || _OverwriteForKorean;

    private bool _IsOverwrite;

    private bool IsOverwriteMode
    {
        get => _IsOverwrite;

        set
        {
            if (_IsOverwrite != value)
            {
                _IsOverwrite = value;

                //Set to empty to force a recalc
                _CachedCaretRect = Rect.EMPTY;
            }
        }
    }

    /// <summary>
    /// Inside a hyperlink, a return is allowed only with no selection at the end of the paragraph.
    /// In an empty list paragraph at its start, the bullet is removed instead. Shift or Alt inserts
    /// a "\n" inside the paragraph as a pending edit. A plain return moves the text after the caret
    /// into a new paragraph and puts the caret at its start.
    /// </summary>
    private void DoReturn(bool heldShift, bool heldAlt)
    {
        if (CaretFormat.Hyperlink != null)
        {
            var (start, end) = Sort(CaretPositionWithOffset, CaretAnchorWithOffset);
            if (start != end || !AtEndOfPar(start))
            {
                //inside a hyperlink, returns are only allowed at the end of the paragraph.
                return;
            }
        }

        // Closes any pending typing edit so the return becomes its own undo step.
        FinishCurrentEdit();

        if (SelectionIsEmpty && CaretPositionWithOffset.AtBeginningOfPar && ListInfo.Value.IsList && CaretParagraph.TextLength == 0)
        {
            //just getting rid of the bullet
            ListInfo = TextListInfo.DEFAULT;
            return;
        }

        DeleteSelection();

        if (heldShift | heldAlt)
        {
            //Add a newline char
            var paragraph = CaretParagraph;
            if (!IsEditInProgress)
            {
                StartEdit(paragraph);
            }
            paragraph.InsertTextAt(CaretPositionWithOffset.Location, "\n", CaretFormat);
            QueueTextChanged();
            SetSelection(SetSelectionMode.Right, false, updateCaretFormat: false);
            FinishCurrentEdit();
            PostRedraw();
            DrawingControl.Update();
        }
        else
        {
            var position = CaretPositionWithOffset;
            var parIndex = position.ParagraphIndex;
            var location = position.Location;
            DxParagraph par = CaretParagraph;
            var undoData = new UndoPointData();

            using (undoData.TrapEdit(this, par))
            {
                // Because the hyperlink guard only lets returns through at the paragraph end,
                // delLength is zero in the hyperlink case and no text is lost.
                int delLength = par.TextLength - location;

                AxParagraph startPar;
                if (CaretFormat.Hyperlink is not null)
                {
                    //when doing a return when in a hyperlink, we need to do the horrible task of finding the hyperlink that we are currently blowing up.
                    //and start the rest of the new line off from that.
                    DxTextFormat fmt = CaretFormat;
                    // Walks backward from the caret paragraph, checking the format at the start of
                    // each paragraph, until one has no hyperlink. For example, if pars 3 and 2
                    // start inside a link and par 1 does not, par 1's format starts the new line.
                    // If every one has a link, a copy of the caret format with the hyperlink
                    // cleared is used.
                    for (int i = position.ParagraphIndex; i >= 0 && fmt.Hyperlink != null; i--)
                    {
                        fmt = Data[i].GetProps(0);
                    }
                    if (fmt.Hyperlink != null)
                    {
                        fmt = CaretFormat.Clone();
                        fmt.Hyperlink = null;
                    }
                    startPar = DxTextPropFunctions.GetEmptyAxParagraph(fmt);
                }
                else
                {
                    // Text after the caret keeps its formatting, with CaretFormat supplied for an
                    // empty remainder.
                    startPar = par.GetAxParagraph((Core.Utils.Range)(location, delLength), true, CaretFormat, true);
                }
                par.DeleteRange((Core.Utils.Range)(location, delLength));

                Data.InsertParagraph(parIndex + 1, startPar, new Size());

                QueueTextChanged();

                SetSelection(SetSelectionMode.AbsoluteLeading, false, (TextPosition)(parIndex + 1, 0));
                PostRedraw();
            }
        }
    }

    /// <summary>
    /// Acts only with an empty selection at the start of a list paragraph, indenting one level or
    /// outdenting with Shift. Returning false lets the Tab key continue to command handling.
    /// </summary>
    private bool DoTab(bool heldShift)
    {
        TextPosition pos = CaretPositionWithOffset;
        var selectionIsEmpty = SelectionIsEmpty;
        if (selectionIsEmpty && pos.Location == 0)
        {
            DxParagraph dxPar = Data[pos.ParagraphIndex];
            if (dxPar.ListInfo.IsList)
            {
                (int, Core.Utils.Range)[] rangeArray = [(pos.ParagraphIndex, Core.Utils.Range.EMPTY)];
                var indentLevel = heldShift ? -1 : 1;
                var format = new DxTextFormat()
                    {
                        ListInfo = TextListInfo.Bullet(dxPar.ListInfo.IndentLevel + indentLevel)
                    };
                ApplyFormat(new DxTextMaskedFormat
                {
                    Mask = DxTextProps.ListInfo,
                    Format = format
                }, rangeArray);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Deletes the selection if there is one. At the end of storage it does nothing. At a paragraph
    /// end it joins the next paragraph into this one. Otherwise it deletes the cluster at the caret
    /// reported by the hit test, so multi-unit clusters go whole; with Ctrl it deletes up to the
    /// next word start instead.
    /// </summary>
    private void DoForwardDelete(bool setUndoPoint, bool controlHotKey)
    {
        TextPosition position = CaretPositionWithOffset;
        if (position != CaretAnchorWithOffset) //There is a selection
        {
            DeleteSelection();
        }
        else if (!AtEndOfStorage(position))
        {
            DxParagraph par = CaretParagraph;
            if (!AtEndOfPar(position))
            {
                var point = par.Layout.HitTestTextPosition(position.Location, false, out _, out _);
                var undoOp = setUndoPoint ? new UndoPointData() : null;

                using (undoOp?.TrapEdit(this, CaretParagraph))
                {
                    if (controlHotKey)
                    {
                        // The caret is moved right one word to find the end of the deletion, then
                        // set back to the original cluster start below.
                        SetSelection(SetSelectionMode.RightWord, false);
                        CaretParagraph.DeleteRange((Core.Utils.Range)(point.TextPosition, CaretPositionWithOffset.Location - point.TextPosition));
                    }
                    else
                    {
                        par.DeleteRange((Core.Utils.Range)(point.TextPosition, point.Length));
                    }
                    QueueTextChanged();
                    SetSelection(SetSelectionMode.AbsoluteLeading, false, (TextPosition)(position.ParagraphIndex, point.TextPosition));
                }
                PostRedraw();
            }
            else
            {
                JoinParagraphToPrevious(_CaretPosition.ParagraphIndex + 1, false);
            }
        }
    }

    /// <summary>
    /// Deletes the selection if there is one. At the start of a list paragraph it removes the
    /// bullet instead of text. At the start of any later paragraph it joins it to the previous one.
    /// Otherwise it steps one position left and deletes one position, or with Ctrl deletes back to
    /// the previous word start.
    /// </summary>
    private void DoBackspace(bool controlHotKey)
    {
        var position = CaretPositionWithOffset;
        if (position != CaretAnchorWithOffset) //There is a selection
        {
            DeleteSelection();
        }
        else
        {
            DxParagraph par = Data[position.ParagraphIndex];

            if (position.AtBeginningOfPar && par.ListInfo.IsList)
            {
                ApplyFormat(new DxTextMaskedFormat
                {
                    Mask = DxTextProps.ListInfo,
                    Format = new DxTextFormat() { ListInfo = Quaratia.Platform.ObjectPersistanceContext.TextListInfo.DEFAULT }
                });
            }
            else if (!position.AtBeginning)
            {
                if (position.ParagraphIndex == 0 || position.Location > 0)
                {
                    var undoData = new UndoPointData();

                    using (undoData.TrapEdit(this, CaretParagraph))
                    {
                        if (controlHotKey)
                        {
                            var end = _CaretPosition.Location;
                            SetSelection(SetSelectionMode.LeftWord, false);
                            // need to track end-delta cause caret text placement sometimes eats the space that is deleted
                            // and we end up deleting one too few chars
                            CaretParagraph.DeleteRange((Core.Utils.Range)(_CaretPosition.Location, end - _CaretPosition.Location));
                        }
                        else
                        {
                            SetSelection(SetSelectionMode.LeftChar, false);
                            CaretParagraph.DeleteRange((Core.Utils.Range)(_CaretPosition.Location, 1));
                        }
                        QueueTextChanged();
                    }
                    PostRedraw();
                }
                else
                {
                    // we're at the beginning of a paragraph and it's not the first
                    JoinParagraphToPrevious(position.ParagraphIndex, true);
                }
            }
        }
    }

    /// <summary>
    /// Appends the current paragraph's runs to the previous one and removes the current paragraph,
    /// all under one undo point on the previous paragraph. For backspace, the caret steps left
    /// first, which crosses the boundary to the end of the previous paragraph.
    /// </summary>
    private void JoinParagraphToPrevious(int parIndex, bool backspace)
    {
        var prevPar = Data[parIndex - 1];
        var currentPar = Data[parIndex];
        UndoPointData data = new();
        using (data.TrapEdit(this, prevPar))
        {
            if (backspace)
            {
                SetSelection(SetSelectionMode.LeftChar, false);
            }

            var prevAxPar = prevPar.GetAxParagraph(null, true);
            var currentAxPar = currentPar.GetAxParagraph(null, true);

            prevAxPar.Inlines.AddRange(currentAxPar.Inlines);

            Data.RemoveParagraphs(parIndex, 1);
            prevPar.SetAxParagraph(prevAxPar, new Size());

            QueueTextChanged();
        }
        PostRedraw();
    }

    /// <summary>
    /// Characters below space and 127 are ignored. Surrogate halves arrive one at a time and are
    /// converted directly, because char.ConvertFromUtf32 rejects surrogate code points.
    /// </summary>
    public override bool OnKeyChar(EventedWindowCore window, ref KeyCharPacket packet)
    {
        var charCode = packet.CharCode;
        if (charCode >= ' ' && charCode != 127)
        {
            var chars = (charCode >= 0xD800 && charCode <= 0xDFFF) ? ((char)charCode).ToString() : char.ConvertFromUtf32(charCode);
            return DoKeyChar(packet, chars);
        }
        return false;
    }

    private readonly Event.AxWeakEvent<AxCancelEventArgs> _PreviewGotFocus = new();

    public event EventHandler<AxCancelEventArgs> PreviewGotFocus { add => _PreviewGotFocus.Add(value, true); remove => _PreviewGotFocus.Remove(value); }

    private readonly Event.AxWeakEvent<EventArgs> _GotFocus = new();

    public event EventHandler GotFocus { add => _GotFocus.Add(value, true); remove => _GotFocus.Remove(value); }

    private readonly Event.AxWeakEvent<EventArgs> _LostFocus = new();

    public event EventHandler LostFocus { add => _LostFocus.Add(value, true); remove => _LostFocus.Remove(value); }

    private readonly Event.AxWeakEvent<AxCancelEventArgs> _PreviewLostFocus = new();

    public event EventHandler<AxCancelEventArgs> PreviewLostFocus { add => _PreviewLostFocus.Add(value, true); remove => _PreviewLostFocus.Remove(value); }

    private bool DuringTextInput { get; set; }

    public static readonly AxKeys[] NON_KEY_PRESS_KEYS = [];

    /// <summary>
    /// Dead keys are ignored until the composed character arrives. TextInput is raised only without
    /// Ctrl or Alt, and a handled event consumes the character. Enter is swallowed when returns are
    /// not accepted. Exceptions thrown while dispatching are reported and insertion still goes
    /// ahead. DuringTextInput is true only while inserting characters that went through TextInput.
    /// </summary>
    private bool DoKeyChar(KeyCharPacket packet, string chars)
    {
        if (packet.IsDeadChar)
        {
            return false;
        }

        var passAlong = false;

        try
        {
            if (chars.Length == 0)
            {
                return DoKeyCharInput(chars);
            }
            var packetArgs = packet.ToKeyEventArgs();
            if (!packetArgs.Handled && !NON_KEY_PRESS_KEYS.Contains(packetArgs.KeyCode))
            {
                bool controlPressed = User32Methods.GetKeyState(VirtualKey.CONTROL).IsPressed;
                bool altPressed = User32Methods.GetKeyState(VirtualKey.MENU).IsPressed;
                var textInput = controlPressed || altPressed ? null : new AxTextInputEventArgs(chars);
                if (textInput is not null)
                {
                    OnTextInput(textInput);
                    if (textInput.Handled)
                    {
                        return true;
                    }
                    passAlong = true;
                }
            }
            switch (packetArgs.KeyData)
            {
                case AxKeys.Enter:
                case AxKeys.KeyPadEnter:
                    if (!AcceptsReturn)
                    {
                        return true;
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            AxExtensions.ReportException(ex);
        }
        DuringTextInput = passAlong;
        var result = DoKeyCharInput(chars);
        DuringTextInput = false;
        return result;
    }

    /// <summary>
    /// In overwrite mode with no selection, the next cluster is deleted first; that deletion opens
    /// its own undo point and so also closes any pending typing edit. Otherwise the selection is
    /// deleted. Typing then joins a pending edit until something finishes it. The caret moves past
    /// the inserted text without refreshing its format, so the typed style carries on. Update
    /// forces an immediate paint.
    /// </summary>
    private bool DoKeyCharInput(string chars)
    {
        using (TrapOperation())
        {
            if (SelectionIsEmpty && IsOverwriteMode)
            {
                DoForwardDelete(true, false);
            }
            else
            {
                DeleteSelection();
            }

            DxParagraph paragraph = CaretParagraph;
            if (!IsEditInProgress)
            {
                StartEdit(paragraph);
            }
            paragraph.InsertTextAt(CaretPositionWithOffset.Location, chars, CaretFormat);
            QueueTextChanged();
            SetSelection(SetSelectionMode.AbsoluteLeading, false, CaretPositionWithOffset + chars.Length, updateCaretFormat: false);
            PostRedraw();
            DrawingControl.Update();
            return true;
        }
    }

    private readonly int CARET_WIDTH;
    /// <summary>
    /// IME context detached from the host while a password field has focus, kept so EnableIme can
    /// restore it.
    /// </summary>
    private nint _HImc;
    /// <summary>
    /// Caret paragraph content from before the current composition text was inserted; each
    /// composition update restores it and inserts the new composition string.
    /// </summary>
    private AxParagraph _CurrentImeParagraph;
    /// <summary>
    /// Caret offset within the composition string, added to the caret position when drawing the
    /// caret.
    /// </summary>
    private int _ImeCaretPositionOffset;
    private bool _ImeHasPendingComposition;
    private nint _KeyboardLayout;
    private bool _IsJapanese;
    private bool _IsKorean;
    private List<Rect> _IMESelectedClauseRects;
    private List<Rect> _IMEClauseRects;
    private bool _OverwriteForKorean;
    private nint _ImeCompisitionHwnd;

    /// <summary>
    /// Associating a zero context detaches the IME; the previous context returned by the call is
    /// kept for EnableIme.
    /// </summary>
    private bool DisableIme(nint hwnd)
    {
        if (hwnd != IntPtr.Zero)
        {
            _HImc = Imm32Methods.ImmAssociateContext(hwnd, IntPtr.Zero);
            return true;
        }

        return false;
    }

    private bool EnableIme(nint hwnd)
    {
        if (_HImc != IntPtr.Zero && hwnd != IntPtr.Zero)
        {
            Imm32Methods.ImmAssociateContext(hwnd, _HImc);
            _HImc = IntPtr.Zero;
            return true;
        }
        return false;
    }

    public void ResetIme()
    {
        _ImeCaretPositionOffset = 0;
        _ImeHasPendingComposition = false;
        _CurrentImeParagraph = null;
        _IMESelectedClauseRects = null;
        _IMEClauseRects = null;
        _OverwriteForKorean = false;
        _ImeCompisitionHwnd = IntPtr.Zero;
    }

    /// <summary>
    /// Tests a bit of the current layout's IME property. OnIME uses the result to choose between
    /// drawing composition text inline (false) and reporting composition messages as handled
    /// (true).
    /// </summary>
    public bool IsConversionWindowNearCaret()
    {
        return (Imm32Methods.ImmGetProperty(_KeyboardLayout, 4u).ToSafeUInt32() & 0x10000) == 0;
    }

    /// <summary>
    /// Reads the current thread's layout and compares the low 16-bit part with two fixed values to
    /// set the Japanese and Korean flags.
    /// </summary>
    public void UpdateKeyboardAndLanguageInfo()
    {
        _KeyboardLayout = User32Methods.GetKeyboardLayout(0);
        int lower;
        _KeyboardLayout.BreakInt32Into16(out _, out lower);
        _IsJapanese = lower == 0x0411;
        _IsKorean = lower == 0x0412;
    }

    /// <summary>
    /// The x distance from the caret, including the IME offset, to the next position, scaled and
    /// never below CARET_WIDTH. For example, x0 40 and x1 48 at scale 1.5 give 12.
    /// </summary>
    private double GetNextCharWidthForCaret()
    {
        var lay = CaretParagraph.Layout;
        var p1 = CaretPositionWithOffset + _ImeCaretPositionOffset + 1;
        var p0 = Math.Max(p1.Location - 1, 0);
        lay.HitTestTextPosition(p1.Location, false, out float x1, out _);
        lay.HitTestTextPosition(p0, false, out float x0, out _);
        return Math.Max((x1 - x0) * Scale, CARET_WIDTH);
    }

    private void FinishPendingImeEdit()
    {
        if (_ImeHasPendingComposition)
        {
            Imm32Helpers.FinishEditIme(_ImeCompisitionHwnd);
            _ImeHasPendingComposition = false;
        }
    }

    /// <summary>
    /// Language changes refresh layout info and reset IME state. Hiding IME windows with a pending
    /// composition forces it to complete. Starting a composition closes typing, deletes the
    /// selection and snapshots the caret paragraph. Ending one restores the snapshot, removing
    /// uncommitted text. Composition updates insert the result as normal typing, or the draft
    /// string inline without undo.
    /// </summary>
    public override unsafe bool OnIME(EventedWindowCore window, ref ImeCompositionPacket packet)
    {
        switch (packet.Message->Id)
        {
            case WM.INPUTLANGCHANGE:
                UpdateKeyboardAndLanguageInfo();
                ResetIme();
                break;

            case WM.IME_CONTROL:
                // A zero wParam means the IME windows are being hidden.
                bool showWindows = packet.Message->WParam.ToInt32() == 1;
                if (_ImeHasPendingComposition && !showWindows)
                {
                    Imm32Helpers.FinishEditIme(packet.Hwnd);
                    _ImeHasPendingComposition = false;
                }
                packet.Message->Result = User32Methods.DefWindowProc(packet.Hwnd, (uint)packet.Message->Id, packet.Message->WParam, packet.Message->LParam);
                return true;

            case WM.IME_STARTCOMPOSITION:
                UpdateKeyboardAndLanguageInfo();
                // Order matters: pending typing is closed and the selection deleted before the
                // paragraph is snapshotted, so the snapshot is the text the composition will be
                // inserted into.
                FinishCurrentEdit();
                DeleteSelection();
                ResetIme();
                _CurrentImeParagraph = CaretParagraph.GetAxParagraph();
                UpdateSystemCaret(GetCachedCaretRect());
                if (IsConversionWindowNearCaret())
                {
                    return true;
                }
                break;

            case WM.IME_ENDCOMPOSITION:
                if (_ImeHasPendingComposition)
                {
                    CaretParagraph.SetAxParagraph(_CurrentImeParagraph, new Size());
                    PostRedraw();
                    var imeContext = Imm32Methods.ImmGetContext(packet.Hwnd);
                    if (imeContext != IntPtr.Zero)
                    {
                        Imm32Methods.ImmNotifyIME(imeContext, NotifyIMEAction.CompleteComp, 0, 0);
                        Imm32Methods.ImmReleaseContext(packet.Hwnd, imeContext);
                    }
                }
                ResetIme();
                if (IsConversionWindowNearCaret())
                {
                    return true;
                }
                break;

            case WM.IME_COMPOSITION:
                var hIMC = Imm32Methods.ImmGetContext(packet.Hwnd);
                if (hIMC != IntPtr.Zero)
                {
                    _ImeCompisitionHwnd = packet.Hwnd;
                    var redraw = false;
                    //character/clauses being cumulatively slected by user..yes need to keep querying each time
                    if (packet.IsCompResult)
                    {
                        // The committed result replaces the draft. The snapshot is restored, the
                        // result is typed through DoKeyCharInput so it gets an undo point, and the
                        // new content becomes the snapshot for the next composition.
                        var result = Imm32Helpers.GetCurrentCompositionString(hIMC, result: true);
                        if (result != null)
                        {
                            if (_CurrentImeParagraph != default)
                            {
                                CaretParagraph.SetAxParagraph(_CurrentImeParagraph, new Size());
                            }
                            _ImeCaretPositionOffset = 0;
                            DoKeyCharInput(result);
                            _CurrentImeParagraph = CaretParagraph.GetAxParagraph();
                            redraw = true;
                        }
                        packet.ClearCompResult();
                        _ImeHasPendingComposition = false;
                    }

                    if (packet.IsCompString && !IsConversionWindowNearCaret())
                    {
                        // Draft text is inserted into a freshly restored copy each time, so
                        // earlier drafts never accumulate.
                        var composition = Imm32Helpers.GetCurrentCompositionString(hIMC, result: false);
                        if (composition != null)
                        {
                            CaretParagraph.SetAxParagraph(_CurrentImeParagraph, new Size());
                            CaretParagraph.InsertTextAt(CaretPositionWithOffset.Location, composition, CaretFormat);
                            OnUpdateRequested(EventArgs.Empty);
                            redraw = true;
                            _ImeHasPendingComposition = true;
                        }
                    }

                    if (packet.IsCursorPos)
                    {
                        var compStringSize = Imm32Helpers.GetCompositionStringSize(hIMC, CompositionValues.CursorPosition);
                        _ImeCaretPositionOffset = compStringSize;
                        redraw = true;
                    }

                    // A Korean insert-char update that keeps the caret in place shows a block
                    // caret over the character being composed.
                    if (_IsKorean)
                    {
                        _OverwriteForKorean = false;
                        if (packet.IsInsertChar && packet.IsNoMoveCaret)
                        {
                            _CachedCaretRect = Rect.EMPTY;
                            _OverwriteForKorean = true;
                            redraw = true;
                        }
                    }
                    else
                    {
                        _IMESelectedClauseRects = null;
                        _IMEClauseRects = null;
                        //redraw clauses being selected and fill with boundaries.
                        if (packet.IsCompAttr)
                        {
                            // Clause ranges are relative to the composition start, so the caret
                            // location is added before computing rectangles.
                            var clauseRanges = Imm32Helpers.GetImeClauses(hIMC);
                            if (clauseRanges.AnyAndNotNull())
                            {
                                _IMEClauseRects = [];
                                foreach (var range in clauseRanges)
                                {
                                    _IMEClauseRects.AddRange(GetRangeRectangles(CaretParagraph, range + CaretPositionWithOffset.Location));
                                }
                            }
                        }

                        if (packet.IsCompClause)
                        {
                            var selectionRange = Imm32Helpers.GetImeSelectedRange(hIMC);
                            if (selectionRange != Core.Utils.Range.EMPTY)
                            {
                                _IMESelectedClauseRects = GetRangeRectangles(CaretParagraph, selectionRange + CaretPositionWithOffset.Location);
                            }
                        }
                        redraw = true;
                    }
                    if (redraw)
                    {
                        PostRedraw();
                    }
                    // The context obtained above is released on every path through this branch.
                    Imm32Methods.ImmReleaseContext(packet.Hwnd, hIMC);
                    if (IsConversionWindowNearCaret())
                    {
                        return true;
                    }
                }
                break;
        }
        return base.OnIME(window, ref packet);
    }

    private bool _IsCaptured;

    /// <summary>
    /// Setting captures or releases the mouse on the drawing control to match.
    /// </summary>
    private bool IsCaptured
    {
        get => _IsCaptured;

        set
        {
            if (value)
            {
                DrawingControl.SetCapture();
            }
            else
            {
                DrawingControl.ReleaseCapture();
            }
            _IsCaptured = value;
        }
    }

    /// <summary>
    /// Converts a host point to unscaled editor coordinates and reports whether it lies in the
    /// visible editor rectangle. For example, (130,70) with the editor at (100,50) and scale 2
    /// gives (15,10).
    /// </summary>
    public bool OffsetPoint(DrawingPoint p, out DrawingPoint offsetPoint)
    {
        Rect editorLoc = EffectiveEditorRect;
        DrawingPoint newPoint = p - editorLoc.Location;
        offsetPoint = newPoint / Scale;
        return VisibleEditorRect.Contains(p);
    }

    /// <summary>
    /// Programmatic mouse-down: the hit result is ignored, so points outside the editor still place
    /// the caret.
    /// </summary>
    public void SendMouseDown(DrawingPoint loc, AxMouseButtons button = AxMouseButtons.Left)
    {
        OffsetPoint(loc, out var offsetPoint);
        DrawingControl.Root.SetFocus(this);
        DrawingControl.SetCapture();
        IsCaptured = true;
        DoMousePress(offsetPoint, button, MouseInputKeyStateFlags.None, false);
    }

    /// <summary>
    /// Double clicks are ignored outside the editor and otherwise select whole words.
    /// </summary>
    public override bool OnMouseDoubleClick(EventedWindowCore window, ref MouseDoubleClickPacket packet)  //left button
    {
        if (!OffsetPoint(packet.Point.ToAxPoint(), out var offsetPoint))
        {
            return false;
        }
        DoMouseDown(packet.Button.ToAxMouseButton(), packet.InputState, offsetPoint, true);
        return true;
    }

    /// <summary>
    /// Points outside the editor are ignored unless the mouse is captured, so a drag can end
    /// outside. On release, the capture is dropped before DoMouseRelease runs.
    /// </summary>
    public override bool OnMouseButton(EventedWindowCore window, ref MouseButtonPacket packet)
    {
        if (!OffsetPoint(packet.Point.ToAxPoint(), out var offsetPoint) && !IsCaptured)
        {
            return false;
        }
        if (packet.IsButtonDown) //button down
        {
            DoMouseDown(packet.Button.ToAxMouseButton(), packet.InputState, offsetPoint, false);
            return true;
        }

        var currentlyCaptured = IsCaptured;
        IsCaptured = false;
        if (!currentlyCaptured)
        {
            return false;
        }
        DrawingControl.ReleaseCapture();
        DoMouseRelease(offsetPoint, packet.Button.ToAxMouseButton());
        return true;
    }

    private void DoMouseDown(AxMouseButtons button, MouseInputKeyStateFlags inputState, DrawingPoint offsetPoint, bool isDoubleClick)
    {
        DrawingControl.Root.SetFocus(this);
        DrawingControl.SetCapture();
        IsCaptured = true;
        DoMousePress(offsetPoint, button, inputState, isDoubleClick);
    }

    /// <summary>
    /// While a left or right selection drag is active, the selection is extended to the pointer.
    /// </summary>
    public override bool OnMouseMove(EventedWindowCore window, ref MousePacket packet)
    {
        if (!OffsetPoint(packet.Point.ToAxPoint(), out var offsetPoint) && !IsCaptured)
        {
            return false;
        }

        MirrorXCoordinate(ref offsetPoint);

        AxPlatform.Services.SetCursor(AxCursor.IBeam);
        if (_CurrentlySelecting)
        {
            SetSelectionFromPoint(offsetPoint, true, false);
        }
        return true;
    }

    private DrawingPoint _PreviousMouseLocation;
    private bool _CurrentlySelecting;
    private bool _CurrentlyPanning;

    /// <summary>
    /// Left places or extends the caret, with Shift extending. Middle records a panning start
    /// point. Right moves the caret only when the click is outside the current selection, so a
    /// context click on selected text keeps it.
    /// </summary>
    private bool DoMousePress(DrawingPoint offsetPoint, AxMouseButtons button, MouseInputKeyStateFlags inputState, bool isDoubleClick)
    {
        MirrorXCoordinate(ref offsetPoint);
        if (button == AxMouseButtons.Left)
        {
            _CurrentlySelecting = true;
            bool shiftDown = inputState.Shift();
            SetSelectionFromPoint(offsetPoint, shiftDown, isDoubleClick);
        }
        if (button == AxMouseButtons.Middle)
        {
            _PreviousMouseLocation = offsetPoint;
            _CurrentlyPanning = true;
        }
        if (button == AxMouseButtons.Right)
        {
            // Selection rectangles are scaled, so the unscaled point is scaled before the
            // containment test.
            if (!DrawingFunctions.Contains(SelectionRects, offsetPoint * Scale))
            {
                _CurrentlySelecting = true;
                bool shiftDown = inputState.Shift();
                SetSelectionFromPoint(offsetPoint, shiftDown, isDoubleClick);
            }
        }
        return true;
    }

    private enum MatrixContext
    {
        DrawingControlToPage
    }

    /// <summary>
    /// Inverts the view matrix; DrawingControlToPage is the only context it accepts.
    /// </summary>
    private Matrix3x2 GetMatrix(MatrixContext context)
    {
        var transform = GetViewMatrix();
        if (context == MatrixContext.DrawingControlToPage)
        {
            transform.Invert();
            return transform;
        }
        throw new ArgumentException("context");
    }

    /// <summary>
    /// Translates by the editor location plus EditorScroll, rotates by Rotation, then translates by
    /// half the editor's right and bottom edges, floored. UpdateSystemCaret uses this matrix.
    /// </summary>
    private Matrix3x2 GetViewMatrix()
    {
        var screenBounds = EffectiveEditorRect;
        var translationMatrix = Matrix3x2.Translation((EffectiveEditorRect.Location + EditorScroll).ToRawVector2());
        var rotationMatrix = Matrix3x2.Rotation(RotationRadians);
        const float mscale = (float)0.5;
        var flippingMatrix = new Matrix3x2(1, 0, 0, 1, (float)Math.Floor(screenBounds.Right * mscale), (float)Math.Floor(screenBounds.Bottom * mscale));

        return translationMatrix * rotationMatrix * flippingMatrix;
    }

    private void MirrorXCoordinate(ref DrawingPoint pt)
    {
    }

    /// <summary>
    /// Returns the last paragraph whose top lies strictly above y, or -1 when y is at or above the
    /// first top. For example, tops 0, 20, 45 with y 30 give 1, and y 0 gives -1.
    /// </summary>
    private int GetParIndexAt(double offsetY)
    {
        var index = -1;
        for (var i = 0; i < Data.Paragraphs.Count; i++)
        {
            if (Data.Paragraphs[i].ComputedOffsetY < offsetY)
            {
                index = i;
            }
            else
            {
                return index;
            }
        }

        return index;
    }

    /// <summary>
    /// y at or above zero is clamped to 1 so clicks on the top edge hit the first paragraph.
    /// Single-line editors add the scroll offset. The indent and flow shunt are removed before
    /// hit-testing, and a trailing hit puts the caret after the cluster.
    /// </summary>
    private void SetSelectionFromPoint(DrawingPoint point, bool extendSelection, bool isDoubleClick)
    {
        if (point.Y <= 0)
        {
            point.Y = 1.0;
        }
        var matrix = GetMatrix(MatrixContext.DrawingControlToPage);

        if (!Multiline)
        {
            point.X += ScrollOffset;
        }

        var paragraphIndex = GetParIndexAt(point.Y);
        if (paragraphIndex >= 0)
        {
            DxParagraph par = Data.Paragraphs[paragraphIndex];
            var shunt = GetShuntForPoint((float)(point.Y - par.ComputedOffsetY), par);
            var range = par.Layout.HitTestPoint((float)(point.X - par.ListInfo.IndentPixels), (float)(point.Y - par.ComputedOffsetY - shunt), out var isTrailingHit, out _);
            var strPos = range.TextPosition + (isTrailingHit ? range.Length : 0);
            SetSelection(SetSelectionMode.AbsoluteLeading, extendSelection, (TextPosition)(paragraphIndex, strPos), null, true, true, isDoubleClick);
        }
    }

    /// <summary>
    /// In Flow mode it stacks line heights until the line containing locY and returns its
    /// cumulative shunt; otherwise 0. For example, heights 10 and 12 with locY 15 pick the second
    /// line.
    /// </summary>
    private float GetShuntForPoint(float locY, DxParagraph par)
    {
        var isFlow = LineHeightOption == LineHeightOptions.Flow;
        var lineMetrics = par.LineMetrics;

        float shuntingOffset = 0;
        if (isFlow)
        {
            float compareTop = 0;
            foreach (ShuntedLineMetrics item in lineMetrics)
            {
                var compareBottom = compareTop + item.Metrics.Height;
                if (compareBottom > locY)
                {
                    shuntingOffset = item.CumulativeShunt;
                    break;
                }
                compareTop = compareBottom;
            }
        }
        return shuntingOffset;
    }

    /// <summary>
    /// Offsets come from word expansion and trailing hits in up/down moves and are cleared by most
    /// other moves; these sums are the effective ends of the selection.
    /// </summary>
    private TextPosition CaretAnchorWithOffset => _CaretAnchor + _CaretAnchorOffset;

    private TextPosition CaretPositionWithOffset => _CaretPosition + _CaretPositionOffset;

    /// <summary>
    /// Uses the raw caret paragraph index, without the offset.
    /// </summary>
    private DxParagraph CaretParagraph => Data.Paragraphs[_CaretPosition.ParagraphIndex];

    public bool HasSelectedRange => CaretAnchorWithOffset != CaretPositionWithOffset;

    public AxAttributedString SelectedAttributedString
    {
        get => GetAttributedStringForRanges(GetSelectionRanges());
        set => InsertAttributedString(value);
    }

    public string SelectedText
    {
        get => GetTextFromRanges(GetSelectionRanges());
        set => InsertText(value);
    }

    /// <summary>
    /// Joins the selected pieces of each paragraph with '\n' between paragraphs.
    /// </summary>
    private string GetTextFromRanges(List<(int, Core.Utils.Range)> ranges)
    {
        StringBuilder sb = new();
        var first = true;
        foreach ((var parIndex, Core.Utils.Range range) in ranges)
        {
            if (!first)
            {
                sb.Append('\n');
            }
            DxParagraph dxPar = Data[parIndex];
            sb.Append(dxPar.Text.ToString(range.Start, range.Length));
            first = false;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Every paragraph piece but the last gets a trailing newline, so the result splits back into
    /// the same paragraphs when inserted.
    /// </summary>
    private AxAttributedString GetAttributedStringForRanges(List<(int, Core.Utils.Range)> ranges)
    {
        List<AxParagraph> paragraphs = new();
        foreach ((var parIndex, Core.Utils.Range range) in ranges)
        {
            AxParagraph par = Data[parIndex].GetAxParagraph(range, true);

            paragraphs.Add(par);
        }
        for (var i = 0; i < paragraphs.Count - 1; i++)
        {
            paragraphs[i].AppendTrailingNewline();
        }

        return new AxAttributedString(paragraphs);
    }

    public AxAttributedString AttributedString
    {
        get => GetAttributedStringForRanges(GetAllRanges());
        // Equal values are skipped. Otherwise the storage is rebuilt from the value, keeping the
        // current width (500 when there is no storage), and the caret returns to the start with no
        // selection.
        set
        {
            if (AttributedString != value)
            {
                using (TrapOperation())
                {
                    if (IsEditInProgress)
                    {
                        FinishCurrentEdit();
                    }

                    Data = DxTextStorage.Get(value, Data?.Width ?? 500, Owner, LineHeightOption, Data?.Height ?? float.MaxValue);
                    _CaretAnchor = _CaretPosition = (TextPosition)(0, 0);
                    _CaretAnchorOffset = _CaretPositionOffset = 0;
                    QueueTextChanged();
                }
            }
        }
    }

    public string Text
    {
        get
        {
            StringBuilder sb = new StringBuilder();
            for (var i = 0; i < Data.ParagraphCount; i++)
            {
                sb.Append(Data[i].Text);
                if (i != (Data.ParagraphCount - 1))
                {
                    sb.Append('\n');
                }
            }
            return sb.ToString();
        }
        // The new text takes the first run of paragraph 0 as its formatting, and is assigned
        // through AttributedString inside this trap, so one TextChanged results.
        set
        {
            using (TrapOperation())
            {
                if (IsEditInProgress)
                {
                    FinishCurrentEdit();
                }
                AxParagraph existingPar = Data.Paragraphs[0].GetAxParagraph(null, false);
                AttributedString = AxAttributedString.FromText(value, existingPar.FirstRun);
            }
        }
    }

    /// <summary>
    /// Compares raw paragraph indexes and offset-adjusted locations, unlike SelectionIsEmpty, which
    /// compares the full offset positions.
    /// </summary>
    public bool IsSelectionEmpty => _CaretAnchor.ParagraphIndex == _CaretPosition.ParagraphIndex && CaretPositionWithOffset.Location == CaretAnchorWithOffset.Location;

    public (TextPosition, TextPosition) Sort(TextPosition p1, TextPosition p2)
    {
        TextPosition start = p1;
        TextPosition end = p2;
        if (start > end)
        {
            TextPosition temp = start;
            start = end;
            end = temp;
        }
        return (start, end);
    }

    public TextPosition Min(TextPosition p1, TextPosition p2)
    {
        var (start, _) = Sort(p1, p2);
        return start;
    }

    public TextPosition Max(TextPosition p1, TextPosition p2)
    {
        var (_, end) = Sort(p1, p2);
        return end;
    }

    public bool SelectionIsEmpty => CaretAnchorWithOffset == CaretPositionWithOffset;

    /// <summary>
    /// Always returns at least one entry. For a multi-paragraph selection: the first paragraph from
    /// the start location to its end, middle paragraphs whole, and the last from 0 to the end
    /// location.
    /// </summary>
    public List<(int, Core.Utils.Range)> GetSelectionRanges()
    {
        var (start, end) = Sort(CaretAnchorWithOffset, CaretPositionWithOffset);

        if (start.ParagraphIndex == end.ParagraphIndex)
        {
            return [(start.ParagraphIndex, (Core.Utils.Range)(start.Location, end.Location - start.Location))];
        }
        List<(int, Core.Utils.Range)> ranges = [];

        ranges.Add((start.ParagraphIndex, (Core.Utils.Range)(start.Location, Data[start.ParagraphIndex].TextLength - start.Location)));
        for (int parIndex = start.ParagraphIndex + 1; parIndex < end.ParagraphIndex; parIndex++)
        {
            ranges.Add((parIndex, (Core.Utils.Range)(0, Data[parIndex].TextLength)));
        }
        ranges.Add((end.ParagraphIndex, (Core.Utils.Range)(0, end.Location)));
        return ranges;
    }

    public List<(int, Core.Utils.Range)> GetAllRanges()
    {
        List<(int, Core.Utils.Range)> ranges = [];

        for (var i = 0; i < Data.ParagraphCount; i++)
        {
            ranges.Add((i, (Core.Utils.Range)(0, Data[i].TextLength)));
        }
        return ranges;
    }

    /// <summary>
    /// Converts the selection to one flat range over all text. For example, lengths 5, 3, 4 with
    /// selection (0,2) to (2,1) give start 2 and length -2+5+3+1 = 7. Counting newlines adds one
    /// per crossed paragraph, giving length 9.
    /// </summary>
    public Core.Utils.Range GetSelectionRange(bool includeParagraphNewlines = false)
    {
        var (start, end) = Sort(CaretAnchorWithOffset, CaretPositionWithOffset);

        var textStart = start.Location;
        for (var i = 0; i < start.ParagraphIndex; i++)
        {
            textStart += Data[i].TextLength;
        }

        var span = -start.Location;
        for (var i = start.ParagraphIndex; i < end.ParagraphIndex; i++)
        {
            span += Data[i].TextLength;
        }
        span += end.Location;

        if (includeParagraphNewlines)
        {
            textStart += start.ParagraphIndex;
            span += end.ParagraphIndex - start.ParagraphIndex;
        }

        return (Core.Utils.Range)(textStart, span);
    }

    /// <summary>
    /// Moves by a signed count across paragraphs, counting each boundary as one position and
    /// clamping at both ends. For example, with lengths 5 and 3, (1,1) minus 3 gives (0,4), and
    /// (0,4) plus 3 gives (1,1).
    /// </summary>
    private TextPosition Offset(TextPosition loc, int offset)
    {
        var newVal = loc.Location + offset;
        if (newVal < 0)
        {
            if (loc.ParagraphIndex == 0)
            {
                return (TextPosition)(0, 0);
            }
            var newIndex = loc.ParagraphIndex - 1;
            return Offset((TextPosition)(newIndex, Data[newIndex].TextLength), newVal + 1);
        }
        var dxPar = Data[loc.ParagraphIndex];
        if (newVal > dxPar.TextLength)
        {
            var nextPar = loc.ParagraphIndex + 1;
            if (nextPar >= Data.ParagraphCount)
            {
                return (TextPosition)(loc.ParagraphIndex, dxPar.TextLength);
            }
            return Offset((TextPosition)(nextPar, 0), newVal - dxPar.TextLength - 1);
        }
        return (TextPosition)(loc.ParagraphIndex, newVal);
    }

    private bool AtEndOfStorage(TextPosition loc)
    {
        return loc.ParagraphIndex == (Data.ParagraphCount - 1) && AtEndOfPar(loc);
    }

    private bool AtEndOfPar(TextPosition loc)
    {
        return Data[loc.ParagraphIndex].TextLength == loc.Location;
    }

    /// <summary>
    /// Maps a flat offset to a paragraph position; with includeParagraphNewlines each paragraph
    /// counts one extra. For example, lengths 5 and 3 with start 6 give (1,0) when counting
    /// newlines and (1,1) when not. A start past all text leaves (0,0). The length is applied with
    /// Offset, which always counts boundaries.
    /// </summary>
    public void Select(int start, int length = 0, bool includeParagraphNewlines = false)
    {
        var potentialStart = 0;
        var newLocation = (TextPosition)(0, 0);
        for (var i = 0; i < Data.ParagraphCount; i++)
        {
            var dxPar = Data[i];
            if (start - potentialStart <= dxPar.TextLength)
            {
                newLocation = (TextPosition)(i, start - potentialStart);
                break;
            }
            potentialStart += dxPar.TextLength;
            if (includeParagraphNewlines)
            {
                potentialStart += 1;
            }
        }
        SetSelection(SetSelectionMode.Range, false, newLocation, Offset(newLocation, length), true, true);
    }

    private enum SetSelectionMode
    {
        Left, Right, LeftChar, RightChar, Up, Down, LeftWord, RightWord, Home, End, First, All, Last, AbsoluteLeading, Range
    }

    /// <summary>
    /// Central selection update. It clears the cached selection, caret and format and closes
    /// pending typing and IME when asked. Each mode sets the caret and falls into RightChar, which
    /// collapses the anchor unless extending, expands to words after a double click, scrolls
    /// single-line text, refreshes caret format, system caret and blink, and queues
    /// SelectionChanged.
    /// </summary>
    private void SetSelection(SetSelectionMode moveMode, bool extendSelection,
        TextPosition? pos = default, TextPosition? pos2 = default,
        bool updateCaretFormat = true, bool finishEdit = false, bool wasDoubleClick = false)
    {
        _CachedSelectionFormat = ((DxTextFormat)null, DxTextProps.None);
        _CachedSelectionRects = null;
        _CachedCaretRect = Rect.EMPTY;
        if (!extendSelection)
        {
            _SelectionStartedWithDoubleClick = wasDoubleClick;
        }
        if (finishEdit)
        {
            FinishCurrentEdit();
            FinishPendingImeEdit();
        }

        if (moveMode != SetSelectionMode.Up && moveMode != SetSelectionMode.Down)
        {
            _UpDownCaretStartX = null;
        }

        TextPosition prevPosition = CaretPositionWithOffset;
        TextPosition newPosition = prevPosition;
        TextPosition prevAnchorPosition = CaretAnchorWithOffset;

        switch (moveMode)
        {
            case SetSelectionMode.LeftChar:
                _CaretPosition = prevPosition;
                _CaretPosition = Offset(prevPosition, -1);
                _CaretPositionOffset = 0;
                goto case SetSelectionMode.RightChar;

            case SetSelectionMode.Left:
                {
                    // Without Shift, a non-empty selection collapses to its start without stepping
                    // further.
                    bool doMove = extendSelection || prevPosition == prevAnchorPosition;
                    if (!extendSelection)
                    {
                        //Just make sure the cursor is at the front.
                        _CaretPosition = Min(prevPosition, prevAnchorPosition);
                    }
                    _CaretPositionOffset = 0;
                    if (doMove && !_CaretPosition.AtBeginning)
                    {
                        //Go back one
                        _CaretPosition = Offset(_CaretPosition, -1);
                        AlignCaretToNearestCluster();
                    }
                }
                goto case SetSelectionMode.RightChar;

            case SetSelectionMode.Right:
                {
                    // Without Shift, a non-empty selection collapses to its end without stepping
                    // further.
                    bool doMove = extendSelection || prevPosition == prevAnchorPosition;
                    if (!extendSelection)
                    {
                        //Just make sure the cursor is at the end.
                        _CaretPosition = Max(prevPosition, prevAnchorPosition);
                    }
                    _CaretPositionOffset = 0;
                    if (doMove && !AtEndOfStorage(_CaretPosition))
                    {
                        //Go forward one
                        _CaretPosition = Offset(_CaretPosition, 1);
                    }
                }
                goto case SetSelectionMode.RightChar;

            case SetSelectionMode.Up:
            case SetSelectionMode.Down:
                {
                    SetSelectionUpDown(moveMode, extendSelection);
                }
                goto case SetSelectionMode.RightChar;

            case SetSelectionMode.LeftWord:
            case SetSelectionMode.RightWord:
                {
                    (TextPosition newPos, int extraOffset) = AlignLeftRightWord(moveMode, prevPosition, 0, true);
                    _CaretPosition = newPos;
                    _CaretPositionOffset = extraOffset;
                }
                goto case SetSelectionMode.RightChar;

            case SetSelectionMode.Home:
            case SetSelectionMode.End:
                SetSelectionHomeEnd(moveMode);
                goto case SetSelectionMode.RightChar;

            case SetSelectionMode.First:
                _CaretPosition = (TextPosition)(0, 0);
                _CaretPositionOffset = 0;
                goto case SetSelectionMode.RightChar;

            case SetSelectionMode.Last:
                // int.MaxValue is clamped to the paragraph length by AlignCaretToNearestCluster.
                _CaretPosition = (TextPosition)(Data.ParagraphCount - 1, int.MaxValue);
                _CaretPositionOffset = 0;
                AlignCaretToNearestCluster();
                goto case SetSelectionMode.RightChar;

            case SetSelectionMode.All:
                _CaretAnchor = (TextPosition)(0, 0);
                _CaretAnchorOffset = 0;
                _CaretPosition = (TextPosition)(Data.ParagraphCount - 1, int.MaxValue);
                _CaretPositionOffset = 0;
                AlignCaretToNearestCluster();
                // All and Range set the anchor themselves, so they are treated as extending to
                // keep it.
                extendSelection = true;
                goto case SetSelectionMode.RightChar;

            case SetSelectionMode.AbsoluteLeading:
                _CaretPosition = pos.Value;
                _CaretPositionOffset = 0;
                goto case SetSelectionMode.RightChar;

            case SetSelectionMode.Range:
                _CaretAnchor = pos.Value;
                _CaretAnchorOffset = 0;
                _CaretPosition = pos2.Value;
                _CaretPositionOffset = 0;
                AlignCaretToNearestCluster();
                extendSelection = true;
                goto case SetSelectionMode.RightChar;

            case SetSelectionMode.RightChar:
                {
                    if (moveMode != SetSelectionMode.Up && moveMode != SetSelectionMode.Down)
                    {
                        _UpDownCaretStartX = null;
                    }

                    TextPosition currentPosition = CaretPositionWithOffset;
                    if (!extendSelection)
                    {
                        _CaretAnchor = _StartingCaretAnchor = currentPosition;
                        _CaretAnchorOffset = 0;
                    }

                    if (wasDoubleClick || _SelectionStartedWithDoubleClick)
                    {
                        ExpandSelectionToWords();
                    }

                    if (!Multiline && moveMode != SetSelectionMode.All)
                    {
                        // True when moving forward, so an overwrite block caret's width is kept in
                        // view.
                        SetScrollPosition(currentPosition > prevPosition);
                    }

                    // Caret format, system caret and blink are refreshed only when something
                    // moved, or when no caret format exists yet.
                    if (CaretPositionWithOffset != prevPosition || CaretAnchorWithOffset != prevAnchorPosition || CaretFormat == null)
                    {
                        if (updateCaretFormat)
                        {
                            UpdateCaretFormatting();
                        }
                        Rect caretRect = GetCachedCaretRect();
                        UpdateSystemCaret(caretRect);
                        _CaretBlinkOn = true;
                        UpdateCaretTimer();
                        DrawingControl?.Root?.Invalidate(EffectiveEditorRect);
                    }
                    QueueSelectionChanged();
                }
                break;

            default:
                throw new ArgumentException("Unrecognized moveMode", "moveMode");
        }
    }

    /// <summary>
    /// Finds the caret's line and the target line in the same or an adjacent paragraph, then
    /// hit-tests the target line at mid-height. The x of the first up/down move is kept in
    /// _UpDownCaretStartX so repeated moves stay in one column. Without Shift, a selection starts
    /// from its start (up) or end (down). Past the top the caret goes to (0,0), past the bottom to
    /// Data.End.
    /// </summary>
    private void SetSelectionUpDown(SetSelectionMode moveMode, bool extendSelection)
    {
        var pos = CaretPositionWithOffset;
        var (start, end) = Sort(CaretAnchorWithOffset, CaretPositionWithOffset);

        if (!extendSelection)
        {
            pos = moveMode == SetSelectionMode.Up ? start : end;
        }

        var currentPar = Data[pos.ParagraphIndex];
        var newParIndex = pos.ParagraphIndex;
        var newPar = currentPar;

        var metrics = currentPar.Layout.GetLineMetrics();

        GetLineFromPosition(metrics, pos.Location, out int lineIndex, out int lineLoc);

        if (moveMode == SetSelectionMode.Up)
        {
            if (lineIndex <= 0)
            {
                if (pos.ParagraphIndex == 0)
                {
                    //first par
                    _CaretPosition = (TextPosition)(0, 0);
                    _CaretPositionOffset = 0;
                    _UpDownCaretStartX = null;
                    return;
                }

                newParIndex = pos.ParagraphIndex - 1;
                newPar = Data[newParIndex];

                metrics = newPar.Layout.GetLineMetrics();
                lineIndex = metrics.Length - 1;
                // The last line starts at the paragraph length minus that line's length.
                lineLoc = newPar.TextLength - metrics[lineIndex].Length;
            }
            else
            {
                lineIndex--;
                // A line starts at the sum of the lengths of the lines before it.
                lineLoc = metrics.Take(lineIndex).Sum(x => x.Length);
            }
        }
        else
        {
            if (lineIndex + 1 >= metrics.Length)
            {
                if (pos.ParagraphIndex >= Data.ParagraphCount - 1)
                {
                    //Last Par
                    _CaretPosition = Data.End;
                    _CaretPositionOffset = 0;
                    _UpDownCaretStartX = null;
                    return;
                }
                newParIndex = pos.ParagraphIndex + 1;
                newPar = Data[newParIndex];

                lineIndex = 0;
                lineLoc = 0;
            }
            else
            {
                lineIndex++;
                lineLoc = metrics.Take(lineIndex).Sum(x => x.Length);
            }
        }

        float editStartX;
        if (start != end && !extendSelection)
        {
            currentPar.Layout.HitTestTextPosition(pos.Location, false, out editStartX, out _);
        }
        else if (!_UpDownCaretStartX.HasValue)
        {
            currentPar.Layout.HitTestTextPosition(CaretPositionWithOffset.Location, _CaretPositionOffset > 0, out editStartX, out _);
            _UpDownCaretStartX = editStartX;
        }
        else
        {
            editStartX = _UpDownCaretStartX.Value;
        }

        var point = newPar.Layout.HitTestTextPosition(lineLoc, false, out var layoutX, out var layoutY);
        layoutY += (point.Height / 2.0f);

        var hit = newPar.Layout.HitTestPoint(editStartX, layoutY, out RawBool isTrailingHit, out _);
        bool on_whitespace = hit.Length > 0 && char.IsWhiteSpace(newPar.Text[hit.TextPosition]);

        _CaretPosition = (TextPosition)(newParIndex, hit.TextPosition);
        // A trailing hit on a non-whitespace character puts the caret after it; on whitespace it
        // stays before, so the caret does not jump past a line-ending space.
        _CaretPositionOffset = (bool)isTrailingHit && hit.Length > 0 && !on_whitespace ? 1 : 0;
    }

    private TextPosition _CaretAnchor;
    private int _CaretAnchorOffset;
    private TextPosition _CaretPosition;
    private int _CaretPositionOffset;
    private float? _UpDownCaretStartX;
    private TextPosition _StartingCaretAnchor;
    private bool _SelectionStartedWithDoubleClick;

    /// <summary>
    /// Returns a new position plus an extra offset. With moveToNext, moves cross paragraph
    /// boundaries, and a left move already at a word start goes to the previous word's start.
    /// Without it, as used by ExpandSelectionToWords, movement stops at the paragraph edge. A right
    /// move goes to the next word start after whitespace, or to the paragraph end.
    /// </summary>
    private (TextPosition, int) AlignLeftRightWord(SetSelectionMode moveMode, TextPosition pos, int offset, bool moveToNext)
    {
        var moveTo = pos + offset;
        (TextPosition, int) newPos = (moveTo, 0);
        if (moveMode == SetSelectionMode.LeftWord)
        {
            if (moveTo.AtBeginning)
            {
                return (pos, offset);
            }
            if (moveTo.AtBeginningOfPar)
            {
                if (!moveToNext)
                {
                    return (pos, offset);
                }
                //This needs to move to the previous line
                newPos.Item1 = Offset(moveTo, -1);
                return newPos;
            }
            var (firstRange, _) = GetWordBoundries(moveTo);
            // For example, in "foo bar" with the caret at 4, the word found starts at 4, so the
            // word before position 3 is scanned and the caret goes to 0.
            if (firstRange.Start == moveTo.Location && moveToNext)
            {
                var (range, _) = GetWordBoundries(moveTo - 1);
                newPos.Item1.Location = range.Start;
            }
            else
            {
                newPos.Item1.Location = firstRange.Start;
            }
            return newPos;
        }
        if (moveMode == SetSelectionMode.RightWord)
        {
            if (AtEndOfPar(moveTo))
            {
                if (!moveToNext)
                {
                    return (pos, offset);
                }
                //This needs to move to the next line
                if (newPos.Item1.ParagraphIndex != Data.ParagraphCount - 1)
                {
                    newPos.Item1 = (TextPosition)(moveTo.ParagraphIndex + 1, 0);
                }
                return newPos;
            }
            // For example, in "foo bar" from position 1 the run ends at 3 and the next
            // non-whitespace is at 4, so the caret goes to 4.
            var (firstRange, nullableValue) = GetWordBoundries(moveTo);
            if (firstRange.Start == moveTo.Location && !moveToNext)
            {
                return (pos, offset);
            }
            if (nullableValue.HasValue)
            {
                newPos.Item1.Location = nullableValue.Value;
            }
            else
            {
                newPos.Item1.Location = Data.Paragraphs[newPos.Item1.ParagraphIndex].TextLength;
            }
            return newPos;
        }
        throw new ArgumentException("Invalid moveMode", "moveMode");
    }

    private bool _IsPasswordField;

    private enum CharType
    {
        LetterOrNumber, Punctuation, Whitespace, Other
    }

    /// <summary>
    /// The Other type matches any character, so a run of other characters extends over everything
    /// after it.
    /// </summary>
    private bool MatchesCharType(char c, CharType t)
    {
        switch (t)
        {
            case CharType.LetterOrNumber:
                return char.IsLetterOrDigit(c);

            case CharType.Punctuation:
                return char.IsPunctuation(c);

            case CharType.Whitespace:
                return char.IsWhiteSpace(c);

            default:
                return true;
        }
    }

    private CharType GetCharType(char c)
    {
        if (char.IsLetterOrDigit(c))
        {
            return CharType.LetterOrNumber;
        }

        if (char.IsPunctuation(c))
        {
            return CharType.Punctuation;
        }

        if (char.IsWhiteSpace(c))
        {
            return CharType.Whitespace;
        }

        return CharType.Other;
    }

    /// <summary>
    /// Starting at the position, or the last character when at the end, it steps back over
    /// whitespace and control characters and takes the type of the character reached. The run of
    /// that type is scanned back to its start and forward from the original position. The range is
    /// (start, rloc - start - 1). The second item is the first index after the following
    /// whitespace, or null when the run reaches the paragraph end.
    /// </summary>
    private (Core.Utils.Range, int?) GetWordBoundries(TextPosition pos)
    {
        var par = Data.Paragraphs[pos.ParagraphIndex];
        (Core.Utils.Range, int?) result = (default, null);
        var loc = pos.Location;
        if (loc == par.Text.Length)
        {
            --loc; //don't start scanning past the end of the text.
        }
        while (loc > 0 && IsWhiteSpaceOrControl(par.Text[loc]))
        {
            //if we are in the middle of a whitespace run, we want to select the previous type.
            --loc;
        }
        var ltype = GetCharType(par.Text[loc]);
        while (loc > 0 && MatchesCharType(par.Text[loc - 1], ltype))
        {
            loc--; // scan backwards to see the front of the run
            // note that we check control and whitespace seperatly from the characters
            // so that we stop selection on whitespace transitions but continue through control chars
        }
        var rloc = pos.Location;
        while (rloc < par.Text.Length && MatchesCharType(par.Text[rloc], ltype))
        {
            rloc++;
        }
        var length = Math.Max(0, rloc - loc - 1);
        result.Item1 = (Core.Utils.Range)(loc, length);

        if (rloc < par.Text.Length)
        {
            var nextPos = rloc;
            while (nextPos < par.TextLength && IsWhiteSpaceOrControl(par.Text[nextPos]))
            {
                nextPos++;
            }
            result.Item2 = nextPos;
        }

        return result;
    }

    private bool IsWhiteSpaceOrControl(char c) => char.IsWhiteSpace(c) || char.IsControl(c);

    /// <summary>
    /// Home moves to the start of the caret's line. End moves to line start plus length minus
    /// trailing whitespace, so the caret stops before line-ending spaces; for example, "abc  " puts
    /// it at start + 3.
    /// </summary>
    private void SetSelectionHomeEnd(SetSelectionMode moveMode)
    {
        var lineMetrics = CaretParagraph.Layout.GetLineMetrics();
        GetLineFromPosition(lineMetrics, _CaretPosition.Location, out int line, out int lineLoc);
        _CaretPosition.Location = lineLoc;
        _CaretPositionOffset = 0;

        if (moveMode == SetSelectionMode.End)
        {
            var lineLength = lineMetrics[line].Length;
            _CaretPositionOffset = 0;
            _CaretPosition += (lineLength - lineMetrics[line].TrailingWhitespaceLength);
            AlignCaretToNearestCluster();
        }
    }

    private void GetLineFromPosition(LineMetrics[] lineMetrics, int textLoc, out int line, out int lineLoc)
    {
        var index = 0;
        var nextLoc = 0;
        var currentLoc = 0;
        for (; index < lineMetrics.Length; index++)
        {
            nextLoc = currentLoc;
            currentLoc = nextLoc + lineMetrics[index].Length;
            if (currentLoc > textLoc)
            {
                break;
            }
        }
        lineLoc = nextLoc;
        line = Math.Min(index, lineMetrics.Length - 1);
    }

    /// <summary>
    /// Acts only while the host window has keyboard focus, then creates the system caret at the
    /// rounded caret rectangle's size and position.
    /// </summary>
    private void UpdateSystemCaret(Rect caretRect)
    {
        //don't want to mess with the caret unless this control is active.
        var activeHandle = User32Methods.GetFocus();
        if (activeHandle != DrawingControl?.Handle)
        {
            return;
        }
        var viewMatrix = GetViewMatrix();
        DxHelpers.TransformRect(viewMatrix, caretRect);
        var intRect = caretRect.RoundAway(0);
        User32Methods.CreateCaret(HostHandle, IntPtr.Zero, (int)intRect.Width, (int)intRect.Height);
        User32Methods.SetCaretPos((int)intRect.X, (int)intRect.Y);
    }

    private double GetHorizontalLocation(TextPosition pos)
    {
        var lay = Data.Paragraphs[pos.ParagraphIndex].Layout;
        lay.HitTestTextPosition(pos.Location, false, out var leftX, out _);
        return leftX;
    }

    /// <summary>
    /// Converts the cached caret rectangle back to editor-relative unscaled coordinates, with x
    /// rounded, width CARET_WIDTH, and height left at the cached value.
    /// </summary>
    public Rect GetUnscaledCaretRect()
    {
        var caretScreenRect = GetCachedCaretRect();
        var editRect = EffectiveEditorRect;
        var scale = Scale;

        return new Rect(Math.Round((caretScreenRect.X - editRect.X) / scale, 0, MidpointRounding.AwayFromZero), (caretScreenRect.Y - editRect.Y) / scale, CARET_WIDTH,
            caretScreenRect.Height);
    }

    private Rect GetCachedCaretRect()
    {
        if (_CachedCaretRect != Rect.EMPTY)
        {
            return _CachedCaretRect;
        }
        _CachedCaretRect = GetCaretRect(CaretWidth, CaretOffset);
        return _CachedCaretRect;
    }

    /// <summary>
    /// Hit-tests the caret position plus the IME cursor offset, adds the list indent, paragraph
    /// offset and flow shunt, scales, shifts left by offsetX and adds the editor origin. For
    /// example, x 20, indent 10, scale 2, offset 1 and editor x 100 give round(60 - 1 + 100) = 159.
    /// With a selection, y comes from a zero-length range at the raw caret position.
    /// </summary>
    private Rect GetCaretRect(double caretWidth, double offsetX)
    {
        var dxPar = CaretParagraph;
        var l = dxPar.Layout;
        var p = CaretPositionWithOffset + _ImeCaretPositionOffset;
        var caret = l.HitTestTextPosition(p.Location, false, out var x, out var y);
        var shunt = GetShuntForPoint(y, dxPar);

        x += dxPar.ListInfo.IndentPixels;
        if (HasSelectedRange)
        {
            var caretMetrics = l.HitTestTextRange(_CaretPosition.Location, 0, 0, 0);
            caret = caretMetrics[0];
            y = caretMetrics[0].Top + (float)dxPar.ComputedOffsetY;
        }
        else
        {
            y += (float)dxPar.ComputedOffsetY;
        }

        var editRect = EffectiveEditorRect;
        var scale = Scale;

        return new Rect(Math.Round(x * scale - offsetX + editRect.X, 0, MidpointRounding.AwayFromZero), ((y + shunt) * scale + editRect.Y), caretWidth,
            caret.Height * scale);
    }

    /// <summary>
    /// Uses the character before the caret, so typing continues its style; at location 0 the first
    /// character's format is used.
    /// </summary>
    private void UpdateCaretFormatting()
    {
        CaretFormat ??= new DxTextFormat();
        var position = CaretPositionWithOffset;
        if (position.Location > 0)
        {
            position.Location = position.Location - 1;
        }
        var par = CaretParagraph;
        var loc = position.Location;
        par.GetProps(CaretFormat, loc);
    }

    /// <summary>
    /// The anchor moves outward to a word start and the caret to a word end, swapped for a backward
    /// selection. Only the offsets change, so a drag re-expands from the raw positions each time.
    /// </summary>
    private void ExpandSelectionToWords()
    {
        SetSelectionMode moveModeLeft, moveModeRight;
        if (_CaretAnchor <= _CaretPosition)
        {
            moveModeLeft = SetSelectionMode.LeftWord;
            moveModeRight = SetSelectionMode.RightWord;
        }
        else
        {
            moveModeLeft = SetSelectionMode.RightWord;
            moveModeRight = SetSelectionMode.LeftWord;
        }

        var (newLocation, extraOffset) = AlignLeftRightWord(moveModeLeft, _CaretAnchor, 0, false);
        _CaretAnchorOffset = newLocation.Location - _CaretAnchor.Location + extraOffset;

        (newLocation, extraOffset) = AlignLeftRightWord(moveModeRight, _CaretPosition, 0, false);
        _CaretPositionOffset = newLocation.Location - _CaretPosition.Location + extraOffset;
    }

    /// <summary>
    /// For single-line text: if the caret x falls left of the view, the view scrolls so the caret
    /// sits at the left edge; if it falls right, the view scrolls so the caret sits at the right
    /// edge, capped at layout width minus view width. For example, view width 100 and caret x 130
    /// give min(layoutWidth - 100, 30).
    /// </summary>
    private void SetScrollPosition(bool movingForawrd)
    {
        var pos = CaretPositionWithOffset;
        var lay = Data.Paragraphs[pos.ParagraphIndex].Layout;

        lay.HitTestTextPosition(pos.Location, false, out var leftX, out _);
        if (movingForawrd && UseOverwriteCaret)
        {
            leftX += (float)(CaretWidth);
        }
        var size = EffectiveEditorRect.Size / Scale;

        if (leftX < ScrollOffset + SCROLL_PADDING)
        {
            ScrollOffset = Math.Max(0, leftX - SCROLL_PADDING);
            PostRedraw();
        }
        else if (leftX > (ScrollOffset + size.Width - SCROLL_PADDING))
        {
            var maxWidth = lay.Metrics.Width;
            ScrollOffset = Math.Min(maxWidth - size.Width, leftX + SCROLL_PADDING - size.Width);
            PostRedraw();
        }
    }

    private void AlignCaretToNearestCluster()
    {
        AlignToNearestCluster(ref _CaretPosition);
    }

    /// <summary>
    /// Only clamps the location to the paragraph length; it does not snap to cluster boundaries.
    /// </summary>
    private void AlignToNearestCluster(ref TextPosition pos)
    {
        DxParagraph par = Data.Paragraphs[pos.ParagraphIndex];
        if (pos.Location > par.TextLength)
        {
            pos.Location = par.TextLength;
        }
    }

    /// <summary>
    /// Ends selecting or panning for the released button; a right release also raises RightClick.
    /// </summary>
    private void DoMouseRelease(DrawingPoint offsetPoint, AxMouseButtons button)
    {
        if (button == AxMouseButtons.Left)
        {
            _CurrentlySelecting = false;
        }
        else if (button == AxMouseButtons.Middle)
        {
            _CurrentlyPanning = false;
        }
        else if (button == AxMouseButtons.Right)
        {
            _CurrentlySelecting = false;
            OnRightClick(new AxPointEventArgs(offsetPoint));
        }
    }

    /// <summary>
    /// Merged over the current selection ranges and cached until SetSelection or ApplyFormat clears
    /// it.
    /// </summary>
    public DxTextMaskedFormat SelectionFormat
    {
        get
        {
            if (_CachedSelectionFormat.Format == null)
            {
                var selections = GetSelectionRanges();

                _CachedSelectionFormat = Data.GetFormatOverRanges(selections);
            }
            return _CachedSelectionFormat;
        }
    }

    /// <summary>
    /// Each setter below builds a masked format whose mask names the only property that changes,
    /// then applies it through ApplyFormat.
    /// </summary>
    public AxFont Font { set => ApplyFormat(DxTextPropFunctions.ToDxTextMaskedFormat(value)); }

    public string FontName
    {
        get => SelectionFormat.FontFamilyName;

        set => ApplyFormat(new DxTextMaskedFormat { Mask = DxTextProps.FontFamilyName, Format = new DxTextFormat { FontFamilyName = value } });
    }

    public double? FontSize
    {
        get => SelectionFormat.FontSize;

        set => ApplyFormat(new DxTextMaskedFormat { Mask = DxTextProps.FontSize, Format = new DxTextFormat { FontSize = (float)value } });
    }

    public int? Weight
    {
        get => SelectionFormat.AxFontWeight;

        set => ApplyFormat(new DxTextMaskedFormat { Mask = DxTextProps.FontWeight, Format = new DxTextFormat { FontWeight = (SharpDX.DirectWrite.FontWeight)value } });
    }

    public AxFontStyle? AxFontStyle
    {
        get => SelectionFormat.AxFontStyle;

        set => ApplyFormat(new DxTextMaskedFormat { Mask = DxTextProps.FontStyle, Format = new DxTextFormat { FontStyle = value.Value.ToDWriteFontStyle() } });
    }

    public int? Stretch
    {
        get => SelectionFormat.AxFontStretch;

        set => ApplyFormat(new DxTextMaskedFormat { Mask = DxTextProps.FontStretch, Format = new DxTextFormat { FontStretch = (SharpDX.DirectWrite.FontStretch)value } });
    }

    public bool? Underline
    {
        get => SelectionFormat.HasUnderline;

        set => ApplyFormat(new DxTextMaskedFormat { Mask = DxTextProps.HasUnderline, Format = new DxTextFormat { HasUnderline = (bool)value } });
    }

    public Fill ForeGroundFill
    {
        get => SelectionFormat.Fill;

        set => ApplyFormat(new DxTextMaskedFormat { Mask = DxTextProps.Color, Format = new DxTextFormat { Color = value.Color } });
    }

    public double? CharacterSpacing
    {
        get => SelectionFormat.CharacterSpacing;

        set => ApplyFormat(new DxTextMaskedFormat { Mask = DxTextProps.CharacterSpacing, Format = new DxTextFormat { CharacterSpacing = (float)value } });
    }

    public AxColor AxForeColor
    {
        // Falls back to black when the selection has no single fill.
        get => ForeGroundFill?.Color ?? AxColor.Black;

        set => ApplyFormat(new DxTextMaskedFormat { Mask = DxTextProps.Color, Format = new DxTextFormat { Color = value } });
    }

    public bool IgnoreTransparencyForCaretColor { get; set; }

    public AxStringAlignment? HorizontalAlignment
    {
        get => SelectionFormat.HorizontalAlignment.ToAxStringAlignment();

        set
        {
            ApplyFormat(new DxTextMaskedFormat
            {
                Mask = DxTextProps.HorizontalAlignment,
                Format = new DxTextFormat { HorizontalAlignment = DxHelpers.ToDWriteTextAlignment((AxStringAlignment)value) }
            });
        }
    }

    public double? LineSpacing
    {
        get => SelectionFormat.LineSpacing;

        set => ApplyFormat(new DxTextMaskedFormat { Mask = DxTextProps.LineSpacing, Format = new DxTextFormat { LineSpacing = (double)value } });
    }

    public TextListInfo? ListInfo
    {
        get => SelectionFormat.ListInfo;

        set => ApplyFormat(new DxTextMaskedFormat { Mask = DxTextProps.ListInfo, Format = new DxTextFormat { ListInfo = (TextListInfo)value } });
    }

    public Capabilities Capabilities { get; set; }

    private bool _Multiline = true;

    public bool Multiline
    {
        get => _Multiline;

        // Wrap width depends on this flag, so it is recomputed at once.
        set
        {
            _Multiline = value;
            SetDataWidth();
        }
    }

    public bool AcceptsReturn { get; set; } = true;

    public bool StripsNewlines { get; set; }

    public bool IsPasswordField
    {
        get => _IsPasswordField;

        // A password field is also forced to single line without returns.
        set
        {
            _IsPasswordField = value;
            Data.IsPassword = value;
            Multiline = false;
            AcceptsReturn = false;
            PostRedraw();
        }
    }

    /// <summary>
    /// Converts the merged selection format into a style, turning pixel sizes into points.
    /// </summary>
    public RichTextStyle GetSelectionStyle()
    {
        List<(int, Core.Utils.Range)> ranges = GetSelectionRanges();

        var format = Data.GetFormatOverRanges(ranges);

        var style = new RichTextStyle("GetSelectionStyle", true);

        style.FontNameProp.ValueAsObject = format.FontFamilyName;
        style.FontSizeProp.ValueAsObject = format.FontSize.PixelsToPoints();
        style.FontWeightProp.ValueAsObject = format.AxFontWeight;
        style.FontStyleProp.ValueAsObject = format.AxFontStyle;
        style.FontStretchProp.ValueAsObject = format.AxFontStretch;
        style.UnderlineProp.ValueAsObject = format.HasUnderline;
        style.ForeGroundFillProp.ValueAsObject = format.Fill;
        style.CharacterSpacingProp.ValueAsObject = format.CharacterSpacing.PixelsToPoints();
        style.StrikethroughProp.ValueAsObject = format.HasStrikethrough;
        style.HorizontalAlignmentProp.ValueAsObject = format.AxHorizontalAlignment;
        style.ListInfoProp.ValueAsObject = format.ListInfo;
        style.LineSpacingProp.ValueAsObject = format.LineSpacing.PixelsToPoints();
        style.TextBaselineProp.ValueAsObject = format.TextBaseline;

        return style;
    }

    public bool IsInIME()
    {
        return false;
    }

    public void ApplyStyle(WidgetStyle style, bool applyBullets = false)
    {
        if ((IsInIME() && IsSelectionEmpty) || IsReadOnly)
        {
            return;
        }
        ApplyFormat(DxTextPropFunctions.ToDxTextMaskedFormat(style));
    }

    /// <summary>
    /// Does nothing when nothing would change. Rich-text editors apply the format to the given
    /// ranges or the selection; plain-text editors pass null ranges to storage. When applied to the
    /// selection, the caret format is updated too, so following typing uses it. The undo point is
    /// attached to the first selected paragraph.
    /// </summary>
    public void ApplyFormat(DxTextMaskedFormat maskedFormat, IEnumerable<(int, Core.Utils.Range)> selectionRanges = null)
    {
        if (!SelectionFormat.HasChanges(maskedFormat))
        {
            return;
        }

        _CachedSelectionFormat = ((DxTextFormat)null, DxTextProps.None);

        var undoData = new UndoPointData();
        (var parStart, _) = Sort(CaretAnchorWithOffset, CaretPositionWithOffset);

        using (TrapOperation())
        {
            using (undoData.TrapEdit(this, Data.Paragraphs[parStart.ParagraphIndex]))
            {
                var trueSelectionRanges = IsRichText ? selectionRanges ?? GetSelectionRanges() : null;
                QueueTextChanged();
                Data.ApplyFormat(maskedFormat, trueSelectionRanges);
                if (selectionRanges == null)
                {
                    if (CaretFormat == null)
                    {
                        UpdateCaretFormatting();
                    }
                    else
                    {
                        maskedFormat.ApplyToFormat(CaretFormat);
                    }
                }
            }
        }
        PostRedraw();
    }

    internal void SetFocus()
    {
        DrawingControl?.Root?.SetFocus(this);
    }

    /// <summary>
    /// Password fields detach the IME on focus. The caret timer starts, the caret area is
    /// invalidated, and PreviewGotFocus may suppress GotFocus.
    /// </summary>
    public void DoGotFocus()
    {
        IsFocused = true;
        if (IsPasswordField)
        {
            DisableIme(HostHandle);
        }
        UpdateCaretTimer();
        DrawingControl.Root.Invalidate(GetCachedCaretRect());
        AxCancelEventArgs cancel = new();
        _PreviewGotFocus.Invoke(this, cancel);
        if (!cancel.Handled)
        {
            _GotFocus.Invoke(this, EventArgs.Empty);
        }
    }

    private bool _LosingFocus;
    /// <summary>
    /// Password fields reattach the IME. While _LosingFocus is set by the guard around the
    /// handlers, calls return true at once without raising events again. If PreviewLostFocus is
    /// handled, blinking restarts and false refuses the focus loss.
    /// </summary>
    public bool DoLostFocus()
    {
        IsFocused = false;
        if (IsPasswordField)
        {
            EnableIme(HostHandle);
        }
        UpdateCaretTimer();
        DrawingControl?.Root?.Invalidate(GetCachedCaretRect());
        if (_LosingFocus)
        {
            return true;
        }
        using (Trapper.Guard(new AxAction<bool>(x => _LosingFocus = x), false))
        {
            AxCancelEventArgs cancel = new();
            _PreviewLostFocus.Invoke(this, cancel);
            if (!cancel.Handled)
            {
                _LostFocus.Invoke(this, EventArgs.Empty);
            }
            else
            {
                _CaretTimer?.Start();
                return false;
            }
        }
        return true;
    }
}
