/*
 * Converts an imported scene tree of layers, shapes, artboards, symbol instances, connectors and
 * inline frames into document-model objects inside a target Diagram. Run walks the tree
 * recursively through the Add and Convert overloads. Each overload creates an object, places it
 * with CalculateRect and copies styles through SetSafe, so a null or throwing source value leaves
 * that target property untouched. Stacks record the enclosing layer, symbol master, artboard and
 * panel, and CalculateRect and AddIfInsideLayer read their tops, so every push is popped once the
 * container's children are added. Connector binding is deferred until the whole tree is converted,
 * because it relies on the source-id to new-GUID map filled as items are added. Images are decoded
 * from base64 and cached by hash, so repeated pictures share one reference.
 */
using Quaratia.Mivitor.Extensions;
using Quaratia.Mivitor.Graphics;
using Quaratia.Constants;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Interaction;
using Quaratia.DocumentModel.Objects;
using Quaratia.Linq;
using Quaratia.MathLib;
using Quaratia.Platform;
using Quaratia.Platform.Controls;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using Blur = Quaratia.Mivitor.Graphics.Blur;
using Effect = Quaratia.Mivitor.Graphics.Effect;
using Fill = Quaratia.Mivitor.Graphics.Fill;
using Layer = Quaratia.Mivitor.Graphics.Layer;
using PatternFill = Quaratia.Mivitor.Graphics.PatternFill;
using Point = Quaratia.Platform.Drawing.Point;
using Rect = Quaratia.Mivitor.Graphics.Rect;
using Shadow = Quaratia.Mivitor.Graphics.Shadow;
using Shape = Quaratia.Mivitor.Graphics.Shape;
using Stroke = Quaratia.Mivitor.Graphics.Stroke;
using VectorShape = Quaratia.Mivitor.Graphics.VectorShape;

namespace Quaratia.Mivitor.MivitorToRP
{
	internal partial class IntermediateFormatConverter
	{
		/// <summary>
		/// Resolution handed to the text converter when building attributed strings.
		/// </summary>
		private const double DPI = 72.0;

		/// <summary>
		/// Source document; its ImageMap is read when images are converted and its Masters when
		/// symbol instances are converted.
		/// </summary>
		private readonly Root _Root;

		private readonly IntermediateFormatConverterOptions _Options;

		/// <summary>
		/// Each IsInside flag is true while its stack below is non-empty, that is, while the
		/// children of such a container are being converted.
		/// </summary>
		private bool IsInsideLayer => _Layers.Count > 0;

		private bool IsInsideMaster => _Masters.Count > 0;

		private bool IsInsideArtboard => _Artboards.Count > 0;

		private bool IsInsideDynamicPanel => _DynamicPanels.Count > 0;

		/// <summary>
		/// Target layers currently being filled; AddIfInsideLayer attaches each new object to the
		/// top one.
		/// </summary>
		private readonly Stack<Quaratia.DocumentModel.Objects.Layer> _Layers = new Stack<Quaratia.DocumentModel.Objects.Layer>();

		/// <summary>
		/// Symbol master paired with the instance rect it is placed into, pushed by
		/// Convert(SymbolShape) so CalculateRect can scale and offset the master's content.
		/// </summary>
		private readonly Stack<(SymbolMaster master, Rect containerRect)> _Masters = new Stack<(SymbolMaster, Rect)>();

		/// <summary>
		/// Artboards being converted; in layer mode CalculateRect shifts child rects by the top
		/// artboard's location.
		/// </summary>
		private readonly Stack<Artboard> _Artboards = new Stack<Artboard>();

		/// <summary>
		/// Read by CalculateRect to make rects relative to the enclosing panel.
		/// </summary>
		private readonly Stack<Quaratia.DocumentModel.Objects.DynamicPanel> _DynamicPanels = new Stack<Quaratia.DocumentModel.Objects.DynamicPanel>();

		/// <summary>
		/// Keyed both by source image keys and by content hashes of decoded bytes, so identical
		/// images resolve to the same HashedImageRef.
		/// </summary>
		private readonly Dictionary<string, HashedImageRef> _ImageCache = new Dictionary<string, HashedImageRef>();

		/// <summary>
		/// Maps each source item id to the UniqueIdentifier of the object created for it; a
		/// repeated id keeps the last mapping.
		/// </summary>
		private readonly Dictionary<string, Guid> _OldToNewGuids = new Dictionary<string, Guid>();

		/// <summary>
		/// Work queued during the tree walk and run by Run once every object exists; connector
		/// binding is queued here.
		/// </summary>
		private readonly List<Action> _PostConvertActions = new List<Action>();

		/// <summary>
		/// Only stores its inputs; nothing is converted until Run is called. The stacks, caches and
		/// id map live as long as the instance.
		/// </summary>
		public IntermediateFormatConverter(Root root, IntermediateFormatConverterOptions options)
		{
			_Root = root;
			_Options = options;
		}

		/// <summary>
		/// Converts the whole root into the diagram, runs the deferred actions, then shifts content
		/// so that no top-level object sits at a negative coordinate.
		/// </summary>
		public void Run(Diagram diagram)
		{
			Add(_Root, diagram);
			// Binding has to wait until here because a connector's target can come later in the
			// scene than the connector, and a target gets its id mapping only once it has been
			// added.
			_PostConvertActions.ForEach(action => { action(); });
			// Example: bounds starting at (-20, 5) give dx = 20 and dy = 0, so every top-level
			// object moves right by 20 and the left edge lands on 0.
			if (diagram.Bounds.X < 0 || diagram.Bounds.Y < 0)
			{
				double dx = ((!(diagram.Bounds.X < 0.0)) ? 0.0 : Math.Abs(diagram.Bounds.X));
				double dy = ((!(diagram.Bounds.Y < 0.0)) ? 0.0 : Math.Abs(diagram.Bounds.Y));
				foreach (DiagramObject diagramObject in diagram.DiagramObjects)
				{
					diagramObject.Move(new Point(dx, dy), diagram.DiagramObjects);
				}
			}
		}

		/// <summary>
		/// Builds a frame that opens the source URL as a remote target, shows no preview, and takes
		/// its size and place from the computed rect.
		/// </summary>
		private Quaratia.DocumentModel.Objects.InlineFrame Add(Quaratia.Mivitor.Graphics.InlineFrame inlineFrame, Diagram diagram)
		{
			Quaratia.DocumentModel.Objects.InlineFrame axInlineFrame = new Quaratia.DocumentModel.Objects.InlineFrame(diagram.Owner)
			{
				DefaultTarget = new IxTarget(diagram.Owner)
				{
					Hyperlink = inlineFrame.Url,
					TargetType = IxTargetType.RemoteUrl
				},
				Preview = FramePreview.None
			};
			axInlineFrame.SetRect(CalculateRect(inlineFrame.Rect));
			diagram.DiagramObjects.Add(axInlineFrame);
			return axInlineFrame;
		}

		/// <summary>
		/// Each endpoint becomes either a named connection side or, when the side is None, a free
		/// point. A None side with no point leaves that end unset. The objects at either end are
		/// attached later.
		/// </summary>
		private Quaratia.DocumentModel.Objects.Connector Add(Quaratia.Mivitor.Graphics.Connector connector, Diagram diagram)
		{
			Quaratia.DocumentModel.Objects.Connector axConn = new Quaratia.DocumentModel.Objects.Connector(diagram.Owner)
			{
				ConnType = connector.ConnectorType.ToAxConnectorType()
			};
			// The objects at either end may not be converted yet, so attaching them is queued
			// until the whole tree is done.
			_PostConvertActions.Add(delegate
			{
				SetupConnectorObjects(connector, axConn, diagram);
			});
			if (connector.StartSide == Side.None)
			{
				if (connector.StartPoint.HasValue)
				{
					axConn.StartPoint = connector.StartPoint.Value.ToAxPoint();
				}
			}
			else
			{
				axConn.StartConnectorName = connector.StartSide.ToAxConnectorPoint();
			}
			if (connector.EndSide == Side.None)
			{
				if (connector.EndPoint.HasValue)
				{
					axConn.EndPoint = connector.EndPoint.Value.ToAxPoint();
				}
			}
			else
			{
				axConn.EndConnectorName = connector.EndSide.ToAxConnectorPoint();
			}
			axConn.LineEnds = new ArrowPair(connector.StartArrowType.ToAxArrowStyle(), connector.EndArrowType.ToAxArrowStyle());
			diagram.DiagramObjects.Add(axConn);
			return axConn;
		}

