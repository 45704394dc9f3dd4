/*
 * Builds a GTK properties page for turning on group profiling, choosing which options to enforce,
 * and listing filters and inclusion paths, and converts that state to and from a ProfiledSettings
 * XML fragment. The constructor loads two sections from the Glade file: OptionEnforcementSection
 * moves options between an available list and an enforced list, and InclusionsSection keeps
 * filters and inclusions in two ListStores. In those stores column 2 holds the Filter or Inclusion
 * object, while columns 0 and 1 hold display text. ToXML reads both sections into PropertySet
 * elements, and fromXML parses them back, filters before inclusions, because inclusions name their
 * filters. Editing or deleting a filter repoints or deletes the inclusions that use its name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Gtk;
using CookComputing.XmlRpc;
using Glade;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using com.garmevan.console.accountsview;
using com.garmevan.console.accountsview.profiling;
using com.garmevan.console.accountsview.glade;

namespace com.garmevan.console.accountsview {
	/// <summary>
	/// The enable check button gates the whole page: when it is unchecked, ToXML yields an empty
	/// string and both sections are made insensitive.
	/// </summary>
	public class GroupProfilingPage : com.garmevan.console.guiutil.PropertiesPage {
		public Gtk.CheckButton chkEnable;
		private readonly InclusionsSection inclusionsSection;
		private readonly OptionEnforcementSection optionEnforcementSection;

		/// <summary>
		/// Uses a non-homogeneous box with 5 pixels of spacing.
		/// </summary>
		public GroupProfilingPage(Gtk.Window parent)
			: this(parent, false, 5) {
		}

		public GroupProfilingPage(Gtk.Window parent, bool homogeneous, int spacing)
			: base(homogeneous, spacing) {
			
			VBox vbox = new VBox(false, 5);

			this.chkEnable = new CheckButton(_("Enable_Profiling"));
			// Toggled fires only when the state actually changes, so GuiSensitiveRefresh exists to
			// apply the current state without a toggle.
			this.chkEnable.Toggled += new EventHandler(OnChkEnableToggled);
			vbox.PackStart(this.chkEnable, false, false, 0);

			// Each section loads its own subtree of the Glade file; the parent window is kept as
			// the owner of the modal editors the sections open.
			this.optionEnforcementSection = new OptionEnforcementSection(parent);
			vbox.PackStart(this.optionEnforcementSection.SectionWidget, true, true, 0);

			this.inclusionsSection = new InclusionsSection(parent);
			vbox.PackStart(this.inclusionsSection.SectionWidget, true, true, 0);

			
			// The vbox is wrapped in an hbox and packed with 5 pixels of padding, which gives the
			// page a margin on every side.
			HBox hbox = new HBox(false, 0);
			hbox.PackStart(vbox, true, true, 0);
			this.PackStart(hbox, true, true, (uint) 5);
			vbox.ShowAll();
		}

		/// <summary>
		/// Writes the XML into a memory stream, parses it back into an XmlDocument and returns its
		/// InnerXml, so a malformed result fails in Load instead of reaching the caller.
		/// </summary>
		public string ToXML() {
			// A disabled page produces an empty string rather than an empty ProfiledSettings
			// element.
			if(!this.chkEnable.Active)
				return string.Empty;

			MemoryStream stream = new MemoryStream();
			XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8) {
				Formatting = Formatting.Indented,
				Indentation = 2,
				Namespaces = false
			};

			// Resulting shape: ProfiledSettings holds a PropertySet for a5backup.properties, then
			// one for system2.properties; each PropertySet contains Property elements with a Name
			// attribute and the value as text.
			writer.WriteStartElement("ProfiledSettings");

			// Write property set for a5backup.properties
			writer.WriteStartElement("PropertySet");
			writer.WriteAttributeString("File", "a5backup.properties");
			// Only enforced options whose clientsideFile names this file go into this set; options
			// naming any other file appear in neither PropertySet.
			foreach(Option option in this.optionEnforcementSection.EnforcedOptions)
				if(option.clientsideFile.Equals("a5backup.properties"))
					option.ToXMLPropertyString(writer);
			writer.WriteEndElement(); // </PropertySet File="a5backup.properties">

			// Write property set for system2.properties
			writer.WriteStartElement("PropertySet");
			writer.WriteAttributeString("File", "system2.properties");

			writer.WriteStartElement("Property");
			writer.WriteAttributeString("Name", "inclusions.filters");
			bool firstTime = true;
			foreach(Filter filter in this.inclusionsSection.Filters) {
				// The flag keeps a comma from being written before the first entry; with no
				// filters the Property element is left empty.
				if(firstTime) firstTime = false; else writer.WriteString(",");
				writer.WriteString("\"");
				writer.WriteString(filter.ToString());
				writer.WriteString("\"");
			}
			writer.WriteEndElement(); // </Property>

			writer.WriteStartElement("Property");
			writer.WriteAttributeString("Name", "inclusions");
			firstTime = true;
			// Each entry is Inclusion.ToString in quotes, e.g. "C:\data=docs" for a filtered
			// folder, "C:\logs\" for an unfiltered folder and "C:\a.txt" for a single file.
			foreach(Inclusion inclusion in this.inclusionsSection.Inclusions) {
				if(firstTime) firstTime = false; else writer.WriteString(",");
				writer.WriteString("\"");
				writer.WriteString(inclusion.ToString());
				writer.WriteString("\"");
			}
			writer.WriteEndElement(); // </Property>

			// Enforced options for system2.properties follow the two fixed inclusion properties
			// inside the same PropertySet.
			foreach(Option option in this.optionEnforcementSection.EnforcedOptions)
				if(option.clientsideFile.Equals("system2.properties"))
					option.ToXMLPropertyString(writer);

			writer.WriteEndElement(); // </PropertySet File="system2.properties">"

			writer.WriteEndElement(); // </ProfiledSettings>
			// Flushing pushes the buffered text into the stream before it is read back.
			writer.Flush();
			XmlDocument doc = new XmlDocument();
			// The writer leaves the position at the end of the stream, so without the rewind Load
			// would find no content and throw.
			stream.Position = 0; // important!!!
			doc.Load(stream);
			writer.Close();
			return doc.InnerXml;
		}

		/// <summary>
		/// A null element means no profiling settings exist, so the page is simply disabled.
		/// Otherwise the lists are filled from the XML and the page is enabled.
		/// </summary>
		public void fromXML(XmlElement el) {
			if(el != null) {
				// get extra properties
				XmlNode inclusionsFilters = el.SelectSingleNode("//PropertySet[@File='system2.properties']/Property[@Name='inclusions.filters']");
				// Filters must be loaded before inclusions, because the InlusionsCSV setter
				// resolves each filter name against the filters store as it stands.
				if(inclusionsFilters != null)
					this.inclusionsSection.FiltersCSV = inclusionsFilters.InnerText;

				XmlNode inclusions = el.SelectSingleNode("//PropertySet[@File='system2.properties']/Property[@Name='inclusions']");
				if(inclusions != null)
					this.inclusionsSection.InlusionsCSV = inclusions.InnerText;

				// Every remaining Property in any PropertySet is treated as an enforced option. A
				// Property with no Name attribute fails both != comparisons in XPath and is
				// skipped.
				XmlNodeList properties = el.SelectNodes("//PropertySet/Property[@Name!='inclusions.filters' and @Name!='inclusions']");
				if(properties != null) {
					foreach(XmlElement property in properties)
						this.optionEnforcementSection.EnforceOption(property);
				}

				// Setting Active fires Toggled only when the value changes; if the box was already
				// checked, section sensitivity is not refreshed here.
				this.chkEnable.Active = true;
			}
			else {
				this.chkEnable.Active = false;
			}
		}

		public override void ValidateProperties() {
		}

		/// <summary>
		/// Reapplies section sensitivity from the current check box state without changing it, e.g.
		/// after fromXML sets a value equal to the old one.
		/// </summary>
		public void GuiSensitiveRefresh() {
			OnChkEnableToggled(chkEnable, new EventArgs());
		}

		private void OnChkEnableToggled(object sender, EventArgs e) {
			// The sender is cast to CheckButton; GuiSensitiveRefresh passes chkEnable so the cast
			// holds on that path too.
			bool active = ((CheckButton) sender).Active;
			this.optionEnforcementSection.SectionWidget.Sensitive = active;
			this.inclusionsSection.SectionWidget.Sensitive = active;
		}

		/// <summary>
		/// A named filter spec. ToString yields name=spec, e.g. Filter("docs", "*.doc") gives
		/// "docs=*.doc". The FiltersCSV setter splits at the first '=', so a name that contains '='
		/// would be read back as a shorter name and a longer spec.
		/// </summary>
		public class Filter {
			public string name;
			public string spec;

			public Filter() {
			}

			public Filter(string name, string spec) {
				this.name = name;
				this.spec = spec;
			}

			public override string ToString() {
				return new StringBuilder()
					.Append(this.name)
					.Append("=")
					.Append(this.spec).ToString();

			}
		}

		/// <summary>
		/// An inclusion path with an optional filter, plus a flag that marks a single file as
		/// opposed to a folder.
		/// </summary>
		public class Inclusion {
			public Filter filter;
			public bool isSingleFile;
			public string path;

			public override string ToString() {
				StringBuilder str = new StringBuilder();
				str.Append(this.path);
				// Three cases: a filtered path gets =filtername, e.g. "C:\data=docs"; an
				// unfiltered folder without a trailing separator gets "\" appended, e.g. "C:\logs"
				// becomes "C:\logs\"; a single file is written as the bare path. The trailing
				// separator is what lets the InlusionsCSV setter tell an unfiltered folder from a
				// single file.
				if(this.filter != null)
					str.Append("=").Append(this.filter.name);
				else if(!this.isSingleFile && 
					!this.path.EndsWith("/") && !this.path.EndsWith(@"\"))
						str.Append(@"\");
				return str.ToString();
			}
		}

		/// <summary>
		/// Manages the filters and inclusions lists in the Glade frame_Inclusions frame, together
		/// with the add, edit and remove handlers and the two modal editors.
		/// </summary>
		protected class InclusionsSection {
			[Widget] private Gtk.Button btnFilterEdit;
			[Widget] private Gtk.Button btnFilterRemove;
			[Widget] private Gtk.Button btnInclusionEdit;
			[Widget] private Gtk.Button btnInclusionRemove;
			[Widget] private Gtk.Frame frame_Inclusions;

			[Widget] private Gtk.TreeView treeview_filters;
			[Widget] private Gtk.TreeView treeview_inclusions;
			
			/// <summary>
			/// Filter rows are laid out as column 0 name, column 1 spec and column 2 the Filter
			/// object that readers use.
			/// </summary>
			private readonly Gtk.ListStore filters;
			/// <summary>
			/// Inclusion rows are laid out as column 0 path, column 1 filter name or "" and column
			/// 2 the Inclusion object.
			/// </summary>
			private readonly Gtk.ListStore inclusions;
			private readonly Gtk.Window parentDialog;

			/// <summary>
			/// Callback for ForeachInclusionUsingFilter. Returning true stops the walk, as with
			/// TreeModel.Foreach.
			/// </summary>
			public delegate bool ForeachInclusionUsingFilterFunc(Gtk.TreeIter iter, Inclusion inclusion);

			public InclusionsSection(Gtk.Window parentDialog) {
				this.parentDialog = parentDialog;
				// Autoconnect binds the [Widget] fields by widget name and hooks up the
				// Glade-declared signal handlers such as the _Clicked methods.
				Glade.XML gxml = new Glade.XML(null, "accountsview.Profiling.glade", "frame_Inclusions", string.Empty);
				gxml.Autoconnect(this);

				this.filters = new ListStore(typeof (string), typeof (string), typeof (Filter));
				Gtk.TreeViewColumn col = new TreeViewColumn("Name", new Gtk.CellRendererText(), "text", 0) { MinWidth = 100 };
				this.treeview_filters.AppendColumn(col);
				this.treeview_filters.AppendColumn("Spec", new Gtk.CellRendererText(), "text", 1);
				this.treeview_filters.Model = this.filters;
				// Focus and selection changes both refresh the edit and remove buttons, so they
				// follow the current row.
				this.treeview_filters.FocusInEvent += delegate { updateFilterButtons(); };
				this.treeview_filters.FocusOutEvent += delegate { updateFilterButtons(); };
				this.treeview_filters.Selection.Changed += delegate { updateFilterButtons(); };

				this.inclusions = new ListStore(typeof (string), typeof (string), typeof (Inclusion));
				col = new TreeViewColumn("Path", new Gtk.CellRendererText(), "text", 0) { MinWidth = 200 };
				this.treeview_inclusions.AppendColumn(col);
				this.treeview_inclusions.AppendColumn("Filter", new Gtk.CellRendererText(), "text", 1);
				this.treeview_inclusions.Model = this.inclusions;
				this.treeview_inclusions.FocusInEvent += delegate { updateInclusionButtons(); };
				this.treeview_inclusions.FocusOutEvent += delegate { updateInclusionButtons(); };
				this.treeview_inclusions.Selection.Changed += delegate { updateInclusionButtons(); };
				
				// Nothing is selected yet, so these calls start both edit and remove buttons
				// disabled.
				updateFilterButtons();
				updateInclusionButtons();
			}

			/// <summary>
			/// Reads lazily: rows are fetched in store order each time the sequence is enumerated,
			/// so ToXML sees the current contents.
			/// </summary>
			public IEnumerable<Filter> Filters {
				get {
					TreeIter iter;
					if(this.filters.GetIterFirst(out iter)) {
						do {
							yield return this.filters.GetValue(iter, 2) as Filter;
						} while(this.filters.IterNext(ref iter));
					}
				}
			}

			public string FiltersCSV {
				get {
					StringBuilder filtersCSV = new StringBuilder();
					bool firstTime = true;
					foreach(Filter filter in this.Filters) {
						if(firstTime) firstTime = false; else filtersCSV.Append(",");
						filtersCSV.Append("\"");
						filtersCSV.Append(filter.ToString());
						filtersCSV.Append("\"");
					}
					return filtersCSV.ToString();
				}
				set {
					// The store is cleared before parsing, so setting the property replaces all
					// filters. Entries without '=' are dropped, and "docs=*.doc" becomes name docs
					// with spec *.doc.
					IList<string> extraFilters = Utils.CSVtoList<string>(value);
					this.filters.Clear();
					foreach(string filter in extraFilters) {
						int pos = filter.IndexOf('=');
						if(pos != -1) {
							string name = filter.Substring(0, pos);
							string spec = filter.Substring(pos + 1);
							this.filters.AppendValues(name, spec, new Filter(name, spec));
						}
					}
				}
			}

			public string InlusionsCSV {
				get {
					StringBuilder filtersCSV = new StringBuilder();
					bool firstTime = true;
					foreach(Inclusion inclusion in this.Inclusions) {
						if(firstTime) firstTime = false; else filtersCSV.Append(",");
						filtersCSV.Append("\"");
						filtersCSV.Append(inclusion.ToString());
						filtersCSV.Append("\"");
					}
					return filtersCSV.ToString();
				}
				set {
					IList<string> inclusionColl = Utils.CSVtoList<string>(value);
					this.inclusions.Clear();
					foreach(string inclusion in inclusionColl) {
						// An entry with '=' is split at the first '=' into a path and a filter
						// name and treated as a filtered folder. If no filter of that name exists,
						// inc.filter stays null while column 1 still shows the name.
						int pos = inclusion.IndexOf('=');
						if(pos != -1) {
							string path = inclusion.Substring(0, pos);
							string filtername = inclusion.Substring(pos + 1);
							Filter filter;
							Inclusion inc = new Inclusion() {
								path = path
							};
							findFilterByName(filtername, out filter);
							inc.filter = filter;
							inc.isSingleFile = false; // single file inclusions don't have a filter
							this.inclusions.AppendValues(path, filtername, inc);
						}
						else if(inclusion.Trim().Length > 0) {
							// its a single file inclusion
							Inclusion inc = new Inclusion() {
								path = inclusion,
								filter = null,
								isSingleFile = !inclusion.EndsWith("/") && !inclusion.EndsWith(@"\")
							};
							this.inclusions.AppendValues(inclusion, "", inc);							
						}
					}
				}
			}

			public IEnumerable<Inclusion> Inclusions {
				get {
					TreeIter iter;
					if(this.inclusions.GetIterFirst(out iter)) {
						do {
							yield return this.inclusions.GetValue(iter, 2) as Inclusion;
						} while(this.inclusions.IterNext(ref iter));
					}
				}
			}

			public Gtk.Widget SectionWidget { get { return frame_Inclusions; } }

			/// <summary>
			/// Compares names ordinally and ignoring case, so "DOCS" finds "docs". The walk stops
			/// at the first match, and the result reports whether one was found.
			/// </summary>
			public bool findFilterByName(string name, out Filter fil) {
				Filter foundFilter = null;
				this.filters.Foreach(delegate(TreeModel model, TreePath path, TreeIter iter) {
					string filtername = model.GetValue(iter, 0) as string;
					if(filtername != null && filtername.Equals(name, StringComparison.OrdinalIgnoreCase)) {
						foundFilter = model.GetValue(iter, 2) as Filter;
						return true;
					}
					else
						return false;
				});
				fil = foundFilter;
				return fil != null;
			}

			/// <summary>
			/// Matches inclusions by filter name ignoring case, not by object reference. This lets
			/// btnFilterEdit find dependents through the old Filter object's name after the row
			/// already holds the new object.
			/// </summary>
			protected void ForeachInclusionUsingFilter(Filter fil, ForeachInclusionUsingFilterFunc func) {
				if(fil == null) {
					throw new ArgumentNullException("fil");
				}
				if(func == null) {
					throw new ArgumentNullException("func");
				}
				this.inclusions.Foreach(delegate(TreeModel model, TreePath path, TreeIter iter) {
					Inclusion inc = model.GetValue(iter, 2) as Inclusion;
					if(inc != null && inc.filter != null && inc.filter.name.Equals(fil.name, StringComparison.OrdinalIgnoreCase)) {
						return func(iter, inc);
					}
					else
						return false;
				});
			}

			/// <summary>
			/// The callback returns false, so every inclusion row is visited and counted.
			/// </summary>
			protected int countInclusionsUsingFilter(Filter fil) {
				if(fil == null) {
					throw new ArgumentNullException("fil");
				}
				int count = 0;
				ForeachInclusionUsingFilter(fil, delegate(TreeIter a, Inclusion b) {
					count++;
					return false;
				});
				return count;
			}

			private void updateFilterButtons() {
				// Edit and remove are enabled only when exactly one row is selected.
				this.btnFilterEdit.Sensitive = this.treeview_filters.Selection.CountSelectedRows() == 1;
				this.btnFilterRemove.Sensitive = this.btnFilterEdit.Sensitive;
			}

			private void updateInclusionButtons() {
				this.btnInclusionEdit.Sensitive = this.treeview_inclusions.Selection.CountSelectedRows() == 1;
				this.btnInclusionRemove.Sensitive = this.btnInclusionEdit.Sensitive;
			}

			#region Event Handlers
			/// <summary>
			/// Duplicate names are rejected case-insensitively through findFilterByName. Validation
			/// errors rethrown by getData land in the same catch and are shown in a dialog.
			/// </summary>
			private void btnFilterAdd_Clicked(object sender, EventArgs e) {
				try {
					FilterEditor editor = new FilterEditor(parentDialog, null);
					if((ResponseType)editor.RunModal() == ResponseType.Ok) {
						Filter newFilter = editor.getData();
						Filter oldFilter;
						if(this.findFilterByName(newFilter.name, out oldFilter)) {
							throw new Exception("A filter named " + newFilter.name + " already exist.");
						}
						this.filters.AppendValues(newFilter.name, newFilter.spec, newFilter);
					}
				}
				catch(Exception ex) {
					DialogUtils.ShowException(null, ex, false);
				}
			}

			/// <summary>
			/// The editor returns a new Filter, so the row is overwritten with it. Inclusions that
			/// used the old name are then repointed to the new object and show the new name, e.g.
			/// renaming docs to papers changes "C:\data=docs" to "C:\data=papers".
			/// </summary>
			private void btnFilterEdit_Clicked(object sender, EventArgs e) {
				try {
					TreeIter iter;
					if(this.treeview_filters.Selection.GetSelected(out iter)) {
						Filter fil = this.filters.GetValue(iter, 2) as Filter;
						if(fil != null) {
							FilterEditor editor = new FilterEditor(parentDialog, fil);
							if((ResponseType)editor.RunModal() == ResponseType.Ok) {
								Filter newFilter = editor.getData();
								this.filters.SetValue(iter, 0, newFilter.name);
								this.filters.SetValue(iter, 1, newFilter.spec);
								this.filters.SetValue(iter, 2, newFilter);
								this.ForeachInclusionUsingFilter(fil, delegate(TreeIter iterator, Inclusion inc) {
									inc.filter = newFilter;
									this.inclusions.SetValue(iterator, 0,inc.path);
									this.inclusions.SetValue(iterator, 1,inc.filter.name);
									this.inclusions.SetValue(iterator, 2,inc);
									return false;
								});
							}
						}
						else {
							throw new Exception("Item not available.");
						}
					}
					else {
						throw new Exception("Nothing selected to edit.");
					}
				}
				catch(Exception ex) {
					DialogUtils.ShowException(null, ex, false);
				}
			}

			private void btnFilterRemove_Clicked(object sender, EventArgs e) {
				try {
					TreeIter iter;
					if(this.treeview_filters.Selection.GetSelected(out iter)) {
						// Deletion needs a confirmation; a second one follows if any inclusion
						// still depends on the filter.
						if((int) DialogUtils.ConfirmDialog((Gtk.Window) ((Gtk.Widget) sender).Toplevel, "Delete the selected filter entry?") ==
						   (int) ResponseType.Yes) {
							Filter fil = this.filters.GetValue(iter, 2) as Filter;
							bool cancel = false;
							// A row without a Filter object makes the count throw
							// ArgumentNullException, which the catch below shows as an error.
							int count = countInclusionsUsingFilter(fil);
							if(count > 0) {
								StringBuilder msg = new StringBuilder();
								msg
									.Append(count).Append(" inclusion specification(s) uses this filter.")
									.Append("\nChoosing Yes will delete it also.")
									.Append("\nAre you sure you want to continue?");
								cancel = ((int) DialogUtils.ConfirmDialog((Gtk.Window) ((Gtk.Widget) sender).Toplevel, msg.ToString()) !=
								          (int) ResponseType.Yes);
								if(!cancel) {
									// Dependent rows are collected first and removed after the
									// walk, so the walk's iteration is not disturbed; ListStore
									// iterators stay valid while their rows exist.
									IList<TreeIter> removalList = new List<TreeIter>();
									this.ForeachInclusionUsingFilter(fil, delegate(TreeIter iterator, Inclusion inc) {
										removalList.Add(iterator);
										return false;
									});
									for(int i = 0; i < removalList.Count; i++) {
										TreeIter rIter = removalList[i];
										inclusions.Remove(ref rIter);
									}
								}
							}
							// Declining the second dialog keeps both the filter and its
							// inclusions.
							if(!cancel) {
								filters.Remove(ref iter);
							}
						}
					}
					else {
						throw new Exception("Nothing selected to delete.");
					}
				}
				catch(Exception ex) {
					DialogUtils.ShowException(null, ex, false);
				}
			}

			private void btnInclusionAdd_Clicked(object sender, EventArgs e) {
				try {
					// The editor's combo box uses the filters store itself as its model, so it
					// lists the current filter names.
					InclusionEditor editor = new InclusionEditor(parentDialog, this.filters, null);
					if((ResponseType)editor.RunModal() == ResponseType.Ok) {
						Inclusion inc = editor.getData();
						string filterName = inc.filter == null ? "" : inc.filter.name;
						inclusions.AppendValues(inc.path, filterName, inc);
					}
				}
				catch(Exception ex) {
					DialogUtils.ShowException(null, ex, false);
				}
			}

			/// <summary>
			/// The edited row is overwritten with the new Inclusion object returned by the editor.
			/// </summary>
			private void btnInclusionEdit_Clicked(object sender, EventArgs e) {
				try {
					TreeIter iter;
					if(this.treeview_inclusions.Selection.GetSelected(out iter)) {
						Inclusion inc = this.inclusions.GetValue(iter, 2) as Inclusion;
						if(inc != null) {
							InclusionEditor editor = new InclusionEditor(parentDialog, this.filters, inc);
							if((ResponseType)editor.RunModal() == ResponseType.Ok) {
								Inclusion newInc = editor.getData();
								this.inclusions.SetValue(iter, 0, newInc.path);
								this.inclusions.SetValue(iter, 1, newInc.filter == null ? "" : newInc.filter.name);
								this.inclusions.SetValue(iter, 2, newInc);
							}
						}
						else {
							throw new Exception("Item not available.");
						}
					}
					else {
						throw new Exception("Nothing selected to edit.");
					}
				}
				catch(Exception ex) {
					DialogUtils.ShowException(null, ex, false);
				}
			}

			private void btnInclusionRemove_Clicked(object sender, EventArgs e) {
				TreeIter iter;
				if(this.treeview_inclusions.Selection.GetSelected(out iter)) {
					// The dialog is parented to the toplevel of the clicked button.
					if((int) DialogUtils.ConfirmDialog((Gtk.Window) ((Gtk.Widget) sender).Toplevel, "Delete the selected inclusion entry?") ==
					   (int) ResponseType.Yes) {
						inclusions.Remove(ref iter);
					}
				}
			}
			#endregion

			#region Filter Editor
			/// <summary>
			/// Filter name and spec dialog. OK is enabled only while both entries are non-empty,
			/// and validate repeats that check. The result is captured in BeforeDestroy, and
			/// getData returns it or rethrows the captured error.
			/// </summary>
			private class FilterEditor : GladeDialogMediator {
				[Widget] protected Gtk.Button btnOK;
				[Widget] protected Gtk.Entry entryName;
				[Widget] protected Gtk.Entry entrySpec;

				public FilterEditor(Window parentDialog, Filter fil)
					: base(parentDialog, "accountsview.Profiling.glade", "dlgFilterEditor") {
					this.dialog.Title = fil == null ? "Add new Filter" : "Edit Filter...";
					if(fil != null) {
						this.entryName.Text = fil.name;
						this.entrySpec.Text = fil.spec;
						// The entry Changed handlers are attached after prefilling, so the OK
						// state has to be computed by hand here.
						this.UpdateControls();
					}
					else {
						this.btnOK.Sensitive = false;
					}
					this.entryName.Changed += new EventHandler(this.entry_Changed);
					this.entrySpec.Changed += new EventHandler(this.entry_Changed);
					// The entries are read while they still exist: RunModal destroys the dialog.
					this.BeforeDestroy += delegate { try { data = readData(); } catch(Exception ex) { invalid = ex; } };
				}

				/// <summary>
				/// Holds the Filter read at destroy time; invalid holds the exception raised by
				/// validate instead.
				/// </summary>
				private Filter data;
				private Exception invalid;

				private void entry_Changed(object sender, EventArgs e) {
					UpdateControls();
				}

				private void UpdateControls() {
					this.btnOK.Sensitive = entryName.Text.Length > 0 && entrySpec.Text.Length > 0;
				}

				public virtual void validate() {
					if(this.entryName.Text.Length == 0) {
						throw new Exception("The filter name must be supplied!");
					}
					if(this.entrySpec.Text.Length == 0) {
						throw new Exception("The Filter specification must be supplied!");
					}
				}

				/// <summary>
				/// Callers invoke this only after an Ok response; a stored validation error
				/// surfaces here as an exception.
				/// </summary>
				public Filter getData() {
					if(invalid != null) throw invalid;
					return data;
				}

				private Filter readData() {
					this.validate();
					return new Filter(this.entryName.Text, this.entrySpec.Text);
				}
			}
			#endregion

			#region Inclusion Editor
			/// <summary>
			/// Inclusion dialog with three modes: single file, plain folder, or folder with a
			/// filter chosen from the shared filters store. The combo box shows column 0 and reads
			/// the Filter from column 2.
			/// </summary>
			private class InclusionEditor : GladeDialogMediator {
				[Widget] protected Gtk.Button btnOK;
				[Widget] protected Gtk.ComboBox comboFilter;
				[Widget] protected Gtk.Entry entryPath;
				[Widget] protected Gtk.RadioButton rbFile;
				[Widget] protected Gtk.RadioButton rbFilteredFolder;
				[Widget] protected Gtk.RadioButton rbFolder;

				public InclusionEditor(Window parentDialog, TreeModel filters, Inclusion inclusion)
					: base(parentDialog, "accountsview.Profiling.glade", "dlgInclusionEditor") {
					if(filters == null) {
						throw new ArgumentNullException("filters");
					}
					this.dialog.Title = inclusion == null ? "Add new Inclusion" : "Edit inclusion...";

					// Filtered folder is the default mode. Its Toggled handler fires when the mode
					// is entered or left, keeping the combo box sensitive only in that mode.
					this.rbFilteredFolder.Active = true;

					this.rbFilteredFolder.Toggled += delegate { this.UpdateFilterSensitivity(); };

					comboFilter.Model = filters;
					CellRendererText cell = new CellRendererText();
					comboFilter.PackStart(cell, true);
					comboFilter.AddAttribute(cell, "text", 0);

					if(inclusion != null) {
						entryPath.Text = inclusion.path;
						if(inclusion.isSingleFile) {
							rbFile.Active = true;
						}
						else if(inclusion.filter != null) {
							rbFilteredFolder.Active = true;
							// Selects the combo row that holds the same Filter object as the
							// inclusion. btnFilterEdit repoints inclusions to the new object, so
							// this reference check keeps finding the row.
							filters.Foreach(delegate(TreeModel model, TreePath path, TreeIter iter) {
								Filter fil = model.GetValue(iter, 2) as Filter;
								if(ReferenceEquals(fil, inclusion.filter)) {
									comboFilter.SetActiveIter(iter);
									return true;
								}
								else return false;
							});
						}
						else {
							rbFolder.Active = true;
						}
						// Prefilled values are checked once here, because the Changed handlers are
						// attached below.
						this.UpdateOKBtnSensitivity();
					}
					else {
						this.btnOK.Sensitive = false;
					}

					this.entryPath.Changed += delegate { UpdateOKBtnSensitivity(); };
					this.comboFilter.Changed += delegate { this.UpdateOKBtnSensitivity(); };
					// The widgets are read while they still exist: RunModal destroys the dialog.
					this.BeforeDestroy += delegate { try { data = readData(); } catch(Exception ex) { invalid = ex; } };
				}

				private Inclusion data;
				private Exception invalid;

				private void UpdateFilterSensitivity() {
					this.comboFilter.Sensitive = this.rbFilteredFolder.Active;
					this.UpdateOKBtnSensitivity();
				}

				/// <summary>
				/// OK needs a path, a chosen filter when the combo box is active, and no trailing
				/// separator in file mode; e.g. file mode with "C:\logs\" keeps OK disabled.
				/// </summary>
				private void UpdateOKBtnSensitivity() {
					this.btnOK.Sensitive =
						this.entryPath.Text.Length > 0 &&
						(!this.comboFilter.Sensitive || !string.IsNullOrEmpty(this.comboFilter.ActiveText)) &&
						!isInValidFilePath();
				}

				private bool isInValidFilePath() {
					return (this.rbFile.Active && (this.entryPath.Text.EndsWith("/") || this.entryPath.Text.EndsWith(@"\")));
				}

				public virtual void Validate() {
					if(entryPath.Text.Length == 0) {
						throw new Exception("Path must be supplied!");
					}
					if(this.isInValidFilePath()) {
						throw new Exception("A file path can not end with a path seperator.");
					}
				}

				public Inclusion getData() {
					if(invalid != null) throw invalid;
					return data;
				}

				/// <summary>
				/// Only the filtered-folder mode carries a filter, taken from column 2 of the combo
				/// box model. Folder and file modes store null, and file mode also sets
				/// isSingleFile.
				/// </summary>
				private Inclusion readData() {
					this.Validate();
					Inclusion inc = new Inclusion() {
						path = this.entryPath.Text,
						isSingleFile = this.rbFile.Active
					};
					if(this.rbFilteredFolder.Active) {
						TreeIter iter;
						if(this.comboFilter.GetActiveIter(out iter)) {
							inc.filter = (Filter) this.comboFilter.Model.GetValue(iter, 2);
						}
						else {
							throw new Exception("No valid filter Selected");
						}
					}
					else {
						inc.filter = null;
					}
					return inc;
				}
			}
			#endregion
		}

		/// <summary>
		/// Two-list option chooser: the left tree lists options available from the name server, and
		/// the right tree lists enforced options. Options move between the two stores instead of
		/// being copied.
		/// </summary>
		protected class OptionEnforcementSection {
			[Widget] private Gtk.Button btnEnforce;
			[Widget] private Gtk.Button btnExempt;
			[Widget] private Gtk.Label lblDescription;
			[Widget] private Gtk.Frame option_enforcement_frame;
			[Widget] private Gtk.TreeView treeview_left;
			[Widget] private Gtk.TreeView treeview_right;
			
			private readonly OptionTreeModel left_store;
			private readonly Gtk.Window parentDialog;
			private readonly OptionTreeModel right_store;
			private int wrapWidth;

			public OptionEnforcementSection(Gtk.Window parentDialog) {
				this.parentDialog = parentDialog;

				Glade.XML gxml = new Glade.XML(null, "accountsview.Profiling.glade", "option_enforcement_frame", string.Empty);
				gxml.Autoconnect(this);

				// Set up left treeview
				this.left_store = new OptionTreeModel(false);
				this.treeview_left.AppendColumn("Option", new Gtk.CellRendererText(), "text", OptionTreeModel.Columns.NAME);
				this.treeview_left.Model = left_store;
				this.treeview_left.EnableSearch = false;
				// A load failure is only logged; the available list stays empty and the page is
				// still built.
				try {
					foreach(Option option in Option.LoadFromNameServer())
						left_store.AppendOption(option);
				}
				catch(Exception ex) {
					Console.WriteLine("Unable to load available profile options: " + ex.Message);
				}

				// Set up right treeview
				this.right_store = new OptionTreeModel(true);
				this.treeview_right.AppendColumn("Option", new Gtk.CellRendererText(), "text", OptionTreeModel.Columns.NAME);
				this.treeview_right.Model = right_store;
				this.treeview_right.EnableSearch = false;

				this.updateButtonSensitivities();

				this.treeview_left.FocusInEvent += delegate { updateButtonSensitivities(); };
				this.treeview_right.FocusInEvent += delegate { updateButtonSensitivities(); };
				this.treeview_left.FocusOutEvent += delegate { updateButtonSensitivities(); };
				this.treeview_right.FocusOutEvent += delegate { updateButtonSensitivities(); };

				// The null check covers a Glade file without this label. Word-char wrapping plus
				// the size handlers let the description wrap to the label's width.
				if(this.lblDescription != null) {
					this.lblDescription.Layout.Wrap = Pango.WrapMode.WordChar;
					lblDescription.SetAlignment(0, 0);
					lblDescription.SizeAllocated += lblDescription_SizeAllocated;
					lblDescription.SizeRequested += lblDescription_SizeRequested;
				}
			}

			public Gtk.Widget SectionWidget { get { return this.option_enforcement_frame; } }

			/// <summary>
			/// ToXML reads this sequence to write enforced options into their PropertySets.
			/// </summary>
			public IEnumerable<Option> EnforcedOptions { get { return this.right_store.Options; } }

			/// <summary>
			/// Finds the available option whose client-side id equals the Name attribute, gives it
			/// the XML text as ActualValue and moves it to the enforced list. Unknown names are
			/// only logged, and a repeated name finds nothing because the option has already moved.
			/// </summary>
			public void EnforceOption(XmlElement el) {
				if(el == null) {
					throw new ArgumentNullException("el");
				}
				string name = el.GetAttribute("Name");
				string val = el.InnerText;
				TreeIter iter;
				Option option = left_store.findOptionByClientSideId(name, out iter);
				if(option != null) {
					option.ActualValue = val;
					this.left_store.Remove(ref iter);
					this.right_store.AppendOption(option);
				}
				Console.WriteLine("Enforcing Option: " + name + "=" + val);

			}

			#region General Methods
			private void updateButtonSensitivities() {
				Option option;
				TreeIter iter;
				// Each button is enabled only when its tree has a selected row for which GetOption
				// yields an option.
				this.btnEnforce.Sensitive = getSelectedOption(this.treeview_left, out option, out iter);
				this.btnExempt.Sensitive = getSelectedOption(this.treeview_right, out option, out iter);
			}

			private static bool getSelectedOption(TreeView tv, out Option option, out TreeIter it) {
				option = null;
				if(tv.Selection.GetSelected(out it)) {
					option = ((OptionTreeModel) tv.Model).GetOption(it);
					return (option != null);
				}
				return false;
			}

			private void tryEnforceSelected() {
				Option option;
				TreeIter iter;
				if(getSelectedOption(this.treeview_left, out option, out iter)) {
					string value;
					// The option type's editor supplies the value; only an accepted edit sets
					// SpecifiedValue and moves the option to the enforced list.
					if(option.OptionType.Editor.executeEditor(this.parentDialog, option, out value)) {
						Console.WriteLine(option.clientsideId + "=" + value);
						option.SpecifiedValue = value;
						this.left_store.Remove(ref iter);
						this.right_store.AppendOption(option);
						updateButtonSensitivities();
					}
				}
			}

			private void tryEditSelected() {
				Option option;
				TreeIter iter;
				if(getSelectedOption(this.treeview_right, out option, out iter)) {
					string value;
					// Editing keeps the option in the enforced list; SetOption rewrites its row
					// with the new value.
					if(option.OptionType.Editor.executeEditor(parentDialog, option, out value)) {
						option.SpecifiedValue = value;
						right_store.SetOption(iter, option);
					}
				}
			}
			#endregion

			#region EventHandlers
			private void btnEnforce_Clicked(object sender, EventArgs e) {
				try {
					tryEnforceSelected();
				}
				catch(Exception ex) {
					Console.WriteLine(ex.Message);
				}
			}

			private void btnExempt_Clicked(object sender, EventArgs e) {
				try {
					Option option;
					TreeIter iter;
					if(getSelectedOption(this.treeview_right, out option, out iter)) {
						// add to new parent
						this.right_store.Remove(ref iter);
						this.left_store.AppendOption(option);
						this.updateButtonSensitivities();
					}
					// Then the first top-level row of the enforced tree left with no children is
					// removed along with the group entry for the moved option's group; break stops
					// after that row.
					if(right_store.GetIterFirst(out iter))
						do {
							if(right_store.GetPath(iter).Depth == 1 && !right_store.IterHasChild(iter)) {
								// this is a group with no children... delete it
								right_store.EnsureGroupRemoved(option.group);
								right_store.Remove(ref iter);
								break;
							}
						} while(right_store.IterNext(ref iter));
				}
				catch(Exception ex) {
					Console.WriteLine(ex.Message);
				}

			}

			private void treeview_left_RowActivated(object o, RowActivatedArgs args) {
				try {
					TreeIter iter;
					// The path is only checked to exist; tryEnforceSelected acts on the current
					// selection.
					if(left_store.GetIter(out iter, args.Path)) {
						tryEnforceSelected();
					}
				}
				catch(Exception ex) {
					Console.WriteLine(ex.Message);
				}
			}

			private void treeview_right_RowActivated(object o, RowActivatedArgs args) {
				try {
					TreeIter iter;
					if(right_store.GetIter(out iter, args.Path)) {
						tryEditSelected();
					}
				}
				catch(Exception ex) {
					Console.WriteLine(ex.Message);
				}
			}

			/// <summary>
			/// Refreshes the buttons and shows the selected option's description, or clears it when
			/// nothing or no option is selected; any error also clears it.
			/// </summary>
			private void treeview_CursorChanged(object sender, EventArgs e) {
				try {
					this.updateButtonSensitivities();
					// find descr for selected property option
					OptionTreeModel tm = ((sender as TreeView).Model as OptionTreeModel);
					TreeSelection selection = (sender as TreeView).Selection;
					TreeModel model;
					TreeIter iter;
					if(selection.GetSelected(out model, out iter)) {
						Option option = tm.GetOption(iter);
						if(option == null) this.lblDescription.Text = ""; else this.lblDescription.Text = option.description;
					}
					else {
						this.lblDescription.Text = String.Empty;
					}
				}
				catch(Exception ex) {
					Console.WriteLine(ex.Message);
					this.lblDescription.Text = String.Empty;
				}
			}

			private void lblDescription_SizeRequested(object o, SizeRequestedArgs args) {
				Requisition r = args.Requisition;
				int label_with, label_height;

				this.lblDescription.Layout.GetPixelSize(out label_with, out label_height);
				// width ignored in vertical boxes
				r.Width = 0;
				r.Height = label_height;
			}

			/// <summary>
			/// A width change queues a resize so the wrapped height is measured again. The Pango
			/// layout width is in Pango units, e.g. 300 px × PangoScale 1024 = 307200.
			/// </summary>
			private void lblDescription_SizeAllocated(object o, SizeAllocatedArgs args) {
				if(this.wrapWidth != args.Allocation.Width)
					this.lblDescription.QueueResize();
				this.wrapWidth = args.Allocation.Width;
				this.lblDescription.Layout.Width = Convert.ToInt32(this.wrapWidth * Pango.Scale.PangoScale);
			}


			/// <summary>
			/// Leaving the available tree clears the description.
			/// </summary>
			private void treeview_left_FocusOutEvent(object o, FocusOutEventArgs args) {
				this.lblDescription.Text = String.Empty;
			}
			#endregion
		}
	}
}
