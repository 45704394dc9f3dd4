using System.Collections.Generic;
using com.garmevan.console.common;
using com.garmevan.console.guiutil;

namespace com.garmevan.console.storageview
{
	/// <summary>
	/// An abstract base class for all name server properties pages.
	/// </summary>
	public abstract class NameServerPropertiesPage : PropertiesPage
	{
		protected AccountServerInfo info;
		
	    protected NameServerPropertiesPage(AccountServerInfo info)
		{
			this.info = info;
		}
		
		/// <summary>
		/// When test is true, only add the keys that differ. When false, also copy the values into
		/// info. A page should add a key only for a real difference.
		/// </summary>
		public abstract void UpdateChanges(IList<string> changedKeys, bool test);
	}
	
	/// <summary>
	/// An abstract base class for all file server properties pages.
	/// </summary>
	public abstract class FileServerPropertiesPage : PropertiesPage
	{
		protected StorageServerInfo info;
		
	    protected FileServerPropertiesPage(StorageServerInfo info)
		{
			this.info = info;
		}
		
		/// <summary>
		/// Same contract as the name server pages: test mode must not change info.
		/// </summary>
		public abstract void UpdateChanges(IList<string> changedKeys, bool test);
		
		protected static string NO_XML_RPC_SP_STR = "XML-RPC call still has to be implemented on SP.";
	}
}
