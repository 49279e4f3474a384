// Stand-in for the desktop application's rich text model (not in this repository): replacing a
// range of an attributed string's text while its formatting runs stay in place.
using System;
using System.Collections.Generic;

namespace Quaratia.Platform
{
    public partial class AxAttributedString
    {
        /// <summary>
        /// Replaces length characters from start with text. Paragraphs count one separator
        /// character each; a removed separator joins its two paragraphs. The inserted text takes the
        /// formatting of the run it lands in.
        /// </summary>
        public void ReplaceText(int start, int length, string text)
        {
            var end = start + length;
            var separators = new List<int>();
            var position = 0;
            foreach (var paragraph in Paragraphs)
            {
                foreach (var run in RunsOf(paragraph.Inlines))
                {
                    position += run.Text.Length;
                }
                separators.Add(position++);
            }

            for (var i = Paragraphs.Count - 2; i >= 0; i--)
            {
                if (separators[i] >= start && separators[i] < end)
                {
                    Paragraphs[i].Inlines.AddRange(Paragraphs[i + 1].Inlines);
                    Paragraphs.RemoveAt(i + 1);
                    end--;
                }
            }

            AxRun target = null;
            position = 0;
            foreach (var paragraph in Paragraphs)
            {
                foreach (var run in RunsOf(paragraph.Inlines))
                {
                    var runStart = position;
                    position += run.Text.Length;
                    var cutStart = Math.Max(runStart, start);
                    var cutEnd = Math.Min(position, end);
                    if (cutEnd > cutStart)
                    {
                        run.Text = run.Text.Remove(cutStart - runStart, cutEnd - cutStart);
                    }
                    if (target == null && runStart <= start && start <= position)
                    {
                        target = run;
                        run.Text = run.Text.Insert(start - runStart, text);
                    }
                }
                position++;
            }

            if (target == null && Paragraphs.Count > 0)
            {
                Paragraphs[Paragraphs.Count - 1].Inlines.Add(new AxRun(text));
            }
        }

        internal static IEnumerable<AxRun> RunsOf(IEnumerable<Inline> inlines)
        {
            foreach (var inline in inlines)
            {
                if (inline is AxRun run)
                {
                    yield return run;
                }
                else if (inline is AxSpan span)
                {
                    foreach (var inner in RunsOf(span.Inlines))
                    {
                        yield return inner;
                    }
                }
            }
        }
    }
}
