/*
 * Reads update metadata from an underscore-separated file name, such as "p5_j1.8_b3_v2.1.0.zip",
 * into an immutable value. Each piece is classified by its first letter, and later pieces of the
 * same kind overwrite earlier ones.
 */
using System;
using System.IO;

namespace Garmevan.ClientDeployment
{
	public class ClientUpdateFilenameParser
	{
		public struct ClientUpdateFile
		{
			public readonly int protocolVersion;
			public readonly string javaCompatibility;
			public readonly int brandCompatibility;
			public readonly Version version;

			public ClientUpdateFile(int protocolVersion, string javaCompatibility, int brandCompatibility, Version version)
			{
				this.protocolVersion = protocolVersion;
				this.javaCompatibility = javaCompatibility;
				this.brandCompatibility = brandCompatibility;
				this.version = version;
			}
		}

		private ClientUpdateFilenameParser() { }

		/// <summary>
		/// Pieces with no known prefix are ignored. A missing brand or protocol piece leaves -1,
		/// and a missing java or version piece leaves null.
		/// </summary>
		public static ClientUpdateFile Parse(string file)
		{
			string filename = Path.GetFileNameWithoutExtension(file);
			string[] pieces = filename.Split('_');
			int protocol = -1;
			int brandCompat = -1;
			string javaCompat = null;
			Version version = null;
			foreach (string subItem in pieces)
			{
				// A "b" or "p" piece whose remainder is not an integer throws, so "bx" fails the
				// whole parse instead of defaulting.
				if (subItem.StartsWith("b") && !int.TryParse(subItem.Substring(1), out brandCompat))
				{
					throw new Exception("Could not determine brand compatibility version");
				}
				if (subItem.StartsWith("p") && !int.TryParse(subItem.Substring(1), out protocol))
				{
					throw new Exception("Could not determine protocol version");
				}
				if (subItem.StartsWith("j"))
				{
					javaCompat = subItem.Substring(1);
					// When the remainder parses as a Version, it is reduced to its minor part:
					// "j1.8" gives "8". A single number such as "j8" cannot form a Version, so the
					// raw "8" is kept.
					try { javaCompat = new Version(javaCompat).Minor.ToString(); } catch (Exception) { }
				}
				if (subItem.StartsWith("v"))
				{
					// Unlike the java piece, a malformed version is not caught and throws out of
					// Parse.
					version = new Version(subItem.Substring(1));
				}
			}
			return new ClientUpdateFile(protocol, javaCompat, brandCompat, version);
		}
	}
}
