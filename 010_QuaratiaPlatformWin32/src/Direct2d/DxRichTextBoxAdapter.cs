/*
 * Wraps a DxTextEditor so it can be used through the rich text box adapter interfaces. Most
 * properties forward straight to the editor, while editor events are passed on to the
 * NativeControlContainer or raised again through the adapter's own events. The Editor setter moves
 * all eleven event subscriptions from the old editor to the new one. The container supplies the
 * host, whose control becomes the editor's drawing surface, both when the container is assigned
 * and whenever the container later reports a host binding. A context menu is built on the first
 * right click, its command states are recomputed on every click, and Dispose detaches the command
 * handlers it attached.
 */
using System.Collections.Generic;
using System.Linq;
using Quaratia.Constants;
using Quaratia.Core.Utils;
using Quaratia.International;
using Quaratia.MathLib;
using Quaratia.Platform.Component.Commands;
using Quaratia.Platform.Component.Menus;
using Quaratia.Platform.Controls;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.Win32.Direct2d.Text;
using Quaratia.Platform.WindowlessControls;
using Quaratia.Event;

namespace Quaratia.Platform.Win32.Direct2d
{
	/// <summary>
	/// Acts as its own controlled editor: ControlledEditor returns this instance.
	/// </summary>
	public class DxRichTextBoxAdapter: IRichTextBoxAdapter, INativeControlAdapter, System.IDisposable, IHasControlledEditor, IControlledEditor
	{
		private DxTextEditor _Editor;

		public DxRichTextBoxAdapter (DxTextEditor editor)
		{
			Editor = editor;
		}

		public DxTextEditor Editor
		{
			get => _Editor;
			// Handlers come off the old editor before the field changes, so a replaced editor
			// stops forwarding events here. Assigning null, as Dispose does, only unhooks.
			set
			{
				if (Editor != null)
				{
					Editor.RightClick -= Editor_RightClick;
					Editor.TextChanged -= Editor_TextChanged;
					Editor.TextInput -= Editor_TextInput;
					Editor.UpdateRequested -= Editor_UpdateRequested;
					Editor.SelectionChanged -= Editor_SelectionChanged;
					Editor.PreviewGotFocus -= Editor_PreviewGotFocus;
					Editor.GotFocus -= Editor_GotFocus;
					Editor.PreviewLostFocus -= Editor_PreviewLostFocus;
					Editor.LostFocus -= Editor_LostFocus;
					Editor.CommandKeyPressed -= Editor_CommandKeyPressed;
					Editor.KeyUp -= Editor_KeyUp;
				}

				_Editor = value;

				if (Editor != null)
				{
					Editor.RightClick += Editor_RightClick;
					Editor.TextChanged += Editor_TextChanged;
					Editor.TextInput += Editor_TextInput;
					Editor.UpdateRequested += Editor_UpdateRequested;
					Editor.SelectionChanged += Editor_SelectionChanged;
					Editor.PreviewGotFocus += Editor_PreviewGotFocus;
					Editor.GotFocus += Editor_GotFocus;
					Editor.PreviewLostFocus += Editor_PreviewLostFocus;
					Editor.LostFocus += Editor_LostFocus;
					Editor.CommandKeyPressed += Editor_CommandKeyPressed;
					Editor.KeyUp += Editor_KeyUp;
				}
			}
		}

		#region Events

		/// <summary>
		/// Key presses the editor treats as commands are handed to the container, and are dropped
		/// when no container is set.
		/// </summary>
		private void Editor_CommandKeyPressed (object sender, AxKeyEventArgs e)
		{
			NativeControlContainer?.DoNativeControlCommandKeyPressed(e);
		}

		private void Editor_KeyUp (object sender, AxKeyEventArgs e)
		{
			NativeControlContainer.DoNativeControlKeyUp(e);
		}

		#endregion

		#region Callbacks

		/// <summary>
		/// Stays null until the first right click builds it. Dispose checks it to learn whether the
		/// command handlers were attached.
		/// </summary>
		private ContextMenu Menu { get; set; }

		/// <summary>
		/// Null when no container is set. The cast throws if the container's host is not a DxHost.
		/// </summary>
		private DxHost Host => (DxHost)NativeControlContainer?.Host;

		private const string CUT = "RichTextCut";
		private const string COPY = "RichTextCopy";
		private const string PASTE = "RichTextPaste";
		private const string PLAIN_TEXT_PASTE = "RichTextPlainPaste";
		private const string SELECT_ALL = "RichTextSelectAll";
		private const string INSERT_LINK = "RichTextInsertLink";

