/*
 * Provides the notification tab of the name server dialog: two entries for the global from and
 * group addresses, filled from the shared AccountServerInfo. UpdateChanges compares each entry
 * with info and adds NotifyFromAddress or NotifyToAddress for each difference. It writes the new
 * text into info only when test is false.
 */
using System.Collections.Generic;
using Gtk;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.storageview
{
	public class NameServerNotifyPage : NameServerPropertiesPage
	{
		readonly Entry fromAddress;
		readonly Entry toAddress;

        public NameServerPropertiesDialog ParentDialog { get; private set; }
	    #region Constructors

		public NameServerNotifyPage(NameServerPropertiesDialog parent, AccountServerInfo info) : base(info)
		{
		    ParentDialog = parent;
			var globalsLabel = new Label {Markup = "<b>Global Notifications</b>"};
			globalsLabel.SetAlignment(0, 0);
			
			// Six rows in one column. Row 3 stays empty, leaving a gap between the from entry and
			// the group label.
			var globalsTable = new Table(6, 1, false) {BorderWidth = 11, ColumnSpacing = 5, RowSpacing = 10};
			globalsTable.Attach(globalsLabel, 0, 1, 0, 1);

			var globalFromLabel = new WrapLabel(_("GlobalFromAddress"));
			globalFromLabel.SetAlignment(0, 0.5f);
			globalsTable.Attach(globalFromLabel, 0, 1, 1, 2);

			fromAddress = new Entry {Text = info.NotifyFromAddress};
			globalsTable.Attach(fromAddress, 0, 1, 2, 3);

			var globalToLabel = new WrapLabel(_("GlobalGroupAddress"));
			globalToLabel.SetAlignment(0, 0.5f);
			globalsTable.Attach(globalToLabel, 0, 1, 4, 5);

			toAddress = new Entry {Text = info.NotifyToAddress};
			globalsTable.Attach(toAddress, 0, 1, 5, 6);

		    PackStart(globalsTable, false, false, 0);
		}
		#endregion

		#region Methods

		public override void UpdateChanges(IList<string> changedKeys, bool test)
		{
			// The comparison is exact and untrimmed, so added spaces count as a change.
			if (fromAddress.Text != info.NotifyFromAddress)
			{
				changedKeys.Add("NotifyFromAddress");
				
				if (!test)
					info.NotifyFromAddress = fromAddress.Text;
			}
			
			if (toAddress.Text != info.NotifyToAddress)
			{
				changedKeys.Add("NotifyToAddress");
				
				if (!test)
					info.NotifyToAddress = toAddress.Text;
			}
		}

		#endregion
	}
}
