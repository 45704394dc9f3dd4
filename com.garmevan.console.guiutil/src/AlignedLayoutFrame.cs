/*
 * Frame base class that keeps header labels and value labels in two horizontal size groups, so
 * every label in a group is given the same width. Passing a previous frame to either constructor
 * reuses its groups instead of making new ones, which lines up columns across a chain of frames;
 * passing null starts a new chain.
 */
using Gdk;
using Gtk;
using com.garmevan.console.common;

namespace com.garmevan.console.guiutil
{
    public class AlignedLayoutFrame : Frame
    {
        private readonly SizeGroup headerLabelsGroup;
        private readonly SizeGroup valueLabelsGroup;

        public AlignedLayoutFrame(AlignedLayoutFrame prev)
        {
            if (prev == null)
            {
                headerLabelsGroup = new SizeGroup(SizeGroupMode.Horizontal);
                valueLabelsGroup = new SizeGroup(SizeGroupMode.Horizontal);
            }
            else
            {
                headerLabelsGroup = prev.HeaderLabelsGroup;
                valueLabelsGroup = prev.ValueLabelsGroup;
            }
        }

        public AlignedLayoutFrame(string label, AlignedLayoutFrame prev) : base(label)
        {
            if (prev == null)
            {
                headerLabelsGroup = new SizeGroup(SizeGroupMode.Horizontal);
                valueLabelsGroup = new SizeGroup(SizeGroupMode.Horizontal);
            }
            else
            {
                headerLabelsGroup = prev.HeaderLabelsGroup;
                valueLabelsGroup = prev.ValueLabelsGroup;
            }
        }

        public SizeGroup HeaderLabelsGroup
        {
            get { return headerLabelsGroup; }
        }

        public SizeGroup ValueLabelsGroup
        {
            get { return valueLabelsGroup; }
        }

        public Label NewHeaderLabel(string text, int hAlign)
        {
            // hAlign becomes the label's xalign: 0 aligns text left, 1 right; Yalign 1 keeps text
            // at the bottom of its cell.
            var label = new Label(text)
            {
                Xalign = (float)hAlign,
                Yalign = 1f
            };
            // Joining the group is what makes this label as wide as the widest header in the
            // chain.
            headerLabelsGroup.AddWidget(label);
            return label;
        }

        public Label NewValueLabel(string text, int hAlign)
        {
            var label = new Label(text)
            {
                Xalign = (float)hAlign,
                Yalign = 1f
            };
            valueLabelsGroup.AddWidget(label);
            return label;
        }
    }
}
