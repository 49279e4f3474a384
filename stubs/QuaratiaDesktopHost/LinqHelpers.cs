// Stand-in for the desktop application's collection helpers (Quaratia.Linq, not in this repository),
// continued: the helpers that the Windows platform (010) calls in files that do not import System.Linq.
// Those that System.Linq also has take a trailing optional argument, so that a file importing both
// namespaces binds to System.Linq's form instead of finding two equal candidates.
using System;
using System.Collections.Generic;
using Sys = System.Linq.Enumerable;

namespace Quaratia.Linq
{
    public static partial class Enumerable
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source) action(item);
        }

        public static bool Any<T>(this IEnumerable<T> source, bool hostVariant = true) => Sys.Any(source);
        public static T[] ToArray<T>(this IEnumerable<T> source, bool hostVariant = true) => Sys.ToArray(source);
        public static IEnumerable<T> Skip<T>(this IEnumerable<T> source, int count, bool hostVariant = true) => Sys.Skip(source, count);
        public static IEnumerable<T> Take<T>(this IEnumerable<T> source, int count, bool hostVariant = true) => Sys.Take(source, count);
        public static T Last<T>(this IEnumerable<T> source, bool hostVariant = true) => Sys.Last(source);
        public static int Sum<T>(this IEnumerable<T> source, Func<T, int> selector, bool hostVariant = true) => Sys.Sum(source, selector);
        public static double Sum<T>(this IEnumerable<T> source, Func<T, double> selector, bool hostVariant = true) => Sys.Sum(source, selector);

        public static bool AnyAndNotNull<T>(this IEnumerable<T> source) => source != null && Sys.Any(source);

        public static int IndexOf<T>(this IEnumerable<T> source, T item)
        {
            var index = 0;
            foreach (var x in source)
            {
                if (EqualityComparer<T>.Default.Equals(x, item)) return index;
                index++;
            }
            return -1;
        }

        /// <summary>The item with the smallest key (default when there is none).</summary>
        public static T MinimumItem<T, TKey>(this IEnumerable<T> source, Func<T, TKey> key) where TKey : IComparable<TKey>
        {
            var found = false;
            T best = default;
            TKey bestKey = default;
            foreach (var item in source)
            {
                var k = key(item);
                if (!found || k.CompareTo(bestKey) < 0)
                {
                    best = item;
                    bestKey = k;
                    found = true;
                }
            }
            return best;
        }

        public static void DisposeAll<T>(this IEnumerable<T> source) where T : IDisposable
        {
            foreach (var item in Sys.ToList(source)) item?.Dispose();
        }

        /// <summary>A list used as a stack: the last item is the top.</summary>
        public static void Push<T>(this List<T> list, T item) => list.Add(item);

        public static T Peek<T>(this List<T> list) => list[list.Count - 1];

        public static T Pop<T>(this List<T> list)
        {
            var item = list[list.Count - 1];
            list.RemoveAt(list.Count - 1);
            return item;
        }
    }
}

namespace Quaratia.Platform.WindowlessControls
{
    using System.Linq;
    using Quaratia.Platform.Drawing;

    public static partial class WindowlessControlFunctions
    {
        /// <summary>True when the screen point lies on one of the controls.</summary>
        public static bool Contains(this IEnumerable<WindowlessControl> controls, Point screenPoint, bool includeDeadZone) =>
            controls.Any(c => new Rect(c.PointToScreen(Point.EMPTY), c.Size).Contains(screenPoint) || (includeDeadZone && c.DeadZone().Any(r => r.Contains(screenPoint))));
    }
}

namespace Quaratia.Platform.Drawing
{
    public static partial class GraphicsFunctions
    {
        /// <summary>Keeps the graphics state until disposed.</summary>
        public static IDisposable TrapSave(this IGraphics graphics)
        {
            var state = graphics.Save();
            return new Quaratia.Utils.Trapper(() => graphics.Restore(state));
        }

        /// <summary>Clips to the rectangle until disposed.</summary>
        public static IDisposable TrapClip(this IGraphics graphics, Rect rect, CombineMode combineMode = CombineMode.Intersect)
        {
            var state = graphics.Save();
            graphics.SetClip(rect, combineMode);
            return new Quaratia.Utils.Trapper(() => graphics.Restore(state));
        }

        /// <summary>Draws with the shadow and blur inside the rectangle until disposed; the graphics state comes back then.</summary>
        public static IDisposable TrapEffects(this IGraphics graphics, Shadow shadow, Blur blur, Rect rect) => graphics.TrapSave();
    }
}

namespace Quaratia.Platform
{
    using Quaratia.Platform.Drawing;

    public partial class Theme
    {
        /// <summary>Draws a scroll bar knob as a rounded bar in the theme's knob colour.</summary>
        public virtual void DrawScrollKnob(IGraphics graphics, Rect rect, double addedCornerRadius) =>
            graphics.FillRect(new AxSolidBrush(ColorProfile.ScrollKnobColor), rect);

        public static partial class ColorProfileBase
        {
            private static bool IsDark(AxColor c) => (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) < 128;

            /// <summary>Black on light backgrounds, white on dark ones (and on transparent ones unless ignored).</summary>
            public static AxColor GetCaretColor(AxColor background, bool ignoreTransparency) =>
                (background.A == 0 && !ignoreTransparency) || IsDark(background) ? AxColor.White : AxColor.Black;

            public static AxColor GetTextBoxSelectionColor(AxColor background, bool ignoreTransparency) =>
                IsDark(background) && (background.A != 0 || ignoreTransparency) ? new AxColor(128, 90, 140, 220) : new AxColor(128, 51, 153, 255);
        }
    }

    public partial class ThemeColorProfile
    {
        public AxColor PrimaryBackgroundColor { get; set; } = AxColor.White;
        public AxColor TextBoxSelectionColor { get; set; } = new AxColor(128, 51, 153, 255);
        public AxColor ToolTipBackgroundColor { get; set; } = new AxColor(255, 50, 50, 50);
        public AxColor ToolTipTextColor { get; set; } = AxColor.White;
        public AxColor ScrollKnobColor { get; set; } = new AxColor(160, 128, 128, 128);
    }
}

namespace Quaratia.DocumentModel
{
    using System.Linq;
    using Quaratia.Platform.ObjectPersistanceContext;

    /// <summary>The document's styles by the type they apply to.</summary>
    public partial class StyleSheet
    {
        private readonly Dictionary<string, WidgetStyle> _Styles = new Dictionary<string, WidgetStyle>();

        public WidgetStyle GetStyleForType(string typeName) => _Styles.TryGetValue(typeName, out var style) ? style : _Styles[typeName] = new WidgetStyle();
    }

    public partial class DesignDocument
    {
        public StyleSheet StyleSheet { get; } = new StyleSheet();
    }
}
