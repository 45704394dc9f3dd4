/*
 * Declares a parameterless filter event delegate and the interface a backup panel implements to
 * build, fill, clear and refresh itself.
 */
namespace com.garmevan.console.backupagentsview {
    public delegate void FilterEventHandler();

    public interface IBackupPanel {
        Gtk.Container createBackupPanel(bool OnlyForFolderSelection);
        Gtk.ActionGroup getPopupActions();
        void Clear();
        void updateBackupStreeStore(System.Collections.IList dirs);
        void Refresh();
        void ExpandFirstDriveOfBackupTree();
    }
}
