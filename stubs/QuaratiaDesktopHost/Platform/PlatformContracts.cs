// Stand-in for the desktop application's platform contracts (not in this repository): the services,
// adapters, windows, popups and event arguments that the Windows platform (010) implements or
// calls, with only the members 010 uses. Interfaces stay interfaces; members 010 implements are
// declared here only where 010 calls them through the contract.
using System;
using System.Collections.Generic;

namespace Quaratia.Platform
{
    public partial interface IPlatformServices { }
    public partial interface IPlatformFeatures { }
    public partial interface IPlatformInformation { }
    public partial interface ISettingsProvider { }
    public partial interface IClipboard { }
    public partial interface IHooksAdapter { }
    public partial interface IDataObjectProvider { }
    public partial interface IRichTextServices { }
    public abstract partial class BaseServices { }
    public partial class PlatformHelp { }
    public partial class AxVersion { }
    public partial class AxCursor { }
    public partial class AxDataObject { }
    public partial class MouseEventArgs : EventArgs { }
    public partial class CancelableMouseEventArgs : MouseEventArgs { }
    public partial class AxPointEventArgs : EventArgs { }
    public partial class AxTextInputEventArgs : EventArgs { }
    public partial class Hooks { }
}

namespace Quaratia.Platform.CommonDialogs
{
    public partial class CommonDialogInfo { }
    public partial class AxSaveFileDialogInfo : CommonDialogInfo { }
    public partial class AxOpenFileDialogInfo : CommonDialogInfo { }
    public partial class AxOpenFolderDialogInfo : CommonDialogInfo { }
}

namespace Quaratia.Platform.Controls
{
    public partial interface INativeControlAdapter { }
    public partial interface IRichTextBoxAdapter : INativeControlAdapter { }
    public partial interface IScrollableTextBoxAdapter : INativeControlAdapter { }
    public partial interface ITextAreaAdapter : IScrollableTextBoxAdapter { }
    public partial interface IPasswordTextBoxAdapter : INativeControlAdapter { }
    public partial interface IDateChooserAdapter : INativeControlAdapter { }
    public partial interface IProgressIndicatorAdapter : INativeControlAdapter { }
    public partial interface IHasControlledEditor { }
}

namespace Quaratia.Platform.WindowlessControls
{
    public partial interface ITimer { }
    public partial interface IPopupWindow { }
    public partial interface IWindowlessHostingProvider { }
    public partial interface IScrollControlAdapter : Quaratia.Platform.Controls.INativeControlAdapter { }
    public partial class PopupContainerInfo { }
    public partial class NativeControlContainer { }
}

namespace Quaratia.Platform.RichTextServices
{
    public partial interface IParagraph { }
    public partial interface IRun { }
    public partial class RichTextStyle { }
    public partial struct TextPosition { }
}

namespace Quaratia.Platform.Drawing
{
    public partial struct AxPoint { }
    public partial class AxStringFormat { }
    public partial class AxAttrStringRenderData { }
    public partial class AxGraphicsPath { }
    public partial class ColorFilter { }
}

namespace Quaratia.Platform.ObjectPersistanceContext
{
    public partial class WidgetStyle { }
}

namespace Quaratia.Platform.Component.Commands
{
    public partial class Command { }
    public partial class CommandShortcut { }
    public partial class ButtonCommandInfo { }
}

namespace Quaratia.Platform.Component.Menus
{
    public partial class ContextMenu { }
}
