/*
 * Collects the organization, city, state, two-letter country code and email address for a
 * certificate request, and keeps OK disabled until every field passes a basic check. Callers read
 * the values from the public entries after the dialog returns Ok. The check runs again on each
 * change to any of the five entries.
 */
using System;
using Gtk;
using com.garmevan.console.guiutil;
using com.garmevan.ssl;

namespace com.garmevan.console.accountsview
{
	
    public class CertRequestDialog : SaveLayoutDialog
    {
        public CertRequestDialog(string title, Window parent)
            : base(title, parent, new object[] {Stock.Ok, ResponseType.Ok, Stock.Cancel, ResponseType.Cancel})
        {
			DefaultResponse = ResponseType.Cancel;			
			// OK starts disabled, and only OnEntryChanged enables it.
			SetResponseSensitive(ResponseType.Ok, false);
			
			HBox hbox = new HBox();
            Table table = new Table (5, 2, false)
            {
                RowSpacing = 4, 
                ColumnSpacing = 4, 
                BorderWidth = 10
                };
            hbox.PackStart (table, false, false, 0);
			
            Label label = new Label ("Organization Name:")
            {
                Xalign = 1
                };
            entOrg = new Entry ();
            entOrg.Changed += OnEntryChanged;
            table.Attach (label, 0, 1, 0, 1);
			table.Attach (entOrg, 1, 2, 0, 1);
			
            label = new Label ("City:")
            {
                Xalign = 1
                };
            entCity = new Entry ();
            entCity.Changed += OnEntryChanged;
                        
            table.Attach (label, 0, 1, 1, 2);
			table.Attach (entCity, 1, 2, 1, 2);
			
            label = new Label ("State or Province:")
            {
                Xalign = 1
                };
            entState = new Entry ();
            entState.Changed += OnEntryChanged;
                        
            table.Attach (label, 0, 1, 2, 3);
			table.Attach (entState, 1, 2, 2, 3);
			
            label = new Label ("Country Code:")
            {
                Xalign = 1
                };
            // Limits the entry to two characters, so the length check below only rejects shorter
            // codes.
            entCountry = new Entry (2);
            entCountry.Changed += OnEntryChanged;
                        
            table.Attach (label, 0, 1, 3, 4);
			table.Attach (entCountry, 1, 2, 3, 4);
			
            label = new Label ("Email address:")
            {
                Xalign = 1
                };
            entEmail = new Entry ();
            entEmail.Changed += OnEntryChanged;
                        
            table.Attach (label, 0, 1, 4, 5);
			table.Attach (entEmail, 1, 2, 4, 5);
			
			this.VBox.PackStart(hbox, false, false, 0);
        }
		
		public Entry entCity;
		public Entry entCountry;
		public Entry entEmail;
		public Entry entOrg;
		public Entry entState;
		
		
		private void OnEntryChanged (object sender, EventArgs e)
		{
			// Every field must be non-empty, the country code exactly two characters, and the
			// email must contain '@' after its first character. So "a@b" passes (IndexOf is 1),
			// while "@b" fails (IndexOf is 0).
			if (entCity.Text != "" && entCountry.Text != "" && entEmail.Text != "" && entOrg.Text != "" && entState.Text != "" && entCountry.Text.Length == 2 && entEmail.Text.IndexOf("@") > 0)
			{
				SetResponseSensitive(ResponseType.Ok, true);
			}
			else
			{
				SetResponseSensitive(ResponseType.Ok, false);
			}
		}
	}
}
