/*
 * Converts a sequence of document-model diagram objects into a Mivitor Root whose scene holds the
 * converted items and whose image map holds base64 image data keyed by a type prefix plus the
 * image hash. ConvertToMivitor drives the walk, and GetSceneItems picks a per-kind builder from
 * each object's runtime type. Layers, dynamic panels, reference diagram objects, repeaters and
 * tree node objects call back into GetSceneItems for their children. One ExportContext is passed
 * down the whole recursion so that every image lands in the same map, and shapes keep only the
 * returned key. Builders fill the common fields through SetBaseShapeProperties or
 * SetBaseLayerProperties, and any field they change afterwards, such as Rect, Name or Text, must
 * be set after that call or the helper would overwrite it.
 */
using Quaratia.Mivitor.Graphics;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Objects;
using Quaratia.IO;
using Quaratia.Platform;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.RichTextServices;
using System.Linq;
using Point = Quaratia.Platform.Drawing.Point;
using AxColor = Quaratia.Platform.Drawing.AxColor;
using VectorShape = Quaratia.DocumentModel.Objects.VectorShape;

namespace Quaratia.Mivitor.RPToMivitor;

/// <summary>
/// Holds no state of its own. Everything shared during one conversion travels in the ExportContext
/// passed between the methods.
/// </summary>
internal static class RPFormatConverter
{
    /// <summary>
    /// Each call starts with a fresh context, so image maps are never shared between conversions.
    /// Objects are converted in input order. An empty input yields a Root with an empty scene and
    /// an empty image map.
    /// </summary>
    public static Root ConvertToMivitor(IEnumerable<DiagramObject> rpObjects)
    {
        var mivitor = new Root();
        // The dictionary created here is filled by every HandleImageMap call made during this
        // conversion. It is then handed to the root as is, so the root's map is this same
        // dictionary.
        var context = new ExportContext
        {
            ImageMap = new Dictionary<string, string>()
        };
        var items = new List<SceneItem>();
        foreach (var rpObject in rpObjects)
        {
            var sceneItems = GetSceneItems(rpObject, context);
            // An object kind that GetSceneItems does not match comes back as an empty list, and so
            // does a screenshot with no image. Such objects add nothing to the scene.
            if (sceneItems is null || sceneItems.Count == 0)
            {
                continue;
            }
            items.AddRange(sceneItems);
        }

        // The scene keeps the input order, and within each object the order its builder produced.
        // For example, a dynamic panel's states appear consecutively.
        mivitor.Scene = new Scene { Items = [.. items] };
        mivitor.ImageMap = context.ImageMap;

        return mivitor;
    }



    /// <summary>
    /// The first matching type pattern wins, so a document type that derives from another listed
    /// type must appear above it. Most kinds produce exactly one item. A dynamic panel produces one
    /// layer per state, a menu produces one layer per menu level, and an empty screenshot or an
    /// unmatched kind produces none. Only builders that may reach images or recurse into children
    /// receive the context.
    /// </summary>
    private static List <SceneItem> GetSceneItems(DiagramObject rpObject, ExportContext context)
    {
        return rpObject switch
        {
            VectorShape rpVectorShape => [GetVectorShape(rpVectorShape, context)],
            ImageBox rpImageBox => [GetImageShape(rpImageBox, context)],
            Quaratia.DocumentModel.Objects.Layer rpLayer => [GetLayer(rpLayer, context)],
            Quaratia.DocumentModel.Objects.DynamicPanel rpDynamicPanel => GetDynamicPanelStates(rpDynamicPanel, context),
            Quaratia.DocumentModel.Objects.ReferenceDiagramObject rpRdo => [GetRDO(rpRdo, context)],
            Quaratia.DocumentModel.Objects.Repeater rpRepeater => [GetRepeater(rpRepeater, context)],
            Quaratia.DocumentModel.Objects.Screenshot rpScreenshot => GetScreenshot(rpScreenshot, context) is { } screenshotShape ? [screenshotShape] : [],
            Quaratia.DocumentModel.Objects.ComboBox rpCombobox => [GetCombobox(rpCombobox)],
            Quaratia.DocumentModel.Objects.ListBox rpListbox => [GetListbox(rpListbox)],
            Quaratia.DocumentModel.Objects.PlainTextObject rpPlainTextObject => [GetPlainTextObject(rpPlainTextObject)],
            Quaratia.DocumentModel.Objects.SelectionButton rpSelectionButton => [GetSelectionButton(rpSelectionButton)],
            Quaratia.DocumentModel.Objects.Connector rpConnector => [GetConnector(rpConnector)],
            Quaratia.DocumentModel.Objects.TreeNodeObject rpTno => [GetTreeNodeObject(rpTno, context)],
            Quaratia.DocumentModel.Objects.Table rpTable => [GetTable(rpTable)],
            Quaratia.DocumentModel.Objects.MenuObject rpMenuObject => GetMenuObject(rpMenuObject),
            Quaratia.DocumentModel.Objects.InlineFrame rpInlineFrame => [GetInlineFrame(rpInlineFrame)],
            _ => [],
        };
    }

    /// <summary>
    /// The inline frame is built directly rather than through SetBaseShapeProperties, so it carries
    /// no fills, strokes, effects or text. Its position comes from the editor bounding rect, and
    /// its Url comes from the default target's hyperlink display.
    /// </summary>
    private static Quaratia.Mivitor.Graphics.InlineFrame GetInlineFrame(Quaratia.DocumentModel.Objects.InlineFrame inlineFrame)
    {
        var target = inlineFrame.DefaultTarget;

        return new()
        {
            Id = inlineFrame.UniqueIdentifier.ToString(),
            IsNameDynamic = false,
            ItemType = SceneItemType.InlineFrame,
            Name = inlineFrame.DisplayName,
            Rect = inlineFrame.BoundingRectInEditor.ToMivitorRect(),
            ResizingConstraints = new(),
            Url = target.HyperlinkDisplay,
        };
    }

    /// <summary>
    /// The result is a flat list rather than a nested tree. It holds this menu's table layer first,
    /// then the lists from each submenu, depth-first. For example, a menu with two submenus that
    /// have no submenus of their own yields three sibling layers: the parent's, then the first
    /// submenu's, then the second's.
    /// </summary>
    private static List<SceneItem> GetMenuObject(MenuObject menuObject)
    {
        var items = new List<SceneItem>();
        var shape = new RectShape()
        {
            Type = ShapeType.Rect,
            Border = [],
            Corners = []
        };
        // The background takes the menu object's fill, stroke, location and size. Its Border and
        // Corners stay empty because SetBaseShapeProperties does not set them.
        SetBaseShapeProperties(menuObject, shape);

        var subTable = GetTable(menuObject.ContainedTable);
        // Prepending puts the background ahead of every cell in the table's item order.
        subTable.Scene.Items = [shape, .. subTable.Scene.Items];
        // The layer's Id, Name and Rect come from the contained table, because GetTable applies
        // SetBaseLayerProperties to the table rather than to the menu object.
        items.Add(subTable);

        foreach (var subMenuObject in menuObject.SubMenuObjects)
        {
            items.AddRange(GetMenuObject(subMenuObject));
        }

        return items;
    }

