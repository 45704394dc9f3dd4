using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using com.garmevan.console.common;

namespace com.garmevan.console.guiutil
{
    public class ResMan
    {
        private static readonly char[] invalidChars = {'=', ' '};
        public static string ResourceName = "mainapp.Properties.Resources";

        /// <summary>
        /// Caches key to mangled key so repeated lookups skip the string replacements.
        /// </summary>
        private static Hashtable mangled;
        private static readonly Dictionary<string, string> brandedStrings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static ResourceManager rm;

        /// <summary>
        /// Can't instantiate this class
        /// </summary>
        ResMan()
        {
        }

        ///<summary>
        /// The ResourceManager for the resources named by ResourceName
        /// in the entry assembly.
        /// </summary>
        private static ResourceManager RM
        {
            get
            {
                if (rm == null)
                    rm = new ResourceManager(ResourceName, Assembly.GetEntryAssembly());

                return rm;
            }
        }

        /// <summary>
        /// Returns the value of the string resource identified by "key".
        /// This is a convenience method - uses GetString() and falls back 
        /// gracefully to returning the raw key string in the event that we 
        /// can't find the resource string.
        /// </summary>
        /// <param name="key">Resource string to retrieve.</param>
        private static string _(string key)
        {
            return GetString(key);
        }

        /// <summary>
        /// Converts invalid chars (see method above) in the given string 
        /// into unique chars.  NB convention is used as keys between these
        /// two methods. NB2: Lazily populates mangled chars HT.
        /// </summary>
        /// <param name="key">Key to convert to mangled (strings.resx friendly) form</param>
        private static string GetMangled(string key)
        {
            if (mangled == null)
                mangled = new Hashtable();

            if (mangled.Contains(key))
                return (string) mangled[key];

            // '=' and ' ' both become '_', so "Save As" and "Save=As" resolve to the same resource
            // "Save_As".
            var mangledKey = key.Replace('=', '_');
            mangledKey = mangledKey.Replace(' ', '_');
            mangled[key] = mangledKey;
            return mangledKey;
        }

        /// <summary>
        /// Returns the value of the string resource identified by "key".
        /// This is a convenience method - uses ResourceManager.GetString 
        /// and falls back gracefully to returning the raw key string in
        /// the event that we can't find the resource string.
        /// </summary>
        /// <param name="key">Resource string to retrieve.</param>
        public static string GetString(string key)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            // The message itself goes through the lookup, so it is localized or falls back to
            // "Empty key".
            if (key == string.Empty)
                throw new ArgumentException(_("Empty key"), "key");

            var mangledKey = key;
            if (mangledKey.IndexOfAny(invalidChars) != -1)
                mangledKey = GetMangled(mangledKey);


            // applied string (put to disk by Platform)
            var value = GetBrandedString(mangledKey);

            // no applied string, use the app string
            if (value == null)
                value = RM.GetString(mangledKey);

            // not in branded or app, developer error
            if (value == null)
            {
                Console.Error.WriteLine("ResMan: Warning: no value found for '{0}'", mangledKey);
                // The original key is returned, not the mangled one, so missing text shows as
                // written by the caller.
                value = key; // Just return the unmangled key
            }

            return value;
        }


        private static string GetBrandedString(string key)
        {
            // The branding file is read only while the dictionary is empty; if it is missing or
            // yields no valid lines, every lookup checks the disk again.
            if (brandedStrings.Count == 0)
            {
                var brandPath = Path.Combine(Directory.GetParent(Assembly.GetEntryAssembly().Location).ToString(), "strings.txt");

                if (File.Exists(brandPath))
                {
                    var lines = File.ReadAllLines(brandPath);
                    foreach (var line in lines)
                    {
                        var args = line.Split('=');
                        // Only lines with exactly one '=' are used; values containing '=' are
                        // dropped. A repeated key makes Add throw.
                        if (args.Count() == 2)
                        {
                            brandedStrings.Add(args[0], args[1]);
                        }
                    }
                    
                    // Branding may also relocate the settings folder as a side effect of the first
                    // string lookup.
                    if (brandedStrings.ContainsKey("SettingsFolder") )
                    {
                        AppSettings.AppDataDir = brandedStrings["SettingsFolder"];
                    }
                }
            }

            if (brandedStrings.TryGetValue(key, out var name)) 
                return name;

            return null;
        }
    }
}
