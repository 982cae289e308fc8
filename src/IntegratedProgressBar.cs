using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

/// <summary>Custom ProgressBar that paints a dark blue track with a cyan fill.</summary>
internal sealed class IntegratedProgressBar : ProgressBar
{
    internal IntegratedProgressBar()
    {
        // UserPaint routes all drawing through OnPaint, and double buffering avoids flicker when
        // Clear runs before the fill.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
    }

    public new int Value
    {
        get { return base.Value; }
        set { base.Value = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Colors: track=#213b50, fill=#58a9fa cyan
        e.Graphics.Clear(Color.FromArgb(33, 59, 80)); // track bg
        // The long cast keeps Width * Value from overflowing int, and Math.Max(1, Maximum) avoids
        // dividing by zero; width 200, Value 30, Maximum 100 gives 60 pixels.
        int filled = (int)((long)ClientSize.Width * Value / Math.Max(1, Maximum));
        using (SolidBrush fillBrush = new SolidBrush(Color.FromArgb(88, 169, 250)))
            e.Graphics.FillRectangle(fillBrush, 0, 0, filled, ClientSize.Height);
    }
}
