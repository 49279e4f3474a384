// Stand-in for the desktop application's stored rich text blocks (not in this repository): the
// block keeps its paragraphs under "runs", a list of paragraphs that are lists of runs ("text",
// "size", "weight", "underline", "strikethrough"), and its plain text under "text".
using System;
using System.Collections.Generic;
using Quaratia.Platform;
using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.DocumentModel.Saving
{
    public partial class RichTextBlock : TextBlock
    {
        internal RichTextBlock(KeyedDictionary dictionary) : base(dictionary)
        {
        }

        public AxAttributedString GetAttributedString(PackageObject owner)
        {
            var paragraphs = new List<AxParagraph>();
            var stored = AssociatedDictionary["runs"] as SaveableList;

            foreach (var storedParagraph in stored?.Items ?? new List<Saveable>())
            {
                var runs = new List<Inline>();
                foreach (KeyedDictionary storedRun in ((SaveableList)storedParagraph).Items)
                {
                    var run = new AxRun((string)storedRun["text"] ?? string.Empty);
                    if (storedRun["size"] is SaveableValue size)
                    {
                        run.Size = Convert.ToDouble(size.Value);
                    }
                    if (storedRun["weight"] is SaveableValue weight)
                    {
                        run.Weight = Convert.ToInt32(weight.Value);
                    }
                    run.Underline = (string)storedRun["underline"] == "true";
                    run.Strikethrough = (string)storedRun["strikethrough"] == "true";
                    runs.Add(run);
                }
                paragraphs.Add(new AxParagraph(runs));
            }

            if (paragraphs.Count == 0)
            {
                paragraphs.Add(new AxParagraph(new AxRun(Text)));
            }

            return new AxAttributedString(paragraphs);
        }

        public void SetAttributedString(AxAttributedString value)
        {
            var storedParagraphs = new SaveableList();
            var lines = new List<string>();

            foreach (var paragraph in value.Paragraphs)
            {
                var storedRuns = new SaveableList();
                var line = string.Empty;
                foreach (var run in AxAttributedString.RunsOf(paragraph.Inlines))
                {
                    var storedRun = new KeyedDictionary();
                    storedRun["text"] = run.Text;
                    storedRun["size"] = new SaveableValue(run.Size);
                    storedRun["weight"] = new SaveableValue(run.Weight);
                    storedRun["underline"] = run.Underline;
                    storedRun["strikethrough"] = run.Strikethrough;
                    storedRuns.Items.Add(storedRun);
                    line += run.Text;
                }
                storedParagraphs.Items.Add(storedRuns);
                lines.Add(line);
            }

            AssociatedDictionary["runs"] = storedParagraphs;
            Text = string.Join("\n", lines);
        }
    }
}
