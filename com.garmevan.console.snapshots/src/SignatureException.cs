/*
 * Exception type that SnapshotsImporter treats as fatal for a snapshot: it cancels the running
 * uploads.
 */
using System;

namespace com.garmevan.console.snapshots
{
	public class SignatureException : Exception
	{
		public SignatureException(string s) : base(s)
		{
		}
	}
}