		/// <summary>
		/// Resolves each source object id through _OldToNewGuids and then searches the diagram's
		/// top-level objects for that GUID. An empty id, an unmapped id or no matching object
		/// leaves that end unbound, because FirstOrDefault returns null.
		/// </summary>
		private void SetupConnectorObjects(Quaratia.Mivitor.Graphics.Connector mivitorConn, Quaratia.DocumentModel.Objects.Connector axConn, Diagram diagram)
		{
			if (!string.IsNullOrEmpty(mivitorConn.StartObjId) && _OldToNewGuids.TryGetValue(mivitorConn.StartObjId, out var startGuid))
			{
				axConn.StartObj = diagram.DiagramObjects.FirstOrDefault((DiagramObject o) => o.UniqueIdentifier == startGuid);
			}
			if (!string.IsNullOrEmpty(mivitorConn.EndObjId) && _OldToNewGuids.TryGetValue(mivitorConn.EndObjId, out var endGuid))
			{
				axConn.EndObj = diagram.DiagramObjects.FirstOrDefault((DiagramObject o) => o.UniqueIdentifier == endGuid);
			}
		}

		private void Add(Root root, Diagram diagram)
		{
			Add(root.Scene, diagram);
		}

		/// <summary>
		/// A null scene adds nothing. Otherwise items are added in scene order, which is also the
		/// order they enter the diagram.
		/// </summary>
		private void Add(Scene scene, Diagram diagram)
		{
			if (scene == null)
			{
				return;
			}
			foreach (SceneItem item in scene.Items)
			{
				Add(item, diagram);
			}
		}

		/// <summary>
		/// Dispatches on the item's type. Unsupported kinds, and conversions that return null, such
		/// as symbol instances or masks consumed by a layer, stop here with no naming, no id
		/// mapping and no layer attachment.
		/// </summary>
		private void Add(SceneItem sceneItem, Diagram diagram)
		{
			DiagramObject obj = sceneItem switch
			{
				Layer layer => Add(layer, diagram), 
				Shape shape => Add(shape, diagram), 
				Artboard artboard => Add(artboard, diagram), 
				Quaratia.Mivitor.Graphics.Connector connector => Add(connector, diagram), 
				Quaratia.Mivitor.Graphics.InlineFrame inlineFrame => Add(inlineFrame, diagram), 
				_ => null, 
			};
			if (obj == null)
			{
				return;
			}
			// Objects whose source name is dynamic get an empty name instead of the stored one.
			if (sceneItem.IsNameDynamic)
			{
				obj.Name = "";
			}
			else
			{
				obj.Name = sceneItem.Name;
			}
			// Recorded only after the object exists, which is what the deferred connector binding
			// reads.
			_OldToNewGuids[sceneItem.Id] = obj.UniqueIdentifier;
			AddIfInsideLayer(obj);
		}

		/// <summary>
		/// Outside any layer the object is kept only in the diagram's own list.
		/// </summary>
		private void AddIfInsideLayer(DiagramObject diagramObject)
		{
			if (IsInsideLayer)
			{
				_Layers.Peek().Add(diagramObject);
			}
		}

		/// <summary>
		/// Turns a layer either into one combined vector shape or into a target layer that holds
		/// the converted children. addToDiagram is false when the caller adds the returned layer
		/// itself, as AddMaskAsLayerShapes does through Add(Shape), so the layer is not listed
		/// twice.
		/// </summary>
		private DiagramObject Add(Quaratia.Mivitor.Graphics.Layer layer, Diagram diagram, bool addToDiagram = true)
		{
			if (IsCombinedShapeLayer(layer))
			{
				DiagramObject diagramObject = AddCombinedShapeLayer(layer, diagram);
				// A combined shape acting as a mask is attached to the enclosing layer here, and
				// its masked items follow as siblings. Returning null keeps Add(SceneItem) from
				// naming or attaching it a second time.
				if (layer.IsMask)
				{
					AddIfInsideLayer(diagramObject);
					Add(layer.MaskedScene, diagram);
					return null;
				}
				return diagramObject;
			}
			Quaratia.DocumentModel.Objects.Layer axLayer = new Quaratia.DocumentModel.Objects.Layer(diagram.Owner);
			if (addToDiagram)
			{
				diagram.DiagramObjects.Add(axLayer);
			}
			// Pushing before the children attaches each of them to this layer; popping afterwards
			// lets the caller attach this layer to its own parent.
			_Layers.Push(axLayer);
			Add(layer.Scene, diagram);
			_Layers.Pop();
			// Flip and Rotate run after the children exist because both walk the layer's contents.
			// Every child rotates around the center of this layer's computed rect.
			Flip(axLayer, layer);
			Rotate(axLayer, CalculateRect(layer).Center, layer.Rotation);
			SetSafe(() => layer.Visible, delegate(bool visible)
			{
				axLayer.PrototypeVisible = visible;
			});
			SetSafe(() => layer.IsLocked, delegate(bool isLocked)
			{
				axLayer.IsLocked = isLocked;
			});
			SetResizingConstraints(axLayer, layer);
			return axLayer;
		}

		/// <summary>
		/// True only for a non-empty layer whose items are all vector shapes, each with a boolean
		/// operation other than None.
		/// </summary>
		private bool IsCombinedShapeLayer(Quaratia.Mivitor.Graphics.Layer layer)
		{
			if (!layer.Scene.Items.Any())
			{
				return false;
			}
			if (layer.Scene.Items.All((SceneItem layerItem) => layerItem is VectorShape))
			{
				return layer.Scene.Items.OfType<VectorShape>().All((VectorShape c) => c.BooleanOperation != BooleanOperation.None);
			}
			return false;
		}

		/// <summary>
		/// Returns null when none of the child shapes could be converted, in which case the layer
		/// adds nothing.
		/// </summary>
		private DiagramObject AddCombinedShapeLayer(Quaratia.Mivitor.Graphics.Layer layer, Diagram diagram)
		{
			List<VectorShape> vectorShapes = layer.Scene.Items.OfType<VectorShape>().ToList();
			Quaratia.DocumentModel.Objects.VectorShape axVector = Convert(vectorShapes, diagram);
			if (axVector == null)
			{
				return null;
			}
			ApplyBaseShapeForCombinedShape(axVector, layer);
			Flip(axVector, layer);
			diagram.DiagramObjects.Add(axVector);
			return axVector;
		}

		/// <summary>
		/// Merges the child outlines into one vector shape. Each child is converted, placed through
		/// ApplyBaseShape, and its loops are read in world space. The loops are then folded into a
		/// running result in list order. Children that convert to null are skipped.
		/// </summary>
		private Quaratia.DocumentModel.Objects.VectorShape Convert(List<VectorShape> vectorShapes, Diagram diagram)
		{
			if (vectorShapes == null || !vectorShapes.Any())
			{
				return null;
			}
			List<List<AxBezierPoint>> multipleControlPoints = null;
			Quaratia.DocumentModel.Objects.VectorShape axVector;
			foreach (VectorShape vectorShape in vectorShapes)
			{
				Quaratia.DocumentModel.Objects.VectorShape axShape = Convert(vectorShape, diagram);
				if (axShape == null)
				{
					continue;
				}
				IRect rect = RotatableRect.GetIrect(ApplyBaseShape(axShape, vectorShape, diagram), axShape.Rotation);
				List<List<AxBezierPoint>> list = axShape.WorldPoints(rect).ToList();
				// The first converted shape only seeds the result, so its own boolean operation is
				// never applied.
				if (multipleControlPoints == null)
				{
					multipleControlPoints = list;
					continue;
				}
				// Each later shape combines with everything before it. For shapes A, B (Subtract)
				// and C (Union), the result is (A minus B) union C.
				switch (vectorShape.BooleanOperation)
				{
				// A None operation is treated the same as Union.
				case BooleanOperation.None:
				case BooleanOperation.Union:
					multipleControlPoints = LoopNode.Union2(multipleControlPoints, list);
					break;
				case BooleanOperation.Subtract:
					multipleControlPoints = LoopNode.Difference(multipleControlPoints, list);
					break;
				case BooleanOperation.Intersect:
					multipleControlPoints = LoopNode.Intersection(multipleControlPoints, list);
					break;
				case BooleanOperation.Difference:
					multipleControlPoints = LoopNode.Exclusion(multipleControlPoints, list);
					break;
				}
			}
			// The merged shape takes its location, size and control points from the combined
			// loops. Its styles come from the first shape in the list.
			axVector = new Quaratia.DocumentModel.Objects.VectorShape(diagram.Owner, Platform.Shape.Empty, "", backUpIfNecessary: true);
			axVector.SetLocSizeAndControlPoints(multipleControlPoints);
			VectorShape firstVectorShape = vectorShapes.FirstOrDefault();
			if (firstVectorShape != null)
			{
				ApplyStyles(axVector, firstVectorShape, axVector.Rect, diagram);
			}
			return axVector;
		}