		/// <summary>
		/// Lines up index by index with MENU_COMMAND_NAMES. The "-" entry sits opposite an empty
		/// command name.
		/// </summary>
		private static readonly string[] MENU_ITEM_NAMES =
			{
				Local.GetString("Cu&t"),
				Local.GetString("&Copy"),
				Local.GetString("&Paste"),
				Local.GetString("Paste as Plain Text"),
				Local.GetString("Select All"),
				"-",
				Local.GetString("Insert Text Link")
			};

		private static readonly string[] MENU_COMMAND_NAMES =
			{
				CUT,
				COPY,
				PASTE,
				PLAIN_TEXT_PASTE,
				SELECT_ALL,
				"",
				INSERT_LINK
			};

		/// <summary>
		/// An instance field, unlike the static name arrays, so each adapter has its own Command
		/// objects and the Fired handlers attached to them. Only the last three entries carry
		/// shortcuts.
		/// </summary>
		public readonly Dictionary<string, Command> MENU_COMMANDS = new Dictionary<string, Command>
		{
			{CUT, new Command(CUT, new ButtonCommandInfo())},
			{COPY, new Command(COPY, new ButtonCommandInfo())},
			{PASTE, new Command(PASTE, new ButtonCommandInfo())},
			{PLAIN_TEXT_PASTE, new Command(PLAIN_TEXT_PASTE, new ButtonCommandInfo(new CommandShortcut(AxKeys.Control | AxKeys.Shift, AxKeys.V))) },
			{SELECT_ALL, new Command(SELECT_ALL, new ButtonCommandInfo(new CommandShortcut(AxKeys.Control | AxKeys.A))) },
			{INSERT_LINK, new Command(INSERT_LINK, new ButtonCommandInfo(new CommandShortcut(AxKeys.Control, AxKeys.K))) }
		};

		/// <summary>
		/// Only the cut, copy and paste entries have an icon.
		/// </summary>
		private static readonly IImage[] MENU_ICONS =
			{
				Images.cut_16,
				Images.copy_16,
				Images.paste_16,
				null,
				null,
				null,
				null,
				null
			};

		/// <summary>
		/// Does not touch the editor. It passes the request to the Controller by setting its
		/// InsertLink command value to true.
		/// </summary>
		private void InsertLink_Fired (object sender, System.EventArgs e)
		{
			Controller.InsertLink.Info.Value = true;
		}

		private void SelectAll_Fired (object sender, System.EventArgs e)
		{
			Editor.SelectAll();
		}

		/// <summary>
		/// true requests a plain-text paste, the same call PastePlainText makes.
		/// </summary>
		private void PlainTextPaste_Fired (object sender, System.EventArgs e)
		{
			Editor.Paste(true);
		}

		private void Paste_Fired (object sender, System.EventArgs e)
		{
			Editor.Paste();
		}

		private void Copy_Fired (object sender, System.EventArgs e)
		{
			Editor.Copy();
		}

		private void Cut_Fired (object sender, System.EventArgs e)
		{
			Editor.Cut();
		}

		#endregion

		#region IRichTextBoxAdapter Members

		#region Properties...

		public bool IsRichText
		{
			get => Editor.IsRichText;
			set => Editor.IsRichText = value;
		}

		public AxAttributedString AttributedString
		{
			get => Editor.AttributedString;
			set => Editor.AttributedString = value;
		}

		public string Text
		{
			get => Editor.Text;
			set => Editor.Text = value;
		}

		public AxFont Font
		{
			set => Editor.Font = value;
		}

		public long SelectionStart => Editor.GetSelectionRange(true).Start;

		public long SelectionLength => Editor.GetSelectionRange(true).Length;

		/// <summary>
		/// Collapses the selection to the start first, then puts an empty selection after the last
		/// character. For example, a 12-character text ends with an empty selection at 12.
		/// </summary>
		public void ResetSelectionToEnd()
		{
			Editor.Select(0, 0, false);
			Editor.Select(Text.Length, 0, false);
		}

		public AxAttributedString SelectedAttributedString
		{
			get => Editor.SelectedAttributedString;
			set => Editor.SelectedAttributedString = value;
		}

		public string SelectedText
		{
			get => Editor.SelectedText;
			set => Editor.SelectedText = value;
		}

		public Rect CaretRect => Editor.GetUnscaledCaretRect();

