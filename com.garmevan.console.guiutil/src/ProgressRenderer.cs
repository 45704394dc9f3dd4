/*
 * Draws a horizontal progress bar inside a tree-view cell using the widget's theme. GetSize
 * computes a fixed 100 by 10 bar plus padding, and the offset that aligns it in the cell. Render
 * reuses that geometry to paint a sunken trough, then a raised bar whose width is the trough width
 * times Percentage.
 */
using System;
using Gdk;
using Gtk;

namespace com.garmevan.console.guiutil
{
    public class ProgressRenderer : CellRenderer
    {
        public ProgressRenderer()
        {
        }

        protected ProgressRenderer(IntPtr raw) : base(raw)
        {
        }


        /// <summary>
        /// Treated as a fraction, not a percent: with a 100 pixel bar, 0.25 draws 25 pixels and 1.0
        /// fills the trough.
        /// </summary>
        public float Percentage { get; set; }

        public override void GetSize(Widget widget, ref Rectangle cell_area, out int x_offset, out int y_offset, out int width, out int height)
        {
            int w = (int)Xpad * 2 + 100;
            int h = (int)Ypad * 2 + 10;

            width = w;
            height = h;
            x_offset = 0;
            y_offset = 0;

            // With an empty cell area only the size is reported. Otherwise the spare room is split
            // by the alignment: Xpad 2 gives w 104, so a 200 wide cell with Xalign 0.5 yields
            // x_offset 48. A cell smaller than the bar would give a negative offset, which is
            // clamped to 0.
            if (cell_area != Rectangle.Zero)
            {
                x_offset = (int)(Xalign * (cell_area.Width - w));
                x_offset = Math.Max(x_offset, 0);

                y_offset = (int)(Yalign * (cell_area.Height - h));
                y_offset = Math.Max(y_offset, 0);
            }
        }

        protected override void Render(Drawable window, Widget widget, Rectangle background_area, Rectangle cell_area, Rectangle expose_area, CellRendererState flags)
        {
            int width, height, x_offset, y_offset;
            GetSize(widget, ref cell_area, out x_offset, out y_offset, out width, out height);

            StateType state = widget.HasFocus ? StateType.Active : StateType.Normal;

            width -= (int)Xpad * 2;
            height -= (int)Ypad * 2;
            Rectangle rect = new Rectangle(
                        (int)(cell_area.X + x_offset + Xpad),
                        (int)(cell_area.Y + y_offset + Ypad),
                        width - 1,
                        height - 1);

            Gtk.Style.PaintBox(widget.Style, window, StateType.Normal, ShadowType.In, rect, widget, "trough",
                (int)(cell_area.X + x_offset + Xpad), (int)(cell_area.Y + y_offset + Ypad), width - 1, height - 1);

            Rectangle bar = new Rectangle(
                        (int)(cell_area.X + x_offset + Xpad),
                        (int)(cell_area.Y + y_offset + Ypad),
                        (int)(width * Percentage),
                        height - 1);

            Gtk.Style.PaintBox(widget.Style, window, state, ShadowType.Out, bar, widget, "bar",
                (int)(cell_area.X + x_offset + Xpad), (int)(cell_area.Y + y_offset + Ypad), (int)(width * Percentage), height - 1);
        }
    }
}
