/*
 * Tree store for a two-level option list: top-level rows are groups and their children are
 * options, with the display text in the first column and the object in the second. A hashtable
 * from OptionGroup to its tree iterator lets AppendOption put each option under its group's row,
 * creating the row on first use; groups compare by name, so same-named groups share a row.
 */
using System.Collections;
using System.Collections.Generic;

namespace com.garmevan.console.accountsview.profiling
{
	public class OptionTreeModel : Gtk.TreeStore{

		public enum Columns{NAME,OPTIONOBJ};
		private readonly Hashtable groupMap;
		private readonly bool showOptionValues;

		public OptionTreeModel(bool showOptionValues) :base(typeof(string),typeof(object)){
			this.groupMap = new Hashtable();
			this.showOptionValues = showOptionValues;
		}

		/// <summary>
		/// Walks only second-level rows, so group rows are never returned.
		/// </summary>
		public IEnumerable<Option> Options{
			get{
				Gtk.TreeIter iter;
				if (GetIterFirst(out iter)){
					Gtk.TreeIter childIter;
					do{
						if (IterChildren(out childIter,iter)){
							do{
								Option option = GetOption(childIter);
								if (option != null){
									yield return option;
								}
							}
							while(IterNext(ref childIter));
						}
					}
					while(IterNext(ref iter));
				}
			}
		}
		private void EnsureGroupAppended(OptionGroup group){
			if (! groupMap.ContainsKey(group)){
				groupMap[group] = this.AppendValues(group.name,group);
			}
		}
		/// <summary>
		/// Only forgets the iterator; the group's row stays in the store, and a later AppendOption
		/// for that group appends a new group row.
		/// </summary>
		public void EnsureGroupRemoved(OptionGroup group){
			if (groupMap.ContainsKey(group))
			{
				groupMap.Remove(group);
			}
		}
		public void AppendOption(Option option){
			EnsureGroupAppended(option.group);
			Gtk.TreeIter groupIter = (Gtk.TreeIter) groupMap[option.group];
			// With values shown, text longer than 30 characters is cut to its first 30 plus "...".
			string displayValue = showOptionValues?
				option.name + "=" + (option.SpecifiedValue.Length>30?option.SpecifiedValue.Substring(0,30)+"...":option.SpecifiedValue) 
				: option.name;
			AppendValues(groupIter,displayValue,option);
		}
		public void SetOption(Gtk.TreeIter it,Option option){
			string displayValue = showOptionValues?
				option.name + "=" + (option.SpecifiedValue.Length>30?option.SpecifiedValue.Substring(0,30)+"...":option.SpecifiedValue) 
				: option.name;
			SetValue(it,(int) Columns.NAME ,displayValue);
			SetValue(it,(int) Columns.OPTIONOBJ, option);	
		}

		public Option GetOption(Gtk.TreeIter iter){
			return GetValue(iter,(int) Columns.OPTIONOBJ) as Option;
		}

		/// <summary>
		/// Foreach stops at the first row whose callback returns true; when no option has the id,
		/// null is returned with a default iterator.
		/// </summary>
		public Option findOptionByClientSideId(string id,out Gtk.TreeIter iterOut){
			Gtk.TreeIter foundIter;
			Option foundOption=null;
			foundIter = new Gtk.TreeIter();
			Foreach( 
				(model,path,iterStr) => {
					Option opt = ((OptionTreeModel) model).GetOption(iterStr);
					if (opt != null && opt.clientsideId.Equals(id)){
						foundOption=opt;
						foundIter = iterStr;
						return true;
					}
					else{
						return false;
					}
				});
			iterOut=foundIter;
			return foundOption;
		}
	}
}
