/*
 * Converts a parsed design scene graph (root, scenes, layers, shapes, artboards and symbol
 * instances) into objects of a document-model Diagram. Afterwards it shifts the top-level objects
 * so none sits at negative coordinates. Run walks the scene through the overloaded Add methods.
 * These dispatch by item type to Convert methods that build vector shapes, image boxes, layers and
 * dynamic panels, then to ApplyBaseShape and ApplyStyles for geometry and styling. Stacks of
 * enclosing layers, symbol masters and artboards are pushed around each nested walk and read by
 * CalculateRect, AddIfInsideLayer and Flip. Property copies go through SetSafe, and decoded images
 * are shared through a hash-keyed cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Quaratia.Mivitor.Extensions;
using Quaratia.Constants;
using Quaratia.Linq;
using Quaratia.MathLib;
using Quaratia.Platform.Drawing;
using Drawing = Quaratia.Platform.Drawing;

namespace Quaratia.Mivitor
{
    public partial class IntermediateFormatConverter
    {
        /// <summary>
        /// Resolution passed to ToAxAttributedString when converting shape text.
        /// </summary>
        private const double DPI = 72.0;

        /// <summary>
        /// Source of the top-level scene, of symbol masters looked up by MasterId and of the
        /// ImageMap that resolves hashed image data to base64.
        /// </summary>
        private readonly Quaratia.Mivitor.Graphics.Root _Root;
        /// <summary>
        /// Only ImportArtboardsAsLayers is read here; it picks how artboards are imported and
        /// whether CalculateRect adds the artboard offset.
        /// </summary>
        private readonly IntermediateFormatConverterOptions _Options;

        /// <summary>
        /// Each flag reports whether the matching context stack below is non-empty, that is,
        /// whether the walk is currently nested inside that kind of container.
        /// </summary>
        private bool IsInsideLayer { get { return _Layers.Count > 0; } }
        private bool IsInsideMaster { get { return _Masters.Count > 0; } }
        private bool IsInsideArtboard { get { return _Artboards.Count > 0; } }
        private bool IsInsideDynamicPanel { get { return _DynamicPanels.Count > 0; } }

        /// <summary>
        /// Document layers being filled: the top entry receives every converted child through
        /// AddIfInsideLayer until the layer's scene walk ends and it is popped.
        /// </summary>
        private readonly Stack<Quaratia.DocumentModel.Objects.Layer> _Layers = new Stack<DocumentModel.Objects.Layer>();
        /// <summary>
        /// Symbol masters being expanded, each with the instance rect it is placed into;
        /// CalculateRect scales and offsets nested shapes by the top entry.
        /// </summary>
        private readonly Stack<(Graphics.SymbolMaster Master, Graphics.Rect Rect)> _Masters = new Stack<(Graphics.SymbolMaster Master, Graphics.Rect Rect)>();
        /// <summary>
        /// Artboards being converted; when artboards are imported as layers, CalculateRect adds the
        /// top artboard's location to every nested rect.
        /// </summary>
        private readonly Stack<Quaratia.Mivitor.Graphics.Artboard> _Artboards = new Stack<Graphics.Artboard>();
        /// <summary>
        /// Dynamic panels whose contents are being placed; CalculateRect makes nested rects
        /// relative to the top panel's location.
        /// </summary>
        private readonly Stack<DocumentModel.Objects.DynamicPanel> _DynamicPanels = new Stack<DocumentModel.Objects.DynamicPanel>();

        public IntermediateFormatConverter(Quaratia.Mivitor.Graphics.Root root, IntermediateFormatConverterOptions options)
        {
            _Root = root;
            _Options = options;
        }

        /// <summary>
        /// Entry point: converts the whole root scene into the diagram, then normalises its
        /// position so the diagram bounds start at zero or above.
        /// </summary>
        public void Run(DocumentModel.Diagram diagram)
        {
            Add(_Root, diagram);

            // Only negative axes are corrected. For example, bounds at X = -30, Y = 10 give an
            // offset of (30, 0), and every top-level diagram object is moved by it.
            if (diagram.Bounds.X < 0 || diagram.Bounds.Y < 0)
            {
                double x = diagram.Bounds.X < 0 ? Math.Abs(diagram.Bounds.X) : 0;
                double y = diagram.Bounds.Y < 0 ? Math.Abs(diagram.Bounds.Y) : 0;

                foreach (DocumentModel.DiagramObject diagramObject in diagram.DiagramObjects)
                {
                    diagramObject.Move(new Drawing.Point(x, y));
                }
            }
        }

        /// <summary>
        /// Root conversion is simply conversion of its scene.
        /// </summary>
        private void Add(Graphics.Root root, DocumentModel.Diagram diagram)
        {
            Add(root.Scene, diagram);
        }

        /// <summary>
        /// A missing scene, such as a layer or artboard without content, adds nothing.
        /// </summary>
        private void Add(Graphics.Scene scene, DocumentModel.Diagram diagram)
        {
            if (scene is null)
            {
                return;
            }

            foreach (Graphics.SceneItem item in scene.Items)
            {
                Add(item, diagram);
            }
        }

        /// <summary>
        /// Dispatches one scene item by type; items of any other type are ignored. A null result
        /// means the converter either produced nothing or already placed the objects itself (symbol
        /// instances, masks), so no name or layer membership is applied.
        /// </summary>
        private void Add(Graphics.SceneItem sceneItem, DocumentModel.Diagram diagram)
        {
            DocumentModel.DiagramObject diagramObject;
            switch (sceneItem)
            {
                case Graphics.Layer layer:
                    diagramObject = Add(layer, diagram);
                    break;
                case Graphics.Shape shape:
                    diagramObject = Add(shape, diagram);
                    break;
                case Graphics.Artboard artboard:
                    diagramObject = Add(artboard, diagram);
                    break;
                default:
                    return;
            }

            if (diagramObject == null)
            {
                return;
            }

            // Items flagged with dynamic names get an empty name instead of copying the source
            // text.
            if (sceneItem.IsNameDynamic)
            {
                diagramObject.Name = "";
            }
            else
            {
                diagramObject.Name = sceneItem.Name;
            }

            // Registers the object with the innermost enclosing layer. Objects are also in
            // diagram.DiagramObjects, so a child is listed both in the diagram and in its layer.
            AddIfInsideLayer(diagramObject);
        }

        /// <summary>
        /// Does nothing at top level, so top-level objects belong only to the diagram list.
        /// </summary>
        private void AddIfInsideLayer(DocumentModel.DiagramObject diagramObject)
        {
            if (IsInsideLayer)
            {
                _Layers.Peek().Add(diagramObject);
            }
        }

        /// <summary>
        /// Converts a source layer either into one combined vector shape or into a document layer
        /// holding its converted children. addToDiagram is false when the layer is synthesised for
        /// a mask, in which case the layer is returned but not listed in the diagram.
        /// </summary>
        private DocumentModel.DiagramObject Add(Graphics.Layer layer, DocumentModel.Diagram diagram, bool addToDiagram = true)
        {
            // A layer whose items are all boolean-operated vector shapes collapses into a single
            // computed outline instead of a group.
            if (IsCombinedShapeLayer(layer))
            {
                DocumentModel.DiagramObject combinedShapeLayer = AddCombinedShapeLayer(layer, diagram);

                // A combined shape acting as a mask is placed into the enclosing layer here, and
                // the masked content is added after it. Returning null stops Add(SceneItem) from
                // renaming or registering the mask twice.
                if (layer.IsMask)
                {
                    AddIfInsideLayer(combinedShapeLayer);
                    Add(layer.MaskedScene, diagram);
                    return null;
                }

                return combinedShapeLayer;
            }

            // Ordinary layer path: create the document layer first so children can attach to it
            // while the scene is walked.
            var axLayer = new DocumentModel.Objects.Layer(diagram.Owner);

            if (addToDiagram)
            {
                diagram.DiagramObjects.Add(axLayer);
            }

            // While this layer is on the stack, every converted child of the scene is added to it
            // through AddIfInsideLayer; popping right after the walk keeps siblings from attaching
            // to it.
            _Layers.Push(axLayer);

            Add(layer.Scene, diagram);

            _Layers.Pop();

            // Flip and rotation are applied to the children after they exist, because the layer
            // itself has no geometry. Both use CalculateRect(layer), so they work in the same
            // coordinate space as the children.
            Flip(axLayer, layer);
            Rotate(axLayer, CalculateRect(layer).Center, layer.Rotation);

            // Visibility and lock state are copied through SetSafe, so a failing getter leaves the
            // layer's defaults.
            SetSafe(() => layer.Visible, visible => axLayer.PrototypeVisible = visible);
            SetSafe(() => layer.IsLocked, isLocked => axLayer.IsLocked = isLocked);

            return axLayer;
        }

        /// <summary>
        /// True only for a non-empty scene in which every item is a VectorShape with a boolean
        /// operation other than None. For example, [Union, Subtract] qualifies, while [Union, None]
        /// or a scene containing an image does not.
        /// </summary>
        private bool IsCombinedShapeLayer(Quaratia.Mivitor.Graphics.Layer layer)
        {
            if (layer.Scene.Items.Any() == false)
            {
                return false;
            }

            if (layer.Scene.Items.All(layerItem => layerItem is Quaratia.Mivitor.Graphics.VectorShape))
            {
                return layer.Scene.Items.OfType<Quaratia.Mivitor.Graphics.VectorShape>().All(c => c.BooleanOperation != Quaratia.Mivitor.Graphics.BooleanOperation.None);
            }
            return false;
        }

        /// <summary>
        /// Builds the combined outline, applies the layer's rotation, name, visibility and effects,
        /// mirrors it by the layer's flip flags, and adds it to the diagram. Returns null when no
        /// outline could be built.
        /// </summary>
        private DocumentModel.DiagramObject AddCombinedShapeLayer(Quaratia.Mivitor.Graphics.Layer layer, DocumentModel.Diagram diagram)
        {
            var vectorShapes = layer.Scene.Items.OfType<Quaratia.Mivitor.Graphics.VectorShape>().ToList();
            DocumentModel.Objects.VectorShape resultShape = Convert(vectorShapes, diagram);

            if (resultShape is null)
            {
                return null;
            }

            // Rotation is applied before flipping because ApplyBaseShapeForCombinedShape adjusts
            // the rotation sign according to the same flip flags.
            ApplyBaseShapeForCombinedShape(resultShape, layer);

            Flip(resultShape, layer);

            diagram.DiagramObjects.Add(resultShape);

            return resultShape;
        }

        /// <summary>
        /// Folds a list of vector shapes into one set of control-point loops by applying boolean
        /// operations in list order. The first converted shape seeds the result and its own
        /// operation is ignored; for example, [A, B(Subtract), C(Union)] gives (A − B) ∪ C.
        /// </summary>
        private DocumentModel.Objects.VectorShape Convert(List<Quaratia.Mivitor.Graphics.VectorShape> vectorShapes, DocumentModel.Diagram diagram)
        {
            if (vectorShapes is null || vectorShapes.Any() == false)
            {
                return null;
            }

            List<List<Drawing.AxBezierPoint>> controlPoints = null;

            foreach (var vectorShape in vectorShapes)
            {
                // Each source shape is converted to a temporary document shape only to obtain its
                // world-space loops; these temporaries are never added to the diagram.
                DocumentModel.Objects.VectorShape axVectorShape = Convert(vectorShape, diagram);

                if (axVectorShape is null)
                {
                    continue;
                }

                // ApplyBaseShape positions the temporary shape and returns its rect; combined with
                // the shape's rotation, this gives the frame in which WorldPoints places the
                // loops.
                Drawing.IRect rect = Drawing.RotatableRect.GetIrect(ApplyBaseShape(axVectorShape, vectorShape, diagram), axVectorShape.Rotation);

                List<List<Drawing.AxBezierPoint>> points = axVectorShape.WorldPoints(rect).ToList();

                if (controlPoints is null)
                {
                    controlPoints = points;
                }
                else
                {
                    // None is treated as Union so that a shape without an operation still adds its
                    // area.
                    switch (vectorShape.BooleanOperation)
                    {
                        case Quaratia.Mivitor.Graphics.BooleanOperation.None:
                        case Quaratia.Mivitor.Graphics.BooleanOperation.Union:
                            {
                                controlPoints = Drawing.LoopNode.Union2(controlPoints, points);
                                break;
                            }
                        case Quaratia.Mivitor.Graphics.BooleanOperation.Subtract:
                            {
                                controlPoints = Drawing.LoopNode.Difference(controlPoints, points);
                                break;
                            }
                        case Quaratia.Mivitor.Graphics.BooleanOperation.Intersect:
                            {
                                controlPoints = Drawing.LoopNode.Intersection(controlPoints, points);
                                break;
                            }
                        case Quaratia.Mivitor.Graphics.BooleanOperation.Difference:
                            {
                                controlPoints = Drawing.LoopNode.Exclusion(controlPoints, points);
                                break;
                            }
                    }
                }
            }

            // The result is a custom-layout vector whose location and size are derived from the
            // combined loops by SetLocSizeAndControlPoints.
            var resultShape = new DocumentModel.Objects.VectorShape(diagram.Owner, Platform.Shape.CustomLayout3, "", default(DocumentModel.Objects.VectorLegacyType));
            resultShape.SetLocSizeAndControlPoints(controlPoints);

            // apply style only for first shape
            Graphics.VectorShape firstShape = vectorShapes.FirstOrDefault();
            if (firstShape != null)
            {
                ApplyStyles(resultShape, firstShape, resultShape.Rect, diagram);
            }

            return resultShape;
        }

        /// <summary>
        /// Pushes the artboard for the duration of its conversion so CalculateRect can offset
        /// nested rects, then pops it whichever import mode was used.
        /// </summary>
        private DocumentModel.DiagramObject Add(Graphics.Artboard artboard, DocumentModel.Diagram diagram)
        {
            _Artboards.Push(artboard);
            DocumentModel.DiagramObject diagramObject = _Options.ImportArtboardsAsLayers ? AddArtboardAsLayer(artboard, diagram) : AddArtboardAsDynamicPanel(artboard, diagram);
            _Artboards.Pop();
            return diagramObject;
        }

        /// <summary>
        /// Imports an artboard as a dynamic panel with a single state. The panel is sized to the
        /// artboard rect, the artboard background becomes the state's solid background override,
        /// and the artboard scene is converted into the state's own diagram rather than the outer
        /// one.
        /// </summary>
        private DocumentModel.Objects.DynamicPanel AddArtboardAsDynamicPanel(Graphics.Artboard artboard, DocumentModel.Diagram diagram)
        {
            var axDynamicPanel = new DocumentModel.Objects.DynamicPanel(diagram.Owner);
            // Uses the existing first state, so the panel's content lives in index 0.
            DocumentModel.PanelState state = axDynamicPanel.GetPanelStateAtIndex(0);
            state.ConversionRootOwner = diagram.RootOwner;

            diagram.DiagramObjects.Add(axDynamicPanel);

            Drawing.Rect rect = artboard.Rect.ToAxRect();
            axDynamicPanel.SetRect(rect);

            // ToAxFill on the single background fill; a pattern or unknown fill yields null, and
            // SetSafe then leaves the state's background untouched.
            SetSafe(() => ToAxFill(artboard.BackgroundFill, null, rect, null),
                fill => state.Chain.SetPropOverride(PName.BackgroundFillSolid, fill));

            // Then add scene
            Add(artboard.Scene, state.Diagram);

            return axDynamicPanel;
        }

        /// <summary>
        /// Imports an artboard as an ordinary layer whose first child is a background shape. The
        /// artboard's own shape is used when present; otherwise a rectangle is built at (0, 0) with
        /// the artboard size. Because the artboard is on the stack, CalculateRect shifts the
        /// rectangle to the artboard's location.
        /// </summary>
        private DocumentModel.DiagramObject AddArtboardAsLayer(Graphics.Artboard artboard, DocumentModel.Diagram diagram)
        {
            // Create background vector shape
            Graphics.Shape backgroundShape = artboard.BackgroundShape ?? new Graphics.RectShape
            {
                Rect = new Graphics.Rect
                {
                    Location = new Graphics.Point(0, 0),
                    Size = artboard.Rect.Size
                },
                Type = Graphics.ShapeType.Rect,
                ItemType = Quaratia.Mivitor.Graphics.SceneItemType.Shape,
                BackgroundFills = new[] { artboard.BackgroundFill },
                Opacity = 1,
                Visible = true,
            };

            // Create layer
            backgroundShape.Id = artboard.Id + "(1)";
            // The derived id and name keep the background distinguishable from the artboard's real
            // children.
            backgroundShape.Name = artboard.Name + " BG";

            var scene = new List<Graphics.SceneItem>
            {
                backgroundShape
            };
            // The background goes first so the real content is drawn above it.
            scene.AddRange(artboard.Scene.Items);

            var layer = new Graphics.Layer
            {
                Name = artboard.Name,
                Rect = artboard.Rect,
                ItemType = Quaratia.Mivitor.Graphics.SceneItemType.Layer,
                Scene = new Graphics.Scene
                {
                    Items = scene.ToArray()
                },
                Visible = true,
            };

            // The synthetic layer goes through the normal layer path, including combined-shape
            // detection, flip and rotation.
            return Add(layer, diagram);
        }

        /// <summary>
        /// Converts a shape, lists it in the diagram, then positions and styles it. A null
        /// conversion covers both unsupported shapes and symbol instances, whose content has
        /// already been added through a synthetic layer.
        /// </summary>
        private DocumentModel.DiagramObject Add(Graphics.Shape shape, DocumentModel.Diagram diagram)
        {
            DocumentModel.DiagramObject diagramObject = Convert(shape, diagram);
            if (diagramObject is null)
            {
                return null;
            }

            diagram.DiagramObjects.Add(diagramObject);

            // Geometry and styles are applied after listing the object; the returned rect is not
            // needed here.
            ApplyBaseShape(diagramObject, shape, diagram);

            return diagramObject;
        }


        #region Convert: From Layout To DocModel

        /// <summary>
        /// Masks take precedence over the concrete shape type; unsupported shape types yield null
        /// and are skipped by the caller.
        /// </summary>
        private DocumentModel.DiagramObject Convert(Graphics.Shape shape, DocumentModel.Diagram diagram)
        {
            if (shape.IsMask)
            {
                return ConvertAsMask(shape, diagram);
            }

            switch (shape)
            {
                case Graphics.VectorShape vectorShape:
                    return Convert(vectorShape, diagram);
                case Graphics.SymbolShape symbolShape:
                    return Convert(symbolShape, diagram);
                case Graphics.ImageShape imageShape:
                    return Convert(imageShape, diagram);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Converts the vector subtypes ellipse, line, path and rect, then mirrors the result
        /// according to the shape's own flip flags. Unknown subtypes and failed conversions return
        /// null.
        /// </summary>
        private DocumentModel.Objects.VectorShape Convert(Graphics.VectorShape shape, DocumentModel.Diagram diagram)
        {
            DocumentModel.Objects.VectorShape axVector;
            switch (shape)
            {
                case Graphics.EllipseShape ellipse:
                    axVector = Convert(ellipse, diagram);
                    break;
                case Graphics.LineShape line:
                    axVector = Convert(line, diagram);
                    break;
                case Graphics.PathShape path:
                    axVector = Convert(path, diagram);
                    break;
                case Graphics.RectShape rect:
                    axVector = Convert(rect, diagram);
                    break;
                default:
                    return null;
            }

            if (axVector is null)
            {
                return null;
            }

            // The flip works on control points, so it runs before ApplyBaseShape sets rect and
            // rotation in Add(Shape).
            Flip(axVector, shape);

            return axVector;
        }

        /// <summary>
        /// Rectangles use the built-in rectangle layout rather than control points, with rounded
        /// corners from the source corner radii.
        /// </summary>
        private DocumentModel.Objects.VectorShape Convert(Graphics.RectShape rect, DocumentModel.Diagram diagram)
        {
            var axVector = new DocumentModel.Objects.VectorShape(diagram.Owner, Platform.Shape.RectangleLayout, "", default(DocumentModel.Objects.VectorLegacyType));
            SetCornerRadius(axVector, rect.Corners);
            return axVector;
        }

        /// <summary>
        /// Images become image boxes that reference a cached image and share the rectangle
        /// corner-radius handling.
        /// </summary>
        private DocumentModel.DiagramObject Convert(Graphics.ImageShape image, DocumentModel.Diagram diagram)
        {
            var imageBox = ToAxImageBox(diagram, ToAxHashedImageRef(image));
            SetCornerRadius(imageBox, image.Corners);
            return imageBox;
        }

        /// <summary>
        /// FitToImage is disabled so the box keeps the rect applied later by ApplyBaseShape instead
        /// of resizing to the image.
        /// </summary>
        private static DocumentModel.Objects.ImageBox ToAxImageBox(DocumentModel.Diagram diagram, Platform.ObjectPersistanceContext.HashedImageRef imageRef)
        {
            var axShape = new DocumentModel.Objects.ImageBox(diagram.Owner);
            axShape.Image = imageRef;

            axShape.FitToImage = false;

            return axShape;
        }

        /// <summary>
        /// Image data is either inline base64 or, when IsHash is set, a key into Root.ImageMap. A
        /// hash missing from the map falls through to the else branch and is decoded as base64
        /// itself.
        /// </summary>
        private Platform.ObjectPersistanceContext.HashedImageRef ToAxHashedImageRef(Graphics.ImageShape image)
        {
            string base64 = image.Data;

            if (image.IsHash && _Root.ImageMap.TryGetValue(base64, out string resolvedImage))
            {
                string hash = base64;
                return ToAxHashedImageRef(hash, resolvedImage);
            }
            else
            {
                return ToAxHashedImageRef(base64);
            }
        }

        /// <summary>
        /// Same resolution as for image shapes, applied to a pattern fill's Image string.
        /// </summary>
        private Platform.ObjectPersistanceContext.HashedImageRef ToAxHashedImageRef(Graphics.PatternFill fill)
        {
            string base64 = fill.Image;

            if (fill.IsHash && _Root.ImageMap.TryGetValue(base64, out string resolvedImage))
            {
                string hash = base64;
                return ToAxHashedImageRef(hash, resolvedImage);
            }
            else
            {
                return ToAxHashedImageRef(base64);
            }
        }

        /// <summary>
        /// Caches by the source hash, so repeated references to the same mapped image skip
        /// decoding. The same dictionary is also keyed by content hashes in the overload below.
        /// </summary>
        private Platform.ObjectPersistanceContext.HashedImageRef ToAxHashedImageRef(string hash, string base64Image)
        {
            if (_ImageCache.TryGetValue(hash, out Platform.ObjectPersistanceContext.HashedImageRef hashedImageRef))
            {
                return hashedImageRef;
            }

            Platform.ObjectPersistanceContext.HashedImageRef imageRef = ToAxHashedImageRef(base64Image);
            _ImageCache.Add(hash, imageRef);

            return imageRef;
        }
        
        /// <summary>
        /// Decodes base64, hashes the bytes and returns a single HashedImageRef per distinct
        /// content, detecting the file extension from the bytes. FromBase64String throws on
        /// malformed input; callers reach this through SetSafe only for fills, not for image
        /// shapes.
        /// </summary>
        private Platform.ObjectPersistanceContext.HashedImageRef ToAxHashedImageRef(string base64Image)
        {
            var bytes = System.Convert.FromBase64String(base64Image);

            var stream = new MemoryStream(bytes);
            string hash = Platform.ObjectPersistanceContext.HashedImageRef.CreateImageHash(stream);

            // Content already seen under another key returns the existing reference, and the new
            // stream is released because it is not handed to anyone.
            if (_ImageCache.TryGetValue(hash, out Platform.ObjectPersistanceContext.HashedImageRef hashedImageRef))
            {
                stream.Dispose();
                return hashedImageRef;
            }

            // The stream is kept open because the new reference is given ownership of it.
            var extension = DetectImageExtension(bytes);
            var imageRef = new Platform.ObjectPersistanceContext.HashedImageRef(stream, extension, hash, true);
            _ImageCache.Add(hash, imageRef);

            return imageRef;
        }
        /// <summary>
        /// Shared cache for both source hashes and content hashes, living as long as this converter
        /// instance.
        /// </summary>
        private readonly Dictionary<string, Platform.ObjectPersistanceContext.HashedImageRef> _ImageCache = new Dictionary<string, Platform.ObjectPersistanceContext.HashedImageRef>();

        /// <summary>
        /// Builds a custom-layout vector from every path loop of the shape. Each loop becomes a
        /// list of Bezier points, and the first path's start and end decorations become the
        /// arrowheads of the whole shape.
        /// </summary>
        private DocumentModel.Objects.VectorShape Convert(Graphics.PathShape pathShape, DocumentModel.Diagram diagram)
        {
            // A single path with no data yields no shape at all. When there are several paths,
            // an entry with no data is skipped.
            if (pathShape.Paths.Length == 1)
            {
                if (pathShape.Paths[0].Data == null || pathShape.Paths[0].Data.Length < 1)
                {
                    return null;
                }
            }

            DocumentModel.Objects.VectorShape axVector = new DocumentModel.Objects.VectorShape(diagram.Owner, Platform.Shape.CustomLayout3, "", default(DocumentModel.Objects.VectorLegacyType));

            List<List<Drawing.AxBezierPoint>> controlPoints = new List<List<Drawing.AxBezierPoint>>();

            // Arrow ends are read from the first path even if that path has no data and is skipped
            // below.
            if (pathShape.Paths.Length >= 1)
            {
                Graphics.Path quaratiaVectorPathData = pathShape.Paths[0];
                Platform.ArrowStyle startDecoration = quaratiaVectorPathData.StartDecoration.ToAxArrowStyle();
                Platform.ArrowStyle endDecoration = quaratiaVectorPathData.EndDecoration.ToAxArrowStyle();
                axVector.LineEnds = new Platform.Controls.ArrowPair(startDecoration, endDecoration);
            }

            foreach (var loop in pathShape.Paths)
            {
                if (loop.Data == null || loop.Data.Length < 1)
                {
                    continue;
                }

                // The last element is found by reference so that only the final point of an open
                // loop is marked invalid.
                Graphics.PathData lastPoint = loop.Data.Last();
                List<Drawing.AxBezierPoint> rings = new List<Drawing.AxBezierPoint>();

                foreach (var svgPath in loop.Data)
                {
                    // A point is valid unless it is the last point of an unclosed loop; for
                    // example, an open three-point loop yields valid, valid, invalid. Data
                    // elements other than Bezier and line data are dropped.
                    var isValid = svgPath != lastPoint || loop.Closed;

                    switch (svgPath)
                    {
                        case Graphics.BezierData data:
                            rings.Add(data.ToAxBezierPoint(isValid));
                            continue;

                        case Graphics.LineData data:
                            rings.Add(data.ToAxBezierPoint(isValid));
                            continue;
                    }
                }

                controlPoints.Add(rings);
            }

            axVector.SetControlPoints(controlPoints);
            return axVector;
        }

        /// <summary>
        /// Expands a symbol instance by walking the master's scene as a synthetic layer placed at
        /// the instance rect. Returns null because the layer is created and registered inside Add,
        /// and an unknown MasterId yields nothing.
        /// </summary>
        private DocumentModel.DiagramObject Convert(Quaratia.Mivitor.Graphics.SymbolShape symbolShape, DocumentModel.Diagram diagram)
        {
            if (!_Root.Masters.TryGetValue(symbolShape.MasterId, out Graphics.SymbolMaster symbolMaster))
            {
                return null;
            }

            Graphics.SceneItem layer = new Graphics.Layer
            {
                Scene = symbolMaster.Scene,
                Rect = symbolShape.Rect,
                Name = symbolShape.Name,
                ItemType = Quaratia.Mivitor.Graphics.SceneItemType.Layer,
            };

            // The master and instance rect on the stack make CalculateRect scale and offset every
            // nested shape into the instance. Nested symbols push further entries and the
            // innermost one wins.
            _Masters.Push((symbolMaster, symbolShape.Rect));
            Add(layer, diagram);
            _Masters.Pop();

            // Returning null keeps Add(Shape) from listing or positioning a second object for the
            // instance.
            return null;
        }

        /// <summary>
        /// Converts a mask shape with its masked content. Only vector masks are handled; any other
        /// mask shape, and its masked scene, produces nothing. The vector built here is used only
        /// to decide between the two strategies.
        /// </summary>
        private DocumentModel.DiagramObject ConvertAsMask(Graphics.Shape maskShape, DocumentModel.Diagram diagram)
        {
            DocumentModel.Objects.VectorShape vectorShape;
            if (maskShape is Graphics.VectorShape shape)
            {
                vectorShape = Convert(shape, diagram);
            }
            else
            {
                return null;
            }

            // Rectangles and circles can act as clipping containers and become a dynamic panel;
            // other outlines fall back to a plain layer that holds the mask shape followed by the
            // masked items.
            if (!ShouldAddMaskAsDynamicPanel(maskShape, vectorShape))
            {
                return AddMaskAsLayerShapes(maskShape, diagram);
            }

            return AddMaskAsDynamicPanel(maskShape, vectorShape, diagram);
        }

        /// <summary>
        /// True when the converted vector uses the rectangle layout or the source shape reports
        /// itself as a circle or rectangle.
        /// </summary>
        private static bool ShouldAddMaskAsDynamicPanel(Graphics.Shape maskShape, DocumentModel.Objects.VectorShape vectorShape)
        {
            return vectorShape.Shape == Platform.Shape.RectangleLayout
                || maskShape.IsCircle()
                || maskShape.IsRectangle();
        }

        /// <summary>
        /// Copies one chain property from a vector shape to a panel state under the same name.
        /// </summary>
        private static void Sync(Constants.PName name, Quaratia.DocumentModel.Objects.VectorShape from, Quaratia.DocumentModel.PanelState to)
        {
            Sync(name, from, name, to);
        }

        /// <summary>
        /// Copies a chain property, possibly under a different name. A missing or throwing source
        /// value is skipped through SetSafe.
        /// </summary>
        private static void Sync(Constants.PName fromName, Quaratia.DocumentModel.Objects.VectorShape from, Constants.PName toName, Quaratia.DocumentModel.PanelState to)
        {
            SetSafe(() => from.Chain[fromName], value => to.Chain.SetPropOverride(toName, value.ValueAsObject));
        }

        /// <summary>
        /// Applies the single-name copy to each listed property in order.
        /// </summary>
        private static void Sync(IEnumerable<Constants.PName> names, Quaratia.DocumentModel.Objects.VectorShape from, Quaratia.DocumentModel.PanelState to)
        {
            foreach (Constants.PName name in names)
            {
                Sync(name, from, to);
            }
        }

        /// <summary>
        /// Groups a mask shape with the items it masks into one layer, with the mask first so it is
        /// drawn beneath them. Returns null when there is no masked scene.
        /// </summary>
        private DocumentModel.DiagramObject AddMaskAsLayerShapes(Graphics.Shape maskShape, DocumentModel.Diagram diagram)
        {
            if (maskShape.MaskedScene is null)
            {
                return null;
            }

            var layerItems = maskShape.MaskedScene.Items.ToList();
            // Clearing IsMask on the source shape makes the re-dispatch inside Add convert it as
            // an ordinary shape instead of coming back to ConvertAsMask. The change is made in
            // place and persists on the shape.
            maskShape.IsMask = false;
            layerItems.Insert(0, maskShape);

            var layer = new Graphics.Layer
            {
                Name = maskShape.Name,
                Rect = maskShape.Rect,
                ItemType = Quaratia.Mivitor.Graphics.SceneItemType.Layer,
                Scene = new Graphics.Scene
                {
                    Items = layerItems.ToArray()
                },
                Visible = true,
            };

            // Flipping and rotation are handled inside Add.
            return Add(layer, diagram, false);
        }

        #endregion

        /// <summary>
        /// Sets rotation and basic styling on a combined outline built from a layer. The layer's
        /// Rotation is negated in place when exactly one axis is flipped; for example, 30 with only
        /// a horizontal flip becomes -30, and this is the value later read from the layer.
        /// </summary>
        private void ApplyBaseShapeForCombinedShape(DocumentModel.DiagramObject axShape, Quaratia.Mivitor.Graphics.Layer layer)
        {
            // If flip only Horizontal or Vertical we should flip the vector and change rotation sign to `-`.
            // If flip is Horizontal and Vertical then rotation should be without inversion.
            if (layer.FlippedHorizontal != layer.FlippedVertical)
            {
                layer.Rotation = -layer.Rotation;
            }

            axShape.SetRotations(layer.Rotation, layer.Rotation);

            ApplyStyles(axShape, layer);
        }

        /// <summary>
        /// Layers carry only a name, visibility and effects; text, fills and strokes are handled
        /// per shape in the other ApplyStyles overload.
        /// </summary>
        private void ApplyStyles(DocumentModel.DiagramObject axShape, Graphics.Layer layer)
        {
            axShape.Name = layer.Name;
            SetSafe(() => layer.Visible, visible => axShape.PrototypeVisible = visible);

            SetEffects(axShape, layer.Effects);
        }

        /// <summary>
        /// Positions a converted object from its source shape: the context-adjusted rect, then the
        /// same angle for shape and text rotation, then all styles. The rect is returned so callers
        /// can build world-space geometry from it.
        /// </summary>
        private Drawing.Rect ApplyBaseShape(DocumentModel.DiagramObject axShape, Graphics.Shape shape, DocumentModel.Diagram diagram)
        {
            Drawing.Rect rect = CalculateRect(shape);
            axShape.SetRect(rect);
            axShape.SetRotations(shape.Rotation, shape.Rotation);

            ApplyStyles(axShape, shape, rect, diagram);

            return rect;
        }

        /// <summary>
        /// Shape and layer rects go through the same context adjustment, including their resizing
        /// constraints.
        /// </summary>
        private Drawing.Rect CalculateRect(Quaratia.Mivitor.Graphics.Shape shape)
        {
            return CalculateRect(shape.Rect, shape.ResizingConstraints);
        }

        private Drawing.Rect CalculateRect(Quaratia.Mivitor.Graphics.Layer layer)
        {
            return CalculateRect(layer.Rect, layer.ResizingConstraints);
        }

        /// <summary>
        /// Maps a source rect into diagram coordinates for the current context. Inside a symbol the
        /// rect is scaled to the instance and offset by the instance location; inside a dynamic
        /// panel it is made relative to the panel. When artboards are imported as layers, the
        /// artboard location is added as well; for example, (10, 10) inside an artboard at (100,
        /// 200) becomes (110, 210).
        /// </summary>
        private Drawing.Rect CalculateRect(Quaratia.Mivitor.Graphics.Rect shapeRect, Quaratia.Mivitor.Graphics.ResizingConstraints constraints)
        {
            Drawing.Rect rect;
            // Master and dynamic-panel contexts are exclusive here, with the master checked first;
            // the artboard offset is applied on top of either one.
            if (IsInsideMaster)
            {
                (Graphics.SymbolMaster master, Graphics.Rect masterRect) = _Masters.Peek();
                rect = FitIntoContainer(shapeRect, masterRect, constraints, master);
                rect += masterRect.Location.ToAxPoint();
            }
            else if (IsInsideDynamicPanel)
            {
                var dynamicPanel = _DynamicPanels.Peek();
                rect = shapeRect.ToAxRect();
                rect -= dynamicPanel.Rect.Location;
            }
            else
            {
                rect = shapeRect.ToAxRect();
            }

            if (IsInsideArtboard && _Options.ImportArtboardsAsLayers)
            {
                Graphics.Artboard artboard = _Artboards.Peek();
                rect += artboard.Rect.ToAxRect().Location;
            }

            return rect;
        }

        /// <summary>
        /// Copies text, text shadow, stroke, opacity, visibility, lock, fill, line pattern, padding
        /// and effects to the converted object. Each SetSafe call is independent, so one failing or
        /// null value leaves that single property at its default and the rest are still applied.
        /// </summary>
        private void ApplyStyles(DocumentModel.DiagramObject axShape, Quaratia.Mivitor.Graphics.Shape shape, Drawing.Rect rect, DocumentModel.Diagram diagram)
        {
            axShape.Name = shape.Name;
            // Text and casing come from the same Text object; a null Text simply makes both
            // getters fail and both properties get skipped.
            SetSafe(() => shape.Text.ToAxAttributedString(DPI), attributedString => axShape.AttributedString = attributedString);
            SetSafe(() => shape.Text.GetAxLetterCasing(), letterCase => axShape.Chain.LetterCase = letterCase);
            SetSafe(() => shape.TextAlignment.ToAxStringAlignment(), verticalAlignment => axShape.Chain.VerticalAlignment = verticalAlignment);

            SetSafe(() => shape.TextShadows.ToAxShadow(), textShadow => axShape.Chain.TextShadow = textShadow);

            SetSafe(() => ToAxBorderFill(shape.Strokes, rect), borderFill => axShape.Chain.BorderFill = borderFill);
            SetSafe(() => shape.StrokeThickness, borderWidth => axShape.BorderWidth = borderWidth);
            SetSafe(() => shape.Opacity, opacity => axShape.Chain.Opacity = opacity);
            SetSafe(() => shape.Visible, visible => axShape.PrototypeVisible = visible);
            SetSafe(() => shape.IsLocked, isLocked => axShape.IsLocked = isLocked);

            SetBackgroundFill(axShape, shape, rect, diagram);

            SetSafe(() => GetStrokesPattern(shape), lineStyle => axShape.LinePattern = lineStyle);
            
            SetPadding(axShape, shape.TextPadding);
            SetEffects(axShape, shape.Effects);
        }

        /// <summary>
        /// Maps a dash array to a predefined line style by dividing each entry by the stroke
        /// thickness. For example, [6, 3] at thickness 3 gives [2, 1]. An empty pattern is Solid.
        /// </summary>
        private Platform.LineStyle GetStrokesPattern(Graphics.Shape shape)
        {
            if (shape.StrokePattern.Length < 1)
            {
                return Platform.LineStyle.Solid;
            }

            var relativeStrokePattern = shape.StrokePattern.Select(val => val / shape.StrokeThickness).ToArray();

            // A single value means equal dash and gap: [4] at thickness 2 becomes [2, 2].
            if (relativeStrokePattern.Length == 1)
            {
                var val = relativeStrokePattern[0];
                relativeStrokePattern = new[] { val, val };
            }

            // Solid doubles as the no-exact-match result of GetExactMappingStrokesPattern.
            var exactMapping = GetExactMappingStrokesPattern(relativeStrokePattern);
            if (exactMapping != Platform.LineStyle.Solid)
            {
                return exactMapping;
            }

            // Without an exact match, the first relative dash length is compared with the first
            // dash length of Dashed, then Dots, then Dotted in that order, and anything longer is
            // Long.
            var first = relativeStrokePattern[0];

            if (first <= GetDashValueSafe(Platform.LineStyle.Dashed)[0])
            {
                return Platform.LineStyle.Dashed;
            }
            else if (first <= GetDashValueSafe(Platform.LineStyle.Dots)[0])
            {
                return Platform.LineStyle.Dots;
            }
            else if (first <= GetDashValueSafe(Platform.LineStyle.Dotted)[0])
            {
                return Platform.LineStyle.Dotted;
            }

            return Platform.LineStyle.Long;
        }

        /// <summary>
        /// Returns the first style in LINE_TO_DASH whose dash array exactly equals the relative
        /// pattern, in element count and in values.
        /// </summary>
        private Platform.LineStyle GetExactMappingStrokesPattern(double[] relativeStrokePattern)
        {
            foreach (var lineStyle in Platform.AxEnumExtensions.LINE_TO_DASH.Keys)
            {
                var lineStyleDash = GetDashValueSafe(lineStyle);
                if (AreArraysEqual(relativeStrokePattern, lineStyleDash))
                {
                    return lineStyle;
                }
            }

            return Platform.LineStyle.Solid;
        }

        /// <summary>
        /// Returns a style's dash array from LINE_TO_DASH. Round and Square dash styles map to
        /// fixed arrays [3, 1] and [1, 1], and other styles get no array from this branch.
        /// </summary>
        private double[] GetDashValueSafe(Platform.LineStyle lineStyle)
        {
            if (Platform.AxEnumExtensions.LINE_TO_DASH.ContainsKey(lineStyle))
            {
                var dash = Platform.AxEnumExtensions.LINE_TO_DASH[lineStyle];

                if (dash is double[] typedDash)
                {
                    return typedDash;
                }
                else if (dash is Platform.AxDashStyle style)
                {
                    switch (style)
                    {
                        case Platform.AxDashStyle.Round:
                            return new double[] { 3, 1 };
                        case Platform.AxDashStyle.Square:
                            return new double[] { 1, 1 };
                    }
                }
            }

            // Fallback for styles without a usable array; a first entry of -1 never equals a real
            // pattern and no positive dash length is at or below it.
            return new double[] { -1 };
        }

        /// <summary>
        /// Element-wise exact comparison of doubles; arrays of different length are never equal.
        /// </summary>
        private bool AreArraysEqual(double[] firstArray, double[] secondArray)
        {
            if (firstArray.Length != secondArray.Length)
            {
                return false;
            }

            for (int i = 0; i < firstArray.Length; i++)
            {
                if (firstArray[i] != secondArray[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Sets the background either to an image fill or, failing that, to a solid or gradient
        /// fill. An image takes precedence, and the ordinary fill is then replaced by a transparent
        /// solid.
        /// </summary>
        private void SetBackgroundFill(DocumentModel.DiagramObject axShape, Graphics.Shape shape, Drawing.Rect rect, DocumentModel.Diagram diagram)
        {
            bool hasBackgroundImageFill = false;

            SetSafe(() => GetImageFill(shape.BackgroundFills), imageFill =>
            {
                (Platform.ObjectPersistanceContext.HashedImageRef ImageRef,
                    Platform.Controls.LayoutAlignmentInfo Alignment,
                    Platform.ImageRepeat RepeatType) = imageFill;

                axShape.Chain.SetPropOverride(PName.BackgroundFillImage, ImageRef);
                axShape.Chain.SetPropOverride(PName.FillImageLayout, Alignment);
                axShape.Chain.SetPropOverride(PName.ImageRepeat, RepeatType);
                // The flag is raised only when a real image was resolved, so the default empty
                // image still lets the ordinary fill be applied below.
                hasBackgroundImageFill = ImageRef != Platform.ObjectPersistanceContext.HashedImageRef.EMPTY_IMAGE;
            });

            // Set solid fill with transparent color to not overlap background image with default gray fill
            if (hasBackgroundImageFill)
            {
                axShape.Fill = new Drawing.SolidFill(Drawing.AxColor.Transparent);
                return;
            }

            // ToAxFill returns a transparent solid when there are no enabled fills, and null for
            // pattern fills, in which case SetSafe leaves the fill unchanged.
            SetSafe(() => ToAxFill(shape.BackgroundFills, shape, rect, diagram), fill => axShape.Fill = fill);
        }

        /// <summary>
        /// Thin wrapper that fits a shape's rect into a symbol instance rect using the master's
        /// size.
        /// </summary>
        private Drawing.Rect FitIntoContainer(Graphics.Rect shapeRect, Graphics.Rect containerRect, Graphics.ResizingConstraints resizingConstraints, Graphics.SymbolMaster master)
        {
            return FitShapeIntoContainer(shapeRect, containerRect, resizingConstraints, master);
        }

        /// <summary>
        /// Starts from the shape's own rect and grows or shrinks it by the proportional delta
        /// computed from instance size versus master size.
        /// </summary>
        private Drawing.Rect FitShapeIntoContainer(in Graphics.Rect fitRect, in Graphics.Rect containerRect, Graphics.ResizingConstraints resizingConstraints, Graphics.SymbolMaster master)
        {
            Drawing.Size size = master.Size.ToAxSize();
            Drawing.Rect rect = fitRect.ToAxRect();

            Drawing.Size deltaSize = CalculateResizeDelta(resizingConstraints, fitRect, containerRect, size);
            return rect.Resize(deltaSize);
        }

        /// <summary>
        /// The constraints are accepted but the delta is always computed proportionally on both
        /// axes.
        /// </summary>
        private Drawing.Size CalculateResizeDelta(Graphics.ResizingConstraints constraints, in Graphics.Rect shapeRect, in Graphics.Rect containerRect,  Drawing.Size masterSize)
        {
            Drawing.Rect shapeDrawingRect = shapeRect.ToAxRect();
            return CalculateDeltaProportional(shapeDrawingRect.Size, containerRect.ToAxRect().Size, masterSize);
        }

        /// <summary>
        /// Returns how much a shape must grow so that it keeps its share of the container when the
        /// master is resized. For example, shape 50×20, instance 200×100 and master 100×50 give a
        /// ratio of 2×2, a proportional size of 100×40 and a returned delta of 50×20.
        /// </summary>
        private Drawing.Size CalculateDeltaProportional(in Drawing.Size shapeSize, in Drawing.Size containerSize, in Drawing.Size masterSize)
        {
            Drawing.Size ratio = containerSize / masterSize;
            var proportionalSize = shapeSize * ratio;
            var sizeDifference = shapeSize - proportionalSize;
            return - sizeDifference;
        }

        /// <summary>
        /// Interprets padding like the usual one-to-four value shorthand. One value sets all sides;
        /// two set vertical and then horizontal; three set top, horizontal and bottom; four set
        /// top, right, bottom and left. Null or empty zeroes all sides.
        /// </summary>
        private void SetPadding(DocumentModel.DiagramObject axShape, double[] shapePadding)
        {
            if (shapePadding is null || shapePadding.Length == 0)
            {
                axShape.Chain.PaddingBottom = axShape.Chain.PaddingLeft = axShape.Chain.PaddingRight = axShape.Chain.PaddingTop = 0d;
                return;
            }

            if (shapePadding.Length == 1)
            {
                axShape.Chain.PaddingBottom = axShape.Chain.PaddingLeft = axShape.Chain.PaddingRight = axShape.Chain.PaddingTop = shapePadding[0];
                return;
            }

            if (shapePadding.Length == 2)
            {
                axShape.Chain.PaddingBottom = axShape.Chain.PaddingTop = shapePadding[0];
                axShape.Chain.PaddingLeft = axShape.Chain.PaddingRight = shapePadding[1];
                return;
            }

            if (shapePadding.Length == 3)
            {
                axShape.Chain.PaddingTop = shapePadding[0];
                axShape.Chain.PaddingLeft = axShape.Chain.PaddingRight = shapePadding[1];
                axShape.Chain.PaddingBottom = shapePadding[2];
                return;
            }

            // Arrays longer than four use only their first four entries.
            axShape.Chain.PaddingTop = shapePadding[0];
            axShape.Chain.PaddingRight = shapePadding[1];
            axShape.Chain.PaddingBottom = shapePadding[2];
            axShape.Chain.PaddingLeft = shapePadding[3];
        }
        
        /// <summary>
        /// Applies supported effects in order. Blurs are skipped, and a later shadow of the same
        /// kind overwrites an earlier one.
        /// </summary>
        private void SetEffects(DocumentModel.DiagramObject axShape, Graphics.Effect[] shapeEffects)
        {
            if (shapeEffects.IsNullOrEmpty())
            {
                return;
            }

            foreach (var effect in shapeEffects)
            {
                switch (effect)
                {
                    case Quaratia.Mivitor.Graphics.Blur blur:
                        // Not supported, figma object layer is somehow blurred
                        continue;

                    case Quaratia.Mivitor.Graphics.Shadow shadow:
                        SetShadow(axShape, shadow);
                        continue;
                }
            }
        }

        /// <summary>
        /// Drop shadows become the outer shadow and inner shadows the inner one; other shadow types
        /// are ignored.
        /// </summary>
        private void SetShadow(DocumentModel.DiagramObject axShape, Quaratia.Mivitor.Graphics.Shadow shadow)
        {
            switch (shadow.ShadowType)
            {
                case Quaratia.Mivitor.Graphics.ShadowType.Drop:
                    axShape.OuterShadow = shadow.ToAxShadow();
                    return;

                case Quaratia.Mivitor.Graphics.ShadowType.Inner:
                    axShape.InnerShadow = shadow.ToAxShadow();
                    return;
            }
        }

        /// <summary>
        /// Maps per-corner radii onto one radius value plus a set of visible corners. For example,
        /// [0, 8, 0, 8] gives radius 8 with RightTop and LeftBottom visible. Null, empty or
        /// all-near-zero input gives radius 0 with all corners visible.
        /// </summary>
        private void SetCornerRadius(DocumentModel.DiagramObject axShape, double[] corners)
        {
            if (corners is null || corners.Length == 0 || corners.All(c => c.DeltaEqualsZero(0.00001d)))
            {
                axShape.CornerRadius = 0;
                axShape.Chain.CornerVisibility = Platform.Position.All;
                return;
            }

            // Only one radius is supported, so the first positive entry is used for every visible
            // corner.
            double firstNonZero = corners.FirstOrDefault(corner => corner > 0);
            axShape.CornerRadius = firstNonZero;
            // Visibility is rebuilt from scratch by OR-ing flags; with more than four entries no
            // branch below runs and it stays 0.
            axShape.Chain.CornerVisibility = 0;

            // Two entries pair opposite corners (first: left-top and right-bottom, second:
            // right-top and left-bottom). Three entries use top-left, the shared diagonal, then
            // bottom-right. Four go clockwise from left-top.
            if (corners.Length == 1)
            {
                axShape.Chain.CornerVisibility = Platform.Position.All;
            }
            else if (corners.Length == 2)
            {
                if (corners[0] > 0)
                {
                    axShape.Chain.CornerVisibility |= Platform.Position.LeftTop;
                    axShape.Chain.CornerVisibility |= Platform.Position.RightBottom;
                }
                if (corners[1] > 0)
                {
                    axShape.Chain.CornerVisibility |= Platform.Position.RightTop;
                    axShape.Chain.CornerVisibility |= Platform.Position.LeftBottom;
                }
            }
            else if (corners.Length == 3)
            {
                if (corners[0] > 0)
                {
                    axShape.Chain.CornerVisibility |= Platform.Position.LeftTop;
                }
                if (corners[1] > 0)
                {
                    axShape.Chain.CornerVisibility |= Platform.Position.RightTop;
                    axShape.Chain.CornerVisibility |= Platform.Position.LeftBottom;
                }
                if (corners[2] > 0)
                {
                    axShape.Chain.CornerVisibility |= Platform.Position.RightBottom;
                }
            } 
            else if (corners.Length == 4)
            {
                if (corners[0] > 0)
                {
                    axShape.Chain.CornerVisibility |= Platform.Position.LeftTop;
                }
                if (corners[1] > 0)
                {
                    axShape.Chain.CornerVisibility |= Platform.Position.RightTop;
                }
                if (corners[2] > 0)
                {
                    axShape.Chain.CornerVisibility |= Platform.Position.RightBottom;
                }
                if (corners[3] > 0)
                {
                    axShape.Chain.CornerVisibility |= Platform.Position.LeftBottom;
                }
            }
        }

        /// <summary>
        /// Uses the fill of the first stroke whose fill is enabled. It is converted without shape
        /// or diagram context, so only gradient and solid fills produce a result, and null makes
        /// SetSafe skip the border.
        /// </summary>
        private Drawing.Fill ToAxBorderFill(Quaratia.Mivitor.Graphics.Stroke[] strokes, Drawing.IRect rect)
        {
            if (strokes.IsNullOrEmpty())
            {
                return null;
            }

            // Take first enabled border fill
            Graphics.Stroke firstFill = strokes.FirstOrDefault(d => d.Fill.Enabled);
            if (firstFill != null)
            {
                return ToAxFill(firstFill.Fill, null, rect, null);
            }

            return null;
        }

        /// <summary>
        /// Converts the first enabled fill. No fills, or only disabled ones, give a transparent
        /// solid so no default fill shows through.
        /// </summary>
        private Drawing.Fill ToAxFill(Graphics.Fill[] fills, Graphics.Shape shape, Drawing.IRect rect, DocumentModel.Diagram diagram)
        {
            if (fills.IsNullOrEmpty() || fills.All(d => d.Enabled == false))
            {
                return new Drawing.SolidFill(Drawing.AxColor.Transparent);
            }

            Graphics.Fill firstEnabledFill = fills.First(d => d.Enabled);
            return ToAxFill(firstEnabledFill, shape, rect, diagram);
        }

        /// <summary>
        /// Returns the image reference, alignment and repeat mode of the first enabled pattern
        /// fill, or the empty image with default alignment and no repeat.
        /// </summary>
        private (Platform.ObjectPersistanceContext.HashedImageRef, Platform.Controls.LayoutAlignmentInfo, Platform.ImageRepeat) GetImageFill(Graphics.Fill[] fills)
        {
            var defaultFill = (Platform.ObjectPersistanceContext.HashedImageRef.EMPTY_IMAGE,
                Platform.Controls.LayoutAlignmentInfo.Default,
                Platform.ImageRepeat.None);

            if (fills.IsNullOrEmpty())
            {
                return defaultFill;
            }

            // Take first enabled pattern fill
            if (!(fills.First(d => d.Enabled && d.Type == Graphics.FillType.Pattern) is Graphics.PatternFill firstFill))
            {
                return defaultFill;
            }

            return (
                ImageRef: ToAxHashedImageRef(firstFill),
                Alignment: firstFill.Alignment.ToLayoutAlignmentInfo(),
                RepeatType: firstFill.PatternFillType.ToAxImageRepeat()
            );
        }

        /// <summary>
        /// Gradients are converted relative to the target rect and solids directly; pattern fills
        /// yield null because images are applied separately by SetBackgroundFill.
        /// </summary>
        private Drawing.Fill ToAxFill(Graphics.Fill fill, Graphics.Shape shape, Drawing.IRect rect, DocumentModel.Diagram diagram)
        {
            switch (fill)
            {
                case Quaratia.Mivitor.Graphics.GradientFill gradientFill:
                    return gradientFill.ToAxGradientFill(rect);

                case Quaratia.Mivitor.Graphics.SolidFill fillSolid:
                    return fillSolid.ToAxSolidFill();

                case Quaratia.Mivitor.Graphics.PatternFill patternFill:
                    return null;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Picks a file extension for decoded image bytes, defaulting to .png when the signature is
        /// not recognised.
        /// </summary>
        private static string DetectImageExtension(byte[] bytes)
        {
            if (!TryDetectExtensionFromByteSignature(bytes, out string extension))
            {
                return ".png";
            }

            return extension;
        }

        /// <summary>
        /// Checks only the first byte: 137 maps to .png and 255 to .jpg, while null, empty or other
        /// input reports failure.
        /// </summary>
        private static bool TryDetectExtensionFromByteSignature(byte[] bytes, out string extension)
        {
            extension = null;

            if (bytes == null || bytes.Length == 0)
            {
                return false;
            }

            if (bytes[0] == 137)
            {
                extension = ".png";
                return true;
            }
            else if (bytes[0] == 255)
            {
                extension = ".jpg";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads a value and passes it to the setter only when it is not null. Any exception from
        /// either the getter or the setter is swallowed and reported as false. Value types are
        /// never null, so they always reach the setter unless an exception occurs.
        /// </summary>
        private static bool SetSafe<T>(Func<T> getterFunc, Action<T> setterFunc)
        {
            try
            {
                var value = getterFunc();

                if (value is null)
                {
                    return false;
                }

                setterFunc(value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rotates every leaf object of a layer, recursing into nested layers, around one shared
        /// origin. The layers themselves receive no rotation, only their contents.
        /// </summary>
        private void Rotate(Quaratia.DocumentModel.Objects.Layer layer, Drawing.Point rotationOrigin, double angle)
        {
            foreach (var diagramObject in layer.DiagramObjects)
            {
                switch (diagramObject)
                {
                    case Quaratia.DocumentModel.Objects.Layer subLayer:
                        Rotate(subLayer, rotationOrigin, angle);
                        break;

                    default:
                        Rotate(diagramObject, rotationOrigin, angle);
                        break;
                }
            }
        }

        /// <summary>
        /// Moves the object so that its center turns around the given origin by the angle, and adds
        /// the angle to both shape and text rotation. Angles are rounded to whole degrees away from
        /// zero and normalised, so 10 + 45.5 becomes 56.
        /// </summary>
        private static void Rotate(Quaratia.DocumentModel.DiagramObject diagramObject, Drawing.Point rotationOrigin, double angle)
        {
            Drawing.Point origin = diagramObject.Rect.Center;
            Drawing.Point location = diagramObject.Location + (origin.RotateAround(rotationOrigin, angle) - origin);

            var rotationAngle = (diagramObject.Rotation + angle).Round(0, MidpointRounding.AwayFromZero).NormalizeRotation();
            var textRotationAngle = (diagramObject.TextRotation + angle).Round(0, MidpointRounding.AwayFromZero).NormalizeRotation();
            diagramObject.SetRotations(rotationAngle, textRotationAngle);

            diagramObject.SetLocation(location);
        }

        /// <summary>
        /// Mirrors a converted object by a layer's flip flags. Containers recurse into their
        /// children and only vector shapes are changed; image boxes and other objects pass through
        /// unchanged.
        /// </summary>
        private void Flip(DocumentModel.DiagramObject diagramObject, Graphics.Layer layer)
        {
            switch (diagramObject)
            {
                case Quaratia.DocumentModel.Objects.Layer axLayer:
                    Flip(axLayer, layer);
                    return;

                case Quaratia.DocumentModel.Objects.DynamicPanel axDynamicPanel:
                    Flip(axDynamicPanel, layer);
                    return;

                case Quaratia.DocumentModel.Objects.VectorShape axVectorShape:
                    Flip(axVectorShape, layer);
                    return;
            }
        }

        private void Flip(Quaratia.DocumentModel.Objects.Layer axLayer, Graphics.Layer layer)
        {
            foreach (var diagramObject in axLayer.DiagramObjects)
            {
                Flip(diagramObject, layer);
            }
        }

        private void Flip(Quaratia.DocumentModel.Objects.DynamicPanel dynamicPanel, Graphics.Layer layer)
        {
            foreach (var diagramObject in dynamicPanel.DiagramObjects)
            {
                Flip(diagramObject, layer);
            }
        }

        /// <summary>
        /// Each flag flips around the center of the layer's context-adjusted rect; with both flags
        /// set, the shape is mirrored horizontally and then vertically.
        /// </summary>
        private void Flip(Quaratia.DocumentModel.Objects.VectorShape vectorShape, Graphics.Layer layer)
        {
            if (layer.FlippedHorizontal)
            {
                Flip(vectorShape, CalculateRect(layer), isHorizontal: true);
            }

            if (layer.FlippedVertical)
            {
                Flip(vectorShape, CalculateRect(layer), isHorizontal: false);
            }
        }

        /// <summary>
        /// Same as the layer overload but flips around the shape's own rect.
        /// </summary>
        private void Flip(Quaratia.DocumentModel.Objects.VectorShape vectorShape, Graphics.Shape shape)
        {
            if (shape.FlippedHorizontal)
            {
                Flip(vectorShape, CalculateRect(shape), isHorizontal: true);
            }

            if (shape.FlippedVertical)
            {
                Flip(vectorShape, CalculateRect(shape), isHorizontal: false);
            }
        }

        /// <summary>
        /// Mirrors a vector's control points across the rect's center line and then recomputes its
        /// location and size from the flipped points. Each point is first mapped through the sizing
        /// matrix into rect space.
        /// </summary>
        private static void Flip(Quaratia.DocumentModel.Objects.VectorShape shape, Drawing.Rect rect, bool isHorizontal, bool isVectorShapeGroup = false)
        {
            Drawing.Point origin = rect.Center;
            MathLib.Matrix2D matrix = shape.SizingRect.Matrix;
            // A sizing matrix whose entries sum to at most 2 is replaced by one scaling by the
            // rect size; for example, the identity matrix sums to 1 + 0 + 0 + 1 + 0 + 0 = 2 and is
            // replaced.
            if (matrix.M11 + matrix.M12 + matrix.M21 + matrix.M22 + matrix.Tx + matrix.Ty <= 2)
            {
                matrix = new MathLib.Matrix2D(rect.Size.Width, 0, 0, rect.Size.Height, 0, 0);
            }
            
            AxFunc<Drawing.Point, Drawing.Point> flip;

            if (isHorizontal)
            {
                flip = point => FlipHorizontalAround(origin, matrix * point);
            }
            else
            {
                flip = point => FlipVerticalAround(origin, matrix * point);
            }

            // Every Bezier point of every loop is mapped with the same function, so the loop
            // structure and point order are preserved.
            List<List<Drawing.AxBezierPoint>> loopsFlipped = shape.MultipleControlPoints().Select(loop => loop.Select(x => x.MapBezierFunc(flip)).ToList()).ToList();

            shape.SetLocSizeAndControlPoints(loopsFlipped);
        }

        /// <summary>
        /// Mirrors across the vertical line through the origin: origin (50, 0) maps point (60, 5)
        /// to (40, 5).
        /// </summary>
        private static Drawing.Point FlipHorizontalAround(Drawing.Point origin, Drawing.Point point)
        {
            Drawing.Point mappedPoint = point - origin;
            return new Drawing.Point(-mappedPoint.X, mappedPoint.Y) + origin;
        }

        /// <summary>
        /// Mirrors across the horizontal line through the origin: origin (0, 50) maps point (5, 60)
        /// to (5, 40).
        /// </summary>
        private static Drawing.Point FlipVerticalAround(Drawing.Point origin, Drawing.Point point)
        {
            Drawing.Point mappedPoint = point - origin;
            return new Drawing.Point(mappedPoint.X, -mappedPoint.Y) + origin;
        }
    }
}
