/*
 * Drives an IxEvaluator to run a page's on-load interactions, including those inside master
 * instances and repeater items. TrapEval first evaluates the page diagram. It then preprocesses
 * repeaters: it enables an override trap on each one, evaluates every item, and records which page
 * or widget on-load actions refresh which repeater. Next it runs the on-load cases, re-evaluating
 * refreshed repeaters right after their source, and then sets display styles. A single
 * DiagramObjectPath is changed in place as the walk descends, so copies are stored wherever a path
 * is kept. The evaluated state lasts until the returned IDisposable is disposed.
 */
using System;
using System.Collections.Generic;
using Quaratia.Constants;
using Quaratia.Document;
using Quaratia.DocumentAPI.Widgets;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Interaction;
using Quaratia.DocumentModel.Objects;
using Quaratia.Linq;
using Quaratia.Linq.Collections;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Utils;
using Quaratia.DocumentAPI.Interactions;
using Quaratia.DocumentAPI.Utils;

namespace Quaratia.DocumentAPI
{
  public class RPIxEvaluator
  {
    internal readonly IxEvaluator Evaluator;

    private RPDiagram _TopDiagram;
    /// <summary>
    /// Created on first use from the evaluator's top diagram and reused afterwards.
    /// </summary>
    private RPDiagram TopDiagram { get { return (_TopDiagram == null) ? _TopDiagram = new RPDiagram(Evaluator.TopDiagram) : _TopDiagram; } }

    private RPIxEvaluator(IxEvaluator evaluator)
    {
      this.Evaluator = evaluator;
    }

    public static RPIxEvaluator Create(bool hackStoreOriginalText = true)
    {
      return new RPIxEvaluator(new IxEvaluator() { _HackStoreOriginalText = hackStoreOriginalText });
    }
    private void Finish()
    {
      this.Evaluator.Finish();
    }

    private void EvaluateDiagram(Diagram diagram, IEnumerable<IxCase> cases, Repeater repeater = null, int itemId = 0, int rootKey = -1, bool suppressFire = false, bool suppressOverride = false, bool allowAdaptiveUpdate = true, RPScreenshot screenshot = null, bool initHiddenMaster = true, bool handleRefresh = true)
    {
      this.Evaluator.EvaluateDiagram(diagram,cases,repeater,itemId,rootKey,suppressFire,suppressOverride,allowAdaptiveUpdate,screenshot?.GetObjectTypedAs<Screenshot>(),initHiddenMaster,handleRefresh);
    }

    private void EvalCases(IEnumerable<RPCase> cases, RPWidget currThis)
    {
      this.Evaluator.EvalCases(cases.Select(c => c.GetObjectTypedAs<IxCase>()), currThis?.GetObjectTypedAs<DiagramObject>());
    }

    private IDisposable PushId(RPWidget widget, int? itemId = null)
    {
      var obj = widget.GetObjectTypedAs<DiagramObject>();
      return this.Evaluator.PushId(obj, itemId);
    }
    private IDisposable PushId(DiagramObject widget, int? itemId = null)
    {
      return this.Evaluator.PushId(widget, itemId);
    }

    private static IEnumerable<DiagramObjectPath> GetRefreshes(RPAction rpAction)
    {
      return IxEvaluator.GetRefreshes(rpAction.GetObjectTypedAs<IxAction>());
    }

    private IEnumerable<int> GetOrderedIds(RPRepeater repeater)
    {
      return this.Evaluator.GetOrderedIds(repeater.GetObjectTypedAs<Repeater>());
    }