		/// <summary>
		/// The artboard stays pushed for the whole conversion, so CalculateRect sees it for every
		/// descendant.
		/// </summary>
		private DiagramObject Add(Artboard artboard, Diagram diagram)
		{
			_Artboards.Push(artboard);
			DiagramObject obj = (_Options.ImportArtboardsAsLayers ? AddArtboardAsLayer(artboard, diagram) : AddArtboardAsDynamicPanel(artboard, diagram));
			_Artboards.Pop();
			return obj;
		}

		/// <summary>
		/// Turns the artboard into a dynamic panel whose first state holds the content. The
		/// background fill becomes a property override on that state. Children are added to the
		/// state's own diagram, not to the outer one.
		/// </summary>
		private Quaratia.DocumentModel.Objects.DynamicPanel AddArtboardAsDynamicPanel(Artboard artboard, Diagram diagram)
		{
			Quaratia.DocumentModel.Objects.DynamicPanel axDynamic = new Quaratia.DocumentModel.Objects.DynamicPanel(diagram.Owner);
			PanelState state = axDynamic.GetPanelStateAtIndex(0);
			state.ConversionRootOwner = diagram.RootOwner;
			diagram.DiagramObjects.Add(axDynamic);
			Platform.Drawing.Rect axRect = artboard.Rect.ToAxRect();
			axDynamic.SetRect(axRect, true);
			SetSafe(() => ToAxFill(artboard.BackgroundFill, null, axRect, null), delegate(Platform.Drawing.Fill fill)
			{
				state.Chain.SetPropOverride(PName.fill, fill);
			});
			Add(artboard.Scene, state.Diagram);
			return axDynamic;
		}

		/// <summary>
		/// Turns the artboard into a layer whose first child is a background rectangle. That
		/// rectangle is the artboard's own background shape if it has one; otherwise it is a rect
		/// at the artboard-local origin with the artboard's size and fill.
		/// </summary>
		private DiagramObject AddArtboardAsLayer(Artboard artboard, Diagram diagram)
		{
			Shape backgroundShape = artboard.BackgroundShape ?? new RectShape
			{
				Rect = new Rect
				{
					Location = new Quaratia.Mivitor.Graphics.Point(0.0, 0.0),
					Size = artboard.Rect.Size
				},
				Type = ShapeType.Rect,
				ItemType = SceneItemType.Shape,
				BackgroundFills = new Fill[1] { artboard.BackgroundFill },
				Opacity = 1.0,
				Visible = true,
				ResizingConstraints = GetDefaultResizingConstraints()
			};
			// The suffixed id keeps the background from overwriting the artboard's own entry in
			// _OldToNewGuids.
			backgroundShape.Id = artboard.Id + "(1)";
			backgroundShape.Name = artboard.Name + " BG";
			List<SceneItem> items = new List<SceneItem> { backgroundShape };
			items.AddRange(artboard.Scene.Items);
			Layer layer = new Layer
			{
				Name = artboard.Name,
				Rect = artboard.Rect,
				ItemType = SceneItemType.Layer,
				Scene = new Scene
				{
					Items = items.ToArray()
				},
				ResizingConstraints = GetDefaultResizingConstraints(),
				Visible = true
			};
			// This resolves to Add(Layer), which sets visibility and constraints. The calling
			// Add(SceneItem) then names the layer and maps the artboard's id to it.
			return Add(layer, diagram);
		}

		/// <summary>
		/// Returns null when the shape converted to nothing, or when a symbol instance has already
		/// added its own content. A converted object enters the diagram before ApplyBaseShape gives
		/// it a place and styles.
		/// </summary>
		private DiagramObject Add(Shape shape, Diagram diagram)
		{
			DiagramObject diagramObject = Convert(shape, diagram);
			if (diagramObject == null)
			{
				return null;
			}
			diagram.DiagramObjects.Add(diagramObject);
			ApplyBaseShape(diagramObject, shape, diagram);
			return diagramObject;
		}

		/// <summary>
		/// Masks are checked first, whatever their concrete type. Otherwise only vector, symbol and
		/// image shapes are converted; anything else yields null.
		/// </summary>
		private DiagramObject Convert(Shape shape, Diagram diagram)
		{
			if (shape.IsMask)
			{
				return ConvertAsMask(shape, diagram);
			}
			DiagramObject diagramObject = shape switch
			{
				VectorShape vector => Convert(vector, diagram), 
				SymbolShape symbol => Convert(symbol, diagram), 
				ImageShape image => Convert(image, diagram), 
				_ => null, 
			};
			if (diagramObject == null)
			{
				return null;
			}
			return diagramObject;
		}

		/// <summary>
		/// Each vector shape is mirrored here according to its own flip flags, so standalone shapes
		/// and combined-shape parts arrive already flipped.
		/// </summary>
		private Quaratia.DocumentModel.Objects.VectorShape Convert(VectorShape shape, Diagram diagram)
		{
			Quaratia.DocumentModel.Objects.VectorShape axVector = shape switch
			{
				EllipseShape ellipse => Convert(ellipse, diagram), 
				LineShape line => Convert(line, diagram), 
				PathShape path => Convert(path, diagram), 
				RectShape rect => Convert(rect, diagram), 
				_ => null, 
			};
			if (axVector == null)
			{
				return null;
			}
			Flip(axVector, shape);
			return axVector;
		}

		/// <summary>
		/// Corners drive the rounding, and the Border widths choose which edges are drawn.
		/// </summary>
		private Quaratia.DocumentModel.Objects.VectorShape Convert(RectShape rect, Diagram diagram)
		{
			Quaratia.DocumentModel.Objects.VectorShape axVector = new Quaratia.DocumentModel.Objects.VectorShape(diagram.Owner, Platform.Shape.Rectangle, "", backUpIfNecessary: true);
			SetCornerRadius(axVector, rect.Corners);
			SetBorderVisibility(axVector, rect.Border);
			return axVector;
		}

		/// <summary>
		/// The caller sets the box's rect and styles afterwards through ApplyBaseShape.
		/// </summary>
		private DiagramObject Convert(ImageShape image, Diagram diagram)
		{
			Quaratia.DocumentModel.Objects.ImageBox axImage = ToAxImageBox(diagram, ToAxHashedImageRef(image));
			SetCornerRadius(axImage, image.Corners);
			return axImage;
		}

		private static Quaratia.DocumentModel.Objects.ImageBox ToAxImageBox(Diagram diagram, HashedImageRef imageRef)
		{
			Quaratia.DocumentModel.Objects.ImageBox axImageBox = new Quaratia.DocumentModel.Objects.ImageBox(diagram.Owner);
			axImageBox.Image = imageRef;
			// With FitToImage off, the box keeps the shape's rect rather than the image's own
			// size.
			axImageBox.FitToImage = false;
			return axImageBox;
		}

