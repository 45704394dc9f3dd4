/*
 * Shows a framed pair of combo boxes for choosing a toolbar style and an icon size, with
 * properties that translate between combo indices and the GTK enums. The constructor builds the
 * combos before setting the properties, because both properties read and write the combos' Active
 * index.
 */
using Gtk;
using System;

namespace com.garmevan.console.mainview {
    public class ToolbarOptionsWidget : Frame {
        private readonly ComboBox sizeCombo;
        private readonly ComboBox styleCombo;

        public ToolbarOptionsWidget(string caption, ToolbarStyle style, IconSize size) : base(caption) {
            Label styleLabel = new Label("Style: ");
            styleLabel.SetAlignment(0.0f, 0.5f);
            styleCombo = new ComboBox(new string[] {
                "Icons Only",
                "Text Only",
                "Icons & Text" });
            Label sizeLabel = new Label("   Icon Size: ");
            sizeLabel.SetAlignment(0.0f, 0.5f);
            sizeCombo = new ComboBox(new string[] {
                "Small",
                "Medium",
                "Large",
                "Extra Large" });
            HBox hBox31 = new HBox(false, 0);
            hBox31.PackStart(styleLabel, false, false, 0);
            hBox31.PackStart(styleCombo, false, false, 0);
            hBox31.PackStart(sizeLabel, false, false, 0);
            hBox31.PackStart(sizeCombo, false, false, 0);
            hBox31.BorderWidth = 10;
            this.BorderWidth = 5;
            this.Add(hBox31);
            ToolbarStyle = style;
            IconSize = size;
        }

        /// <summary>
        /// The combo index maps straight to the enum value, so the item order must follow
        /// ToolbarStyle: Icons 0, Text 1, Both 2.
        /// </summary>
        public ToolbarStyle ToolbarStyle {
            get {
                return (ToolbarStyle)Enum.ToObject(typeof(ToolbarStyle), styleCombo.Active);
            }
            set {
                styleCombo.Active = (int)value;
            }
        }
        public IconSize IconSize {
            get {
                // Index 3 reads back as Dnd, and so does the -1 index that means nothing is
                // selected.
                switch (sizeCombo.Active) {
                    case 0: return IconSize.SmallToolbar;
                    case 1: return IconSize.Button;
                    case 2: return IconSize.LargeToolbar;
                    default: return IconSize.Dnd;
                }
            }
            set {
                // Sizes other than these four leave the selection unchanged; in the constructor,
                // that means no item is selected.
                switch (value) {
                    case IconSize.SmallToolbar: sizeCombo.Active = 0; break;
                    case IconSize.Button: sizeCombo.Active = 1; break;
                    case IconSize.LargeToolbar: sizeCombo.Active = 2; break;
                    case IconSize.Dnd: sizeCombo.Active = 3; break;
                }
            }
        }
    }
}
