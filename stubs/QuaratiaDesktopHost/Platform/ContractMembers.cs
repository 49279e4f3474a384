// Stand-in for the desktop application's platform contracts (not in this repository), continued:
// the members that the Windows platform (010) implements explicitly or calls through a contract,
// and the small data types it exchanges with the document model.
using System;
using System.Collections.Generic;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.WindowlessControls;

namespace Quaratia.Platform
{
    public partial interface IWindow
    {
        void Invoke(Delegate del);
        event EventHandler VisibleChanged;
        event EventHandler Closed;
        event EventHandler Activated;
        event EventHandler Deactivate;
        event EventHandler Load;
        event EventHandler SizeChanged;
        void BringToFront();
        void Close();
    }

    public partial interface IPlatformServices
    {
        WindowlessControl CurrentPopupTarget(WindowlessControlHost host);
        void ShowPopupWindow(PopupContainerInfo info, Point screenLocation, WindowlessControlHost host);
        void HidePopupWindow(WindowlessControlHost host);
        Point GetPopupLocation(PopupContainerInfo info);
        void HijackCursor(AxCursor cursor, bool force);
        void ReleaseCursor(AxCursor cursor);
        double GetSizeSideThreshold();
    }
}

namespace Quaratia.Platform.WindowlessControls
{
    public partial interface ITimer
    {
        int Interval { get; set; }
    }

    public partial interface IScrollControlAdapter
    {
        WindowlessControlHost WindowlessControlHost { get; }
    }
}

namespace Quaratia.Platform.Controls
{
    public partial interface INativeControlAdapter
    {
        object NativeControl { get; }
    }

    public partial interface IRichTextBoxAdapter
    {
        object Owner { get; set; }
    }
}

namespace Quaratia.Platform.Drawing
{
    public partial interface IGraphics
    {
        // Graphics that keep no transform of their own have nothing to reset or map.
        void ResetTransform() { }
        void TransformPoints(AxCoordinateSpace destSpace, AxCoordinateSpace srcSpace, Point[] pts) { }
    }

    public partial interface IDrawingServices
    {
        IImage CreateImageWithGraphics(Size size, Quaratia.Platform.RichTextServices.LineHeightOptions lineHeight, out IGraphics graphics, bool withHack = false, bool forEditor = true) =>
            CreateImageWithGraphics(size, lineHeight, out graphics);
    }
}

namespace Quaratia.Platform.ObjectPersistanceContext
{
    /// <summary>
    /// The list settings of a paragraph as the Windows platform names them; the document model keeps
    /// the same values as Quaratia.ObjectPersistanceContext.TextListInfo, and each converts to the other.
    /// </summary>
    public partial struct TextListInfo
    {
        public static readonly TextListInfo DEFAULT = new TextListInfo();

        public int IndentLevel { get; set; }
        public Quaratia.ObjectPersistanceContext.TextListType ListType { get; set; }
        public string ListChar { get; set; }

        public static implicit operator Quaratia.ObjectPersistanceContext.TextListInfo(TextListInfo info) =>
            new Quaratia.ObjectPersistanceContext.TextListInfo { IndentLevel = info.IndentLevel, ListType = info.ListType, ListChar = info.ListChar };

        public static implicit operator TextListInfo(Quaratia.ObjectPersistanceContext.TextListInfo info) =>
            new TextListInfo { IndentLevel = info.IndentLevel, ListType = info.ListType, ListChar = info.ListChar };
    }
}

namespace Quaratia.DocumentModel.Settings
{
    public partial class PrintSettings
    {
        public partial class AxMargins
        {
            public int Left { get; set; }
            public int Right { get; set; }
            public int Top { get; set; }
            public int Bottom { get; set; }
        }

        public partial class AxPaperSource
        {
            public int RawKind { get; set; }
            public string SourceName { get; set; }
        }
    }
}

namespace Quaratia.DocumentModel.Expressions
{
    /// <summary>One cell of pasted grid data: an image, or a text, with the name it came with.</summary>
    public partial class Data
    {
        public Data(Quaratia.Platform.ObjectPersistanceContext.HashedImageRef image, string name)
        {
            Image = image;
            Name = name;
        }

        public Quaratia.Platform.ObjectPersistanceContext.HashedImageRef Image { get; }
        public string Name { get; }
    }
}