		/// <summary>
		/// Empty data gives the VECTOR_IMAGE placeholder. When IsHash is set and the key is in the
		/// root ImageMap, the mapped image is decoded. Otherwise Data itself is decoded as base64,
		/// and invalid base64 makes Convert.FromBase64String throw FormatException.
		/// </summary>
		private HashedImageRef ToAxHashedImageRef(ImageShape image)
		{
			if (string.IsNullOrEmpty(image.Data))
			{
				return HashedImageRef.VECTOR_IMAGE;
			}

			string hash = image.Data;
			if (image.IsHash && _Root.ImageMap.TryGetValue(hash, out var value))
			{
				return ToAxHashedImageRefFromHash(hash, value);
			}
			return ToAxHashedImageRef(hash);
		}

		/// <summary>
		/// Same lookup for pattern fills, except that empty yields EMPTY_IMAGE, which
		/// SetBackgroundFill treats as no image.
		/// </summary>
		private HashedImageRef ToAxHashedImageRef(PatternFill fill)
		{
			if (string.IsNullOrEmpty(fill.Image))
			{
				return HashedImageRef.EMPTY_IMAGE;
			}

			string hash = fill.Image;
			if (fill.IsHash && _Root.ImageMap.TryGetValue(hash, out var value))
			{
				return ToAxHashedImageRefFromHash(hash, value);
			}
			return ToAxHashedImageRef(hash);
		}

		/// <summary>
		/// The result is cached under the source key, so a repeat of the same key skips decoding.
		/// Keys starting with "(svg)" force a ".svg" extension instead of reading the first byte.
		/// </summary>
		private HashedImageRef ToAxHashedImageRefFromHash(string hash, string base64Image)
		{
			if (_ImageCache.TryGetValue(hash, out var value))
			{
				return value;
			}
			HashedImageRef hashedImageRef = ToAxHashedImageRef(base64Image, hash.StartsWith("(svg)") ? ".svg" : null);
			_ImageCache.TryAdd(hash, hashedImageRef);
			return hashedImageRef;
		}

		/// <summary>
		/// Decodes the bytes and hashes the content, so two different source keys holding identical
		/// bytes share one reference. On a cache hit the new stream is disposed; otherwise the
		/// stream is handed to the new HashedImageRef and stays open.
		/// </summary>
		private HashedImageRef ToAxHashedImageRef(string base64Image, string extension = null)
		{
			byte[] bytes = System.Convert.FromBase64String(base64Image);
			var memoryStream = new MemoryStream(bytes);
			string hash = HashedImageRef.CreateImageHash(memoryStream);
			if (_ImageCache.TryGetValue(hash, out var value))
			{
				memoryStream.Dispose();
				return value;
			}
			if (extension == null)
			{
				extension = DetectImageExtension(bytes);
			}
			HashedImageRef hashedImageRef = new HashedImageRef(memoryStream, extension, hash, true);
			_ImageCache.TryAdd(hash, hashedImageRef);
			return hashedImageRef;
		}

		/// <summary>
		/// A single path with no data gives null. Line-end decorations are read from the first path
		/// only.
		/// </summary>
		private Quaratia.DocumentModel.Objects.VectorShape Convert(PathShape pathShape, Diagram diagram)
		{
			if (pathShape.Paths.Length == 1 && (pathShape.Paths[0].Data == null || pathShape.Paths[0].Data.Length < 1))
			{
				return null;
			}
			Quaratia.DocumentModel.Objects.VectorShape axVector = new Quaratia.DocumentModel.Objects.VectorShape(diagram.Owner, Platform.Shape.Empty, "", backUpIfNecessary: true);
			List<List<AxBezierPoint>> list = new List<List<AxBezierPoint>>();

			if (pathShape.Paths.Length >= 1)
			{
				Quaratia.Mivitor.Graphics.Path path = pathShape.Paths[0];
				Platform.ArrowStyle startDecoration = path.StartDecoration.ToAxArrowStyle();
				Platform.ArrowStyle endDecoration = path.EndDecoration.ToAxArrowStyle();
				axVector.LineEnds = new ArrowPair(startDecoration, endDecoration);
			}
			// When SVG path data is present it is used instead of the segment lists.
			if (pathShape.SVGPaths != null && pathShape.SVGPaths.Any())
			{
				SVGPath[] sVGPaths = pathShape.SVGPaths;
				foreach (SVGPath sVGPath in sVGPaths)
				{
					Quaratia.Platform.Drawing.PathSvg pathSvg = new Quaratia.Platform.Drawing.PathSvg(double.NaN, null, null, null, sVGPath.WindingRule.ToAxFillRule());
					SvgReader.ReadPath(pathSvg, sVGPath.Data);
					pathSvg.ToUserSpaceShape();
					pathSvg.ToBezierShape(true);
					// SVG coordinates are divided by the shape's width and height. For example,
					// the point (50, 25) in a 200 by 100 shape becomes (0.25, 0.25).
					IEnumerable<List<AxBezierPoint>> collection = from a in pathSvg.BezierShape
						select (from point in a
							select ApplyPointToBounds(point, pathShape.Rect.Size.Height, pathShape.Rect.Size.Width)).ToList();
					list.AddRange(collection);
				}
			}
			else
			{
				Quaratia.Mivitor.Graphics.Path[] paths = pathShape.Paths;
				for (int i = 0; i < paths.Length; i++)
				{
					Quaratia.Mivitor.Graphics.Path path = paths[i];
					PathData item = path.Data?.LastOrDefault();
					List<AxBezierPoint> points = new List<AxBezierPoint>();
					PathData[] data = path.Data ?? new PathData[0];
					foreach (PathData pathData in data)
					{
						// Every point is marked as an end except the last point of an open path;
						// in a closed path all points are marked. The last point is found by
						// reference comparison with the final PathData.
						bool isEnd = pathData != item || path.Closed;
						switch (pathData)
						{
						case BezierData bezier:
							points.Add(bezier.ToAxBezierPoint(isEnd));
							break;
						case LineData line:
							points.Add(line.ToAxBezierPoint(isEnd));
							break;
						}
					}
					// Each source path becomes one loop, and a path with null Data still adds an
					// empty loop.
					list.Add(points);
				}
			}
			axVector.SetControlPoints(list);
			return axVector;
		}

		/// <summary>
		/// Divides the path point and both handles by the size, skipping any component flagged
		/// invalid. Because the struct is returned, callers must use the return value.
		/// </summary>
		private static AxBezierPoint ApplyPointToBounds(AxBezierPoint point, double height, double width)
		{
			if (!point.PathPoint.IsInvalid)
			{
				point.PathPoint.X /= width;
				point.PathPoint.Y /= height;
			}
			if (!point.LowerHandle.IsInvalid)
			{
				point.LowerHandle.X /= width;
				point.LowerHandle.Y /= height;
			}
			if (!point.HigherHandle.IsInvalid)
			{
				point.HigherHandle.X /= width;
				point.HigherHandle.Y /= height;
			}
			return point;
		}

		/// <summary>
		/// Wraps the master's scene in a synthetic layer placed at the instance's rect. An unknown
		/// MasterId yields null and adds nothing.
		/// </summary>
		private DiagramObject Convert(SymbolShape symbolShape, Diagram diagram)
		{
			if (!_Root.Masters.TryGetValue(symbolShape.MasterId, out var value))
			{
				return null;
			}
			// Declared as SceneItem, so the call below resolves to Add(SceneItem). That overload
			// names the synthetic layer and attaches it to the enclosing layer.
			SceneItem layer = new Layer
			{
				Scene = value.Scene,
				Rect = symbolShape.Rect,
				Name = symbolShape.Name,
				ItemType = SceneItemType.Layer
			};
			// While this entry is pushed, CalculateRect scales every master child from the
			// master's size to the instance rect.
			_Masters.Push((value, symbolShape.Rect));
			Add(layer, diagram);
			_Masters.Pop();
			// The content was already added above, so returning null tells Add(Shape) not to add
			// or style anything more.
			return null;
		}