    /// <summary>
    /// Cells are emitted row by row, left to right, giving Rows times Columns rectangles. A table
    /// with zero rows or columns gives a layer with an empty scene.
    /// </summary>
    private static Quaratia.Mivitor.Graphics.Layer GetTable(Table table)
    {
        var items = new List<SceneItem>();
        for (int row = 0; row < table.Rows; row++)
        {
            for (int col = 0; col < table.Columns; col++)
            {
                items.Add(GetTableCell(table.GetTableCell(row, col), row, col, table.Rows, table.Columns));
            }
        }

        var layer = new Quaratia.Mivitor.Graphics.Layer
        {
            Scene = new Scene
            {
                Items = [.. items]
            }
        };
        SetBaseLayerProperties(table, layer);

        return layer;
    }

    /// <summary>
    /// Each cell always draws the widths at positions one and four of its Border array. The right
    /// width (position two) and the bottom width (position three) are drawn only on the last column
    /// and the last row, so shared edges between neighbouring cells are not counted twice. For
    /// example, in a 2x2 table with border width 1, cell (0,0) gets [1,0,0,1] and cell (1,1) gets
    /// [1,1,1,1].
    /// </summary>
    private static RectShape GetTableCell(TableCell tableCell, int row, int col, int rowSize, int colSize)
    {
        var shape = new RectShape
        {
            Type = ShapeType.Rect,
            Corners = []
        };
        SetBaseShapeProperties(tableCell, shape);

        double borderSize = tableCell.BorderWidth;
        // This compares the index with rowSize - 1 because row is zero-based. In a 3-row table,
        // only row 2 gets a bottom border.
        double bottomBorder = row < rowSize - 1 ? 0 : borderSize;
        double rightBorder = col < colSize - 1 ? 0 : borderSize;
        shape.Border = [borderSize, rightBorder, bottomBorder, borderSize];
        return shape;
    }

    /// <summary>
    /// Nested tree nodes are flattened into this single layer, so the result has one layer level no
    /// matter how deep the tree is.
    /// </summary>
    private static Quaratia.Mivitor.Graphics.Layer GetTreeNodeObject(TreeNodeObject tno, ExportContext context)
    {
        var items = new List<SceneItem>();
        FillTreeNodeObjects(tno, context, items);

        var layer = new Quaratia.Mivitor.Graphics.Layer
        {
            Scene = new()
            {
                Items = items.ToArray()
            }
        };

        SetBaseLayerProperties(tno, layer);

        return layer;
    }

    /// <summary>
    /// Nested TreeNodeObject children are always descended into, whatever their Visible flag. Other
    /// children are converted only when visible, so a hidden leaf is dropped rather than exported
    /// as invisible. Items are appended to the shared list in depth-first order.
    /// </summary>
    private static void FillTreeNodeObjects(TreeNodeObject tno, ExportContext context, List<SceneItem> items)
    {
        foreach (var cho in tno.DiagramObjects)
        {
            if (cho is TreeNodeObject choTreeNode)
            {
                FillTreeNodeObjects(choTreeNode, context, items);
            }
            else if (cho.Visible)
            {
                items.AddRange(GetSceneItems(cho, context));
            }
        }
    }

    /// <summary>
    /// Builds a background rectangle plus one rectangle per option, stacked downward inside the
    /// padding. Each option is as tall as its measured text, with a 1-unit gap after it. For
    /// example, options measuring 14 high sit at offsets 0, 15 and 30. Selected options get the
    /// theme highlight fill and white text.
    /// </summary>
    private static Quaratia.Mivitor.Graphics.Layer GetListbox(ListBox listbox)
    {
        var background = new RectShape()
        {
            Type = ShapeType.Rect,
            Corners = listbox.CornerVisibility.GetMivitorPositionVisibility(listbox.CornerRadius),
            Border = listbox.BorderVisibility.GetMivitorPositionVisibility(listbox.BorderWidth),
        };
        SetBaseShapeProperties(listbox, background);
        // We will add strings as text boxes as we go to hard code specific width and location on each one. Otherwise the contents of the dropdown
        // can end up with differing widths for each string.
        var children = new List<SceneItem>();


        // Options start at the editor location shifted right and down by the left and top padding.
        Point location = listbox.LocationInEditorDiagram + new Point(listbox.PaddingLeft, listbox.PaddingTop);
        double yOffset = 0;
        // The fill is computed once, and the same instance is placed on every selected option.
        Quaratia.Mivitor.Graphics.Fill selectedFill = Theme.ColorProfile.WidgetHighlightColor.ToSolidFill().ToMivitorFill();
        foreach (var option in listbox.Options)
        {
            string text = option.TextValue;
            // Each option's text is measured in the listbox font so its height follows the text.
            var size = RichTextGraphics.MeasureString(text, listbox.Font, LineHeightOptions.Minimal, 10000, true);
            // The width is at least the inner width. For example, a listbox 120 wide with padding
            // 5 on each side gives options at least 110 wide, and wider only if the text is wider.
            size.Width = Math.Max(size.Width, listbox.Width - listbox.PaddingRight - listbox.PaddingLeft);

            var optionShape = new RectShape()
            {
                Id = Guid.NewGuid().ToString(),
                BackgroundFills = option.Selected ? [selectedFill] : [],
                StrokeThickness = 0,
                Strokes = [],
                Border = [],
                ItemType = SceneItemType.Shape,
                Type = ShapeType.Rect,
                Name = "option " + text,
                Effects = [],
                Rect = new Quaratia.Mivitor.Graphics.Rect
                {
                    Location = new Quaratia.Mivitor.Graphics.Point(location.X, location.Y + yOffset),
                    Size = size.ToMivitorSize()
                },
                ResizingConstraints = new ResizingConstraints(),
                BooleanOperation = BooleanOperation.None,
                Corners = [],
                Opacity = 1,
                Rotation = 0,
                StrokePattern = [],
                TextAlignment = VerticalAlignment.Center,
                TextPadding = [],
                TextRotation = 0,
                TextShadows = [],
                Visible = listbox.Visible
            };
            // The option copies the style of the background's last text run. If the background has
            // no text ending in a Run, the option is left without text. Selected options override
            // the run colour with white so it stands out on the highlight fill.
            ReplaceText(background, optionShape, text, option.Selected ? RPFormatExtensions.ToMivitorColor(AxColor.White) : null);
            children.Add(optionShape);
            // The extra 1 leaves a gap between stacked options.
            yOffset += size.Height + 1;
        }

        // The background comes first, ahead of the option rectangles, in the layer's item order.
        var layer = new Quaratia.Mivitor.Graphics.Layer()
        {
            Scene = new Scene() { Items = [background, .. children] }
        };
        SetBaseLayerProperties(listbox, layer);
        return layer;
    }

