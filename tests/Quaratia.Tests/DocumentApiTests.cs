/*
 * Tests the document API over files built with the lower-level document model. SampleFile builds a
 * file in memory holding a master and a page that places it, SaveSample writes it to a per-test
 * temporary folder, and RPDocument.Load reads it back as RPPage, RPShape and RPMasterInstance
 * objects reached through the sitemap. The tests walk pages and masters, check a load error, write
 * a change and reload it, run a page's OnLoad interactions, and render screenshots. xUnit creates
 * a new instance for each test, so each test gets its own folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quaratia.Constants;
using Quaratia.Document;
using Quaratia.DocumentAPI;
using Quaratia.DocumentAPI.Widgets;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Interaction;
using Quaratia.DocumentModel.Objects;
using Quaratia.DocumentModel.Saving;
using Quaratia.Linq.Collections;
using Quaratia.Platform.Drawing;
using Xunit;

namespace Quaratia.Tests
{
    public class DocumentApiTests : IDisposable
    {
        /// <summary>
        /// Created per instance, so tests never share saved files.
        /// </summary>
        private readonly string _Dir = Directory.CreateTempSubdirectory("quaratia-docapi-").FullName;

        /// <summary>
        /// Recursive, so the saved .rp files go with the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(_Dir, true);

        /// <summary>A file with a "Header" master (one shape) and a "Home" page placing it below a title shape.</summary>
        private DocumentFile SampleFile(out Page home)
        {
            var file = new DocumentFile();
            var header = new Master(file.Document) { Name = "Header" };
            header.Diagram.DiagramObjects.Add(new VectorShape { Name = "Logo", Rect = new Rect(0, 0, 50, 20), Text = "Logo" });
            // The master is saved before the page, and its PackageId is what the page's reference
            // points at.
            file.SavePackage(header);
            home = new Page(file.Document) { Name = "Home" };
            home.Diagram.DiagramObjects.Add(new VectorShape { Name = "Title", Rect = new Rect(10, 10, 100, 40), Text = "Welcome" });
            // Placed below the title; the page refers to the master only by id.
            home.Diagram.DiagramObjects.Add(new ReferenceDiagramObject { Name = "HeaderInstance", ReferredMasterId = header.PackageId, Rect = new Rect(0, 60, 50, 20) });
            file.SavePackage(home);
            return file;
        }

        private string SaveSample()
        {
            var path = Path.Combine(_Dir, "sample.rp");
            SampleFile(out _).SaveTo(path);
            return path;
        }

        /// <summary>
        /// Expects exactly one sitemap root, the Home page; Single throws otherwise.
        /// </summary>
        private static RPPage Home(RPDocument doc) => (RPPage)doc.LoadPackage((RPPackageHandle)doc.Sitemap.RootNodes.Single().NodeValue);

        [Fact]
        public void Load_WalksSitemapPagesWidgetsAndMasters()
        {
            var doc = RPDocument.Load(SaveSample());

            var home = Home(doc);
            Assert.Equal("Home", home.PackageName);
            // Widgets come back in the order they were added: the title shape, then the master
            // instance.
            var widgets = home.Diagram.Widgets.ToList();
            Assert.Equal("Welcome", Assert.IsType<RPShape>(widgets[0]).Text);
            var instance = Assert.IsType<RPMasterInstance>(widgets[1]);
            Assert.Equal("Header", instance.Master.PackageName);
            Assert.Equal("Logo", instance.Master.Diagram.Widgets.Single().Name);
            // The same handle is the single root of the mastermap.
            Assert.Equal(instance.Master.PackageHandle, (RPPackageHandle)doc.Mastermap.RootNodes.Single().NodeValue);
            Assert.Equal(new[] { instance.Master.PackageHandle }, home.PackageInfo.UsedMasters);
            // Looks up in reverse, from the master to the names of the pages that use it.
            Assert.Equal(new[] { "Home" }, doc.PageNamesContainingMaster(instance.Master.PackageHandle));
        }

        [Fact]
        public void Load_MissingFile_ThrowsTheLoadersMessage()
        {
            // A missing file raises a plain Exception whose message names the path.
            var ex = Assert.Throws<Exception>(() => RPDocument.Load(Path.Combine(_Dir, "missing.rp")));
            Assert.Contains("missing.rp", ex.Message);
        }

        [Fact]
        public void ChangedWidget_IsSavedAndLoadedAgain()
        {
            var doc = RPDocument.Load(SaveSample());
            var home = Home(doc);
            ((RPTextWidget)home.Diagram.Widgets.First()).Text = "Changed";
            // Saving the page writes the changed text back into the document before
            // RPDocument.Save writes the whole document to a new file.
            home.Save();
            var copy = Path.Combine(_Dir, "copy.rp");
            RPDocument.Save(doc, copy);

            var reloaded = RPDocument.Load(copy);
            Assert.Equal("Changed", ((RPTextWidget)Home(reloaded).Diagram.Widgets.First()).Text);
        }

        [Fact]
        public void TrapEval_RunsThePagesOnLoadCase()
        {
            // Builds the file in memory; the test loads the DocumentFile itself rather than a
            // saved path.
            var file = SampleFile(out var page);
            var title = page.Diagram.DiagramObjects[0];
            // The interactions form a tree: the OnLoad event is the root, a case sits under it,
            // and the hide action sits under the case.
            var onLoad = page.IxMap.AddNode(null, new IxEvent { EventType = IxEventType.OnLoad });
            var kase = page.IxMap.AddNode(onLoad, new IxCase());
            var hide = new IxFadeWidgetAction();
            // The action is keyed by a path to the title on this page, found by its unique
            // identifier.
            hide.PathsInfoMap[new DiagramObjectPath(page, null, null, title.UniqueIdentifier)] = new FadeWidgetInfo { FadeActionType = FadeActionType.Hide };
            page.IxMap.AddNode(kase, hide);

            // Loaded after the interactions are added, so they are part of what is loaded.
            var home = Home(RPDocument.Load(file));
            // The assert runs inside the using block, so it sees the model while the returned
            // handle is still undisposed.
            using (RPIxEvaluator.Create().TrapEval(home, new List<IDisposable>(), new AxSet<RPPackageHandle>()))
                Assert.False(title.PrototypeVisible);
        }

        [Fact]
        public void RenderScreenshot_WritesAnImageOfTheDiagramsBounds()
        {
            var home = Home(RPDocument.Load(SampleFile(out _)));
            var png = new MemoryStream();
            home.Diagram.RenderScreenshot(png, RPImageFormat.Png);

            var bytes = png.ToArray();
            // The first four bytes of the PNG signature.
            Assert.Equal(new byte[] { 137, 80, 78, 71 }, bytes.Take(4));
            // Reads a big-endian 32-bit integer starting at the given offset.
            int Int(int at) => bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];
            // In PNG, the header chunk's width is at offset 16 and its height at 20. Taking Rect
            // as x, y, width and height, the title spans x 10 to 110 and y 10 to 50, and the
            // instance spans x 0 to 50 and y 60 to 80. The union is x 0 to 110 and y 10 to 80,
            // which gives 110 by 70.
            Assert.Equal((110, 70), (Int(16), Int(20)));
        }

        [Fact]
        public void RenderScreenshot_PutsBackAPanelThatTheOnLoadCaseHidAndSwitched()
        {
            var file = SampleFile(out var page);
            var panel = new DynamicPanel { Name = "Tabs", Rect = new Rect(0, 90, 50, 20) };
            var first = new PanelDiagram(page) { Name = "First" };
            var second = new PanelDiagram(page) { Name = "Second" };
            // States are added in order: first, then second.
            panel.AddPanelState(new PanelState { PanelDiagram = first });
            panel.AddPanelState(new PanelState { PanelDiagram = second });
            page.Diagram.DiagramObjects.Add(panel);
            // This uses OnPageLoad, not the OnLoad event of the earlier test.
            var onLoad = page.IxMap.AddNode(null, new IxEvent { EventType = IxEventType.OnPageLoad });
            var kase = page.IxMap.AddNode(onLoad, new IxCase());
            var hide = new IxFadeWidgetAction();
            hide.PathsInfoMap[new DiagramObjectPath(page, null, null, panel.UniqueIdentifier)] = new FadeWidgetInfo { FadeActionType = FadeActionType.Hide };
            page.IxMap.AddNode(kase, hide);
            // In the same case, after the hide, the panel is switched to its second state.
            var show = new IxSetPanelStateAction();
            show.PathsToStates[new DiagramObjectPath(page, null, null, panel.UniqueIdentifier)] = second;
            page.IxMap.AddNode(kase, show);

            // checkPanelInteractions asks the render to take the page-load case into account.
            Home(RPDocument.Load(file)).Diagram.RenderScreenshot(new MemoryStream(), RPImageFormat.Png, checkPanelInteractions: true);

            // After rendering, the panel that the case hid is visible again in the model.
            Assert.True(panel.PrototypeVisible);
            // The states list keeps its order.
            Assert.Equal(new[] { first, second }, panel.PanelDiagrams);
        }
    }
}