		/// <summary>
		/// Only vector masks are handled; any other mask kind, together with its masked content,
		/// produces nothing. Masks that pass ShouldAddMaskAsDynamicPanel go to
		/// AddMaskAsDynamicPanel, and all others become a layer that groups the mask and its
		/// content.
		/// </summary>
		private DiagramObject ConvertAsMask(Shape maskShape, Diagram diagram)
		{
			Quaratia.DocumentModel.Objects.VectorShape axShape;
			if (!(maskShape is VectorShape vector))
			{
				return null;
			}
			axShape = Convert(vector, diagram);
			if (!ShouldAddMaskAsDynamicPanel(maskShape, axShape))
			{
				return AddMaskAsLayerShapes(maskShape, diagram);
			}
			return AddMaskAsDynamicPanel(maskShape, axShape, diagram);
		}

		/// <summary>
		/// A shape that converted to a rectangle always qualifies. Any other shape qualifies only
		/// when the source shape reports itself as a circle or a rectangle.
		/// </summary>
		private static bool ShouldAddMaskAsDynamicPanel(Shape maskShape, Quaratia.DocumentModel.Objects.VectorShape vectorShape)
		{
			if (vectorShape.Shape != Platform.Shape.Rectangle)
			{
				return maskShape.IsCircle() || maskShape.IsRectangle();
			}
			return true;
		}

		private static void Sync(PName name, Quaratia.DocumentModel.Objects.VectorShape from, PanelState to)
		{
			Sync(name, from, name, to);
		}

		/// <summary>
		/// Copies a style property from a vector shape's chain onto a panel state as an override,
		/// optionally under another property name. A missing or throwing property is skipped by
		/// SetSafe.
		/// </summary>
		private static void Sync(PName fromName, Quaratia.DocumentModel.Objects.VectorShape from, PName toName, PanelState to)
		{
			SetSafe(() => from.Chain[fromName], delegate(StyleProp value)
			{
				to.Chain.SetPropOverride(toName, value.ValueAsObject);
			});
		}

		private static void Sync(IEnumerable<PName> names, Quaratia.DocumentModel.Objects.VectorShape from, PanelState to)
		{
			foreach (PName name in names)
			{
				Sync(name, from, to);
			}
		}

		/// <summary>
		/// Returns null when there is no masked content.
		/// </summary>
		private DiagramObject AddMaskAsLayerShapes(Shape maskShape, Diagram diagram)
		{
			if (maskShape.MaskedScene == null)
			{
				return null;
			}
			List<SceneItem> items = maskShape.MaskedScene.Items.ToList();
			// Clearing IsMask keeps the mask shape, once re-added as a child, from routing back
			// into ConvertAsMask. This changes the source shape itself.
			maskShape.IsMask = false;
			// Index 0 puts the mask outline first in the layer, ahead of the masked items.
			items.Insert(0, maskShape);
			Layer layer = new Layer
			{
				Name = maskShape.Name,
				Rect = maskShape.Rect,
				ItemType = SceneItemType.Layer,
				Scene = new Scene
				{
					Items = items.ToArray()
				},
				Visible = true
			};
			// addToDiagram is false because Add(Shape) adds the returned layer to the diagram and
			// then applies the mask shape's rect and styles to it.
			return Add(layer, diagram, addToDiagram: false);
		}

		/// <summary>
		/// Flipping exactly one axis reverses the sense of rotation. A rotation of 30 with only a
		/// horizontal flip becomes -30; with both axes or neither flipped it stays 30. The negated
		/// value is written back into the source layer.
		/// </summary>
		private void ApplyBaseShapeForCombinedShape(DiagramObject axShape, Quaratia.Mivitor.Graphics.Layer layer)
		{
			if (layer.FlippedHorizontal != layer.FlippedVertical)
			{
				layer.Rotation = 0.0 - layer.Rotation;
			}
			axShape.SetRotations(layer.Rotation, layer.Rotation);
			ApplyStyles(axShape, layer);
		}

		/// <summary>
		/// Layer-level styling copies only the name, visibility and blur or shadow effects.
		/// </summary>
		private void ApplyStyles(DiagramObject axShape, Quaratia.Mivitor.Graphics.Layer layer)
		{
			axShape.Name = layer.Name;
			SetSafe(() => layer.Visible, delegate(bool visible)
			{
				axShape.PrototypeVisible = visible;
			});
			SetEffects(axShape, layer.Effects);
		}

		/// <summary>
		/// Returns the computed rect so that combined-shape conversion can read world points
		/// against it.
		/// </summary>
		private Platform.Drawing.Rect ApplyBaseShape(DiagramObject axShape, Shape shape, Diagram diagram)
		{
			Platform.Drawing.Rect calcRect = CalculateRect(shape);
			axShape.SetRect(calcRect, true);
			axShape.SetRotations(shape.Rotation, shape.Rotation);
			ApplyStyles(axShape, shape, calcRect, diagram);
			return calcRect;
		}

		private Platform.Drawing.Rect CalculateRect(Shape shape)
		{
			return CalculateRect(shape.Rect);
		}

		private Platform.Drawing.Rect CalculateRect(Quaratia.Mivitor.Graphics.Layer layer)
		{
			return CalculateRect(layer.Rect);
		}

		/// <summary>
		/// Maps a source rect into diagram space according to context. Inside a symbol the rect is
		/// scaled from master size to instance size and then offset by the instance location.
		/// Inside a panel it is made relative to the panel. Otherwise it is used as is. In
		/// artboard-as-layer mode the result is then shifted by the artboard's location.
		/// </summary>
		private Platform.Drawing.Rect CalculateRect(Rect shapeRect)
		{
			Platform.Drawing.Rect rect;
			if (IsInsideMaster)
			{
				(SymbolMaster master, Rect containerRect) tuple = _Masters.Peek();
				SymbolMaster item = tuple.master;
				Rect item2 = tuple.containerRect;
				rect = FitIntoContainer(shapeRect, item2, item);
				// Example: with the instance at (100, 40), a scaled child at (10, 5) ends at (110,
				// 45).
				rect += item2.Location.ToAxPoint();
			}
			else if (IsInsideDynamicPanel)
			{
				Quaratia.DocumentModel.Objects.DynamicPanel dynamicPanel = _DynamicPanels.Peek();
				rect = shapeRect.ToAxRect();
				rect -= dynamicPanel.Rect.Location;
			}
			else
			{
				rect = shapeRect.ToAxRect();
			}
			// The offset applies only in layer mode; in panel mode the children live in the panel
			// state's own diagram.
			if (IsInsideArtboard && _Options.ImportArtboardsAsLayers)
			{
				Artboard artboard = _Artboards.Peek();
				rect += artboard.Rect.ToAxRect().Location;
			}
			return rect;
		}

		/// <summary>
		/// Every property goes through SetSafe, so a null or throwing source value leaves that
		/// target property as it was instead of aborting the whole shape.
		/// </summary>
		private void ApplyStyles(DiagramObject axShape, Shape shape, Platform.Drawing.Rect rect, Diagram diagram)
		{
			axShape.Name = shape.Name;
			SetSafe(() => shape.Text.ToAxAttributedString(DPI), delegate(AxAttributedString attributedString)
			{
				axShape.AttributedString = attributedString;
			});
			SetSafe(() => shape.Text.GetAxLetterCasing(), delegate(LetterCasing letterCase)
			{
				axShape.Chain.LetterCase = letterCase;
			});
			SetSafe(() => shape.TextAlignment.ToAxStringAlignment(), delegate(AxStringAlignment verticalAlignment)
			{
				axShape.Chain.VerticalAlignment = verticalAlignment;
			});
			SetSafe(() => shape.TextShadows.ToAxShadow(), delegate(Platform.Drawing.Shadow textShadow)
			{
				axShape.Chain.TextShadow = textShadow;
			});
			SetSafe(() => ToAxBorderFill(shape.Strokes, rect), delegate(Platform.Drawing.Fill borderFill)
			{
				axShape.Chain.BorderFill = borderFill;
			});
			SetSafe(() => shape.StrokeThickness, delegate(double borderWidth)
			{
				axShape.BorderWidth = borderWidth;
			});
			SetSafe(() => shape.Opacity, delegate(double opacity)
			{
				axShape.Chain.Opacity = opacity;
			});
			SetSafe(() => shape.Visible, delegate(bool visible)
			{
				axShape.PrototypeVisible = visible;
			});
			SetSafe(() => shape.IsLocked, delegate(bool isLocked)
			{
				axShape.IsLocked = isLocked;
			});
			SetResizingConstraints(axShape, shape);
			// The background may end up as an image plus a transparent fill rather than a color;
			// see SetBackgroundFill.
			SetBackgroundFill(axShape, shape, rect, diagram);
			SetSafe(() => GetStrokesPattern(shape), delegate(LineStyle lineStyle)
			{
				axShape.LinePattern = lineStyle;
			});
			SetPadding(axShape, shape.TextPadding);
			SetEffects(axShape, shape.Effects);
		}