		/// <summary>
		/// Reading returns None while the editor is read-only, but the stored value is kept and
		/// returns once read-only is cleared. Setting always forwards to the editor.
		/// </summary>
		public Capabilities Capabilities
		{
			get => ReadOnly ? Capabilities.None : _Capabilities;
			set
			{
				Editor.Capabilities = value;
				if (_Capabilities != value)
				{
					_Capabilities = value;
				}
			}
		}

		public bool AllowUndoRedo
		{
			get => Editor.AllowUndoRedo;
			set => Editor.AllowUndoRedo = value;
		}

		public bool AutoSpellCheckEnabled
		{
			get => AxPlatform.NotImplemented<bool>();
			set => AxPlatform.NotImplemented();
		}

		public bool AcceptsReturn
		{
			get => Editor.AcceptsReturn;
			set => Editor.AcceptsReturn = value;
		}

		/// <summary>
		/// The interface accepts any object, but the cast throws for a value that is not a
		/// PackageObject. Null passes through.
		/// </summary>
		object IRichTextBoxAdapter.Owner
		{
			get => Owner;
			set => Owner = (PackageObject)value;
		}

		public PackageObject Owner
		{
			get => Editor.Owner;
			set => Editor.Owner = value;
		}

		#endregion

		#region Layout...

		public AxColor ForeColor
		{
			get => Editor.AxForeColor;
			set => Editor.AxForeColor = value;
		}

		public bool IgnoreTransparencyForCaretColor
		{
			get => Editor.IgnoreTransparencyForCaretColor;
			set => Editor.IgnoreTransparencyForCaretColor = value;
		}

		public bool ReadOnly
		{
			get => Editor.IsReadOnly;
			set => Editor.IsReadOnly = value;
		}

		public double Magnification
		{
			get => Editor.Magnification;
			set => Editor.Magnification = value;
		}

		public bool IsEmpty => Editor.IsEmpty;

		#endregion

		#region NativeControl...

		public IControlledEditor ControlledEditor => this;

		public object NativeControl => Editor;

		/// <summary>
		/// Moves the HostBound subscription from the old container to the new one. It then gives
		/// the editor the current host's control, or null when there is no host yet. HostBound
		/// repeats that step if the container gets its host later.
		/// </summary>
		public NativeControlContainer NativeControlContainer
		{
			get => _NativeControlContainer;
			set
			{
				if (_NativeControlContainer != null)
				{
					_NativeControlContainer.HostBound -= NativeControlContainer_HostBound;
				}

				_NativeControlContainer = value;

				if (_NativeControlContainer != null)
				{
					_NativeControlContainer.HostBound += NativeControlContainer_HostBound;
				}

				if (Editor != null)
				{
					Editor.DrawingControl = Host?.Control;
				}
			}
		}

		private void NativeControlContainer_HostBound(object sender, System.EventArgs e)
		{
			Editor.DrawingControl = Host?.Control;
		}

		private NativeControlContainer _NativeControlContainer;

		public AxColor BackColor
		{
			get => Editor.BackgroundColor;
			set => Editor.BackgroundColor = value;
		}

		/// <summary>
		/// Changing either offset asks the container to sync the native control's properties again.
		/// With no container, nothing happens.
		/// </summary>
		public Point OffsetPoint
		{
			get => _OffsetPoint;
			set
			{
				_OffsetPoint = value;
				SyncNativeControlProperties();
			}
		}
		private Point _OffsetPoint;

		public virtual Size OffsetSize
		{
			get => _OffsetSize;
			set
			{
				_OffsetSize = value;
				SyncNativeControlProperties();
			}
		}
		private Size _OffsetSize;

		public void SyncNativeControlProperties()
		{
			NativeControlContainer?.SyncNativeControlProperties();
		}

		#endregion

		#region Customized...

		public bool ContextHasFocus { get; set; }

		public Controller Controller { get; set; }

		public WidgetStyle SelectionStyle => Editor.GetSelectionStyle();

		/// <summary>
		/// Optional text first replaces the selected text. The document stylesheet's hyperlink
		/// style is then converted to a masked format, and the Hyperlink bit is added to the mask
		/// so the link value is applied along with the style. The call requires Owner and its
		/// ParentDocument to be set.
		/// </summary>
		public void AddLink (object link, string text = null)
		{
			if (text != null)
			{
				SelectedText = text;
			}

			DxTextMaskedFormat maskedFormat = Owner.ParentDocument.StyleSheet.GetStyleForType("Quaratia:DiagramObject:Hyperlink").ToDxTextMaskedFormat();
			maskedFormat.Mask |= DxTextProps.Hyperlink;
			maskedFormat.Format.Hyperlink = link;

			Editor.ApplyFormat(maskedFormat);
		}

