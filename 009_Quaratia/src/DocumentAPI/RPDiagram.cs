/*
 * Wraps a Diagram and builds its wrapped widgets and numbered annotations lazily, the first time
 * Widgets is read. The annotation pass depends on the widget list, because each annotation is
 * matched to its owner through GetWidgetById. The two RenderScreenshot overloads differ only in
 * where the image is saved. Both use a shared helper that can first adjust panels for the owning
 * package's interactions, then renders the diagram and afterwards restores those panels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Quaratia.Document;
using Quaratia.DocumentAPI.Widgets;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Objects;
using Quaratia.Platform;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.Drawing;

namespace Quaratia.DocumentAPI
{
  /// <summary>
  /// Represents a diagram in the documentation API core.
  /// </summary>
  public class RPDiagram : RPObject, IRPWidgetContainer
  {
    /// <summary>
    /// Set from outside this class; RenderScreenshotHelper reads it to find the page interaction
    /// used to adjust panels.
    /// </summary>
    public RPPackage Package { get; set; }
    /// <summary>
    /// Gets a read-only collection of annotations in the diagram.
    /// </summary>
    public List<RPAnnotation> Annotations { get; private set; }

    /// <summary>
    /// Gets the bounding rectangle of the diagram.
    /// </summary>
    public RPRectangle BoundingRectangle => RPRectangle.Convert(GetObjectTypedAs<Diagram>().Bounds);

    private List<RPWidget> _Widgets;
    internal RPDiagram(Diagram d) : base(d)
    {
    }

    /// <summary>
    /// Gets a read-only collection of widgets in the diagram.
    /// </summary>
    public IEnumerable<RPWidget> Widgets
    {
      get
      {
        // Both lists are built once, and Annotations stays null until this getter first runs. The
        // order matters: PopulateAnnotations calls GetWidgetById, which reads Widgets again.
        // Because _Widgets is already assigned by then, that read returns the list instead of
        // repopulating it.
        if (_Widgets == null)
        {
          PopulateWidgets();
          PopulateAnnotations();
        }
        return _Widgets;
      }
    }

    private void PopulateWidgets()
    {
      _Widgets = new List<RPWidget>();
      var objs = GetObjectTypedAs<Diagram>().DiagramObjects;
      foreach (var obj in objs)
      {
        var rpWidget = RPWidget.GetWrappedObject(obj, this);
        // Objects of a type that has no wrapper are not stored as widgets.
        if (rpWidget != null)
        {
          _Widgets.Add(rpWidget);
        }
      }
    }

    private void PopulateAnnotations()
    {
      Annotations = new List<RPAnnotation>();
      var diagram = GetObjectTypedAs<Diagram>();
      var annTree = diagram.AnnTree;
      // The root call starts with an empty number prefix. Annotations without an assigned owner
      // are kept only when this diagram is not a SubDiagram.
      PopulateAnnotationsHelper(annTree.Tree.Children, annTree, "", !(diagram is SubDiagram));
    }
    /// <summary>
    /// Numbers follow tree position, not inclusion. count advances for every sibling, and children
    /// are walked even when their parent is skipped, so the numbers can have gaps. For example,
    /// root children A and B, with C under A, get "1", "1.1" and "2".
    /// </summary>
    private void PopulateAnnotationsHelper(List<Node> nodes, AnnTreeMap annTree, string prefix, bool includeUnassigned)
    {
      int count = 1;
      foreach (var node in nodes)
      {
        var ann = (Annotation) annTree.GetObjectFromNode(node);
        var rpWidget = GetWidgetById(ann.OwnerId);
        // An annotation is kept if its owner is a widget on this diagram, or if it is unowned and
        // includeUnassigned is set.
        if (rpWidget != null || (includeUnassigned && !ann.OwnerAssigned))
        {
          Annotations.Add(new RPAnnotation(ann, rpWidget, prefix + count));
        }

        // The post-increment runs after the prefix string is built, so A's children get "1." and
        // the next sibling gets 2.
        PopulateAnnotationsHelper(node.Children, annTree, prefix + count++ + ".", includeUnassigned);
      }
    }

    internal RPWidget GetWidgetById(Guid id)
    {
      // An empty owner id means no owner, so no search is made.
      if (id == Guid.Empty)
      {
        return null;
      }
      // Each top-level widget is checked first, then its WidgetsDeep descendants; the first match
      // in that order is returned.
      foreach (var rpWidget in Widgets)
      {
        if (rpWidget.ObjectHandle.Value == id)
        {
          return rpWidget;
        }
        foreach (var rpWidgetChild in rpWidget.WidgetsDeep)
        {
          if (rpWidgetChild.ObjectHandle.Value == id)
          {
            return rpWidgetChild;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Check whether view affects from parent
    /// </summary>
    /// <param name="view">target view to check whether affected from parent</param>
    public bool IsViewAffectedFromParent(RPAdaptiveView view)
    {
      return (GetObjectTypedAs<Diagram>().IsViewAffectedFromParent(view.GetObjectTypedAs<AdaptiveView>()));
    }

    /// <summary>
    /// Saves the rendered image to a file in the chosen format; the Stream overload below writes it
    /// to a stream instead.
    /// </summary>
    public void RenderScreenshot(string filename, RPImageFormat format = RPImageFormat.Png, bool showFootnotes = true, bool checkPanelInteractions = false)
    {
      RenderScreenshotHelper(x => ImageFunctions.SaveToFile(x, filename, RPImageFormatFunctions.ToAxImageFormat(format)), showFootnotes, checkPanelInteractions);
    }

    public void RenderScreenshot(Stream stream, RPImageFormat format = RPImageFormat.Png, bool showFootnotes = true, bool checkPanelInteractions =false)
    {
      RenderScreenshotHelper(x => x.SaveToMyStream(stream, RPImageFormatFunctions.ToAxImageFormat(format), false), showFootnotes, checkPanelInteractions);
    }

    private void RenderScreenshotHelper(Action<IImage> savingFunc, bool showFootnotes, bool checkPanelInteractions)
    {
      var d = GetObjectTypedAs<Diagram>();
      IEnumerable<RPScreenshotRenderer.PreviousPanelState> panelStates = null;
      // Panel states are adjusted only on request, and only when the owning package is a diagram
      // package with an interaction map.
      if (checkPanelInteractions && Package is RPDiagramPackage packageAsDiagram)
      {
        if (packageAsDiagram.HasInteraction)
        {
          var rpInt = packageAsDiagram.Interaction;
          var ixMap = rpInt.WrappedObject as IxTreeMap;
          panelStates = RPScreenshotRenderer.AdjustPanelForInteractions(ixMap);
        }
      }

      // The image is disposed once savingFunc returns, so savingFunc must finish writing before
      // then.
      using (var image = d.RenderScreenshot(false, false,showFootnotes))
      {
        savingFunc(image);
      }

      // Panels adjusted above are restored after the image has been saved.
      if (panelStates != null)
      {
        foreach (var panelState in panelStates)
        {
          panelState.Restore();
        }
      }
    }
  }
}