		/// <summary>
		/// Maps a dash array to the nearest built-in line style. Entries are divided by the stroke
		/// thickness, so [4] with thickness 2 becomes [2], which is then doubled to [2, 2].
		/// </summary>
		private LineStyle GetStrokesPattern(Shape shape)
		{
			if (shape.StrokePattern.Length < 1)
			{
				return LineStyle.Solid;
			}
			double[] dashes = shape.StrokePattern.Select((double val) => val / shape.StrokeThickness).ToArray();
			if (dashes.Length == 1)
			{
				double dash = dashes[0];
				dashes = new double[2] { dash, dash };
			}
			// A result of Solid from the exact matcher means nothing matched, so the threshold
			// checks below decide.
			LineStyle exactMappingStrokesPattern = GetExactMappingStrokesPattern(dashes);
			if (exactMappingStrokesPattern != LineStyle.Solid)
			{
				return exactMappingStrokesPattern;
			}
			// Thresholds are tried in the order ShortDash, Dashed, Dotted, each compared with the
			// first entry of that style's pattern. A first dash larger than all three gives
			// LongDash.
			double firstDash = dashes[0];
			if (firstDash <= GetDashValueSafe(LineStyle.ShortDash)[0])
			{
				return LineStyle.ShortDash;
			}
			if (firstDash <= GetDashValueSafe(LineStyle.Dashed)[0])
			{
				return LineStyle.Dashed;
			}
			if (firstDash <= GetDashValueSafe(LineStyle.Dotted)[0])
			{
				return LineStyle.Dotted;
			}
			return LineStyle.LongDash;
		}

		/// <summary>
		/// Returns the first style in table order whose pattern equals the input element by
		/// element, using exact double comparison.
		/// </summary>
		private LineStyle GetExactMappingStrokesPattern(double[] relativeStrokePattern)
		{
			foreach (LineStyle item in AxEnumExtensions.LINE_TO_DASH.Keys)
			{
				double[] dashValueSafe = GetDashValueSafe(item);
				if (AreArraysEqual(relativeStrokePattern, dashValueSafe))
				{
					return item;
				}
			}
			return LineStyle.Solid;
		}

		/// <summary>
		/// Reads a style's dash pattern from LINE_TO_DASH, whose values are either raw arrays or
		/// dash styles. The two private dash styles map to fixed patterns. Unknown styles and other
		/// dash styles give { -1 }, which never equals a two-entry pattern and, for positive
		/// dashes, never satisfies a threshold.
		/// </summary>
		public static double[] GetDashValueSafe(LineStyle lineStyle)
		{
			if (AxEnumExtensions.LINE_TO_DASH.TryGetValue(lineStyle, out var value))
			{
				if (value is double[])
				{
					return value as double[];
				}
				if (value is AxDashStyle)
				{
					AxDashStyle axDashStyle = (AxDashStyle)value;
					if (axDashStyle == AxDashStyle.PrivateLongDash)
					{
						return new double[2] { 3.0, 1.0 };
					}
					if (axDashStyle == AxDashStyle.PrivateShortDash)
					{
						return new double[2] { 1.0, 1.0 };
					}
				}
			}
			return new double[1] { -1.0 };
		}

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
		/// Each pin and fixed-size flag is set independently. A null ResizingConstraints throws
		/// inside the getter; SetSafe swallows the exception and the property is left unchanged.
		/// </summary>
		private void SetResizingConstraints(DiagramObject axShape, SceneItem item)
		{
			SetSafe(() => item.ResizingConstraints.ToAxPinHorizontal(), delegate(Platform.Position pinHorizontal)
			{
				axShape.Chain.PinHorizontal = pinHorizontal;
			});
			SetSafe(() => item.ResizingConstraints.ToAxPinVertical(), delegate(Platform.Position pinVertical)
			{
				axShape.Chain.PinVertical = pinVertical;
			});
			SetSafe(() => item.ResizingConstraints.HasFixedWidth, delegate(bool fixedWidth)
			{
				axShape.Chain.FixedWidth = fixedWidth;
			});
			SetSafe(() => item.ResizingConstraints.HasFixedHeight, delegate(bool fixedHeight)
			{
				axShape.Chain.FixedHeight = fixedHeight;
			});
		}

		/// <summary>
		/// Pinned on all four sides, with width and height free to stretch.
		/// </summary>
		private ResizingConstraints GetDefaultResizingConstraints()
		{
			return new ResizingConstraints
			{
				HasFixedLeft = true,
				HasFixedRight = true,
				HasFixedTop = true,
				HasFixedBottom = true,
				HasFixedWidth = false,
				HasFixedHeight = false
			};
		}

		/// <summary>
		/// A pattern fill with a real image takes priority: the image goes into the image
		/// properties and the fill becomes transparent so the image shows. Otherwise the first
		/// enabled fill is used.
		/// </summary>
		private void SetBackgroundFill(DiagramObject axShape, Shape shape, Platform.Drawing.Rect rect, Diagram diagram)
		{
			bool hasBackgroundImageFill = false;
			SetSafe(() => GetImageFill(shape.BackgroundFills), delegate((HashedImageRef imageRef, LayoutAlignmentInfo alignment, ImageRepeat imageRepeat) imageFill)
			{
				var (hashedImageRef, layoutAlignmentInfo, imageRepeat) = imageFill;
				axShape.Chain.SetPropOverride(PName.image, hashedImageRef);
				axShape.Chain.SetPropOverride(PName.imageAlignment, layoutAlignmentInfo);
				axShape.Chain.SetPropOverride(PName.imageRepeat, imageRepeat);
				// Set inside the setter, which runs only when GetImageFill returns without
				// throwing.
				hasBackgroundImageFill = hashedImageRef != HashedImageRef.EMPTY_IMAGE;
			});
			if (hasBackgroundImageFill)
			{
				axShape.Fill = new Platform.Drawing.SolidFill(AxColor.Transparent);
			}
			else
			{
				SetSafe(() => ToAxFill(shape.BackgroundFills, shape, rect, diagram), delegate(Platform.Drawing.Fill fill)
				{
					axShape.Fill = fill;
				});
			}
		}

		private Platform.Drawing.Rect FitIntoContainer(Rect shapeRect, Rect containerRect, SymbolMaster master)
		{
			return FitShapeIntoContainer(shapeRect, containerRect, master);
		}

		/// <summary>
		/// Only the size is scaled; the location is handled by CalculateRect afterwards.
		/// </summary>
		private Platform.Drawing.Rect FitShapeIntoContainer(Rect fitRect, Rect containerRect, SymbolMaster master)
		{
			Platform.Drawing.Size masterSize = master.Size.ToAxSize();
			Platform.Drawing.Rect rect = fitRect.ToAxRect();
			Platform.Drawing.Size resizeDelta = CalculateResizeDelta(fitRect, containerRect, masterSize);
			return rect.Resize(resizeDelta, Platform.Position.BottomRight);
		}

		private Platform.Drawing.Size CalculateResizeDelta(Rect shapeRect, Rect containerRect, Platform.Drawing.Size masterSize)
		{
			return CalculateDeltaProportional(shapeRect.ToAxRect().Size, containerRect.ToAxRect().Size, masterSize);
		}

		/// <summary>
		/// Returns shape × (scale − 1), where scale = container / master. Example: a 100 by 50
		/// master in a 200 by 50 container gives scale (2, 1). A 40 by 10 child then gets delta
		/// (40, 0) and widens to 80.
		/// </summary>
		private Platform.Drawing.Size CalculateDeltaProportional(Platform.Drawing.Size shapeSize, Platform.Drawing.Size containerSize, Platform.Drawing.Size masterSize)
		{
			Platform.Drawing.Size size = containerSize / masterSize;
			return -(shapeSize - shapeSize * size);
		}

