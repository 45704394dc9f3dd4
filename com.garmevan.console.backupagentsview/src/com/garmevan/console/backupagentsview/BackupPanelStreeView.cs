/*
 * Declares a delegate that tests a tree row against caller-supplied data.
 */
using System;
using Gtk;
using com.garmevan.console.guiutil;
using NLog;

namespace com.garmevan.console.backupagentsview {
	public delegate bool TreeIterFunc(TreeIter iter, object userData);
}