    /// <summary>
    /// Produces a layer containing the closed box and a nested options layer that lists every
    /// option below it. The closed box shows the first selected option's text, otherwise the first
    /// option's text, otherwise an empty string.
    /// </summary>
    private static Quaratia.Mivitor.Graphics.Layer GetCombobox(ComboBox combobox)
    {
        var background = new RectShape()
        {
            Type = ShapeType.Rect,
            Corners = combobox.CornerVisibility.GetMivitorPositionVisibility(combobox.CornerRadius),
            Border = combobox.BorderVisibility.GetMivitorPositionVisibility(combobox.BorderWidth),
        };
        SetBaseShapeProperties(combobox, background);
        string displayText = "";
        if (combobox.SelectedObjects.Any())
        {
            displayText = combobox.SelectedObjects.First().TextValue;
        }
        else if (combobox.Options.Any())
        {
            displayText = combobox.Options.First().TextValue;
        }

        // The background restyles its own text. If it has no trailing Run, the display text is not
        // applied.
        ReplaceText(background, displayText);
        background.TextAlignment = VerticalAlignment.Center;

        Point location = combobox.LocationInEditorDiagram;
        // We will add strings as text boxes as we go to hard code specific width and location on each one. Otherwise the contents of the dropdown
        // can end up with differing widths for each string.
        var children = new List<SceneItem>();


        // The first option starts directly under the closed box. Each option uses the combobox's
        // own size and a 1-unit gap after it. For example, with height 20 and three options, they
        // sit at offsets 20, 41 and 62, and yOffset ends at 83.
        double yOffset = combobox.Height;
        foreach (var option in combobox.Options)
        {
            string text = option.TextValue;
            var size = RichTextGraphics.MeasureString(text, combobox.Font, LineHeightOptions.Minimal, 10000, true);
            size.Width = Math.Max(size.Width, combobox.Width);

            var optionShape = new RectShape()
            {
                Id = Guid.NewGuid().ToString(),
                BackgroundFills = [],
                StrokeThickness = 0,
                Strokes = [],
                Border = [],
                ItemType = SceneItemType.Shape,
                Type = ShapeType.Rect,
                Name = "option " + text,
                Effects = [],
                Rect = new Quaratia.Mivitor.Graphics.Rect
                {
                    Location = new Quaratia.Mivitor.Graphics.Point(location.X, location.Y + yOffset),
                    Size = combobox.Size.ToMivitorSize()
                },
                ResizingConstraints = new ResizingConstraints(),
                BooleanOperation = BooleanOperation.None,
                Corners = [],
                Opacity = 1,
                Rotation = 0,
                StrokePattern = [],
                TextAlignment = VerticalAlignment.Center,
                TextPadding = [combobox.Chain.PaddingTop, combobox.Chain.PaddingRight, combobox.Chain.PaddingBottom, combobox.Chain.PaddingLeft],
                TextRotation = 0,
                TextShadows = [],
                Visible = combobox.Visible
            };
            ReplaceText(background, optionShape, text);
            children.Add(optionShape);
            // After the loop, yOffset minus the combobox height is the total height of all options
            // and their gaps. The options background below uses that value.
            yOffset += combobox.Height + 1;
        }

        // The options background spans from the bottom of the closed box to the end of the last
        // option, using a black 1-unit stroke. With no options, its height is 0.
        var optionBackground = new RectShape()
        {
            Id = Guid.NewGuid().ToString(),
            BackgroundFills = [],
            StrokeThickness = 1,
            Strokes = [new Stroke { Fill = AxColor.Black.ToSolidFill().ToMivitorFill() }],
            Border = [],
            ItemType = SceneItemType.Shape,
            Type = ShapeType.Rect,
            Name = combobox.DisplayName + " options background",
            Effects = [],
            Rect = new Quaratia.Mivitor.Graphics.Rect
            {
                Location = new Quaratia.Mivitor.Graphics.Point(location.X, location.Y + combobox.Height),
                Size = new Quaratia.Mivitor.Graphics.Size { Height = yOffset - combobox.Height, Width = combobox.Width }
            },
            ResizingConstraints = new ResizingConstraints(),
            BooleanOperation = BooleanOperation.None,
            Corners = [],
            Opacity = 1,
            Rotation = 0,
            StrokePattern = [],
            TextAlignment = VerticalAlignment.Center,
            TextPadding = [combobox.Chain.PaddingTop, combobox.Chain.PaddingRight, combobox.Chain.PaddingBottom, combobox.Chain.PaddingLeft],
            TextRotation = 0,
            TextShadows = [],
            Visible = combobox.Visible
        };

        // The options background comes first, ahead of the options, in the layer's item order.
        Quaratia.Mivitor.Graphics.Layer optionsLayer = new()
        {
            Scene = new()
            {
                Items = [.. new List<SceneItem>() { optionBackground }.Concat(children)]
            }
        };
        // Both layers built here take the combobox's UniqueIdentifier as Id, the same Id the
        // background shape gets. The name is set after this call because SetBaseLayerProperties
        // assigns DisplayName.
        SetBaseLayerProperties(combobox, optionsLayer);
        optionsLayer.Name = combobox.DisplayName + " options";

        Quaratia.Mivitor.Graphics.Layer combined = new()
        {
            Scene = new Scene
            {
                Items = [background, optionsLayer]
            }
        };

        SetBaseLayerProperties(combobox, combined);
        return combined;
    }

