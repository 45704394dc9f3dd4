// vim:tabstop=4:expandtab:ai
using System;
using System.Collections.Generic;

namespace com.garmevan.console.backupagentsview
{
	
	/// <summary>
	/// Singleton that holds setting key prefixes users may not edit, and tells subscribers when the
	/// list grows.
	/// </summary>
	public class SettingsFilter
	{
		private static SettingsFilter instance;
		private readonly List<string> settingsList; 
		public FilterEventHandler filterEventListener;
        private bool suspended;
		
		private SettingsFilter()
		{
			settingsList = new List<string>();
			this.AddBlockedSettings();
		}

		public List<string> SettingsList
		{
			get{return settingsList;}
		}
		
		public event FilterEventHandler FilterAdded
		{
			add {filterEventListener += value;}
			remove {filterEventListener -= value;}
		}

		/// <summary>
		/// Created on first call; every later call returns that same object, so the blocked list is
		/// shared by all callers.
		/// </summary>
		public static SettingsFilter GetInstance()
		{
			if (instance == null)
				instance = new SettingsFilter();
			
			return instance;
		}


        /// <summary>
        /// Suspend notifying of setting list changes
        /// </summary>
        /// <remarks>
        /// Suspend to facilitate adding multiple settings without knowing to any of other users
        /// of this singleten ojbect. Remember to call Resume after using this method
        /// </remarks>
	    public void SuspendNotification()
	    {
	        suspended = true;
	    }

		/// <summary>
		/// Add a specific setting to a list of blocked settings
		/// </summary>
		/// <param name="setting"></param>
		public void AddSetting(string setting)
		{
			// A repeated key throws and leaves the list unchanged.
			if(settingsList.Contains(setting))
				throw new System.ArgumentException("SettingsFilter already contains a guard setting for " + setting);

			settingsList.Add(setting);
            // While suspended, additions are silent; ResumeNotification then sends a single
            // notification for all of them.
            if (!suspended)
                NotifyListeners();
		}

        /// <summary>
        /// Resume notifying of any setting list changes
        /// </summary>
        /// <remarks>
        /// Call if Suspended 
        /// </remarks>
	    public void ResumeNotification()
	    {
	        suspended = false;
            // Notifies even if nothing was added while suspended.
            NotifyListeners();
	    }

		public bool CheckStartsWith(string key)
		{
            foreach(string setting in SettingsList)
			{
				// Prefix match: "backup.memory." blocks every key beginning with it, and "log.dir"
				// also blocks "log.dir.extra".
				if( key.StartsWith( setting ))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Adds directly rather than through AddSetting, so it neither checks for duplicates nor
		/// notifies.
		/// </summary>
		private void AddBlockedSettings()
		{
			settingsList.Add("backup.cache.dir"); 				
			settingsList.Add("log.dir");
			settingsList.Add("db.dir"); 
			settingsList.Add("backup.account.limit");
			settingsList.Add("backup.account.hard.limit");
			settingsList.Add("backup.memory.");				
			settingsList.Add("backup.enable.backupapi");	
			settingsList.Add("connection.speedtest.timespan");	
			settingsList.Add("service.rpc-server.allowcustomaccess");	
			settingsList.Add("service.rpc-server.allowspaccess");	
			settingsList.Add("service.rpc-server.localhost.port");
			settingsList.Add("profiling.on");
		}
		private void NotifyListeners()
		{
			if(filterEventListener != null)
				filterEventListener();
		}

        public void Reset()
        {
            // Drops every subscriber and any added keys, then restores the defaults without
            // notifying. The suspended flag is left as it was.
            filterEventListener = null;
            SettingsList.Clear();
            AddBlockedSettings();
        }
	}


	public class FilterEventArgs : EventArgs
	{
		private readonly List<string> filteredSettings;
		public FilterEventArgs(List<string> filteredSettings)
		{
			this.filteredSettings = filteredSettings;
		}
		public List<string> FilteredSettings
		{
			get{return filteredSettings;}
		}
	}
}
