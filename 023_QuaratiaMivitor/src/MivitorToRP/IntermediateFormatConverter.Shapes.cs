using Quaratia.Mivitor.Graphics;
using Quaratia.Constants;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Objects;
using Quaratia.Platform;
using Quaratia.Platform.Drawing;
using System.Collections.Generic;
using System.Linq;
using Shape = Quaratia.Mivitor.Graphics.Shape;

namespace Quaratia.Mivitor.MivitorToRP
{
	internal partial class IntermediateFormatConverter
	{
		private Quaratia.DocumentModel.Objects.VectorShape Convert(EllipseShape ellipse, Diagram diagram)
		{
			return new Quaratia.DocumentModel.Objects.VectorShape(diagram.Owner, Platform.Shape.Ellipse, "", backUpIfNecessary: true);
		}

		private Quaratia.DocumentModel.Objects.VectorShape Convert(LineShape line, Diagram diagram)
		{
			// Like an empty path, a line with fewer than two points produces no shape.
			if (line.EndPoints == null || line.EndPoints.Length < 2)
			{
				return null;
			}
			Quaratia.DocumentModel.Objects.VectorShape axVector = new Quaratia.DocumentModel.Objects.VectorShape(diagram.Owner, Platform.Shape.Empty, "", backUpIfNecessary: true);
			// The endings run in parallel with the points, so the first and last give the arrows.
			if (line.Endings != null && line.Endings.Length > 0)
			{
				axVector.LineEnds = new ArrowPair(line.Endings.First().ToAxArrowStyle(), line.Endings.Last().ToAxArrowStyle());
			}
			// Each point but the last starts a segment; a control point given for it bends that
			// segment.
			List<AxBezierPoint> points = line.EndPoints.Select((Quaratia.Mivitor.Graphics.Point point, int i) =>
			{
				bool isEnd = i < line.EndPoints.Length - 1;
				if (line.ControlPoints == null || i >= line.ControlPoints.Length)
				{
					return new AxBezierPoint(point.ToAxPoint(), isEnd);
				}
				return new AxBezierPoint(point.ToAxPoint(), point.ToAxPoint(), line.ControlPoints[i].ToAxPoint(), isEnd);
			}).ToList();
			axVector.SetControlPoints(new List<List<AxBezierPoint>> { points });
			return axVector;
		}

		/// <summary>
		/// A rectangular or round mask becomes a dynamic panel in the mask's place: its first state
		/// takes the mask's fill and holds the masked scene, which the panel clips.
		/// </summary>
		private DiagramObject AddMaskAsDynamicPanel(Shape maskShape, Quaratia.DocumentModel.Objects.VectorShape axShape, Diagram diagram)
		{
			Quaratia.DocumentModel.Objects.DynamicPanel axDynamic = new Quaratia.DocumentModel.Objects.DynamicPanel(diagram.Owner);
			PanelState state = axDynamic.GetPanelStateAtIndex(0);
			state.ConversionRootOwner = diagram.RootOwner;
			// The panel needs its place before the masked items are added, as CalculateRect makes
			// their rects relative to it.
			Platform.Drawing.Rect rect = ApplyBaseShape(axShape, maskShape, diagram);
			axDynamic.SetRect(rect, true);
			Sync(new[] { PName.fill, PName.image, PName.imageAlignment, PName.imageRepeat }, axShape, state);
			if (maskShape.MaskedScene != null)
			{
				_DynamicPanels.Push(axDynamic);
				Add(maskShape.MaskedScene, state.Diagram);
				_DynamicPanels.Pop();
			}
			return axDynamic;
		}
	}
}