    /// <summary>
    /// A side is resolved only when the connector is attached to an object that has a connector
    /// point under the stored name. Otherwise the side stays Side.None. Object ids are null for
    /// unattached ends, while the start and end points are always copied.
    /// </summary>
    private static Quaratia.Mivitor.Graphics.Connector GetConnector(Quaratia.DocumentModel.Objects.Connector rpConnector)
    {
        // Get direction info
        Side startDirection = Side.None, endDirection = Side.None;
        if (rpConnector.StartObj is not null &&
            rpConnector.StartObj.ConnectorPoints.TryGetValue(rpConnector.StartConnectorName, out ConnectorPoint? startConnectorPoint))
        {
            startDirection = startConnectorPoint.Direction(rpConnector.StartObj.Rect).ToMivitorSide();
        }
        if (rpConnector.EndObj is not null &&
            rpConnector.EndObj.ConnectorPoints.TryGetValue(rpConnector.EndConnectorName, out ConnectorPoint? endConnectorPoint))
        {
            endDirection = endConnectorPoint.Direction(rpConnector.EndObj.Rect).ToMivitorSide();
        }

        Quaratia.Mivitor.Graphics.Connector result = new()
        {
            Id = rpConnector.UniqueIdentifier.ToString(),
            ItemType = SceneItemType.Connector,
            ResizingConstraints = new ResizingConstraints(),
            Name = rpConnector.DisplayName,
            IsNameDynamic = false,
            StartObjId = rpConnector.StartObj?.UniqueIdentifier.ToString(),
            EndObjId = rpConnector.EndObj?.UniqueIdentifier.ToString(),
            StartSide = startDirection,
            EndSide = endDirection,
            StartPoint = rpConnector.StartPoint.ToMivitorPoint(),
            EndPoint = rpConnector.EndPoint.ToMivitorPoint(),
            StartArrowType = rpConnector.LineEnds.First.ToMivitorLineEnding(),
            EndArrowType = rpConnector.LineEnds.Second.ToMivitorLineEnding(),
            ConnectorType = rpConnector.ConnType.ToMivitorConnectorType()
        };

        return result;
    }
    /// <summary>
    /// Builds a layer with a square button of ButtonSize and a text rectangle taking the remaining
    /// width. A RadioButton gets corner radii of half the button size, so ButtonSize 16 gives
    /// radius 8 on all four corners. Both rectangles first receive the full base properties, and
    /// their size, location and text are then overridden.
    /// </summary>
    private static Quaratia.Mivitor.Graphics.Layer GetSelectionButton(SelectionButton sb)
    {
        RectShape button, text;
        double cornerRadii = sb is RadioButton ? sb.ButtonSize/2 : 0;
        button = new RectShape()
        {
            Type = ShapeType.Rect,
            Border = [],
            Corners = [cornerRadii, cornerRadii, cornerRadii, cornerRadii]
        };
        SetBaseShapeProperties(sb, button);
        button.Rect.Size = new Quaratia.Mivitor.Graphics.Size { Height = sb.ButtonSize, Width = sb.ButtonSize };
        // The label appears only on the text rectangle, so the button's copy of the text is
        // removed.
        button.Text = null;
        button.Name = sb.DisplayName + "(Button)";

        text = new RectShape()
        {
            Type = ShapeType.Rect,
            Border = [],
            Corners = []
        };
        SetBaseShapeProperties(sb, text);
        text.Rect.Size = new Quaratia.Mivitor.Graphics.Size { Height = sb.Height, Width = sb.Width - sb.ButtonSize };
        text.Border = [];
        text.StrokeThickness = 0;
        text.BackgroundFills = [];
        text.Name = sb.DisplayName + "(Text)";

        // This is the shift from the object's Location to its LocationInEditorDiagram. Adding it
        // to each Rect-based coordinate places the parts in the same space SetBaseShapeProperties
        // uses for shape locations.
        Point differenceLoc = sb.LocationInEditorDiagram - sb.Location;

        // Near aligns the button with the top edge, Center centres it, and Far aligns it with the
        // bottom edge. Any other value falls back to the top. For example, a Rect with top 100 and
        // height 30, centre Y 115, and a button of 16 gives buttonY 107.
        double buttonY = sb.VerticalAlignment switch
        {
            AxStringAlignment.Near => sb.Rect.Top,
            AxStringAlignment.Center => sb.Rect.Center.Y - sb.ButtonSize / 2,
            AxStringAlignment.Far => sb.Rect.Bottom - sb.ButtonSize,
            _ => sb.Rect.Top,
        };

        double buttonYInEditor = buttonY + differenceLoc.Y;
        double buttonX = sb.Rect.Left + differenceLoc.X;
        double textY = sb.Rect.Top + differenceLoc.Y;
        double textX = sb.Rect.Left + differenceLoc.X;
        // With AlignRight the button moves to the right edge and the text starts at the left edge.
        // Otherwise the button stays left and the text starts ButtonSize further right. In both
        // cases the text width is Width minus ButtonSize.
        if (sb.AlignRight)
        {
            buttonX = sb.Rect.Right - sb.ButtonSize + differenceLoc.X;
        }
        else
        {
            textX = sb.Rect.Left + sb.ButtonSize + differenceLoc.X;
        }

        button.Rect.Location = new Quaratia.Mivitor.Graphics.Point { X = buttonX, Y = buttonYInEditor };
        text.Rect.Location = new Quaratia.Mivitor.Graphics.Point { X = textX, Y = textY };

        Quaratia.Mivitor.Graphics.Layer result = new()
        {
            Scene = new Scene
            {
                Items = [button, text]
            }
        };

        SetBaseLayerProperties(sb, result);


        return result;
    }
    /// <summary>
    /// Plain text objects become a rectangle whose corners and borders follow the object's
    /// visibility settings, and whose text comes from SetBaseShapeProperties.
    /// </summary>
    private static RectShape GetPlainTextObject(PlainTextObject pto)
    {
        var result = new RectShape()
        {
            Type = ShapeType.Rect,
            Corners = pto.CornerVisibility.GetMivitorPositionVisibility(pto.CornerRadius),
            Border = pto.BorderVisibility.GetMivitorPositionVisibility(pto.BorderWidth),
        };
        SetBaseShapeProperties(pto, result);
        return result;
    }
    /// <summary>
    /// Returns null for an empty screenshot, and GetSceneItems then yields an empty list
    /// for it.
    /// </summary>
    private static ImageShape? GetScreenshot(Screenshot screenshot, ExportContext context)
    {
        if (screenshot.Image.IsEmpty())
        {
            return null;
        }

        // Data holds the image map key rather than the bytes, and IsHash marks it as a key.
        var result = new ImageShape
        {
            Type = ShapeType.Image,
            Data = HandleImageMap(screenshot.Image, context),
            IsHash = true
        };
        SetBaseShapeProperties(screenshot, result);
        return result;
    }