		public void ClearUndoStack ()
		{
			Editor.ClearUndoStack();
		}

		public double GetTextHeight ()
		{
			return Editor.TextHeight;
		}

		public void PastePlainText ()
		{
			Editor.Paste(true);
		}

		public void ScrollToSelection ()
		{
		}

		/// <summary>
		/// Start and length are cast to int.
		/// </summary>
		public void Select (long start, long length = 0)
		{
			Editor.Select((int)start, (int)length);
		}

		public void SelectAll ()
		{
			Editor.SelectAll();
		}

		public void SetMultiline (bool multiline, bool acceptsReturn = true, bool stripsReturns = false, bool autoFitHeight = true)
		{
			Editor.Multiline = multiline;
			Editor.AcceptsReturn = acceptsReturn;
			Editor.StripsNewlines = stripsReturns;
		}

		public void SendMouseDown (MouseEventArgs e)
		{
			Editor.SendMouseDown(e.Location, e.Button);
		}

		public void Focus ()
		{
			Editor?.SetFocus();
		}

		#region SelectionCanBecomeLink...

		/// <summary>
		/// Requires an editable box, capabilities that include links, and a selection that
		/// SelectionCanBecomeLink accepts.
		/// </summary>
		public bool CanInsertLink => !ReadOnly && Capabilities.Links() && SelectionCanBecomeLink;

		/// <summary>
		/// Rejects an empty selection and a selection made of several ranges. It also rejects a
		/// single range containing a newline while the text has only one paragraph. Otherwise it
		/// accepts the selection only if it carries no hyperlink yet. Example: selecting "abc" in a
		/// one-paragraph text with no link gives true, and two separate ranges give false.
		/// </summary>
		public bool SelectionCanBecomeLink
		{
			get
			{
				if (Editor.SelectionIsEmpty) return false;

				var ranges = Editor.GetSelectionRanges();
				if (ranges.Count > 1 || (ranges.Count == 1 && AttributedString.Paragraphs.Count == 1 && SelectedText.Contains('\n')))
					return false;

				return Editor.SelectionFormat.Hyperlink == null;
			}
		}

		#endregion

		#endregion

		#endregion

		#region Private Methods

		/// <summary>
		/// Focus notifications, including the cancelable preview ones, are relayed with the same
		/// args object, so a Cancel set by the container is visible to the editor that raised the
		/// event.
		/// </summary>
		private void Editor_PreviewGotFocus (object sender, AxCancelEventArgs e)
		{
			NativeControlContainer.DoNativeControlPreviewGotFocus(e);
		}

		private void Editor_GotFocus (object sender, System.EventArgs e)
		{
			NativeControlContainer.DoNativeControlGotFocus(e);
		}

		private void Editor_PreviewLostFocus (object sender, AxCancelEventArgs e)
		{
			NativeControlContainer.DoNativeControlPreviewLostFocus(e);
		}

		private void Editor_LostFocus (object sender, System.EventArgs e)
		{
			NativeControlContainer.DoNativeControlLostFocus(e);
		}

		/// <summary>
		/// A selection change triggers an update request without raising TextChanged.
		/// </summary>
		private void Editor_SelectionChanged (object sender, System.EventArgs e)
		{
			RequestUpdate();
		}