		/// <summary>
		/// Follows CSS-style shorthand. One value sets all sides; two set vertical then horizontal;
		/// three set top, horizontal, bottom; four or more set top, right, bottom, left, and extras
		/// are ignored. Null or empty resets all sides to 0. Example: [4, 8] gives top and bottom
		/// 4, right and left 8.
		/// </summary>
		private void SetPadding(DiagramObject axShape, double[] shapePadding)
		{
			if (shapePadding == null || shapePadding.Length == 0)
			{
				axShape.Chain.PaddingTop = (axShape.Chain.PaddingRight = (axShape.Chain.PaddingBottom = (axShape.Chain.PaddingLeft = 0.0)));
			}
			else if (shapePadding.Length == 1)
			{
				axShape.Chain.PaddingTop = (axShape.Chain.PaddingRight = (axShape.Chain.PaddingBottom = (axShape.Chain.PaddingLeft = shapePadding[0])));
			}
			else if (shapePadding.Length == 2)
			{
				double propOverride;
				axShape.Chain.PaddingTop = (propOverride = shapePadding[0]);
				axShape.Chain.PaddingBottom = propOverride;
				axShape.Chain.PaddingRight = (propOverride = shapePadding[1]);
				axShape.Chain.PaddingLeft = propOverride;
			}
			else if (shapePadding.Length == 3)
			{
				axShape.Chain.PaddingTop = shapePadding[0];
				axShape.Chain.PaddingRight = (axShape.Chain.PaddingLeft = shapePadding[1]);
				axShape.Chain.PaddingBottom = shapePadding[2];
			}
			else
			{
				axShape.Chain.PaddingTop = shapePadding[0];
				axShape.Chain.PaddingRight = shapePadding[1];
				axShape.Chain.PaddingBottom = shapePadding[2];
				axShape.Chain.PaddingLeft = shapePadding[3];
			}
		}

		/// <summary>
		/// Effect types other than blur and shadow are ignored. A later effect of the same kind
		/// replaces an earlier one.
		/// </summary>
		private void SetEffects(DiagramObject axShape, Effect[] shapeEffects)
		{
			if (shapeEffects.IsNullOrEmpty())
			{
				return;
			}
			foreach (Effect shapeEffect in shapeEffects)
			{
				switch (shapeEffect)
				{
				case Blur blur:
					SetBlur(axShape, blur);
					break;
				case Shadow shadow:
					SetShadow(axShape, shadow);
					break;
				}
			}
		}

		private void SetShadow(DiagramObject axShape, Shadow shadow)
		{
			switch (shadow.ShadowType)
			{
				case ShadowType.Drop:
					axShape.OuterShadow = shadow.ToAxShadow();
					break;
				case ShadowType.Inner:
					axShape.InnerShadow = shadow.ToAxShadow();
					break;
			}
		}

		private void SetBlur(DiagramObject axShape, Blur blur)
		{
			switch (blur.BlurType)
			{
				case BlurType.Widget:
					axShape.WidgetBlur = blur.ToAxBlur();
					break;
				case BlurType.Backdrop:
					axShape.BackdropBlur = blur.ToAxBlur();
					break;
			}
		}

		/// <summary>
		/// Array order is left, top, bottom, right, and any positive width turns that edge on, so
		/// [1, 0, 0, 2] gives Left | Right. Arrays that are not exactly four long leave visibility
		/// unchanged.
		/// </summary>
		private void SetBorderVisibility(DiagramObject axShape, double[] borders)
		{
			if (borders == null || borders.Length != 4)
			{
				return;
			}
			bool hasLeft = borders[0] > 0.0;
			bool hasTop = borders[1] > 0.0;
			bool hasBottom = borders[2] > 0.0;
			bool hasRight = borders[3] > 0.0;
			Platform.Position borderVisibility = Platform.Position.None;
			if (hasLeft)
			{
				borderVisibility |= Platform.Position.Left;
			}
			if (hasTop)
			{
				borderVisibility |= Platform.Position.Top;
			}
			if (hasBottom)
			{
				borderVisibility |= Platform.Position.Bottom;
			}
			if (hasRight)
			{
				borderVisibility |= Platform.Position.Right;
			}
			axShape.Chain.BorderVisibility = borderVisibility;
		}

		/// <summary>
		/// A single radius is used for every rounded corner: the first positive entry. The entry
		/// count selects corners CSS-style. Null, empty or all-zero input gives radius 0 with every
		/// corner enabled. More than four entries set the radius but enable no corners.
		/// </summary>
		private void SetCornerRadius(DiagramObject axShape, double[] corners)
		{
			if (corners == null || corners.Length == 0 || corners.All((double c) => c.DeltaEqualsZero()))
			{
				axShape.CornerRadius = 0.0;
				axShape.Chain.CornerVisibility = Platform.Position.All;
				return;
			}
			double cornerRadius = corners.FirstOrDefault((double corner) => corner > 0.0);
			axShape.CornerRadius = cornerRadius;
			axShape.Chain.CornerVisibility = Platform.Position.None;
			if (corners.Length == 1)
			{
				axShape.Chain.CornerVisibility = Platform.Position.All;
				return;
			}
			if (corners.Length == 2)
			{
				// With two entries, the first controls top-left and bottom-right and the second
				// controls top-right and bottom-left. For example, [0, 6] gives radius 6 on
				// top-right and bottom-left.
				if (corners[0] > 0.0)
				{
					axShape.Chain.CornerVisibility |= Platform.Position.TopLeft;
					axShape.Chain.CornerVisibility |= Platform.Position.BottomRight;
				}
				if (corners[1] > 0.0)
				{
					axShape.Chain.CornerVisibility |= Platform.Position.TopRight;
					axShape.Chain.CornerVisibility |= Platform.Position.BottomLeft;
				}
				return;
			}
			if (corners.Length == 3)
			{
				if (corners[0] > 0.0)
				{
					axShape.Chain.CornerVisibility |= Platform.Position.TopLeft;
				}
				if (corners[1] > 0.0)
				{
					axShape.Chain.CornerVisibility |= Platform.Position.TopRight;
					axShape.Chain.CornerVisibility |= Platform.Position.BottomLeft;
				}
				if (corners[2] > 0.0)
				{
					axShape.Chain.CornerVisibility |= Platform.Position.BottomRight;
				}
				return;
			}
			if (corners.Length == 4)
			{
				if (corners[0] > 0.0)
				{
					axShape.Chain.CornerVisibility |= Platform.Position.TopLeft;
				}
				if (corners[1] > 0.0)
				{
					axShape.Chain.CornerVisibility |= Platform.Position.TopRight;
				}
				if (corners[2] > 0.0)
				{
					axShape.Chain.CornerVisibility |= Platform.Position.BottomRight;
				}
				if (corners[3] > 0.0)
				{
					axShape.Chain.CornerVisibility |= Platform.Position.BottomLeft;
				}
			}
		}

		/// <summary>
		/// Uses the first stroke whose fill is enabled. When there is none the result is null, and
		/// SetSafe then leaves the border fill unset.
		/// </summary>
		private Platform.Drawing.Fill ToAxBorderFill(Stroke[] strokes, Platform.Drawing.IRect rect)
		{
			if (strokes.IsNullOrEmpty())
			{
				return null;
			}
			Stroke stroke = strokes.FirstOrDefault((Stroke d) => d.Fill.Enabled);
			if (stroke != null)
			{
				return ToAxFill(stroke.Fill, null, rect, null);
			}
			return null;
		}

		/// <summary>
		/// Empty input, or input where every fill is disabled, gives a transparent solid fill.
		/// Otherwise only the first enabled fill is converted.
		/// </summary>
		private Platform.Drawing.Fill ToAxFill(Fill[] fills, Shape shape, Platform.Drawing.IRect rect, Diagram diagram)
		{
			if (fills.IsNullOrEmpty() || fills.All((Fill d) => !d.Enabled))
			{
				return new Platform.Drawing.SolidFill(AxColor.Transparent);
			}
			Fill fill = fills.First((Fill d) => d.Enabled);
			return ToAxFill(fill, shape, rect, diagram);
		}