    /// <summary>
    /// Produces a layer holding an outer background that spans the repeater, then one row layer per
    /// data row. Each row layer holds its own background plus a fresh conversion of the base
    /// diagram's root objects. The objects are moved into the row's cell, and their linked columns
    /// are filled with that row's data.
    /// </summary>
    private static Quaratia.Mivitor.Graphics.Layer GetRepeater(Repeater repeater, ExportContext context)
    {
        var items = new List<SceneItem>();
        var background = new RectShape
        {
            Id = Guid.NewGuid().ToString(),
            BackgroundFills = [repeater.RepeaterBackColor.ToMivitorFill()],
            StrokeThickness = repeater.BorderWidth,
            Strokes = [new Stroke() { Fill = repeater.BorderColor.ToMivitorFill() }],
            Border = [],
            ItemType = SceneItemType.Shape,
            Type = ShapeType.Rect,
            Name = repeater.DisplayName + " background",
            Effects = [],
            Rect = repeater.BoundingRectInEditor.ToMivitorRect(),
            ResizingConstraints = new ResizingConstraints(),
            BooleanOperation = BooleanOperation.None,
            Corners = [],
            Opacity = 1,
            Rotation = 0,
            StrokePattern = [],
            TextAlignment = VerticalAlignment.Center,
            TextPadding = [],
            TextRotation = 0,
            TextShadows = [],
            Visible = repeater.Visible
        };
        items.Add(background);
        // Every cell has the size of the bounding rect around the base diagram's root objects.
        var repeaterObjects = repeater.BaseDiagram.RootLayerObjects();
        var repeaterSize = repeaterObjects.BoundingRect().Size;
        // newRow scales the horizontal offset and newCol the vertical one. Vertical with Wrap 3
        // fills downward three at a time and then moves right. Horizontal with Wrap 3 fills
        // rightward three at a time and then moves down. A Wrap of zero or less gives one straight
        // column or one straight row. For example, i = 5 gives newCol 2 and newRow 1 when
        // vertical, and newRow 2 and newCol 1 when horizontal.
        for (int i = 0; i < repeater.Data.RowCount(); i++)
        {
            int newRow = 0, newCol = 0;
            if (repeater.Vertical)
            {
                if (repeater.Wrap > 0)
                {
                    newCol = i % repeater.Wrap;
                    newRow = i / repeater.Wrap;
                }
                else
                {
                    newCol = i;
                }
            }
            else
            {
                if (repeater.Wrap > 0)
                {
                    newRow = i % repeater.Wrap;
                    newCol = i / repeater.Wrap;
                }
                else
                {
                    newRow = i;
                }
            }
            // Each step adds the cell size plus spacing. For example, cells of 100x40 with
            // horizontal spacing 10 and vertical spacing 5, at newRow 1 and newCol 2, give an
            // offset of (110, 90).
            var offsetPoint = new Point(newRow * (repeaterSize.Width + repeater.HorizontalSpacing), newCol * (repeaterSize.Height + repeater.VerticalSpacing));
            var rect = new Quaratia.Mivitor.Graphics.Rect
            {
                Location = (repeater.LocationInEditorDiagram + repeater.PaddingLocation + offsetPoint).ToMivitorPoint(),
                Size = repeaterSize.ToMivitorSize()
            };
            // With an alternate colour set, odd indexes use it. So the second, fourth and later
            // even-numbered rows, counting from 1, differ from the rest.
            var fill = repeater.HasAltColor && i % 2 != 0 ? repeater.AltColor : repeater.BackColor;

            // Reassigning the variable does not affect the outer background, which was already
            // added to items.
            background = new RectShape()
            {
                Id = Guid.NewGuid().ToString(),
                BackgroundFills = [fill.ToMivitorFill()],
                StrokeThickness = repeater.BorderWidth,
                Strokes = [],
                Border = [],
                ItemType = SceneItemType.Shape,
                Type = ShapeType.Rect,
                Name = $"{repeater.DisplayName} row {i + 1} background",
                Effects = [],
                Rect = rect,
                ResizingConstraints = new ResizingConstraints(),
                BooleanOperation = BooleanOperation.None,
                Corners = [],
                Opacity = 1,
                Rotation = 0,
                StrokePattern = [],
                TextAlignment = VerticalAlignment.Center,
                TextPadding = [],
                TextRotation = 0,
                TextShadows = [],
                Visible = repeater.Visible
            };

            // Children are converted again for every row and materialised with ToArray, so the
            // offsets and data written by ModifyRepeaterRow stay on these instances. Because Ids
            // come from the source objects, the same Ids repeat in every row.
            var children = repeaterObjects.SelectMany(child => GetSceneItems(child, context)).ToArray();
            // Shapes are moved to this row's cell and receive data for row index i, matched by
            // item Id.
            ModifyRepeaterRow(children, repeater, offsetPoint, i, context);

            var repeaterRow = new Quaratia.Mivitor.Graphics.Layer
            {
                Scene = new Scene { Items = [.. new List<SceneItem>() { background }.Concat(children)] }
            };
            // The row name is set after this call because SetBaseLayerProperties assigns the
            // repeater's DisplayName.
            SetBaseLayerProperties(repeater, repeaterRow);
            repeaterRow.Name = $"{repeater.DisplayName} {i + 1} row";
            items.Add(repeaterRow);
        }

        var result = new Quaratia.Mivitor.Graphics.Layer()
        {
            Scene = new Scene
            {
                Items = items.ToArray()
            }
        };

        SetBaseLayerProperties(repeater, result);
        return result;
    }

    /// <summary>
    /// Converts the referenced diagram's root objects, moves them by the reference object's editor
    /// location, and applies per-object overrides. Overrides are looked up only for the top-level
    /// converted items. Items inside converted layers are moved but not checked here.
    /// </summary>
    private static Quaratia.Mivitor.Graphics.Layer GetRDO(ReferenceDiagramObject rdo, ExportContext context)
    {
        var items = rdo.Diagram.RootLayerObjects().SelectMany(child => GetSceneItems(child, context)).ToArray();
        foreach (var item in items)
        {
            // Any child of an RDO must be offset by the location of the RDO as a whole
            OffsetItem(item, rdo.LocationInEditorDiagram);

            // When nothing matches, FirstOrDefault yields a default pair whose Value is null, and
            // that null is what the next check detects.
            var matchingPair = rdo.ObjectOverrides.FirstOrDefault(kv => kv.Key.DiagramObjectId.ToString() == item.Id);
            if (matchingPair.Value is not null)
            {
                var overrides = matchingPair.Value;

                // The image override is checked first. An image shape without an image override
                // can still take a text override through the next branch.
                if (item is ImageShape imageShape && overrides.HasImage)
                {
                    imageShape.Data = HandleImageMap(overrides.Image, context);
                    imageShape.IsHash = true;
                }
                else if (item is Quaratia.Mivitor.Graphics.Shape shape && overrides.HasText)
                {
                    ReplaceText(shape, overrides.Text);
                }
            }
        }

        var output = new Quaratia.Mivitor.Graphics.Layer()
        {
            Scene = new Scene
            {
                Items = items,
            },
        };
        SetBaseLayerProperties(rdo, output);

        return output;
    }

