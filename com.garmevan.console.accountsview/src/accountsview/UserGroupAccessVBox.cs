/*
 * Shows a sortable, multi-select list of user or group names with their roles, with Add, Edit and
 * Delete buttons unless built read-only. Rows live in a ListStore whose columns are name, role,
 * ObjectType and stock icon id, and AddOrEditObjectWithRole inserts or updates them by name
 * ignoring case. Add and Edit only forward the click to the onAddClicked and onEditClicked events,
 * leaving the work to subscribers, while Delete removes the selected rows itself.
 */
using com.garmevan.console.common;
using com.garmevan.console.guiutil;
using Gtk;
using System;

namespace com.garmevan.console.accountsview
{
	public class UserGroupAccessVBox : VBox
	{
		public enum ObjectType
		{
			user,
			group,
			inherited
		}
		
		public UserGroupAccessVBox(bool readOnly) : base(false,0)
		{
		    this._treeView = new A5TreeView(new ListStore(typeof(string), typeof(string), typeof(ObjectType), typeof(string))) { EnableSearch = false };
			this._treeView.Selection.Mode = SelectionMode.Multiple;
			
			CellRendererPixbuf cellRendererPixbuf = new CellRendererPixbuf();
			CellRendererText cellRendererText = new CellRendererText();
			TreeViewColumn column = new TreeViewColumn
			{
				Title = "Name",
				SortColumnId = 0
			};
			column.PackStart(cellRendererPixbuf, false);
			column.PackStart(cellRendererText, true);
			// The icon comes from column 3 as a stock id and the text from column 0.
			column.SetAttributes(cellRendererPixbuf, new object[]
			{
				"stock_id",
				3
			});
			column.SetAttributes(cellRendererText, new object[]
			{
				"text",
				0
			});
			this._treeView.AppendColumn(column);
			this._treeView.AppendColumn("Role", new CellRendererText(), new object[]
			{
				"text",
				1
			}).SortColumnId = 1;

			ScrolledWindow scrolledWindow = new ScrolledWindow();
			scrolledWindow.AddWithViewport(this._treeView);
			PackStart(scrolledWindow, true, true, 0);
			
			// A read-only box gets no buttons, so its rows can't be changed from the UI.
			if (!readOnly)
			{
			    HButtonBox buttonBox = new HButtonBox();
			    Button newButton = new Button("Add")
				{
			        Name = "Add"
				};
				newButton.Clicked += this.OnAddButtonClicked;
				Button editButton = new Button("Edit")
				{
				    Name = "Edit"
				};
				editButton.Clicked += OnEditButtonClicked;
				Button deleteButton = new Button("Delete");
				deleteButton.Clicked += OnDeleteButtonClicked;
				buttonBox.PackStart(newButton);
				buttonBox.PackStart(editButton);
				buttonBox.PackStart(deleteButton);
				PackStart(buttonBox, false, false, 5);
			}
			ShowAll();
		}

	    public TreeView treeView => this._treeView;

        public int AddOrEditObjectWithRole(string objectName, string roleName, ObjectType objectType, bool allowEdit = true)
		{
			// A null name or role adds nothing yet still returns 0, the same value as success.
			if (objectName == null || roleName == null)
			{
				return 0;
			}
			TreeIter treeIter;
			bool createEntry = true;
			if (this._treeView.Model.GetIterFirst(out treeIter))
			{
				do
				{
					// ignoreCase is true, so "Admins" and "admins" match the same row.
					if (string.Compare((string)this._treeView.Model.GetValue(treeIter, 0), objectName, true) == 0)
					{
						createEntry = false;
						if (allowEdit)
						{
							((ListStore) this._treeView.Model).SetValue(treeIter, 1, roleName);
							break;
						}
						// With allowEdit false an existing name returns -1 and its role is left
						// unchanged.
						return -1;
					}
				}
				while (this._treeView.Model.IterNext(ref treeIter));
			}
			if (createEntry)
			{
				// Users and inherited entries get the user icon; only group gets the world icon.
				string icon = ImageStock.UserAccessUser.Name;
				if (objectType == ObjectType.group)
				{
					icon = ImageStock.UserAccessWorld.Name;
				}
				((ListStore)this._treeView.Model).AppendValues(objectName, roleName, objectType, icon);
			}
			return 0;
		}

		private void OnAddButtonClicked(object sender, EventArgs e)
		{
			if (this.onAddClicked != null)
			{
				this.onAddClicked(sender, e);
			}
		}

		private void OnEditButtonClicked(object sender, EventArgs e)
		{
			if (this.onEditClicked != null)
			{
				this.onEditClicked(sender, e);
			}
		}

		private void OnDeleteButtonClicked(object sender, EventArgs e)
		{
			if (this._treeView.Model.GetIterFirst(out TreeIter treeIter))
			{
				do
				{
					if (this._treeView.Selection.IterIsSelected(treeIter))
					{
						ObjectType id = (ObjectType)treeView.Model.GetValue(treeIter, 2);
                        
                        ((ListStore)this._treeView.Model).Remove(ref treeIter);
                        // After a removal the scan restarts from the first row; once the last row
                        // is gone GetIterFirst finds nothing, the iterator is invalid and the loop
                        // ends.
                        this._treeView.Model.GetIterFirst(out treeIter);
					}
					else
					{
						// IterNext past the last row leaves the iterator invalid, which ends the
						// loop.
						this._treeView.Model.IterNext(ref treeIter);
					}
				}
				while (((ListStore)this._treeView.Model).IterIsValid(treeIter));
			}
		}

		/// <summary>
		/// Raised from the Add button with the button as sender; with no subscribers the click does
		/// nothing.
		/// </summary>
		public event EventHandler onAddClicked;

		public event EventHandler onEditClicked;

		private readonly TreeView _treeView;

	}
}
