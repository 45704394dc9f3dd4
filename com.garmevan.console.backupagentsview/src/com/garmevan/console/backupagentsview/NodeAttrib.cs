using Gtk;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.backupagentsview {
    // Helper type that lets us keep track of the pane state of each directory pane
    internal struct NodeAttrib {
        /// <summary> indicates if the directory is fully selected </summary>
        public bool both;
        /// <summary> indicates if this directory represents a physical drive </summary>
        public bool drive;
        /// <summary> indicates if the directory is being excluded by its parent </summary>
        public bool excluded;
        /// <summary> indicates if the directory is being displayed via a filter </summary>
        public bool filter;
        /// <summary> indicates if the directory is (scheduled) within/filtered by its parent </summary>
        public bool inherited;
        /// <summary> indicates if this directory represents a network share </summary>
        public bool network;
        /// <summary> indicates if this directory should be for CP/PP profiled filtering </summary>
        public bool profiled;
        /// <summary> indicates if the directory is selected </summary>
        public bool selected;
        /// <summary> indicates if this directory is Partially Selected </summary>
        public bool someselected;
        /// <summary> indicates if this directory is part of an plugin </summary>
        public bool plugin;
    }


}
