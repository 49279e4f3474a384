using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quaratia.Component;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Objects;
using Quaratia.DocumentModel.Saving;
using Quaratia.IO;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.ObjectPersistanceContext;
using Xunit;

public class SearchControllerTests
{
    // The host's client, reduced to what the controller uses.
    public class HostClient : DispatchProxy
    {
        /// <summary>
        /// Backing state that `Invoke` hands out for the proxied getters and event.
        /// </summary>
        public PersistableObject Outer;
        public DocumentFile File = new DocumentFile();
        public EventHandler OuterChanged;

        /// <summary>
        /// Members are matched by their compiled names: getters as "get_X", event subscriptions as
        /// "add_X". Any other member throws, so a controller that starts using more of `IClient`
        /// fails here.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args)
        {
            switch (method.Name)
            {
                case "get_OuterObject": return Outer;
                case "get_CurrentFile": return File;
                case "add_OuterObjectChanged": OuterChanged += (EventHandler)args[0]; return null;
                case "ClearEditorsMaintainComponent": return null;
                default: throw new NotSupportedException(method.Name);
            }
        }

        /// <summary>
        /// Stands in for the host opening another page: the outer object is swapped first, then the
        /// handler the controller subscribed receives the event.
        /// </summary>
        public void Open(PersistableObject outer)
        {
            Outer = outer;
            OuterChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// `DispatchProxy.Create` returns an object that both implements `IClient` and is a
    /// `HostClient`, which `Host` reaches through a cast via `object`.
    /// </summary>
    private readonly IClient _Client = DispatchProxy.Create<IClient, HostClient>();
    private HostClient Host => (HostClient)(object)_Client;

    /// <summary>
    /// Shapes all sit at x 10 at the given y, so their list order can differ from their
    /// top-to-bottom order.
    /// </summary>
    private static Page NewPage(DesignDocument doc, string notes, params (double Y, string Text)[] shapes)
    {
        var page = new Page(doc);
        foreach (var (y, text) in shapes)
        {
            page.Diagram.DiagramObjects.Add(new VectorShape { Text = text, Rect = new Rect(10, y, 100, 20) });
        }
        page.Annotation.Values["Notes"] = notes;
        return page;
    }

    [Fact]
    public void StepsThroughTwoPagesAndReplacesThroughListeners()
    {
        var doc = Host.File.Document;
        // Shape 0 sits at y 200 and shape 1 at y 50; the expected order below visits shape 1
        // first.
        var first = NewPage(doc, "sign up notes", (200, "Sign up below"), (50, "Sign up, then sign up again"));
        var annotation = new Annotation();
        annotation.Values["Description"] = "Opens the sign up form";
        first.Diagram.AnnTree.AddNode(null, annotation);
        var second = NewPage(doc, "", (0, "Nothing here"), (40, "Last sign up"));

        var controller = new SearchController(_Client);
        var seen = new List<SearchMatchInfo>();
        controller.SearchMatch += (s, e) => seen.Add(e.MatchInfo);
        // The host's editor does the edit a replace asks for.
        controller.ReplaceMatch += (s, e) =>
        {
            var match = e.ReplaceInfo.SearchMatch;
            var obj = (DiagramObject)match.MatchObject;
            obj.Text = obj.Text.Remove(match.TextStartIndex, match.TextLength).Insert(match.TextStartIndex, e.ReplaceInfo.ReplaceText);
        };

        // The page is opened before the search begins, so the controller's outer object is already
        // the first page.
        Host.Open(first.Diagram);
        controller.BeginSearch(new SearchOptions { SearchText = "sign up", StartingSearchDiagram = first.Diagram, IncludePageNotes = true, IncludeAnnotations = true });
        controller.Next();
        // Each replace leads to the next match being reported. In "Register, then sign up again"
        // the second hit then starts at 15 rather than 14, because "Register" is one character
        // longer than "Sign up".
        controller.Replace("Register", _Client);
        controller.Replace("Register", _Client);
        controller.Next();
        controller.Next();
        controller.Next();

        // Index 1 is the y 50 shape, which received both replacements.
        Assert.Equal("Register, then Register again", first.Diagram.DiagramObjects[1].Text);
        Assert.Equal(new[] { SearchMatchType.TextObject, SearchMatchType.TextObject, SearchMatchType.TextObject, SearchMatchType.PageNote, SearchMatchType.Annotation },
            seen.Take(5).Select(m => m.MatchType));
        // Traced: 0 and 15 in the y 50 shape, 0 in "Sign up below", 0 in the page note, and 10 in
        // "Opens the sign up form". Matching ignores case because `MatchCase` is not set.
        Assert.Equal(new[] { 0, 15, 0, 0, 10 }, seen.Take(5).Select(m => m.TextStartIndex));
        Assert.Same(first.Diagram.DiagramObjects[0], seen[2].MatchObject);
        Assert.Same(annotation, seen[4].MatchProperties["Annotation"]);
        // Six events come before the page switch, so `seen[5]` is the end-of-search notice.
        Assert.True(seen[5].Finish());

        // Opening the other page restarts the search there.
        Host.Open(second.Diagram);
        // On the second page "Nothing here" has no hit, and the notes are empty. The only match is
        // therefore "Last sign up", reported as `seen[6]`, and the replace then reports the end as
        // `seen[7]`.
        controller.Next();
        controller.Replace("Register", _Client);

        Assert.Equal("Last Register", second.Diagram.DiagramObjects[1].Text);
        Assert.Equal(second.PackageId, seen[6].MatchObjectPackageId);
        Assert.True(seen[7].Finish());
    }

    /// <summary>
    /// A stored text block is a dictionary with "text" and a "text-properties" dictionary that
    /// holds "type" and, optionally, one extra key set to true.
    /// </summary>
    private static KeyedDictionary Block(string type, string text, string extraKey = null)
    {
        var properties = new KeyedDictionary();
        properties["type"] = type;
        if (extraKey != null)
        {
            properties[extraKey] = true;
        }
        var block = new KeyedDictionary();
        block["text"] = text;
        block["text-properties"] = properties;
        return block;
    }

    /// <summary>
    /// Writes the blocks as the "objects" list of a package root, gzipped into the file's storage
    /// under the given package id.
    /// </summary>
    private static void Store(DocumentFile file, Guid packageId, params KeyedDictionary[] blocks)
    {
        var objects = new SaveableList();
        objects.Items.AddRange(blocks);
        var root = new KeyedDictionary();
        root["objects"] = objects;
        using (var stream = file.Storage.Create(packageId, Guid.Empty, "package").Gzip())
        {
            file.SavePackagePersistenceContext(new PackagePersistenceContext(root), stream);
        }
    }

    /// <summary>
    /// Reads the package back, flattens it, and returns the text of each text block in stored
    /// order.
    /// </summary>
    private static List<string> StoredTexts(DocumentFile file, Guid packageId)
    {
        return PackagePersistenceContext.Flatten(file.LoadSinglePackageContext(packageId, Guid.Empty))
            .Where(TextBlock.IsTextBlock).Select(s => TextBlock.GetTextBlock((KeyedDictionary)s).Text).ToList();
    }

    [Fact]
    public void SearchesAndReplacesAllInStoredPages()
    {
        var file = Host.File;
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        // The rich-text block carries both a plain "text" and "runs" split as "Please " and "sign
        // up". After the replace-all, only its plain text is read back.
        var rich = Block("rich-text-object", "Please sign up");
        var paragraph = new SaveableList();
        foreach (var text in new[] { "Please ", "sign up" })
        {
            var run = new KeyedDictionary();
            run["text"] = text;
            paragraph.Items.Add(run);
        }
        var paragraphs = new SaveableList();
        paragraphs.Items.Add(paragraph);
        rich["runs"] = paragraphs;
        Store(file, first, Block("plain-text-object", "Sign up now, sign up today"), Block("annotation-field-value", "Sign up flow", "page-note"));
        Store(file, second, Block("label", "Sign up button"), Block("annotation-field-value", "Explain sign up"), Block("plain-text-object", "Keep SIGN UP"), rich);
        var options = new SearchOptions { SearchText = "sign up", MatchCase = true, IncludePageNotes = true, IncludeAnnotations = true, SearchPackageIds = new[] { first, second } };
        var controller = new SearchController(_Client);

        // With `MatchCase`, only lowercase "sign up" counts. The hits are 13 in the first plain
        // text, 8 in "Explain sign up" and 7 in the rich block, which is reported as a text
        // object. The label, "Sign up flow" and "Keep SIGN UP" have no lowercase hit.
        var matches = controller.GetMatchesFromFile(options, file).ToList();
        Assert.Equal(new[] { (SearchMatchType.TextObject, first, 13), (SearchMatchType.Annotation, second, 8), (SearchMatchType.TextObject, second, 7) },
            matches.Select(m => (m.MatchType, m.MatchObjectPackageId, m.TextStartIndex)));

        // Now case is ignored and page notes are skipped, so every block changes except the page
        // note "Sign up flow".
        options.MatchCase = false;
        options.IncludePageNotes = false;
        controller.ReplaceAll(options, "Register", file);

        Assert.Equal(new[] { "Register now, Register today", "Sign up flow" }, StoredTexts(file, first));
        Assert.Equal(new[] { "Register button", "Explain Register", "Keep Register", "Please Register" }, StoredTexts(file, second));
    }

    [Fact]
    public void ReplaceAllReplacesOverlappingHitsOnce()
    {
        var file = Host.File;
        var page = Guid.NewGuid();
        // "aa" in "aaaa and aaa" is replaced left to right without overlap: "aaaa" becomes "bb"
        // and "aaa" becomes "ba". The hits at 1 and 2 are never replaced a second time.
        Store(file, page, Block("plain-text-object", "aaaa and aaa"));
        var options = new SearchOptions { SearchText = "aa", SearchPackageIds = new[] { page } };

        new SearchController(_Client).ReplaceAll(options, "b", file);

        Assert.Equal(new[] { "bb and ba" }, StoredTexts(file, page));
    }
}
