/*
 * Carries a storage pool, its proposed selection value and a cancel flag.
 */
using Gtk;

namespace com.garmevan.console.guiutil
{
    public class BeforeSelectedPoolsChangedEventArgs
    {
        public StoragePool StoragePool;
        public bool NewValue;
        public bool Cancel;
    }
}
