/*
 * Pairs a GTK tree iterator with the SelectedTree it was taken from, both fixed at construction.
 */
using Gtk;
using com.garmevan.console.guiutil;
using com.garmevan.console.common;

namespace com.garmevan.console.accountsview
{
    internal class SelectedTreeIter
    {
        public SelectedTreeIter(TreeIter iter, SelectedTree tree)
        {
            Iter = iter;
            Selection = tree;
        }

        public TreeIter Iter { get; private set; }

        public SelectedTree Selection { get; private set; }
    }


} 
