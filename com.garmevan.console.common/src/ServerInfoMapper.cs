/*
 * Shared handlers that move one named server-info value between a string and a ServerInfo.
 * AddBaseMappers registers eight handlers in a Hashtable keyed by ServerKeys constants;
 * Hashtable.Add throws if a key is already present, so the table must not already hold these keys.
 * Most handlers follow one convention: a non-null input is parsed into the ServerInfo and the out
 * value is null, while a null input reads the current field back as a string. Cert and IpList only
 * parse and always return null.
 */
using System;
using System.Management.Instrumentation;
using System.Collections;
using System.Text;
using System.Security.Cryptography;
using NLog;

namespace com.garmevan.console.common
{
	public abstract class ServerInfoMapper
	{
		protected static readonly Logger Logger = LogManager.GetCurrentClassLogger ();
		protected static char[]          seps   = { ',' };

		protected static void AddBaseMappers (Hashtable mappers)
		{
			mappers.Add (ServerKeys.ServerGuid, new ServerInfoMapping (OnServerGuid));
			mappers.Add (ServerKeys.Bindings, new ServerInfoMapping (OnBindings));
			mappers.Add (ServerKeys.Cert, new ServerInfoMapping (OnCert));
			mappers.Add (ServerKeys.IPList, new ServerInfoMapping (OnIpList));
			mappers.Add (ServerKeys.Title, new ServerInfoMapping (OnTitle));
			mappers.Add (ServerKeys.Version, new ServerInfoMapping (OnVersion));
			mappers.Add (ServerKeys.Platform, new ServerInfoMapping (OnPlatform));
			mappers.Add (ServerKeys.Processor, new ServerInfoMapping (OnProcessor));
		}

		private static void OnServerGuid (string var, ServerInfo info, out string value)
		{
			value = null;
			if (var != null) {
				info.ServerGuid = var;
			}
		}

		private static void OnBindings (string var, ServerInfo info, out string value)
		{
			value = null;
			if (var != null) {
				if (var.Equals (string.Empty)) {
					info.Bindings = new string[0];
				} else {
					// Only the ends are trimmed before splitting on commas, so "a, b" gives "a"
					// and " b"; an empty string gives an empty array.
					string[] values = var.Trim () .Split (seps);
					info.Bindings = values;
				}
			} else {
				// With null input the bindings are joined back with commas, so ["a","b"] gives
				// "a,b".
				StringBuilder sb    = new StringBuilder ();
				bool          first = true;
				foreach (string s in info.Bindings) {
					if (first) {
						first = false;
					} else {
						sb.Append (",");
					}
					sb.Append (s);
				}
				value = sb.ToString ();
			}
		}

		private static void OnCert (string var, ServerInfo info, out string value)
		{
			value = null;
			CertificateInformation cert = new CertificateInformation ();
			// The certificate object is replaced on every call, including a call with null input.
			cert.Parse (var);
			info.Cert = cert;
		}

		private static void OnIpList (string var, ServerInfo info, out string value)
		{
			value = null;
			string[] ips = var.Trim () .Split (seps);
			info.IpList = ips;
		}

		private static void OnTitle (string var, ServerInfo info, out string value)
		{
			value = null;
			if (var != null) {
				info.Title = var.Trim ();
			} else {
				value = info.Title;
			}
		}

		private static void OnVersion (string var, ServerInfo info, out string value)
		{
			value = null;
			if (var != null) {
				info.Version = var.Trim ();
			} else {
				value = info.Version;
			}
		}

		private static void OnPlatform (string var, ServerInfo info, out string value)
		{
			value = null;
			if (var != null) {
				info.Platform = var.Trim ();
			} else {
				value = info.Platform;
			}
		}

		private static void OnProcessor (string var, ServerInfo info, out string value)
		{
			value = null;
			if (var != null) {
				info.Processor = var.Trim ();
			} else {
				value = info.Processor;
			}
		}
	}
}
