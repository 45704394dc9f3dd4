/*
 * Pixel constants for border widths and spacings, shared so boxes, frames, tables and wizard
 * frames across dialogs use the same gaps.
 */
namespace com.garmevan.console.guiutil
{
    public class Spacings
    {
        public const int BOX_BORDER_WIDTH = 10;
        public const int BOX_PACK_SPACING = 5;
        public const int BOX_SPACING = 5;
        public const int FRAME_BORDER_WIDTH = 10;
        public const int WIZARD_FRAME_BORDER_WIDTH = 3;
        public const int HBOX_SPACING = 5;
        public const int TABLE_BORDER_WIDTH = 5;
        public const int TABLE_SPACING = 5;
        public const int VBOX_SPACING = 10;
    }
}
