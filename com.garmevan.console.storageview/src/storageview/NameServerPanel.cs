/*
 * Builds the name server view for the console's main window: activation, certificate and server
 * info frames stacked top to bottom in a vertical box, which sits unstretched in this horizontal
 * box. Show passes the matching parts of one AccountServerInfo to each frame in turn.
 */
using Gtk;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.storageview
{
	/// <summary>
	/// A panel to display name server information in the main window of the console.
	/// </summary>
	public class NameServerPanel : HBox
	{
		readonly ActivationDisplay activationFrame;
		readonly CertificateDisplay certificateFrame;
		readonly ServerInfoDisplay serverInfoFrame;

	    public NameServerPanel()
		{
			BorderWidth = 5;
			activationFrame = new ActivationDisplay();
		    // Each frame is built with the frame created just before it, chaining server info to
		    // certificate to activation.
		    certificateFrame = new CertificateDisplay(activationFrame);
			serverInfoFrame = new ServerInfoDisplay(certificateFrame);

			var vbox = new VBox();
			vbox.PackStart(activationFrame, false, true, 0);
			vbox.PackStart(certificateFrame, false, true, 0);
			vbox.PackStart(serverInfoFrame, false, true, 0);
			
			PackStart(vbox, false, false, 0);
		}

	    public ActivationDisplay ActivationFrame
	    {
	        get { return activationFrame; }
	    }

	    public CertificateDisplay CertificateFrame
	    {
	        get { return certificateFrame; }
	    }

	    public ServerInfoDisplay ServerInfoFrame
	    {
	        get { return serverInfoFrame; }
	    }

	    public void Show(AccountServerInfo info)
		{
		    activationFrame.Show(info.ActivationInfo);
		    certificateFrame.Show(info.Cert);
		    serverInfoFrame.Show(info);
		}
	}
}
