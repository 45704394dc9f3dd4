/*
 * Builds the file server view for the console's main window: a certificate frame stacked above a
 * server info frame in a vertical box, packed unstretched into this horizontal box. Show hands one
 * ServerInfo to both frames.
 */
using Gtk;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.storageview
{
	/// <summary>
	/// A panel to display file server information in the main window of the console.
	/// </summary>
	public class FileServerPanel : HBox
	{
		readonly CertificateDisplay certificateFrame;
		readonly ServerInfoDisplay serverInfoFrame;

	    public FileServerPanel() : base(false, 0)
		{
			BorderWidth = 5;
			certificateFrame = new CertificateDisplay();
			serverInfoFrame = new ServerInfoDisplay(certificateFrame);
			
			var vbox = new VBox();
			vbox.PackStart(certificateFrame, false, true, 0);
			vbox.PackStart(serverInfoFrame, false, true, 0);
			
			PackStart(vbox, false, false, 0);
		}

	    public CertificateDisplay CertificateFrame
	    {
	        get { return certificateFrame; }
	    }

	    public ServerInfoDisplay ServerInfoFrame
	    {
	        get { return serverInfoFrame; }
	    }

	    public void Show(ServerInfo info)
		{
		    // The certificate frame is left untouched when the info has no certificate.
		    if (info.Cert != null) certificateFrame.Show(info.Cert);

		    serverInfoFrame.Show(info);
		}
	}
}