    public IDisposable TrapEval(RPDiagramPackage page, List<IDisposable> trappers, AxSet<RPPackageHandle> mastersAlreadyGenerated)
    {
      // Disposing the result calls Finish and then disposes the caller's trappers in reverse
      // order, skipping nulls. List.Reverse reorders the caller's list in place.
      var result = new Trapper(new AxAction(() =>
        {
          Finish();
          trappers.Reverse();
          foreach (var i in trappers.WhereNotNull())
          {
            i.Dispose();
          }
        }));

      // repeaterRefreshes maps a source path (page or widget) to the repeaters its on-load actions
      // refresh. enabledTraps maps each repeater's path to its current enable-override trap.
      var repeaterRefreshes = new Dictionary<DiagramObjectPath, List<Pair<DiagramObjectPath, RPRepeater>>>(DiagramObjectPath.EqualityComparer);
      var enabledTraps = new Dictionary<DiagramObjectPath, IDisposable>(DiagramObjectPath.EqualityComparer);

      DiagramObjectPath first = null;
      try
      {
        var topLevelPage = page.GetObjectTypedAs<PageFragment>();
        // The page is evaluated with firing suppressed and refresh handling off before any on-load
        // case runs.
        EvaluateDiagram(topLevelPage.Diagram, null, null, 0, -1, suppressFire: true, suppressOverride: false, allowAdaptiveUpdate: true, screenshot: null, initHiddenMaster: true, handleRefresh: false);

        first = PreprocessRepeater(page, repeaterRefreshes, enabledTraps, new DiagramObjectPath(topLevelPage, null, null, Guid.Empty), mastersAlreadyGenerated);

        EvalOnLoad(page, page.Diagram.Widgets, repeaterRefreshes, enabledTraps, new DiagramObjectPath(topLevelPage, null, null, Guid.Empty),mastersAlreadyGenerated);

        SetupDisplayStyles(page.Diagram);
      }
      catch (Exception)
      {
        // On failure, the evaluation and the caller's trappers are undone and every enable trap is
        // released before the exception is rethrown. If no repeater was recorded as first, the
        // traps are disposed in dictionary order.
        result.Dispose();
        if (first != null)
        {
          DisposeAllEnabled(enabledTraps, first);
        }
        else
        {
          foreach (var trap in enabledTraps.Values)
          {
            trap.Dispose();
          }
        }

        throw;
      }

      // On success, the repeater enable traps are released now; the evaluated state remains held
      // by result.
      DisposeAllEnabled(enabledTraps, first);

      return result;
    }

    /// <summary>
    /// Disposes every trap except the first repeater's, and the first repeater's trap last. The
    /// empty check is needed because First would throw on an empty list.
    /// </summary>
    private void DisposeAllEnabled(IEnumerable<KeyValuePair<DiagramObjectPath, IDisposable>> pairs, DiagramObjectPath first)
    {
      var enabled = pairs.ToList();
      if (enabled.IsEmpty())
      {
        return;
      }
      foreach (var enabledRepeater in enabled.WhereNot(p => p.Key == first))
      {
        enabledRepeater.Value.Dispose();
      }

      enabled.First(p => p.Key.IsSameAs(first)).Value.Dispose();
    }

    /// <summary>
    /// Each refreshed repeater's trap is dropped while its items are evaluated again, then
    /// replaced. The new trap is stored under the same key, so DisposeAllEnabled releases the
    /// current one.
    /// </summary>
    private void EvalOnLoadRepeaters(IEnumerable<Pair<DiagramObjectPath, RPRepeater>> repeaters, Dictionary<DiagramObjectPath, IDisposable> enabledTraps, AxSet<RPPackageHandle> alreadyGeneratedMasters)
    {
      foreach (var repeaterInfo in repeaters)
      {
        var helperPath = repeaterInfo.First;
        // The repeater is resolved from the stored path against the evaluator's top diagram, so
        // repeaters inside master instances are found through the path's RdoPath.
        var repeater = (Repeater)helperPath.GetDiagramObjectFromPath(Evaluator.TopDiagram);
        var repeaterObject = repeaterInfo.Second;
        enabledTraps[helperPath].Dispose();
        EvalOnLoadRepeater(repeater, repeaterObject, alreadyGeneratedMasters);
        enabledTraps[helperPath] = repeater.TrapEnableOverride();
      }
    }

    /// <summary>
    /// Resets the repeater's overrides and lays out its items. Then, for each item id in order, it
    /// evaluates the base diagram for that item and runs the on-load cases of its widgets with that
    /// id pushed. The Trapper calls Finish after each item's cases.
    /// </summary>
    private void EvalOnLoadRepeater(Repeater repeater, RPRepeater rpRepeater, AxSet<RPPackageHandle> alreadyGeneratedMasters)
    {
      repeater.ShouldCache = true;
      repeater.ResetOverrides();

      repeater.GetItemRects(true, Evaluator,false);

      foreach (var id in Evaluator.GetOrderedIds(repeater))
      {
        EvaluateDiagram(repeater.BaseDiagram, null, repeater, id, -1, suppressFire: true, suppressOverride: false, allowAdaptiveUpdate: true, screenshot: null, initHiddenMaster: true, handleRefresh: true);
        using (new Trapper(new AxAction(Finish)))
        {
          using (PushId(repeater, id))
          {
            // No page and no maps are passed, so only widget cases run. Any repeater refreshes
            // inside an item are looked up in fresh empty maps and never match.
            EvalOnLoad(rpPage: null, objs: rpRepeater.BaseDiagram.Widgets, repeaterRefreshes: null, enabledTraps: null, path: new DiagramObjectPath(repeater.RootOwner, null, null, Guid.Empty), alreadyGeneratedMasters: alreadyGeneratedMasters);
          }
        }
      }
    }

