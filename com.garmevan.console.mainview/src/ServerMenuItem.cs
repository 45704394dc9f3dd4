/// <summary>
/// A GTK image menu item that keeps the server info it was built for and picks its small icon from
/// that object's type. Account servers start with the name-server icon, and the Connected setter
/// swaps it for the connected icon on true and back on false. Any other server info always shows
/// the mirror icon. Every assignment replaces the image, even if the value is unchanged.
/// </summary>
internal class ServerMenuItem : Gtk.ImageMenuItem
{
	public ServerMenuItem(string aText, com.garmevan.console.common.ServerInfo serverInfo) : base(aText) {
		this.m_serverInfo = serverInfo;

		if (this.m_serverInfo is com.garmevan.console.common.AccountServerInfo)
			this.Image = new Gtk.Image(com.garmevan.console.common.ImageStock.NameServer.Name, Gtk.IconSize.SmallToolbar);
		else
			this.Image = new Gtk.Image(com.garmevan.console.common.ImageStock.MirrorServer.Name, Gtk.IconSize.SmallToolbar);
	}

	public bool Connected
	{
		get
		{
			return this.connected;
		}
		set
		{
			this.connected = value;

			if (this.m_serverInfo is com.garmevan.console.common.AccountServerInfo)
			{
				if (value)
					this.Image = new Gtk.Image(com.garmevan.console.common.ImageStock.ServerConnected.Name, Gtk.IconSize.SmallToolbar);
				else
					this.Image = new Gtk.Image(com.garmevan.console.common.ImageStock.NameServer.Name, Gtk.IconSize.SmallToolbar);
			}
			else
				this.Image = new Gtk.Image(com.garmevan.console.common.ImageStock.MirrorServer.Name, Gtk.IconSize.SmallToolbar);
		}
	}

	public com.garmevan.console.common.ServerInfo m_serverInfo;

	private bool connected;
}