    /// <summary>
    /// Returns one layer per panel state. The first state is not shifted, and each later state is
    /// shifted by one more Point.TEN than the one before. The offset is applied with OffsetItem, so
    /// every descendant moves with its state layer.
    /// </summary>
    private static List<SceneItem> GetDynamicPanelStates(DynamicPanel dp, ExportContext context)
    {
        List<SceneItem> items = new();
        Point offset = Point.EMPTY;
        foreach (PanelState state in dp.PanelStates)
        {
            var l = GetDynamicPanelStateLayer(dp, state, context);
            OffsetItem(l, offset);
            items.Add(l);

            // The import process sets every panel to the same point. To make the
            // layout more legible, we will offset each successive panel in the list.

            offset += Point.TEN;
        }
        return items;
    }

    /// <summary>
    /// The state's background uses the panel fill, followed by an image pattern fill when the panel
    /// diagram has an image. The background comes first, ahead of the state's converted root
    /// objects, in the layer's item order.
    /// </summary>
    private static Quaratia.Mivitor.Graphics.Layer GetDynamicPanelStateLayer(DynamicPanel dp, PanelState state, ExportContext context)
    {
        var dpFill = state.PanelDiagram.Fill.ToMivitorFill();
        Fill[] fills;

        if (state.PanelDiagram.Chain.Image.IsEmpty())
        {
            fills = [dpFill];
        }
        else
        {
            string periodicFill = HandleImageMap(state.PanelDiagram.Chain.Image, context);
            var imageFill = RPFormatExtensions.GetPatternFill(periodicFill, state.PanelDiagram.Chain.ImageRepeatProp.Value, state.PanelDiagram.Chain.ImageAlignment);

            fills = [dpFill, imageFill];
        }

        // With FitToContent the rect is the content bounds shifted into editor coordinates.
        // Otherwise it is the panel's own bounding rect.
        Quaratia.Mivitor.Graphics.Rect rect = (dp.FitToContent ? state.PanelDiagram.FullBoundsInDiagram() +
                state.PanelDiagram.OffsetToEditorDiagram(null, false) :
                state.PanelDiagram.PanelBoundingRectInDiagram()).ToMivitorRect();

        RectShape background = new()
        {
            Id = Guid.NewGuid().ToString(),
            BackgroundFills = fills,
            StrokeThickness = state.PanelDiagram.Chain.BorderWidthProp.Value,
            Strokes = [new Stroke() { Fill = state.PanelDiagram.Chain.BorderFillProp.Value.ToMivitorFill() }],
            Border = state.PanelDiagram.Chain.BorderVisibilityProp.Value.GetMivitorPositionVisibility(state.PanelDiagram.Chain.BorderWidthProp.Value),
            ItemType = SceneItemType.Shape,
            Type = ShapeType.Rect,
            Name = state.Name + " state background",
            Effects = [dp.OuterShadow.ToMivitorShadow(false)],
            Rect = rect,
            ResizingConstraints = dp.Chain.PinHorizontal.ToMivitorResizingConstraints(dp.Chain.PinVertical),
            BooleanOperation = BooleanOperation.None,
            Corners = [],
            Opacity = 1,
            Rotation = 0,
            StrokePattern = [],
            TextAlignment = VerticalAlignment.Center,
            TextPadding = [],
            TextRotation = 0,
            TextShadows = [],
            Visible = dp.Visible
        };

        // The enumerable is lazy, and it is materialised once by the collection expression below.
        var items = state.PanelDiagram.RootLayerObjects().SelectMany(child => GetSceneItems(child, context));

        Quaratia.Mivitor.Graphics.Layer dpLayer = new()
        {
            Scene = new Scene
            {
                Items = [.. new List<SceneItem>() { background }.Concat(items)]
            }
        };
        // SetBaseLayerProperties for a Diagram always sets Visible to true, so the panel's own
        // visibility must be applied after it to hide every state of a hidden panel.
        SetBaseLayerProperties(state.PanelDiagram, dpLayer);
        dpLayer.Visible = dp.Visible;

        return dpLayer;
    }

    /// <summary>
    /// Every child is converted, whatever its visibility. A hidden child keeps its Visible flag
    /// instead of being dropped, unlike leaves under a tree node.
    /// </summary>
    private static Quaratia.Mivitor.Graphics.Layer GetLayer(Quaratia.DocumentModel.Objects.Layer rpLayer, ExportContext context)
    {
        var mivitorLayer = new Quaratia.Mivitor.Graphics.Layer
        {
            Scene = new Scene()
            {
                Items = rpLayer.DiagramObjects.SelectMany(child => GetSceneItems(child, context)).ToArray()
            }
        };
        SetBaseLayerProperties(rpLayer, mivitorLayer);
        return mivitorLayer;
    }

    /// <summary>
    /// An empty image yields an ImageShape with empty Data and IsHash false, so no image map entry
    /// is created. Corners can be set before SetBaseShapeProperties because that method does not
    /// touch them.
    /// </summary>
    private static ImageShape GetImageShape(ImageBox imageBox, ExportContext context)
    {
        ImageShape result;

        if (imageBox.Image.IsEmpty())
        {
            result = new ImageShape
            {
                Type = ShapeType.Image,
                Data = string.Empty,
                IsHash = false
            };
        }
        else
        {
            result = new ImageShape
            {
                Type = ShapeType.Image,
                Data = HandleImageMap(imageBox.Image, context),
                IsHash = true
            };
        }

        result.Corners = imageBox.CornerVisibility.GetMivitorPositionVisibility(imageBox.CornerRadius);
        SetBaseShapeProperties(imageBox, result);
        return result;
    }