    private void EvalOnLoad(RPDiagramPackage rpPage, IEnumerable<RPWidget> objs, Dictionary<DiagramObjectPath, List<Pair<DiagramObjectPath, RPRepeater>>> repeaterRefreshes, Dictionary<DiagramObjectPath, IDisposable> enabledTraps, DiagramObjectPath path, AxSet<RPPackageHandle> alreadyGeneratedMasters)
    {
      // A null map means no refresh tracking; empty maps keep the lookups below valid.
      if (repeaterRefreshes == null)
      {
        repeaterRefreshes = new Dictionary<DiagramObjectPath, List<Pair<DiagramObjectPath, RPRepeater>>>();
        enabledTraps = new Dictionary<DiagramObjectPath, IDisposable>();
      }

      if(rpPage != null)
      {
        if (rpPage.HasInteraction)
        {
          EvalCases(rpPage.Interaction.GetCases(IxEventType.OnLoad), null);
        }
        // Clearing the object id makes the path match the page-level key that PreprocessRepeater
        // recorded.
        path.DiagramObjectId = Guid.Empty;
        if (repeaterRefreshes.ContainsKey(path))
        {
          EvalOnLoadRepeaters(repeaterRefreshes[path], enabledTraps, alreadyGeneratedMasters);
        }
      }

      // Master contents are not flattened in: every master instance is descended into below, so
      // its widgets' on-load cases run once per instance, in the instance's scope.
      foreach (var obj in objs.FlattenWidgets(onlyDeleteContainedWidgets:true,addMasters:false, alreadyGeneratedMasters:new AxSet<RPPackageHandle>(alreadyGeneratedMasters)))
      {
        // Only master instances and widgets with an interaction need work. Masters are descended
        // into with the same maps, so repeaters refreshed inside a master are still found.
        if (obj is RPMasterInstance || obj?.Interaction != null)
        {
          if (obj is RPMasterInstance masterInstance)
          {
            // A missing or broken master has nothing to evaluate.
            if (masterInstance.Master == null)
            {
              continue;
            }
            // The path and the evaluator are both scoped to this instance for the nested walk, and
            // each scope ends when its using block closes.
            using (path.TrapRdo(masterInstance.ObjectHandle.Value))
            {
              using (PushId(masterInstance))
              {
                var rpMaster = ((RPMasterInstance)obj).Master;
                EvalOnLoad(rpMaster, rpMaster.Diagram.Widgets, repeaterRefreshes, enabledTraps, path, alreadyGeneratedMasters);
              }
            }
          }
          else
          {
            EvalCases(obj.Interaction.GetCases(IxEventType.OnLoad), obj);
            // The path is set after the widget's own cases have run, so repeaters that the widget
            // refreshes are re-evaluated after its on-load actions.
            path.DiagramObjectId = obj.ObjectHandle.Value;
            if (repeaterRefreshes.ContainsKey(path))
            {
              EvalOnLoadRepeaters(repeaterRefreshes[path], enabledTraps, alreadyGeneratedMasters);
            }
          }
        }
      }
    }

