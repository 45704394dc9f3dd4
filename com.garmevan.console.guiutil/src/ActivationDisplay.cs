/*
 * Framed table that shows activation details as header and value label pairs, one row per field.
 * The labels join the frame's size groups, so a display built with a previous AlignedLayoutFrame
 * lines its columns up with that frame. The constructor creates empty value labels, and Show fills
 * them from an ActivationInformation plus the brand list of the active server, so Show needs
 * AccountServerManager to have an active server.
 */
using System;
using Gdk;
using Gtk;
using com.garmevan.console.common;
using Window = Gdk.Window;

namespace com.garmevan.console.guiutil
{
    public class ActivationDisplay : AlignedLayoutFrame
    {
        /// <summary>
        /// Resource strings are looked up once, when the type is first used.
        /// </summary>
        private static readonly string actInfoStr = ResMan.GetString("GuiUtilActivationInformation");
        private static readonly string expiresStr = ResMan.GetString("GuiUtilExpires");
        private static readonly string maxAllocationStr = ResMan.GetString("GuiUtilMaxAllocation");
        private static readonly string maxUsersStr = ResMan.GetString("GuiUtilMaxUsers");
        private static readonly string noActivationStr = ResMan.GetString("GuiUtilNoActivation");
        private static readonly string notLicenced = ResMan.GetString("GuiUtilNotLicensed");
        private static readonly string registeredToStr = ResMan.GetString("GuiUtilRegisteredTo");
        private static readonly string reportServerStr = ResMan.GetString("GuiUtilReportServerExpiry");
        private static readonly string unlimitedStr = ResMan.GetString("GuiUtilUnlimited");
        private static readonly string brandsStr = ResMan.GetString("GuiUtilBrands");
        private static readonly string activationKeyStr = ResMan.GetString("GuiUtilActivationKey");
        private readonly Table _actTable;
        private Label lblRegisteredTo;
        private Label lblKey;
        private Label lblMaxUsers;
        private Label lblBrands;
        private Label lblMaxAllocation;
        private Label lblExpires;
        private Label lblReportServer;

        public ActivationDisplay() : this(null)
        {
        }

        public ActivationDisplay(AlignedLayoutFrame prev) : base(actInfoStr, prev)
        {
            // actInfoStr goes into Pango markup unescaped, inside bold tags with a space either
            // side.
            var label = new Label
            {
                Markup = "<b> " + actInfoStr + " </b>"
            };
            LabelWidget = label;
            base.BorderWidth = 5u;

            var table = new Table(6u, 2u, false)
            {
                ColumnSpacing = 10u,
                RowSpacing = 5u
            };
            table.BorderWidth = 10u;
            _actTable = table;

            // Column 0 holds right-aligned headers (xalign 1), column 1 left-aligned values
            // (xalign 0); each field takes the next row.
            _actTable.Attach(NewHeaderLabel(registeredToStr, 1), 0u, 1u, 0u, 1u);
            lblRegisteredTo = NewValueLabel("", 0);
            _actTable.Attach(lblRegisteredTo, 1u, 2u, 0u, 1u);


            _actTable.Attach(NewHeaderLabel(activationKeyStr, 1), 0u, 1u, 1u, 2u);
            lblKey = NewValueLabel("", 0);
            _actTable.Attach(lblKey, 1u, 2u, 1u, 2u);

            _actTable.Attach(NewHeaderLabel(brandsStr, 1), 0u, 1u, 2u, 3u);
            lblBrands = NewValueLabel("", 0);
            _actTable.Attach(lblBrands, 1u, 2u, 2u, 3u);


            _actTable.Attach(NewHeaderLabel(maxUsersStr, 1), 0u, 1u, 3u, 4u);
            lblMaxUsers = NewValueLabel("", 0);
            _actTable.Attach(lblMaxUsers, 1u, 2u, 3u, 4u);


            _actTable.Attach(NewHeaderLabel(maxAllocationStr, 1), 0u, 1u, 4u, 5u);
            lblMaxAllocation = NewValueLabel("", 0);
            _actTable.Attach(lblMaxAllocation, 1u, 2u, 4u, 5u);

            _actTable.Attach(NewHeaderLabel(expiresStr, 1), 0u, 1u, 5u, 6u);
            lblExpires = NewValueLabel("", 0);
            _actTable.Attach(lblExpires, 1u, 2u, 5u, 6u);

            _actTable.Attach(NewHeaderLabel(reportServerStr, 1), 0u, 1u, 6u, 7u);
            lblReportServer = NewValueLabel("", 0);
            _actTable.Attach(lblReportServer, 1u, 2u, 6u, 7u);

            base.Add(_actTable);
        }
        private static void mouseEnter(object o, EnterNotifyEventArgs args)
        {
            Utils.ActivateHandCursor((Gtk.Widget) o);
        }

        /// <summary>
        /// Setting the GdkWindow cursor to null makes the window use its parent's cursor again,
        /// undoing the hand cursor set on enter.
        /// </summary>
        private static void mouseLeave(object o, LeaveNotifyEventArgs args)
        {
            ((Gtk.Widget) o).GdkWindow.Cursor = null;
        }

        public void Show(ActivationInformation actInfo)
        {
            lblRegisteredTo.Text = actInfo.RegisteredTo;
            // A null key shows "n/a".
            lblKey.Text = actInfo.Key ?? "n/a";
            // Any negative MaxUsers shows the literal "Unlimited", while MaxAllocation below only
            // turns -1 into the resource string; -2 there would print as "-2".
            lblMaxUsers.Text = actInfo.MaxUsers < 0 ? "Unlimited" : actInfo.MaxUsers.ToString();
            var serverInfo = AccountServerManager.Instance.ActiveServer;
            string brands = string.Empty;

			// Brands are joined with ", " and the trailing separator trimmed: A and B give "A, B,
			// " then "A, B"; no brands give an empty label. TrimEnd would also strip commas or
			// spaces that end the last name.
			foreach (var brand in serverInfo.Brands.Values)
			{
				brands = brands + brand + ", ";
			}
            lblBrands.Text = brands.TrimEnd(new char[] { ' ', ',' });

            lblMaxAllocation.Text = actInfo.MaxAllocation == -1 ? unlimitedStr : actInfo.MaxAllocation.ToString();
            lblExpires.Text = actInfo.Expires;
            // Only an exact empty string selects the not-licensed text.
            lblReportServer.Text = actInfo.ReportServer == string.Empty ? notLicenced : actInfo.ReportServer;
        }
    }
}