    /// <summary>
    /// Rect shapes keep corner and border visibility, and every other shape kind becomes a path.
    /// The image pattern fill is appended after SetBaseShapeProperties, because that call replaces
    /// BackgroundFills. The image then follows the base fill in the list.
    /// </summary>
    private static Quaratia.Mivitor.Graphics.Shape GetVectorShape(VectorShape vectorShape, ExportContext context)
    {
        Quaratia.Mivitor.Graphics.Shape mivitorShape;

        if (vectorShape.Shape == Quaratia.Platform.Shape.Rect)
        {
            mivitorShape = new RectShape
            {
                Type = ShapeType.Rect,
                BooleanOperation = BooleanOperation.None,
                Corners = vectorShape.CornerVisibility.GetMivitorPositionVisibility(vectorShape.CornerRadius),
                Border = vectorShape.BorderVisibility.GetMivitorPositionVisibility(vectorShape.BorderWidth)
            };
        }
        else
        {
            mivitorShape = new PathShape
            {
                Paths = vectorShape.GetMivitorPathArray(),
                Type = ShapeType.Path,
                BooleanOperation = BooleanOperation.None
            };
        }

        SetBaseShapeProperties(vectorShape, mivitorShape);

        if (!vectorShape.Image.IsEmpty())
        {
            var periodicFill = HandleImageMap(vectorShape.Image, context);
            var imageFill = RPFormatExtensions.GetPatternFill(periodicFill, vectorShape.Chain.ImageRepeat, vectorShape.Chain.ImageAlignment);

            mivitorShape.BackgroundFills = [.. mivitorShape.BackgroundFills, imageFill];
        }

        return mivitorShape;
    }

    /// <summary>
    /// Walks a row's items recursively. A Layer is descended into, but its own Rect is left as it
    /// is. Shapes are moved by the row offset and then filled from the data column whose linked
    /// widget Id matches the shape's Id. Items that are neither layers nor shapes are skipped.
    /// </summary>
    private static void ModifyRepeaterRow(SceneItem[] items, Repeater repeater, Point offset, int rowIndex, ExportContext context)
    {
        foreach (var item in items)
        {
            if (item is Quaratia.Mivitor.Graphics.Layer layer)
            {
                ModifyRepeaterRow(layer.Scene.Items, repeater, offset, rowIndex, context);
                continue;
            }

            if (item is not Quaratia.Mivitor.Graphics.Shape shape)
            {
                continue;
            }

            OffsetItem(item, offset);
            // FindIndex returns -1 when no linked column points at this item, and the shape then
            // keeps its converted content.
            int findIndex = repeater.Data.Columns.FindIndex(col => col.IsLinked && col.LinkedWidgetPath.DiagramObjectId.ToString() == item.Id);
            if (findIndex < 0)
            {
                continue;
            }

            var data = repeater.Data.GetData(rowIndex, findIndex);
            // An empty cell keeps the content converted from the base diagram.
            if (data.IsNullOrEmptyText())
            {
                continue;
            }
            // Image shapes read the cell as image bytes. Empty bytes keep the original image, and
            // text is never applied to an image shape.
            if (shape is ImageShape imageShape)
            {
                var imageBytes = data.GetImage();
                if (!imageBytes.IsEmpty())
                {
                    imageShape.Data = HandleImageMap(imageBytes, context);
                    imageShape.IsHash = true;
                }

                continue;
            }

            ReplaceText(shape, data.GetText());
        }
    }

    /// <summary>
    /// Shapes, layers and inline frames move their Rect location. A layer also moves each
    /// descendant, so nested content stays aligned with it. Connectors move only the end points
    /// that are set. Their attached object ids are unchanged. Any other item kind is left as it is.
    /// </summary>
    private static void OffsetItem(SceneItem item, Point offset)
    {
        if (item is Quaratia.Mivitor.Graphics.Shape shape)
        {
            shape.Rect.Location = new Quaratia.Mivitor.Graphics.Point(shape.Rect.Location.X + offset.X, shape.Rect.Location.Y + offset.Y);
        }
        else if (item is Quaratia.Mivitor.Graphics.Layer layer)
        {
            layer.Rect.Location = new Quaratia.Mivitor.Graphics.Point(layer.Rect.Location.X + offset.X, layer.Rect.Location.Y + offset.Y);

            foreach (var subItem in layer.Scene.Items)
            {
                OffsetItem(subItem, offset);
            }
        }
        else if (item is Quaratia.Mivitor.Graphics.Connector connector)
        {
            if (connector.StartPoint is not null)
            {
                connector.StartPoint = new Quaratia.Mivitor.Graphics.Point(connector.StartPoint.Value.X + offset.X, connector.StartPoint.Value.Y + offset.Y);
            }
            if (connector.EndPoint is not null)
            {
                connector.EndPoint = new Quaratia.Mivitor.Graphics.Point(connector.EndPoint.Value.X + offset.X, connector.EndPoint.Value.Y + offset.Y);
            }
        }
        else if (item is Quaratia.Mivitor.Graphics.InlineFrame frame)
        {
            frame.Rect.Location = new Quaratia.Mivitor.Graphics.Point(frame.Rect.Location.X + offset.X, frame.Rect.Location.Y + offset.Y);
        }
    }

    /// <summary>
    /// Restyles a shape's text in place, using its own last run as the template.
    /// </summary>
    private static void ReplaceText(Quaratia.Mivitor.Graphics.Shape shape, string text)
    {
        ReplaceText(shape, shape, text);
    }
    /// <summary>
    /// Replaces the text of "to" with a single paragraph holding a single run. That run copies the
    /// formatting of the last run in the last paragraph of "from", and the paragraph copies that
    /// last paragraph's alignment, spacing and list info. Any earlier paragraphs or runs are
    /// discarded. withColor, when given, replaces the copied colour.
    /// </summary>
    private static void ReplaceText(Quaratia.Mivitor.Graphics.Shape from, Quaratia.Mivitor.Graphics.Shape to, string text, Color? withColor = null)
    {
        // The pattern fails when "from" has no text, no paragraphs, no inlines, or a last inline
        // that is not a Run. In that case "to" is left unchanged.
        if (from.Text?.Paragraphs?.LastOrDefault()?.Inlines?.LastOrDefault() is Quaratia.Mivitor.Graphics.Run run)
        {
            var lastParagraph = from.Text.Paragraphs.Last();
            to.Text = new AttributedString()
            {
                Paragraphs =
                [
                    new Paragraph()
                    {
                        Inlines =
                        [
                            new Quaratia.Mivitor.Graphics.Run()
                            {
                                BaselineOffset = run.BaselineOffset,
                                CharacterSpacing = run.CharacterSpacing,
                                Family = run.Family,
                                Highlight = run.Highlight,
                                Size = run.Size,
                                Stretch = run.Stretch,
                                Strikethrough = run.Strikethrough,
                                Style = run.Style,
                                Superscript = run.Superscript,
                                Text = text,
                                TextColor = withColor ?? run.TextColor,
                                Transform = run.Transform,
                                Type = InlineType.Run,
                                Typeface = run.Typeface,
                                Underline = run.Underline,
                                Weight = run.Weight
                            }
                        ],
                        HorizontalAlignment = lastParagraph.HorizontalAlignment,
                        LineSpacing = lastParagraph.LineSpacing,
                        TextListInfo = lastParagraph.TextListInfo
                    }
                ]
            };
        }
    }

