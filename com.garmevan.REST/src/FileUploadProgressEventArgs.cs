/*
 * Carries sent and total counts for an upload progress event, both read-only after construction.
 */
using System;

namespace com.garmevan.REST
{
	public class FileUploadProgressEventArgs : EventArgs
	{
		public FileUploadProgressEventArgs(long sent, long total)
		{
			Sent = sent;
			Total = total;
		}
		public long Sent { get; }
		public long Total { get; }
	}
}