		/// <summary>
		/// On the first click the command handlers are attached and the menu is built once. Every
		/// click then recomputes enablement from the current selection and read-only state before
		/// showing the menu. Example: a read-only editor with a selection enables Copy but not Cut,
		/// Paste, Plain Paste or Insert Link. Select All is never toggled.
		/// </summary>
		private void Editor_RightClick (object sender, AxPointEventArgs e)
		{
			if (Menu == null)
			{
				MENU_COMMANDS[CUT].Info.Fired += Cut_Fired;
				MENU_COMMANDS[COPY].Info.Fired += Copy_Fired;
				MENU_COMMANDS[PASTE].Info.Fired += Paste_Fired;
				MENU_COMMANDS[PLAIN_TEXT_PASTE].Info.Fired += PlainTextPaste_Fired;
				MENU_COMMANDS[SELECT_ALL].Info.Fired += SelectAll_Fired;

				MENU_COMMANDS[INSERT_LINK].Info.Fired += InsertLink_Fired;

				Menu = ContextMenu.CreateContextMenu("RichTextBoxContextMenu", MENU_ITEM_NAMES, MENU_COMMANDS, MENU_COMMAND_NAMES, MENU_ICONS);
			}

			var isSelectionEmpty = Editor.IsSelectionEmpty;
			var isReadOnly = Editor.IsReadOnly;

			MENU_COMMANDS[CUT].Enabled = !isReadOnly && !isSelectionEmpty;
			MENU_COMMANDS[COPY].Enabled = !isSelectionEmpty;
			MENU_COMMANDS[PASTE].Enabled = !isReadOnly;
			MENU_COMMANDS[PLAIN_TEXT_PASTE].Enabled = !isReadOnly;
			MENU_COMMANDS[INSERT_LINK].Enabled = CanInsertLink;
			MENU_COMMANDS[INSERT_LINK].Visible = Capabilities.Links();

			// Size.EMPTY makes a zero-size anchor rectangle at the click point, converted to
			// screen coordinates.
			Host.HostingProvider.ShowContextMenu(Menu, new Rect(Editor.EditorPointToScreenPoint(e.Point), Size.EMPTY));
		}

		/// <summary>
		/// Subscribers receive TextChanged before the update request is sent.
		/// </summary>
		private void Editor_TextChanged (object sender, System.EventArgs e)
		{
			_TextChanged.Invoke(this, e);
			RequestUpdate();
		}

		private void Editor_UpdateRequested (object sender, System.EventArgs e)
		{
			RequestUpdate();
		}

		/// <summary>
		/// Text changes, selection changes and editor update requests all arrive here. It raises
		/// UpdateRequested for this adapter's listeners, then asks the host, if there is one, to
		/// refresh its editable state.
		/// </summary>
		private void RequestUpdate ()
		{
			_UpdateRequested.Invoke(this, System.EventArgs.Empty);
			NativeControlContainer?.Host?.RequestEditableUpdate();
		}

		#region Events...

		private readonly AxWeakEvent _TextChanged = new AxWeakEvent();
		public event System.EventHandler TextChanged
		{
			add => _TextChanged.Add(value);
			remove => _TextChanged.Remove(value);
		}

		private readonly AxWeakEvent _UpdateRequested = new AxWeakEvent();
		public event System.EventHandler UpdateRequested
		{
			add => _UpdateRequested.Add(value);
			remove => _UpdateRequested.Remove(value);
		}

		private void Editor_TextInput(object sender, AxTextInputEventArgs e)
		{
			NativeControlContainer?.DoNativeControlTextInput(e);
		}

		/// <summary>
		/// Subscriptions go straight onto the editor. After Dispose the editor is null, so removal
		/// is skipped instead of dereferencing it.
		/// </summary>
		public event System.EventHandler<AxCancelEventArgs> BeforePaste
		{
			add => Editor.BeforePaste += value;
			// ReSharper disable once DelegateSubtraction
			remove { if (!_Disposed) Editor.BeforePaste -= value; }
		}

		#endregion

		#endregion

		#region IDisposable Members

		private bool _Disposed;
		/// <summary>
		/// Setting Editor to null runs the setter and unhooks every editor event. Command handlers
		/// are detached only if the menu exists, because they are attached only when the menu is
		/// built.
		/// </summary>
		public void Dispose ()
		{
			Editor?.Dispose();
			Editor = null;

			if (Menu != null)
			{
				MENU_COMMANDS[CUT].Info.Fired -= Cut_Fired;
				MENU_COMMANDS[COPY].Info.Fired -= Copy_Fired;
				MENU_COMMANDS[PASTE].Info.Fired -= Paste_Fired;
				MENU_COMMANDS[PLAIN_TEXT_PASTE].Info.Fired -= PlainTextPaste_Fired;
				MENU_COMMANDS[SELECT_ALL].Info.Fired -= SelectAll_Fired;
				MENU_COMMANDS[INSERT_LINK].Info.Fired -= InsertLink_Fired;
			}

			_Disposed = true;
		}

		#endregion

		public void ApplyStyle(WidgetStyle style)
		{
			Editor.ApplyStyle(style);
		}

		/// <summary>
		/// Holds the last value given to Capabilities. The getter hides it behind None while the
		/// editor is read-only.
		/// </summary>
		private Capabilities _Capabilities;
	}
}
