/*
 * Tree view column that also carries an enum identifier, exposed read-only through Id;
 * ExpertPropertiesPage tags its Name and Value columns with ExpertColumn members.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using Gtk;

namespace backupagentsview
{
	public class SortableTreeViewColumn : TreeViewColumn
	{
		private readonly Enum id;

		public SortableTreeViewColumn(Enum id, string title, CellRenderer cell, params object[] attrs) : base(title, cell,
		                                                                                                     attrs)
		{
			this.id = id;
		}

		public Enum Id
		{
			get { return id; }
		}
	}
}