    /// <summary>
    /// Rect comes from the object's Rect, whereas SetBaseShapeProperties places shapes by
    /// LocationInEditorDiagram. Lock state, name, visibility and pinning come from the object, and
    /// clip, mask, flip, effects and rotation are reset.
    /// </summary>
    private static void SetBaseLayerProperties(DiagramObject rpLayer, Quaratia.Mivitor.Graphics.Layer mivitorLayer)
    {
        mivitorLayer.Id = rpLayer.UniqueIdentifier.ToString();
        mivitorLayer.Clip = null;
        mivitorLayer.Effects = [];
        mivitorLayer.FlippedHorizontal = false;
        mivitorLayer.FlippedVertical = false;
        mivitorLayer.IsLocked = rpLayer.IsLocked;
        mivitorLayer.IsMask = false;
        mivitorLayer.IsNameDynamic = false;
        mivitorLayer.ItemType = SceneItemType.Layer;
        mivitorLayer.MaskedScene = null;
        mivitorLayer.Name = rpLayer.DisplayName;
        mivitorLayer.Rect = rpLayer.Rect.ToMivitorRect();
        mivitorLayer.ResizingConstraints = rpLayer.Chain.PinHorizontal.ToMivitorResizingConstraints(rpLayer.Chain.PinVertical);
        mivitorLayer.Rotation = 0;
        mivitorLayer.Visible = rpLayer.Visible;
    }

    /// <summary>
    /// The Diagram overload always produces an unlocked, visible layer with default resizing
    /// constraints. Callers that need the owner's visibility must overwrite Visible afterwards.
    /// </summary>
    private static void SetBaseLayerProperties(Diagram diagram, Quaratia.Mivitor.Graphics.Layer mivitorLayer)
    {
        mivitorLayer.Id = diagram.UniqueIdentifier.ToString();
        mivitorLayer.Clip = null;
        mivitorLayer.Effects = [];
        mivitorLayer.FlippedHorizontal = false;
        mivitorLayer.FlippedVertical = false;
        mivitorLayer.IsLocked = false;
        mivitorLayer.IsMask = false;
        mivitorLayer.IsNameDynamic = false;
        mivitorLayer.ItemType = SceneItemType.Layer;
        mivitorLayer.MaskedScene = null;
        mivitorLayer.Name = diagram.Name;
        mivitorLayer.Rect = diagram.Bounds.ToMivitorRect();
        mivitorLayer.ResizingConstraints = new();
        mivitorLayer.Rotation = 0;
        mivitorLayer.Visible = true;
    }

    /// <summary>
    /// Sets every common shape field from the object. Type, Corners, Border and BooleanOperation
    /// are left for the caller. Effects always holds four entries: inner shadow, outer shadow,
    /// backdrop blur and widget blur. Padding follows top, right, bottom, left order. Text is null
    /// when the object has no attributed string, and ReplaceText then leaves the shape's text
    /// untouched.
    /// </summary>
    private static void SetBaseShapeProperties(DiagramObject rpShape, Quaratia.Mivitor.Graphics.Shape mivitorShape)
    {
        mivitorShape.Id = rpShape.UniqueIdentifier.ToString();
        mivitorShape.BackgroundFills = [rpShape.Fill.ToMivitorFill()];
        mivitorShape.StrokeThickness = rpShape.BorderWidth;
        mivitorShape.Effects = [rpShape.InnerShadow.ToMivitorShadow(true), rpShape.OuterShadow.ToMivitorShadow(false), rpShape.BackdropBlur.ToMivitorBlur(true), rpShape.WidgetBlur.ToMivitorBlur(false)];
        mivitorShape.FlippedHorizontal = false;
        mivitorShape.FlippedVertical = false;
        mivitorShape.ItemType = SceneItemType.Shape;
        mivitorShape.IsLocked = rpShape.IsLocked;
        mivitorShape.IsMask = false;
        mivitorShape.IsNameDynamic = false;
        mivitorShape.Name = rpShape.DisplayName;
        mivitorShape.Opacity = rpShape.Opacity;
        mivitorShape.Rect = new Quaratia.Mivitor.Graphics.Rect { Location = rpShape.LocationInEditorDiagram.ToMivitorPoint(), Size = rpShape.Size.ToMivitorSize() };
        mivitorShape.ResizingConstraints = rpShape.Chain.PinHorizontal.ToMivitorResizingConstraints(rpShape.Chain.PinVertical);
        mivitorShape.Rotation = rpShape.Rotation;
        mivitorShape.Strokes = [new Stroke() { Fill = rpShape.BorderFill.ToMivitorFill() }];
        mivitorShape.TextAlignment = rpShape.VerticalAlignment.ToMivitorVerticalAlignment();
        mivitorShape.TextShadows = [rpShape.TextShadow.ToMivitorShadow(false)];
        mivitorShape.Visible = rpShape.Visible;
        mivitorShape.TextRotation = rpShape.TextRotation;
        mivitorShape.TextPadding = [rpShape.Chain.PaddingTop, rpShape.Chain.PaddingRight, rpShape.Chain.PaddingBottom, rpShape.Chain.PaddingLeft];
        mivitorShape.StrokePattern = rpShape.LinePattern.ToStrokePattern(rpShape.BorderWidth);
        mivitorShape.Text = rpShape.AttributedString?.ToMivitorAttributedString(rpShape.MyStyle.GetAutoLineSpacing());
    }

    /// <summary>
    /// Returns a key made of a type prefix and the image hash, and stores the base64 bytes under it
    /// the first time the key is seen. A repeated image reuses the existing entry without reading
    /// its stream again. The prefix keeps SVG and raster entries with the same hash apart.
    /// </summary>
    private static string HandleImageMap(HashedImageRef imageRef, ExportContext context)
    {
        bool isSvg = imageRef.IsSvg();
        string key = (isSvg ? "(svg)" : "(img)") + imageRef.ImageHash;
        if (!context.ImageMap.ContainsKey(key))
        {
            var imageStream = isSvg ? imageRef.SvgStream() : imageRef.ImageBinaryStream;
            var imageBytesBase64 = Convert.ToBase64String(imageStream.ToBytes());

            context.ImageMap[key] = imageBytesBase64;
        }

        return key;
    }
}