		/// <summary>
		/// Returns EMPTY_IMAGE, default alignment and Tile when there is no enabled pattern fill;
		/// otherwise converts the first enabled pattern fill.
		/// </summary>
		private (HashedImageRef imageRef, LayoutAlignmentInfo alignment, ImageRepeat imageRepeat) GetImageFill(Fill[] fills)
		{
			(HashedImageRef, LayoutAlignmentInfo, ImageRepeat) result = (HashedImageRef.EMPTY_IMAGE, LayoutAlignmentInfo.Default, ImageRepeat.Tile);
			if (fills.IsNullOrEmpty())
			{
				return result;
			}
			if (!(fills.FirstOrDefault((Fill d) => d.Enabled && d.Type == FillType.Pattern) is PatternFill patternFill))
			{
				return result;
			}
			return (ToAxHashedImageRef(patternFill), patternFill.Alignment.ToLayoutAlignmentInfo(), patternFill.PatternFillType.ToAxImageRepeat());
		}

		/// <summary>
		/// Pattern fills and unknown fills give null, so the SetSafe caller leaves the fill
		/// unchanged. Pattern images are applied through GetImageFill instead.
		/// </summary>
		private Platform.Drawing.Fill ToAxFill(Fill fill, Shape shape, Platform.Drawing.IRect rect, Diagram diagram)
		{
			switch (fill)
			{
			case Quaratia.Mivitor.Graphics.GradientFill gradientFill:
				return gradientFill.ToAxGradientFill(rect);
			case Quaratia.Mivitor.Graphics.SolidFill solidFill:
				return solidFill.ToAxSolidFill();
			case PatternFill _:
				return null;
			default:
				return null;
			}
		}

		/// <summary>
		/// Falls back to ".png" when the data is empty or its first byte is not recognised.
		/// </summary>
		private static string DetectImageExtension(byte[] bytes)
		{
			if (!TryDetectExtensionFromByteSignature(bytes, out var extension))
			{
				return ".png";
			}
			return extension;
		}

		/// <summary>
		/// Only the first byte is read: 137 gives ".png" and 255 gives ".jpg".
		/// </summary>
		private static bool TryDetectExtensionFromByteSignature(byte[] bytes, out string extension)
		{
			extension = null;
			if (bytes == null || bytes.Length == 0)
			{
				return false;
			}
			switch (bytes[0])
			{
			case 137:
				extension = ".png";
				return true;
			case 255:
				extension = ".jpg";
				return true;
			default:
				return false;
			}
		}

		/// <summary>
		/// Runs the getter and then the setter. A null value or any exception counts as a skip and
		/// returns false. For value types the null check never fires.
		/// </summary>
		private static bool SetSafe<T>(Func<T> getterFunc, Action<T> setterFunc)
		{
			try
			{
				T val = getterFunc();
				if (val == null)
				{
					return false;
				}
				setterFunc(val);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Recurses into nested layers, so every leaf object turns around the same origin.
		/// </summary>
		private void Rotate(Quaratia.DocumentModel.Objects.Layer layer, Point rotationOrigin, double angle)
		{
			foreach (DiagramObject diagramObject in layer.DiagramObjects)
			{
				if (diagramObject is Quaratia.DocumentModel.Objects.Layer childLayer)
				{
					Rotate(childLayer, rotationOrigin, angle);
				}
				else
				{
					Rotate(diagramObject, rotationOrigin, angle);
				}
			}
		}

		/// <summary>
		/// Swings the object's center around the origin and moves its location by the same delta,
		/// so its size is kept. The angle is added to both the rotation and the text rotation, and
		/// each result is rounded and normalized.
		/// </summary>
		private static void Rotate(DiagramObject diagramObject, Point rotationOrigin, double angle)
		{
			Point center = diagramObject.Rect.Center;
			Point location = diagramObject.Location + (DrawingFunctions.RotateAround(center, rotationOrigin, angle) - center);
			double rotation = (diagramObject.Rotation + angle).Round().NormalizeRotation();
			double textRotation = (diagramObject.TextRotation + angle).Round().NormalizeRotation();
			diagramObject.SetRotations(rotation, textRotation);
			diagramObject.SetLocation(location);
		}

		/// <summary>
		/// Only layers, panels and vector shapes are mirrored. Containers recurse, so every nested
		/// vector shape flips around the same source-layer rect, and other objects are left
		/// untouched.
		/// </summary>
		private void Flip(DiagramObject diagramObject, Quaratia.Mivitor.Graphics.Layer layer)
		{
			switch (diagramObject)
			{
			case Quaratia.DocumentModel.Objects.Layer axLayer:
				Flip(axLayer, layer);
				break;
			case Quaratia.DocumentModel.Objects.DynamicPanel dynamicPanel:
				Flip(dynamicPanel, layer);
				break;
			case Quaratia.DocumentModel.Objects.VectorShape vectorShape:
				Flip(vectorShape, layer);
				break;
			}
		}

		private void Flip(Quaratia.DocumentModel.Objects.Layer axLayer, Quaratia.Mivitor.Graphics.Layer layer)
		{
			foreach (DiagramObject diagramObject in axLayer.DiagramObjects)
			{
				Flip(diagramObject, layer);
			}
		}

		private void Flip(Quaratia.DocumentModel.Objects.DynamicPanel dynamicPanel, Quaratia.Mivitor.Graphics.Layer layer)
		{
			foreach (DiagramObject diagramObject in dynamicPanel.DiagramObjects)
			{
				Flip(diagramObject, layer);
			}
		}

		/// <summary>
		/// Mirrors around the center of the source layer's computed rect, not around the shape's
		/// own center.
		/// </summary>
		private void Flip(Quaratia.DocumentModel.Objects.VectorShape vectorShape, Quaratia.Mivitor.Graphics.Layer layer)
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

		private void Flip(Quaratia.DocumentModel.Objects.VectorShape vectorShape, Shape shape)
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
		/// Maps each control point through the sizing matrix, mirrors it about the rect's center,
		/// and rebuilds location and size from the result. When the six matrix components add up to
		/// 2.0 or less, a scale matrix built from the rect size is used instead.
		/// </summary>
		private static void Flip(Quaratia.DocumentModel.Objects.VectorShape shape, Platform.Drawing.Rect rect, bool isHorizontal, bool isVectorShapeGroup = false)
		{
			Point center = rect.Center;
			Matrix2D matrix = shape.SizingRect.Matrix;
			if (matrix.M11 + matrix.M12 + matrix.M21 + matrix.M22 + matrix.Tx + matrix.Ty <= 2.0)
			{
				matrix = new Matrix2D(rect.Size.Width, 0.0, 0.0, rect.Size.Height, 0.0, 0.0);
			}
			AxFunc<Point, Point> func = (isHorizontal ? ((AxFunc<Point, Point>)((Point point) => FlipHorizontalAround(center, matrix * point))) : ((AxFunc<Point, Point>)((Point point) => FlipVerticalAround(center, matrix * point))));
			List<List<AxBezierPoint>> multipleControlPoints = (from loop in shape.MultipleControlPoints()
				select loop.Select((AxBezierPoint x) => x.MapBezierFunc(func)).ToList()).ToList();
			shape.SetLocSizeAndControlPoints(multipleControlPoints);
		}

		/// <summary>
		/// Mirrors x about the origin and keeps y; for example, origin x 50 and point x 70 give 30.
		/// </summary>
		private static Point FlipHorizontalAround(Point origin, Point point)
		{
			Point point2 = point - origin;
			return new Point(0.0 - point2.X, point2.Y) + origin;
		}

		/// <summary>
		/// Mirrors y about the origin and keeps x; for example, origin y 20 and point y 5 give 35.
		/// </summary>
		private static Point FlipVerticalAround(Point origin, Point point)
		{
			Point point2 = point - origin;
			return new Point(point2.X, 0.0 - point2.Y) + origin;
		}
	}
}
