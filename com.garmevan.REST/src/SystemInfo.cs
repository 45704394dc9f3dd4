/*
 * Holds the list of capability names that a system reports.
 */
using System;
using Newtonsoft.Json;
using System.Net.Http;
using com.garmevan.console.common;

namespace com.garmevan.REST {
    public class SystemInfo {
		public String[] Capabilities { get; set; }
	}
}
