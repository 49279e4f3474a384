// Written for the build: the menu decorator of this platform's windows is not in this repository.
// Built from its callers in WxWindow: it shows the application's menus as WinForms context menus made
// of WxMenuItem rows, rescales the window's menu strip when the DPI changes, and is disposed with the
// window.
using System;
using System.Windows.Forms;
using MenuItem = Quaratia.Platform.Component.Menus.MenuItem;
using Rect = Quaratia.Platform.Drawing.Rect;

namespace Quaratia.Platform.Win32.WinApi;

public class WxMenuDecorator : IDisposable {
    private readonly WxWindow _Window;
    private ContextMenuStrip _ContextMenu;

    public WxMenuDecorator(WxWindow window) {
        _Window = window;
    }

    public void ShowContextMenu(MenuItem menu, Rect rect) {
        _ContextMenu?.Dispose();
        _ContextMenu = new ContextMenuStrip();
        AddItems(_ContextMenu.Items, menu);
        _ContextMenu.Show(_Window, new System.Drawing.Point((int)rect.Left, (int)rect.Bottom));
    }

    private static void AddItems(ToolStripItemCollection items, MenuItem menu) {
        foreach (var child in menu.Items) {
            if (child.IsSeparator) {
                items.Add(new ToolStripSeparator());
                continue;
            }
            var item = new WxMenuItem(child.Text) { Enabled = child.Enabled };
            item.Click += (sender, e) => child.PerformClick();
            AddItems(item.DropDownItems, child);
            items.Add(item);
        }
    }

    public void ScaleMainMenuStrip(float scale) {
        _Window.MainMenuStrip?.Scale(new System.Drawing.SizeF(scale, scale));
    }

    public void Dispose() {
        _ContextMenu?.Dispose();
        _ContextMenu = null;
    }
}