    /// <summary>
    /// Recursive: the top call creates the helper maps, and nested calls for master instances share
    /// them. The method traps and evaluates every repeater it meets, and it records the source path
    /// of each refresh. If two sources refresh one repeater, the later one wins. It returns the
    /// path of the first repeater met in the walk, including repeaters inside masters.
    /// </summary>
    private DiagramObjectPath PreprocessRepeater(RPDiagramPackage rpPage, Dictionary<DiagramObjectPath, List<Pair<DiagramObjectPath, RPRepeater>>> repeaterRefreshes, Dictionary<DiagramObjectPath, IDisposable> enabledTraps, DiagramObjectPath path, AxSet<RPPackageHandle> mastersAlreadyGeneratedOnPages, Dictionary<DiagramObjectPath, DiagramObjectPath> helperRepeaterToRefresh = null, Dictionary<DiagramObjectPath, RPRepeater> helperRepeaterToRp = null)
    {
      var isTopLevelCall = (helperRepeaterToRefresh == null);
      if (isTopLevelCall)
      {
        helperRepeaterToRefresh = new Dictionary<DiagramObjectPath, DiagramObjectPath>(DiagramObjectPath.EqualityComparer);
        helperRepeaterToRp = new Dictionary<DiagramObjectPath, RPRepeater>(DiagramObjectPath.EqualityComparer);
      }

      DiagramObjectPath first = null;

      path.DiagramObjectId = Guid.Empty;
      if (rpPage.HasInteraction)
      {
        var repeatersPaths = GetRefreshes(rpPage.Interaction, path.RdoPath);
        foreach (var repeaterPath in repeatersPaths)
        {
          // A copy is stored because path is changed again as the walk continues.
          helperRepeaterToRefresh[repeaterPath] = (DiagramObjectPath)path.Copy();
        }
      }

      foreach (var obj in rpPage.Diagram.Widgets.FlattenWidgets(onlyDeleteContainedWidgets: true, addMasters: true, alreadyGeneratedMasters: new AxSet<RPPackageHandle>(mastersAlreadyGeneratedOnPages)))
      {
        if (obj.IsContained)
        {
          continue;
        }
        if (obj is RPMasterInstance masterInstance)
        {
          // A missing or broken master has nothing to preprocess.
          if (masterInstance.Master == null)
          {
            continue;
          }
          using (path.TrapRdo(masterInstance.ObjectHandle.Value))
          {
            using (PushId(masterInstance))
            {
              var masterFirst = PreprocessRepeater(masterInstance.Master, repeaterRefreshes, enabledTraps, path,  mastersAlreadyGeneratedOnPages, helperRepeaterToRefresh, helperRepeaterToRp);
              if (first == null)
              {
                first = masterFirst;
              }
            }
          }
        }
        else
        {
          path.DiagramObjectId = obj.ObjectHandle.Value;
          {
            if (obj.HasInteraction)
            {
              var repeatersPaths = GetRefreshes(obj.Interaction, path.RdoPath);
              foreach (var repeaterPath in repeatersPaths)
              {
                helperRepeaterToRefresh[repeaterPath] = (DiagramObjectPath)path.Copy();
              }
            }

            if (obj is RPRepeater repeater)
            {
              // The copy serves as the repeater's identity in helperRepeaterToRp, in enabledTraps
              // and as the possible first path.
              var hash = (DiagramObjectPath)path.Copy();
              helperRepeaterToRp[hash] = repeater;

              enabledTraps[hash] = repeater.TrapEnableOverride();
              if (first == null)
              {
                first = hash;
              }

              EvalOnLoadRepeater(repeater.GetObjectTypedAs<Repeater>(),repeater,mastersAlreadyGeneratedOnPages);
            }
          }
        }
      }

      // Only the top call converts the helper maps. For example, if button B's on-load refreshes
      // repeater R, the helpers hold R→B and R→wrapper, and the result holds B→[(R, wrapper)]. A
      // refresh target that is not a repeater found here leaves its source with an empty list.
      if (isTopLevelCall)
      {
        foreach (var refreshRepeaterPath in helperRepeaterToRefresh)
        {
          var dop = refreshRepeaterPath.Value;
          if (!repeaterRefreshes.ContainsKey(dop))
          {
            repeaterRefreshes[dop] = new List<Pair<DiagramObjectPath, RPRepeater>>();
          }

          if (helperRepeaterToRp.ContainsKey(refreshRepeaterPath.Key))
          {
            repeaterRefreshes[dop].Add(new Pair<DiagramObjectPath,RPRepeater>(refreshRepeaterPath.Key, helperRepeaterToRp[refreshRepeaterPath.Key]));
          }
        }
      }

      return first;
    }

    /// <summary>
    /// Reads only the actions before each on-load case's first wait action. Targets are
    /// de-duplicated with IsSameAs. Each kept target is copied and prefixed with rdoContext, so a
    /// target inside a master is resolved from the page: with context [M], a target RdoPath of []
    /// becomes [M].
    /// </summary>
    private static List<DiagramObjectPath> GetRefreshes(RPInteraction rpIxMap, List<Guid> rdoContext)
    {
      var ret = new List<DiagramObjectPath>();
      foreach (var action in rpIxMap.GetCases(IxEventType.OnLoad).SelectMany(kase => kase.GetActions().TakeWhile(action=> action.TypeName!= "Quaratia:InteractionWaitAction")))
      {
        foreach (var repeater in GetRefreshes(action))
        {
          if (!ret.Any(repeater1 => repeater1.IsSameAs(repeater)))
          {
            var mergedPath = (DiagramObjectPath)repeater.Copy();
            mergedPath.RdoPath.InsertRange(0, rdoContext);
            ret.Add(mergedPath);
          }
        }
      }
      return ret;
    }

    /// <summary>
    /// Styles are set on the diagram itself and on the diagram of each ReferenceDiagramObject found
    /// in it.
    /// </summary>
    private void SetupDisplayStyles(RPDiagram rpDiagram)
    {
      var d = rpDiagram.GetObjectTypedAs<Diagram>();
      Evaluator.SetDisplayStyles(d);
      foreach (var ro in d.ObjectsOfType<ReferenceDiagramObject>(true,true,true))
      {
        Evaluator.SetDisplayStyles(ro.Diagram);
      }
    }
  }
}
