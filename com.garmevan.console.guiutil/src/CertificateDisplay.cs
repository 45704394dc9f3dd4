/*
 * A framed two-column table that shows a certificate's organization or collection name, city,
 * state, country code, email and validity dates. The value labels are created once, in the
 * constructor. Show fills them from a CertificateInformation, and ShowNoData blanks them and puts
 * a no-certificate message in the name row. The group flag, fixed at construction, chooses the
 * frame title, which name field is shown and which no-data message appears.
 */
using Gtk;

namespace com.garmevan.console.guiutil
{
	public class CertificateDisplay: AlignedLayoutFrame
	{
        readonly Table _certTable;
        readonly bool groupCert;
        Gtk.Label lblName, lblCity, lblState, lblCountry,
            lblEmail, lblValidFrom, lblValidTo;
        /// <summary>
        /// These static strings are looked up once, when the class is first used, and are not read
        /// again after that.
        /// </summary>
        static readonly string certInfoStr = ResMan.GetString("GuiUtilCertInformation");
        static readonly string cityNameStr = ResMan.GetString("GuiUtilCity");
        static readonly string countryCodeStr = ResMan.GetString("GuiUtilCountryCode");
        static readonly string emailStr = ResMan.GetString("GuiUtilEmail");
        static readonly string groupCertInfoStr = ResMan.GetString("GuiUtilGroupCertInformation");
        static readonly string noCertStr = ResMan.GetString("GuiUtilNoCert");
        static readonly string noGroupCertStr = ResMan.GetString("GuiUtilNoGroupCert");
        static readonly string OrgNameStr = ResMan.GetString("GuiUtilOrganization");
        static readonly string stateStr = ResMan.GetString("GuiUtilState");
        static readonly string validFromStr = ResMan.GetString("GuiUtilValidFrom");
        static readonly string validToStr = ResMan.GetString("GuiUtilValidTo");

        public CertificateDisplay()
            :this(false)
		{ }

        public CertificateDisplay(bool asGroupCert):
            this(asGroupCert, null)
        { }

        public CertificateDisplay(AlignedLayoutFrame prev)
            : this(false, prev)
        { }

        /// <summary>
        /// prev is only passed on to the AlignedLayoutFrame base.
        /// </summary>
        public CertificateDisplay(bool asGroupCert, AlignedLayoutFrame prev)
            :base(prev)
        {
            groupCert = asGroupCert;

            string sTitle = asGroupCert ? groupCertInfoStr : certInfoStr;
            Label l = new Gtk.Label();
            // The title resource text goes into markup without escaping, so it must be valid Pango
            // markup.
            l.Markup = "<b> " + sTitle + " </b>";

            LabelWidget = l;
            BorderWidth = 5;

            // The table has 7 rows and 2 columns: headers in column 0 and values in column 1. Row
            // n spans n to n+1, so the organization row is 0–1 and valid-to is 6–7.
            _certTable = new Gtk.Table(7, 2, false);
            _certTable.ColumnSpacing = 10;
            _certTable.RowSpacing = 5;
            _certTable.BorderWidth = 10;

            // Values start empty, so the frame shows only headers until Show or ShowNoData is
            // called.
            lblName = NewValueLabel("", 0);
            lblCity = NewValueLabel("", 0);
            lblState = NewValueLabel("", 0);
            lblCountry = NewValueLabel("", 0);
            lblEmail = NewValueLabel("", 0);
            lblValidFrom = NewValueLabel("", 0);
            lblValidTo = NewValueLabel("", 0);

            _certTable.Attach(NewHeaderLabel(OrgNameStr, 1), 0, 1, 0, 1);
            _certTable.Attach(lblName, 1, 2, 0, 1);

            _certTable.Attach(NewHeaderLabel(cityNameStr, 1), 0, 1, 1, 2);
            _certTable.Attach(lblCity, 1, 2, 1, 2);

            _certTable.Attach(NewHeaderLabel(stateStr, 1), 0, 1, 2, 3);
            _certTable.Attach(lblState, 1, 2, 2, 3);

            _certTable.Attach(NewHeaderLabel(countryCodeStr, 1), 0, 1, 3, 4);
            _certTable.Attach(lblCountry, 1, 2, 3, 4);

            _certTable.Attach(NewHeaderLabel(emailStr, 1), 0, 1, 4, 5);
            _certTable.Attach(lblEmail, 1, 2, 4, 5);

            _certTable.Attach(NewHeaderLabel(validFromStr, 1), 0, 1, 5, 6);
            _certTable.Attach(lblValidFrom, 1, 2, 5, 6);

            _certTable.Attach(NewHeaderLabel(validToStr, 1), 0, 1, 6, 7);
            _certTable.Attach(lblValidTo, 1, 2, 6, 7);

            Add(_certTable);
        }

        public void Show(com.garmevan.console.common.CertificateInformation cert)
		{
            // A null certificate leaves the previous values on screen. Call ShowNoData to show the
            // empty state.
            if (cert == null)
                return;

            // For a group certificate, the organization row shows CollectionName instead of
            // OrgName.
            lblName.Text = groupCert ? cert.CollectionName : cert.OrgName;
            lblCity.Text = cert.City;
            lblState.Text = cert.StateProv;
            lblCountry.Text = cert.CountryCode;
            lblEmail.Text = cert.Email;
            lblValidFrom.Text = cert.ValidFrom;
            lblValidTo.Text = cert.ValidTo;
        }

        public void ShowNoData()
		{
            // Only the name row carries the message. The other rows are cleared so no values from
            // an earlier certificate remain.
            lblName.Text = groupCert ? noGroupCertStr : noCertStr;
            lblCity.Text = string.Empty;
            lblState.Text = string.Empty;
            lblCountry.Text = string.Empty;
            lblEmail.Text = string.Empty;
            lblValidFrom.Text = string.Empty;
            lblValidTo.Text = string.Empty;
        }
	}
}
