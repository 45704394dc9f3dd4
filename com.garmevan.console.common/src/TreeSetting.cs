/*
 * Stores per-column visibility for a tree view: TreeSetting pairs a column name with a visible
 * flag, and TreeSettings is a typed list of them that can be searched by column name.
 */
using System;
using System.Collections.Generic;

namespace com.garmevan.console.common
{
	public class TreeSetting
	{
		private string colName;
		private bool visible;
		
		public TreeSetting(string colName, bool visible)
		{
			this.colName = colName;
			this.visible = visible;
		}
		public TreeSetting()
		{
			
		}

		public string ColName { get {	return colName; } 
								set {	colName = value; } }

		public bool Visible { get {return visible; } 
								set {	visible = value; } }

	}
	public class TreeSettings : System.Collections.CollectionBase
	{
		public TreeSetting this[int index]
		{
			get { return (TreeSetting) List[index]; }
			set { List[index] = value; }
		}
		
		public int Add(TreeSetting value)
		{
		return( List.Add( value ) ); 
		}
		
		public int IndexOf(TreeSetting value)
		{
		return( List.IndexOf(value) );   
		}
		
		public void Insert(int index, TreeSetting value)
		{
		List.Insert(index, value);
		}
		
		public void Remove(TreeSetting value) 
		{
		      List.Remove(value);
		 }
		
		public TreeSetting GetByName(string name)
		{
		     foreach (TreeSetting item in List)
		     {
			 // Exact, case-sensitive match; the first matching column wins, and null is returned
			 // when none matches.
			 if (item.ColName.Equals(name))
			 {
			     return item;
			 }
		     }
		     return null;
		}
	}
}
