/*
 * Shows server details in a framed two-column table under a bold title. Row 0 holds a message
 * label for when details cannot be shown, and rows 1 to 5 pair a caption with a value for address,
 * port, version, platform and processor. Show fills in the values and hides the message.
 * ShowUnavailable hides all ten caption and value labels and shows a message chosen by the
 * caller's role flag. Caption strings are looked up from resources once, when the type is first
 * used.
 */
using System;
using System.Text;
using Gtk;

namespace com.garmevan.console.guiutil
{
    public class ServerInfoDisplay : AlignedLayoutFrame
    {
        /// <summary>
        /// These are static readonly, so a resource change after type initialisation is not picked
        /// up.
        /// </summary>
        private static readonly string _addressStr = ResMan.GetString("GuiUtilAddress");
        private static readonly string _noServerInfoStr = ResMan.GetString("GuiUtilNoServerInformation");
        private static readonly string _portStr = ResMan.GetString("GuiUtilPort");
        private static readonly string _serverInfoStr = ResMan.GetString("GuiUtilServerInformation");
        private static readonly string _versionStr = ResMan.GetString("GuiUtilVersion");
        private static readonly string _platformStr = ResMan.GetString("GuiUtilPlatform");
        private static readonly string _processorStr = ResMan.GetString("GuiUtilProcessor");
        private readonly Table _infoTable;
        private Label lblIp;
        private Label lblPort;
        private Label lblVersion;
        private Label lblPlatform;
        private Label lblProcessor;
        private Label lblIpHeader;
        private Label lblPortHeader;
        private Label lblVersionHeader;
        private Label lblPlatformHeader;
        private Label lblProcessorHeader;
        private Label lblUnavailable = new Label();


        public ServerInfoDisplay()
            : this(null)
        {
        }


        public ServerInfoDisplay(AlignedLayoutFrame prev): base(prev)
        {
            LabelWidget = new Label
            {
                Markup = "<b> " + _serverInfoStr + " </b>"
            };
            // The frame gets a 5 pixel border and the table 10 inside it. Table columns are spaced
            // 10 pixels apart and rows 5.
            BorderWidth = 5;
            var table = new Table(6, 2, false)
            {
                ColumnSpacing = 10,
                RowSpacing = 5,
                BorderWidth = 10
            };
            _infoTable = table;
            lblIp = NewValueLabel("", 0);
            lblPort = NewValueLabel("", 0);
            lblVersion = NewValueLabel("", 0);
            lblPlatform = NewValueLabel("", 0);
            lblProcessor = NewValueLabel("", 0);
            lblIpHeader = NewHeaderLabel(_addressStr, 1);
            lblPortHeader = NewHeaderLabel(_portStr, 1);
            lblVersionHeader = NewHeaderLabel(_versionStr, 1);
            lblPlatformHeader = NewHeaderLabel(_platformStr, 1);
            lblProcessorHeader = NewHeaderLabel(_processorStr, 1);
            // The message label occupies only the first column of row 0, so its text sits above
            // the captions.
            _infoTable.Attach(lblUnavailable, 0, 1, 0, 1);
            _infoTable.Attach(lblIpHeader, 0, 1, 1, 2);
            _infoTable.Attach(lblIp, 1, 2, 1, 2);
            _infoTable.Attach(lblPortHeader, 0, 1, 2, 3);
            _infoTable.Attach(lblPort, 1, 2, 2, 3);
            _infoTable.Attach(lblVersionHeader, 0, 1, 3, 4);
            _infoTable.Attach(lblVersion, 1, 2, 3, 4);
            _infoTable.Attach(lblPlatformHeader, 0, 1, 4, 5);
            _infoTable.Attach(lblPlatform, 1, 2, 4, 5);
            _infoTable.Attach(lblProcessorHeader, 0, 1, 5, 6);
            _infoTable.Attach(lblProcessor, 1, 2, 5, 6);
            Add(_infoTable);
        }

        /// <summary>
        /// serverInfo must not be null. Ip, Port and Version are copied as given, while an empty or
        /// null Platform or Processor shows "N/A".
        /// </summary>
        public void Show(common.ServerInfo serverInfo)
        {
            lblIp.Text = serverInfo.Ip;
            lblPort.Text = serverInfo.Port;
            lblVersion.Text = serverInfo.Version;
            lblPlatform.Text = !string.IsNullOrEmpty(serverInfo.Platform) ? serverInfo.Platform : "N/A";
            lblProcessor.Text = !string.IsNullOrEmpty(serverInfo.Processor) ? serverInfo.Processor : "N/A";
            // Hiding the message leaves only the caption and value pairs visible once values are
            // known.
            lblUnavailable.Hide();
        }

        public void ShowUnavailable(bool storageAdmin)
        {
            lblIp.Hide();
            lblPort.Hide();
            lblVersion.Hide();
            lblPlatform.Hide();
            lblProcessor.Hide();
            lblIpHeader.Hide();
            lblPortHeader.Hide();
            lblVersionHeader.Hide();
            lblPlatformHeader.Hide();
            lblProcessorHeader.Hide();

            // True selects the storage-admin wording and false the mirror-user wording. Both are
            // read from resources on each call.
            if (storageAdmin)
            {
                lblUnavailable.Text = ResMan.GetString("GuiUtilServerInformationUnavailableStorageAdmin");
            } else {
                lblUnavailable.Text = ResMan.GetString("GuiUtilServerInformationUnavailableMirrorUser");
            }          
            lblUnavailable.Show();
        }
    }
}
