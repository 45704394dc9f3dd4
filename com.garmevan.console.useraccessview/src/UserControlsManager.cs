// The constructor of UserAccessView.UserControlsManager, which the view calls but the class lacked.
using com.garmevan.console.framework;

namespace com.garmevan.console.useraccessview
{
	public partial class UserAccessView
	{
		private partial class UserControlsManager
		{
			/// <summary>
			/// Works the classic or the tenant user list of the view: its tree view, its store,
			/// the main window for dialogs and the plugin context for framework events.
			/// </summary>
			public UserControlsManager(UserAccessView parent, bool isTenant)
			{
				_parent = parent;
				_mainWindow = parent.MainWindow;
				_isTenant = isTenant;
				_usersTreeView = isTenant ? parent._tenantUsersTreeView : parent._classicUsersTreeView;
				_usersStore = isTenant ? parent._tenantUsersStore : parent._classicUsersStore;
				_pluginContext = parent.getContext();
			}
		}
	}
}
