using System.Linq;
using Gtk;

namespace tests
{
    /// <summary>Steps on the main window's own dialogs.</summary>
    public partial class ConsoleDriver
    {
        /// <summary>
        /// The About box's version text as drawn: its height in pixels, and "seen" when its colour
        /// differs from the ground it stands on ("unseen" when not).
        /// </summary>
        public string AboutVersion(string window) => OnGtk(() =>
        {
            Label label = Descendants(Window(window)).OfType<Label>().First(l => l.Text.StartsWith("Version: "));
            label.Layout.GetPixelSize(out int width, out int height);
            Gdk.Color text = label.Style.Foreground(StateType.Normal), ground = label.Parent.Style.Background(StateType.Normal);
            return height + "|" + (text.Red == ground.Red && text.Green == ground.Green && text.Blue == ground.Blue ? "unseen" : "seen");
        });
    }
}
