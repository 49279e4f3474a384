/*
 * Defines the document API wrappers for the kinds of diagram widget, such as images, menus,
 * tables, tree nodes, repeaters and master instances. Each wrapper holds a model object and
 * reaches it through GetObjectTypedAs, and most properties read that model object on every access.
 * A few values are computed once and kept in the wrapper: the inline frame target, the master and
 * its diagram, the shape type, and the table cell row and column. Menus, tables and tree nodes map
 * their model children to child wrappers by unique identifier through GetChildWidgetById.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using Quaratia.Document;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Composite;
using Quaratia.DocumentModel.Interaction;
using Quaratia.DocumentModel.Objects;
using Quaratia.DocumentModel.Objects.Composite;
using Quaratia.DocumentModel.Objects.Components;
using Quaratia.DocumentAPI.Utils;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.DocumentAPI.Widgets
{
    public class RPImage : RPTextWidget
    {
        internal RPImage(ImageBox i) : base(i) { }

        public String DisplayImageExtension
        {
            // Reads the normal-state image straight from the box, while the other states go
            // through GetImageExtension and the per-state styles.
            get { return GetObjectTypedAs<ImageBox>().Image.ImageFileExtension; }
        }

        public String MouseOverImageExtension
        {
            get { return GetImageExtension(IxStyleState.MouseOver); }
        }

        public String MouseDownImageExtension
        {
            get { return GetImageExtension(IxStyleState.MouseDown); }
        }

        public String SelectedImageExtension
        {
            get { return GetImageExtension(IxStyleState.Selected); }
        }

        public String DisabledImageExtension
        {
            get { return GetImageExtension(IxStyleState.Disabled); }
        }

        /// <summary>
        /// Indexes the per-state styles by the given state and returns the file extension of the
        /// image held in that state's image property.
        /// </summary>
        private String GetImageExtension(IxStyleState imageStyle)
        {
            return GetObjectTypedAs<ImageBox>().IxStyles[imageStyle].ImageProp.Value.ImageFileExtension;
        }

        public void SaveDisplayImageImageToStream(System.IO.Stream targetStream, RPImageFormat format = RPImageFormat.Png)
        {
            // The default format is PNG; the public RPImageFormat is converted with
            // ToAxImageFormat before the normal-state image is written.
            GetObjectTypedAs<ImageBox>().DisplayImage.SaveToMyStream(targetStream, format.ToAxImageFormat(), false);
        }

        public void SaveMouseOverImageToStream(System.IO.Stream targetStream, RPImageFormat format = RPImageFormat.Png)
        {
            SaveImageToStream(targetStream, IxStyleState.MouseOver, format);
        }

        public void SaveMouseDownImageToStream(System.IO.Stream targetStream, RPImageFormat format = RPImageFormat.Png)
        {
            SaveImageToStream(targetStream, IxStyleState.MouseDown, format);
        }

        public void SaveSelectedImageToStream(System.IO.Stream targetStream, RPImageFormat format = RPImageFormat.Png)
        {
            SaveImageToStream(targetStream, IxStyleState.Selected, format);
        }

        public void SaveDisabledImageToStream(System.IO.Stream targetStream, RPImageFormat format = RPImageFormat.Png)
        {
            SaveImageToStream(targetStream, IxStyleState.Disabled, format);
        }

        /// <summary>
        /// Shared by the four state-specific save methods: it picks the state's style, takes the
        /// display image of its image property and writes it in the converted format.
        /// </summary>
        private void SaveImageToStream(System.IO.Stream destination, IxStyleState imageStyle, RPImageFormat format)
        {
            GetObjectTypedAs<ImageBox>().IxStyles[imageStyle].ImageProp.Value.DisplayImage.SaveToMyStream(destination, format.ToAxImageFormat(), false);
        }

        public String AltText
        {
            get { return GetObjectTypedAs<ImageBox>().ToolTip; }
        }
    }

    public class RPImageMapRegion : RPWidget
    {
        internal RPImageMapRegion(ImageMapRegion imr) : base(imr) { }
    }

    public class RPInlineFrame : RPWidget
    {
        /// <summary>
        /// Built on the first read of Target from the frame's default target, then returned for
        /// every later read.
        /// </summary>
        RPTarget _Target = null;

        internal RPInlineFrame(InlineFrame frame) : base(frame) { }

        public RPTarget Target
        {
            get 
            {
                if (_Target == null)
                {
                    var inline = GetObjectTypedAs<InlineFrame>();
                    _Target = new RPTarget(inline.DefaultTarget);
                }
                return _Target;
            }
        }

        /// <summary>
        /// Used to pass a specific page to this InlineFrame when it is generated which overrides the page set by its target. If this is not
        /// set, the page specified in the DefaultTarget will be used. This is useful because it allows for using an Inline Frame to show a
        /// page multiple times with different variable/widget settings at each instance.
        /// </summary>
        public RPPage PageForRender
        {
            // Set-only: stores the model page behind the given RPPage on the frame. A null value
            // throws here, because GetObjectTypedAs is called on it.
            set { GetObjectTypedAs<InlineFrame>().PageForRender = value.GetObjectTypedAs<Page>(); }
        }
    }

    public class RPInlineLink : RPWidget
    {
        internal RPInlineLink(InlineLink il) : base(il) { }

        public String Text
        {
            get { return GetObjectTypedAs<InlineLink>().Text; }
        }
    }

    class RPLayer : RPWidget
    {
        internal RPLayer(Layer layer) : base(layer) { }
    }

    public class RPListbox : RPListObject
    {
        internal RPListbox(ListBox lb) : base(lb) { }

        public Boolean IsMultiSelect
        {
            get { return GetObjectTypedAs<ListBox>().Multiple; }
        }
    }

    public class RPListObject : RPWidget
    {
        public RPListObject(ListObject list) : base(list) { }

        public List<String> Options
        {
            get
            {
                // Builds a new list from each option's TextValue on every read, so changes to the
                // returned list do not reach the widget.
                ListObject lobj = GetObjectTypedAs<ListObject>();
                List<String> opts = new List<string>();
                foreach (var so in lobj.Options)
                    opts.Add(so.TextValue);
                return opts;
            }
        }

        /// <summary>
        /// Lazily yields the zero-based positions of selected options in option order, e.g. options
        /// A, B, C with B and C selected give 1 and 2. Nothing is yielded when none is selected.
        /// </summary>
        public IEnumerable<int> SelectedIndicies
        {
            get
            {
                ListObject lobj = GetObjectTypedAs<ListObject>();
                var currentIndex = 0;
                foreach (var so in lobj.Options)
                {
                    if (so.Selected)
                        yield return currentIndex;
                    currentIndex++;
                }
            }
        }

    }

    public class RPMasterInstance : RPWidget
    {
        /// <summary>
        /// Separate flag because _Master can rightly stay null for a missing or bad master; without
        /// it the lookup would run again on every read.
        /// </summary>
        bool _IsMasterSet = false;
        RPMaster _Master = null;
        RPDiagram _Diagram = null;

        internal RPMasterInstance(ReferenceDiagramObject rdo) : base(rdo) { }

        void SetMaster()
        {
            ReferenceDiagramObject rdo = GetObjectTypedAs<ReferenceDiagramObject>();
            // A null or bad master leaves _Master null, so Master returns null for such instances.
            // Otherwise the RPMaster is tied to the document of the parent diagram's package.
            if (!rdo.IsNullOrBadMaster)
                _Master = new RPMaster(rdo.ReferredMaster, ParentDiagram.Package.Document);
            _IsMasterSet = true;
        }

        public RPMaster Master
        {
            get
            {
                if (!_IsMasterSet)
                    SetMaster();
                return _Master;
            }
        }


        internal RPDiagram Diagram
        {
            get
            {
                // Cached after the first read. The diagram comes from the reference object itself,
                // not from the resolved master.
                if (_Diagram == null)
                {
                    ReferenceDiagramObject ref_obj = GetObjectTypedAs<ReferenceDiagramObject>();
                    _Diagram = new RPDiagram(ref_obj.Diagram);
                }
                return _Diagram;
            }
        }

        public RPMasterMode Mode
        {
            get
            {
                return GetObjectTypedAs<ReferenceDiagramObject>().IsBackground ? RPMasterMode.Background : RPMasterMode.Normal;
            }
        }


        /// <summary>
        /// Given a list of master instances, returns a list of all masters referenced by that list
        /// and does it in a stable order.
        /// </summary>
        public static List<RPMaster> GetUniqueMasters(List<RPMasterInstance> instances)
        {
            var toReturn = new List<RPMaster>();
            // Duplicates are detected by package handle, not by wrapper identity, and the first
            // occurrence fixes each master's place. For example, instances referring to masters A,
            // B, A and a bad master give [A, B].
            var included = new List<RPPackageHandle>();

            foreach (RPMasterInstance rdo in instances)
            {
                // Master is read up to three times here, but it is cached after the first read, so
                // SetMaster runs at most once per instance.
                if (rdo.Master == null || included.Contains(rdo.Master.PackageHandle)) continue;

                toReturn.Add(rdo.Master);
                included.Add(rdo.Master.PackageHandle);
            }

            return toReturn;
        }

    }

    public class RPMenu : RPWidget
    {
        internal RPMenu(MenuObject m) : base(m) { }

        public Boolean IsVertical
        {
            get { return GetObjectTypedAs<MenuObject>().Orientation.Vertical(); }
        }

        public IEnumerable<RPMenu> SubMenus
        {
            get
            {
                MenuObject mo = GetObjectTypedAs<MenuObject>();
                // Each model sub-menu is turned into the child wrapper with its unique identifier
                // and cast to RPMenu; a child of another type would make the cast throw.
                foreach (MenuObject subMenu in mo.SubMenuObjects)
                    yield return (RPMenu)GetChildWidgetById(subMenu.UniqueIdentifier);
            }
        }

        public RPMenu GetSubMenuFromCell(RPTableCell tc)
        {
            // Gives null when the cell has no sub-menu; otherwise the sub-menu's child wrapper,
            // found by its unique identifier.
            var sub_menu = GetObjectTypedAs<MenuObject>().GetSubMenuObject(tc.GetObjectTypedAs<TableCell>());
            return sub_menu == null ? null :(RPMenu)GetChildWidgetById(sub_menu.UniqueIdentifier);
        }

        public Boolean HasSubMenu(RPTableCell tc)
        {
            return GetObjectTypedAs<MenuObject>().GetSubMenuObject(tc.GetObjectTypedAs<TableCell>()) != null;
        }

        /// <summary>
        /// Returns the cell whose sub menu matches this one.
        /// if this menu doesn't correspond to a cell, returns null.
        /// </summary>
        public RPTableCell GetParentCell()
        {
            // Requires the parent to be an RPMenu holding at least one RPTable: First() throws if
            // it has none, and the cast throws if the parent is not a menu. Only the first table
            // is searched, and a cell matches when the parent's sub-menu for that cell has this
            // menu's object handle value.
            return Parent.Widgets.OfType<RPTable>().First().Widgets.Cast<RPTableCell>().FirstOrDefault(
                cell => ((RPMenu)Parent).GetSubMenuFromCell(cell)?.ObjectHandle.Value == ObjectHandle.Value);
        }
    }

    public class RPRadioButton : RPTextWidget
    {
        internal RPRadioButton(RadioButton rb) : base(rb) { }

        public Boolean IsChecked
        {
            get { return GetObjectTypedAs<RadioButton>().Selected; }
        }

        public String Group
        {
            get { return GetObjectTypedAs<RadioButton>().RadioGroup; }
        }
    }

    public class RPRepeater : RPWidget
    {
        internal RPRepeater(Repeater dp) : base(dp) { }

        /// <summary>
        /// Fetches the model object again on each use; every member below goes through it.
        /// </summary>
        Repeater Repeater { get { return GetObjectTypedAs<Repeater>(); } }

        public RPDiagram BaseDiagram
        {
            get 
            {
                //use the parent diagram's package, just in case we don't have one of our own (but we're in a document that has a package)
                RPPackage package = ParentDiagram.Package;

                // Each read creates a new RPDiagram wrapper over the repeater's base diagram and
                // gives it the parent diagram's package.
                return new RPDiagram(Repeater.BaseDiagram) { Package = package };
            }
        }

        /// <summary>
        /// Call Dispose() to restore to the "normal state" where repeaters will run normally.
        /// Use this to trap the repeater in the state where it stands in for the base diagram
        /// prior to calling BaseDiagram().
        /// </summary>
        internal IDisposable TrapEnableOverride()
        {
            return Repeater.TrapEnableOverride();
        }

        internal Boolean ShouldCache
        {
            set
            {
                Repeater.ShouldCache = value;
            }
        }

        /// <summary>
        /// Sets all of the overridden properties back to their original values
        /// </summary>
        internal void ResetOverrides()
        {
            Repeater.ResetOverrides();
        }
    }

    public class RPScreenshot : RPWidget
    {
        internal RPScreenshot(Screenshot dObj) : base(dObj) { }
    }

    public class RPShape : RPTextWidget
    {
        internal RPShape(TextRectObject rect) : base(rect)
        {
            SetShapeType();
        }

        void SetShapeType()
        {
            // ShapeType is fixed at construction: it is set only when the model object is a
            // VectorShape, and otherwise keeps the default RPShapeType value.
            var vs = GetObjectTypedAs<TextRectObject>() as VectorShape;
            if (vs != null)
                ShapeType = (RPShapeType)vs.Shape;
        }

        public RPShapeType ShapeType
        {
            get;
            private set;
        }

        public Boolean HasRollover
        {
            // True when the mouse-over style has any entries. Unlike GetRolloverScreenshot, this
            // does not require a VectorShape.
            get { return GetObjectTypedAs<DiagramObject>().IxStyles[IxStyleState.MouseOver].Any(); }
        }

        public IImage GetRolloverScreenshot()
        {
            VectorShape vs = GetObjectTypedAs<VectorShape>();
            if (vs != null && vs.IxStyles[IxStyleState.MouseOver].Any())
            {
                // Renders a copy inside a temporary diagram with the same owner, so the state
                // style is changed only on the copy; the diagram is disposed once the bitmap
                // exists.
                using (Diagram d = new Diagram(vs.Owner))
                {
                    var cpy_vs = (VectorShape)vs.Copy(vs.Owner);
                    // The copy is switched into its mouse-over style before it is added and
                    // rendered, without footnotes.
                    cpy_vs.SetStateStyle(IxStyleState.MouseOver, true);
                    d.DiagramObjects.Add(cpy_vs);

                    return cpy_vs.RenderObjectBitmap(false);
                }
            }
            return null;
        }
    }

    public class RPTable : RPWidget
    {
        internal RPTable(Table t) : base(t)
        {
            // Row and Column are stored on the cell wrappers, not read from the model, so they
            // reflect the table's size when this wrapper was built; e.g. a 2 x 3 table stamps six
            // cells from (0,0) to (1,2).
            for (int row = 0; row < t.Rows; row++)
            {
                for (int col = 0; col < t.Columns; col++)
                    GetCellAt(row, col).SetRowAndColumn(row, col);
            }
        }

        public Int32 Rows { get { return GetObjectTypedAs<Table>().Rows; } }
        public Int32 Columns { get { return GetObjectTypedAs<Table>().Columns; } }

        public IEnumerable<Double> RowHeights { get { return GetObjectTypedAs<Table>().RowHeights; } }
        public IEnumerable<Double> ColumnWidths { get { return GetObjectTypedAs<Table>().ColumnWidths; } }

        public RPTableCell GetCellAt(Int32 row, Int32 col)
        {
            // Checked against the current Rows and Columns: in a 2 x 3 table, (1, 2) is the last
            // valid cell and (2, 0) throws IndexOutOfRangeException.
            if (row < 0 || row >= Rows || col < 0 || col >= Columns)
            {
                throw new IndexOutOfRangeException("Invalid row or column index");
            }
            var cell = GetObjectTypedAs<Table>().GetTableCell(row, col);
            // The model cell is mapped back to this table's child wrapper by its unique
            // identifier.
            return (RPTableCell)GetChildWidgetById(cell.UniqueIdentifier);
        }
    }

    public class RPTableCell : RPTextWidget
    {
        internal RPTableCell(TableCell tc) : base(tc) { }

        internal void SetRowAndColumn(Int32 row, Int32 col)
        {
            Row = row;
            Column = col;
        }

        public Int32 Row
        {
            get;
            private set;
        }

        public Int32 Column
        {
            get;
            private set;
        }
    }

    public class RPTextArea : RPTextWidget
    {
        internal RPTextArea(TextArea ta) : base(ta) { }

        public Boolean IsReadOnly
        {
            get { return GetObjectTypedAs<TextArea>().ReadOnly; }
        }
    }

    public class RPTextbox : RPTextWidget
    {
        internal RPTextbox(TextBox tb) : base(tb) { }

        public Int32 MaxLength { get { return GetObjectTypedAs<TextBox>().MaxLength; } }

        public Boolean MaskCharacters { get { return GetObjectTypedAs<TextBox>().MaskText; } }
    
        public Boolean IsReadOnly { get { return GetObjectTypedAs<TextBox>().ReadOnly; } }
    }

    public abstract class RPTextWidget : RPWidget
    {
        /// <summary>
        /// Two constructors, because a text widget wraps either a PlainTextObject or a
        /// TextRectObject.
        /// </summary>
        internal RPTextWidget(PlainTextObject txt) : base(txt) { }
        internal RPTextWidget(TextRectObject txt) : base(txt) { }

        public String Text
        {
            get
            {
                // Tries the plain-text model first and falls back to the text-rectangle model. The
                // setter checks in the same order, so reading and writing reach the same model
                // object.
                var ptext = GetObjectTypedAs<PlainTextObject>();
                if (ptext != null)
                    return ptext.Text;
                else
                    return GetObjectTypedAs<TextRectObject>().Text;
            }
            set
            {
                var ptext = GetObjectTypedAs<PlainTextObject>();
                if (ptext != null)
                    ptext.Text = value;
                else
                    GetObjectTypedAs<TextRectObject>().Text = value;
            }
        }
    }

    public class RPTreeNode : RPWidget
    {
        internal RPTreeNode(TreeNodeObject tn) : base(tn) { }

        public Boolean IsRoot
        {
            get { return GetObjectTypedAs<TreeNodeObject>().IsTreeRoot; }
        }

        public Boolean IsExpanded
        {
            get { return GetObjectTypedAs<TreeNodeObject>().IsExpanded; }
        }

        public void ExpandAllChildNodes()
        {
            GetObjectTypedAs<TreeNodeObject>().ExpandAllChildren();
        }

        public IEnumerable<RPTreeNode> ChildNodes
        {
            get
            {
                var tn = GetObjectTypedAs<TreeNodeObject>();
                // Only direct children, each mapped to its child wrapper by unique identifier and
                // cast to RPTreeNode.
                foreach (TreeNodeObject tno in tn.ChildNodes)
                    yield return (RPTreeNode)GetChildWidgetById(tno.UniqueIdentifier);
            }
        }

        public IEnumerable<RPTreeNode> DepthFirstChildNodes
        {
            get
            {
                // Pre-order walk: each child comes before its own descendants, e.g. children A
                // (holding A1) and B give A, A1, B. This node itself is not included.
                foreach (var tn in ChildNodes)
                {
                    yield return tn;
                    foreach (var child in tn.DepthFirstChildNodes)
                        yield return child;
                }
            }
        }
    }
}
