/*
 * Horizontal and vertical paned containers that ask their second pane to repaint when the
 * move-handle signal fires or a new size is allocated. Both subclasses go through the static
 * helper, which queues a redraw of Child2 and does nothing while that slot is empty.
 */
using Gtk;

namespace com.garmevan.console.guiutil
{
    public class A5Paned
    {
        public static void RedrawPanedChild(Paned paned)
        {
            Widget PanedChild = paned.Child2;

            if (PanedChild != null)
            {
                PanedChild.QueueDraw();
            }
        }
    }

    public class A5HPaned : Gtk.HPaned
    {
        protected override bool OnMoveHandle(ScrollType scroll)
        {
            A5Paned.RedrawPanedChild(this);

            return base.OnMoveHandle(scroll);
        }

        protected override void OnSizeAllocated(Gdk.Rectangle allocation)
        {
            // Base allocation runs first so the queued redraw uses the child's new size.
            base.OnSizeAllocated(allocation);

            A5Paned.RedrawPanedChild(this);
        }
    }

    public class A5VPaned : Gtk.VPaned
    {
        protected override bool OnMoveHandle(ScrollType scroll)
        {
            A5Paned.RedrawPanedChild(this);
            return base.OnMoveHandle(scroll);
        }

        protected override void OnSizeAllocated(Gdk.Rectangle allocation)
        {
            base.OnSizeAllocated(allocation);

            A5Paned.RedrawPanedChild(this);
        }
    }
}
