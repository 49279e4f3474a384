/*
 * Reports a fixed row height of 1.75 times the font height from the Size getter, GetPreferredSize
 * and Bounds, while keeping the base width. The height is recomputed whenever the font changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AC = Quaratia.Platform.Controls;

namespace Quaratia.Platform.Win32.WinApi;

internal class WxMenuItem : ToolStripMenuItem {
    public WxMenuItem(string text)
        : base(text) {
        // The estimate is computed here so the height overrides below already have a value before
        // any layout pass.
        SetScaledHeightEstimate();
    }

    private int ScaledHeightEsitmate { get; set; }

    protected override void OnFontChanged(EventArgs e) {
        base.OnFontChanged(e);
        // The base handler runs first so that this.Font already holds the new font when the height
        // is recomputed.
        SetScaledHeightEstimate();
    }

    private void SetScaledHeightEstimate() {
        // The result is truncated to an int. For example, a Font.Height of 16 gives 28, and 15
        // gives 26 (26.25 truncated).
        ScaledHeightEsitmate = (int)(this.Font.Height * 1.75);
    }

    public override Size Size {
        get {
            var size = base.Size;
            // Only the reported height is replaced; the setter below still passes the full value
            // to the base, so an assigned height is not kept.
            size.Height = ScaledHeightEsitmate;
            return size;
        }

        set {
            base.Size = value;
        }
    }

    public override Size GetPreferredSize(Size constrainingSize) {
        var size = base.GetPreferredSize(constrainingSize);
        size.Height = ScaledHeightEsitmate;
        return size;
    }

    public override Rectangle Bounds {
        get {
            var rect = base.Bounds;
            rect.Height = ScaledHeightEsitmate;
            return rect;
        }
    }
}
