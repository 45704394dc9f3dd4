/*
 * Keeps settings as string values in a Hashtable and converts them to and from bool, int and long
 * on access. Each getter takes a default for missing or unparsable entries, and the table passed
 * in is shared, not copied.
 */
using System;
using System.Globalization;
using System.Collections;

namespace com.garmevan.console.backupagentsview
{
	/// <summary>
	/// Hashtables wrapper for settings-specific methods
	/// </summary>
	public class SettingsWrapper
	{
		protected Hashtable properties;

		public SettingsWrapper(Hashtable props) { properties = props; }

		// Property for setting AgentSettings properties
		public Hashtable Props
		{
			get { return properties; }
			// A null assignment is ignored, so this setter never replaces properties with null.
			set { if (value != null) properties = value; }
		}

		//Get property
		public string getString(string key)
		{
			return (string)properties[key];
		}

		//Set property
		public void setString(string key, string val)
		{
			if (val == null)
			{
				properties.Remove(key);
				return;
			}
			properties[key] = val;
		}

		public string getString(string key, string defaultValue)
		{
			if (properties[key] == null)
				return defaultValue;
			return (string)properties[key];
		}

		public bool getBoolean(string key, bool defaultValue)
		{
			// If a non-string value was stored under this key, the cast throws
			// InvalidCastException.
			string val = (string)properties[key];
			if (val == null)
				return defaultValue;

			val = val.ToLower();

			if (val.Equals("off"))
				return false;

			if (val.Equals("false"))
				return false;

			if (val.Equals("on"))
				return true;

			if (val.Equals("true"))
				return true;

			// Matching is case-insensitive after ToLower, so "ON" gives true, while text such as
			// "yes" or "1" falls back to the default.
			return defaultValue;
		}

		public void setBoolean(string key, bool val)
		{
			properties[key] = val ? "true" : "false";
		}

		public int getInt(string key, int defaultValue)
		{
			string val = (string)properties[key];
			if (val == null)
				return defaultValue;

			int value = defaultValue;

			try
			{
				// Only FormatException is caught, so text outside the int range, such as
				// "3000000000", raises OverflowException to the caller.
				value = int.Parse(val);
			}
			catch (FormatException)
			{}
			return value;
		}

		public void setInt(string key, int val)
		{
			properties[key] = val.ToString();
		}

		public void setLong(string key, long val)
		{
			properties[key] = val.ToString();
		}

		public long getLong(string key, long defaultValue)
		{
			string val = (string)properties[key];
			if (val == null)
				return defaultValue;

			long value = defaultValue;

			try
			{
				value = long.Parse(val, System.Globalization.CultureInfo.InvariantCulture);
			}
			catch (FormatException)
			{}
			return value;
		}

		public void Remove(string key)
		{
			properties.Remove(key);
		}
	}
}
