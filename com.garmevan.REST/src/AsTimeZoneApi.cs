/*
 * Fetches the time zone list from the timezone endpoint with one GET and returns it as name and
 * offset pairs, with the offset kept as a string.
 */
using System.Collections.Generic;
using com.garmevan.console.common;

namespace com.garmevan.REST
{
	public class AsTimeZoneApi : Base
	{
        public AsTimeZoneApi(ServerInfo accountServer)
            : base(accountServer) { }

        protected override string ApiRoot { get { return @"api/timezone"; } }


        public DtoTimeZoneGet GetTimeZone()
		{
			// A null request URI becomes an empty string before the call.
			var url = (RequestUri ?? "");
			Method = "GET";
            return DoApiCall<DtoTimeZoneGet>(url);
		}

		public class DtoTimeZoneGet
		{
			public List<TimeZoneItem> TimeZones { get; set; }
		}

		public class TimeZoneItem
		{
			public string TimeZone { get; set; }
			public string Offset { get; set; }
		}
	}
}
