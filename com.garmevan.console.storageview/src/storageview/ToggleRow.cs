/*
 * Draws a strip of equal-width blocks, one per column, each filled with the palette colour at that
 * column's stored index; clicking or dragging with button 1 paints columns with selectedColor.
 * Drawing goes through an offscreen pixmap that configure events recreate and expose events fill
 * and copy to the window. Pointer movement writes the day, time range and rate limit to a shared
 * label, using the interval length and limits of the parent throttle page, and edits made by the
 * user raise IndexChanged. The day and toolTip fields must be set before the pointer reaches the
 * row.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Gdk;
using Gtk;

namespace com.garmevan.console.storageview
{
    internal class ToggleRow : DrawingArea
    {
        private const int blockHeight = 16;
        private const int blockWidth = 16;
        private readonly FileServerMirrorThrottlePage parent;
        private readonly List<Color> selectableColors;
        private Rectangle allocation;
        public string day;
        private int[] indexes;
        private Pixmap pixmap;
        public int selectedColor;
        public Label toolTip;

        public ToggleRow(FileServerMirrorThrottlePage parent, List<Color> selectableColors)
        {
            this.selectableColors = selectableColors;
            this.parent = parent;
            // Highest valid palette index.
            MaxIndex = selectableColors.Count - 1;
            NumColumns = 2 * 8;
            // With the motion hint mask, further motion events arrive only after the handler
            // queries the pointer, which OnMotionNotifyEvent does.
            Events = EventMask.Button1MotionMask | EventMask.LeaveNotifyMask |
                EventMask.PointerMotionHintMask | EventMask.PointerMotionMask |
                EventMask.ButtonReleaseMask;
        }

        public int NumColumns
        {
            get
            {
                if (indexes == null)
                    return 0;
                return indexes.Length;
            }
            set
            {
                // Changing the count replaces the array, so every column resets to palette index
                // 0; the size request is always 24 blocks (384 by 16 pixels), whatever the column
                // count.
                if (NumColumns != value)
                {
                    indexes = new int[value];
                    SetSizeRequest(24 * blockWidth, blockHeight);
                    QueueDraw();
                }
            }
        }

        public int MaxIndex { get; set; }

        public event IndexChange IndexChanged;

        public static readonly Color DisabledScheduleBlockColor = new Color(128, 128, 128);

        /// <summary>
        /// Returns the colour index stored for the column.
        /// </summary>
        public int GetSelectedIndex(int column)
        {
            return indexes[column];
        }

        public void SetSelectedIndex(int column, int value)
        {
            SetSelectedIndex(column, value, false);
        }

        /// <summary>
        /// Throws for a palette index past the end or a column past the last; an unchanged value
        /// raises no event and queues no redraw.
        /// </summary>
        public void SetSelectedIndex(int column, int value, bool triggerChangeEvent)
        {
            if (value >= selectableColors.Count || NumColumns <= column)
                throw new IndexOutOfRangeException();
            if (indexes[column] != value)
            {
                indexes[column] = value;
                if (triggerChangeEvent)
                    IndexChanged.Invoke(this, column, value);
                QueueDraw();
            }
        }

        protected override bool OnConfigureEvent(EventConfigure evnt)
        {
            bool result = base.OnConfigureEvent(evnt);

            Gdk.Window window = evnt.Window;
            allocation = Allocation;
            // Depth -1 matches the window; the old pixmap's contents are discarded and redrawn on
            // the next expose.
            pixmap = new Pixmap(window, allocation.Width, allocation.Height, -1);

            return result;
        }

        protected override bool OnExposeEvent(EventExpose evnt)
        {
            DrawLayout();

            evnt.Window.DrawDrawable(Style.BackgroundGC(StateType.Normal), pixmap,
                0, 0, 0, 0, allocation.Width, allocation.Height);

            return true;
        }

        protected override bool OnLeaveNotifyEvent(EventCrossing evnt)
        {
            base.OnLeaveNotifyEvent(evnt);
            toolTip.Text = string.Empty;
            return true;
        }

        /// <summary>
        /// Column start time is column times the interval in minutes, e.g. a 30-minute interval and
        /// column 5 give 150 minutes, shown as 2:30 to 3:00.
        /// </summary>
        private void updateToolTip(int column)
        {
            var toolTipText = new StringBuilder(day);
            toolTipText.Append(", ");
            var startTime = new DateTime(2000, 1, 1,
                parent.intervalLength.ValueAsInt * column / 60,
                parent.intervalLength.ValueAsInt * column % 60, 0);
            toolTipText.Append(startTime.ToShortTimeString());
            toolTipText.Append(" to ");
            var endTime = startTime.AddMinutes(parent.intervalLength.ValueAsInt);
            toolTipText.Append(endTime.ToShortTimeString());
            toolTipText.Append(", ");
            // A limit of 0 means unlimited; other limits are divided by 1024 and shown as kB/s,
            // e.g. 51200 gives 50kB/s.
            if (parent.limits[indexes[column]] == 0)
                toolTipText.Append("not limited");
            else
                toolTipText.Append(parent.limits[indexes[column]] / 1024 + "kB/s");
            toolTip.Text = toolTipText.ToString();
        }

        protected override bool OnMotionNotifyEvent(EventMotion evnt)
        {
            bool result = base.OnMotionNotifyEvent(evnt);

            // Until the first configure event there is no pixmap or allocation to map the pointer
            // onto.
            if (pixmap == null)
                return result;
            int x, y;
            ModifierType state;
            Gdk.Window window = evnt.Window;
            if (evnt.IsHint)
            {
                // For hint events the current pointer position and button state are fetched here,
                // which also lets further motion events through.
                window.GetPointer(out x, out y, out state);
            }
            else
            {
                x = (int) evnt.X;
                y = (int) evnt.Y;
                state = evnt.State;
            }

            int column = GetColumnAtPoint(x, y);

            if (0 <= column && column < NumColumns)
            {
                updateToolTip(column);
                // Painting happens only while button 1 is held, so plain hovering just updates the
                // label.
                bool widget_is_sensitive = (state & ModifierType.Button1Mask) != 0;
                if (widget_is_sensitive)
                    SetSelectedIndex(column, selectedColor, true);
            }
            return true;
        }

        /// <summary>
        /// Covers a click without any movement, which no motion event would report.
        /// </summary>
        protected override bool OnButtonReleaseEvent(EventButton evnt)
        {
            if (evnt.Button == 1 && pixmap != null)
            {
                int column = GetColumnAtPoint((int) evnt.X, (int) evnt.Y);
                if (0 <= column && column < NumColumns)
                {
                    SetSelectedIndex(column, selectedColor, true);
                    updateToolTip(column);
                }
            }
            return true;
        }

        protected void DrawLayout()
        {
            pixmap.DrawRectangle(Style.BackgroundGC(StateType.Normal), true,
                0, 0, allocation.Width, allocation.Height);

            Colormap colormap = Colormap.System;
            var gc = new Gdk.GC(pixmap);

            // Insensitive on its own or through its parent container draws every block grey.
            bool disabled = !Sensitive || !Parent.Sensitive;

            int start = 0;
            for (int column = 0; column < indexes.Length; ++column)
            {
                int index = indexes[column];
                // Column edges are computed from the total width to spread rounding: width 384
                // with 16 columns gives 24-pixel steps, each block drawn 23 pixels wide to leave a
                // one-pixel gap.
                int end = (column + 1) * allocation.Width / indexes.Length;
                var rect = new Rectangle(start, 1, end - start - 1, allocation.Height - 1);
                start = end;
                Color color = disabled ? DisabledScheduleBlockColor : selectableColors[index];
                colormap.AllocColor(ref color, true, true);
                gc.Foreground = color;
                pixmap.DrawRectangle(gc, true, rect);
            }
        }

        protected int GetColumnAtPoint(int x, int y)
        {
            // Scales x to a column index, e.g. x 100 of width 384 with 16 columns gives 4.17,
            // truncated to 4.
            return (int) ((double) x/allocation.Width*indexes.Length);
        }

        #region Nested type: IndexChange

        public delegate void IndexChange(object sender, int column, int newIndex);

        #endregion
    }
}
