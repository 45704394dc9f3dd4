/*
 * Uploads a stream to the snapshots endpoint as a raw HTTP PUT written over TLS on a TcpClient,
 * optionally through a proxy that is given the real host in a Host-SS header along with Basic
 * credentials. SendData builds the headers, connects, and checks the server certificate through
 * OpenSSLCerts. It then streams the body in 64K chunks, raising Progress after each one. Finally
 * it reads only the status line with ReadHttpHeaderLine and turns any non-2xx status into an
 * exception.
 */
using System;
using System.Reflection;
using System.IO;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Diagnostics;
using com.garmevan.REST;
using com.garmevan.rpc;
using com.garmevan.ssl;
using com.garmevan.console.common;
using com.garmevan.console.snapshots.Properties;
using NLog;

namespace com.garmevan.console.snapshots
{
	internal class SnapshotSocket
	{
		private const int _64K = 64 * 1024;

		public event EventHandler<FileUploadProgressEventArgs> Progress;

	    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

	    /// <summary>
	    /// Uses the entry assembly's file version, falling back to its assembly version when that
	    /// is empty.
	    /// </summary>
	    private string GetVersion()
		{
			string version = string.Empty;
			Assembly a     = Assembly.GetEntryAssembly();
			version        = FileVersionInfo.GetVersionInfo(a.Location).FileVersion;
			if (string.IsNullOrEmpty(version))
				version = a.GetName().Version.ToString();

			return version;
		}

		public void SendData(string location, string session, string file, Stream data, FileUploadOperationState operationStatus,
		                     string proxy, string username, string password)
		{
			if (string.IsNullOrWhiteSpace(session))
				throw new ArgumentException("Pass a valid session Id", nameof(session));

			Uri uri = null;

			// The proxy arrives without a scheme; the connection then goes to the proxy, and
			// location travels in Host-SS instead.
			if (proxy != null)
				proxy = "https://" + proxy;

			uri = new Uri(proxy ?? location);

			var builder = new StringBuilder(512);
			string str = "PUT /sys/accounts/data/snapshots?filename=" + Uri.EscapeDataString(file) + " HTTP/1.1";

			builder.AppendLine(str);
			str = UserAgentInfo.Instance.ToString();
			builder.AppendLine("User-Agent: " + str);
			str = "Host: " + uri.Host + ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
			builder.AppendLine(str);
			// Only bytes from the current position are sent, so an advanced stream resumes: Length
			// 1000 and Position 400 give Content-Length 600 and Range bytes=400-999/1000.
			str = "Content-Length: " + (data.Length - data.Position).ToString(CultureInfo.InvariantCulture);
			builder.AppendLine(str);
			builder.AppendLine("Session: " + session);
			builder.AppendLine("Range: bytes=" + data.Position.ToString(CultureInfo.InvariantCulture) + "-" + (data.Length - 1L).ToString(CultureInfo.InvariantCulture) + "/" + data.Length.ToString(CultureInfo.InvariantCulture));

			if (proxy != null)
			{
				builder.AppendLine("Host-SS: " + location.Replace("https://", string.Empty));

				string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
				builder.AppendLine("Authorization: Basic " + credentials);
			}

			builder.AppendLine();
			string headers = builder.ToString();

			byte[] headerBytes = Encoding.UTF8.GetBytes(headers);

			TcpClient tcpClient = null;

			try
			{
                logger.Trace("Connecting to {0}", uri);
                // The 63-second receive timeout bounds the wait for the response status line.
                tcpClient = new TcpClient { ReceiveTimeout = 63000 };
				tcpClient.Connect(uri.Host, uri.Port);

				var stream = new SslStream(tcpClient.GetStream(), false, OnServerCertificateValidation);

				stream.AuthenticateAsClient(uri.Host);

                logger.Trace("Sending headers: {0}", MaskSecrets(headers));
				stream.Write(headerBytes, 0, headerBytes.Length);

				int n = 0;
				byte[] buffer = new byte[_64K];

				// Cancellation is checked before each read, so at most the chunk in flight is
				// written after it is requested.
				while (!operationStatus.CancellationToken.IsCancellationRequested && (n = data.Read(buffer, 0, buffer.Length)) > 0)
				{
					stream.Write(buffer, 0, n);
					// The event carries this chunk's byte count, not a running total.
					OnProgress(n, data.Length);
				}

				// A cancelled upload returns without reading any response; finally still closes
				// the socket.
				if (operationStatus.CancellationToken.IsCancellationRequested)
					return;

				string line = ReadHttpHeaderLine(stream);
			    string[] tokens = line.Split(' ');
			    // For "HTTP/1.1 404 Not Found", tokens[1] is "404", and the message below skips
			    // 8+3+2 characters to leave "Not Found".
			    int status = int.Parse(tokens[1]);

			    if (status == 415)
			        throw new SignatureException($"Invalid signature in file: {file}");

                if (status < 200 || status >= 300)
			        throw new WebException(line.Substring(tokens[0].Length + tokens[1].Length + 2), (WebExceptionStatus) status);
			}
			finally
			{
				tcpClient?.Close();
			}
		}

		private static string MaskSecrets(string headers)
		{
			// Whole Session and Authorization lines are replaced, matched by case-insensitive
			// prefix, so secrets never reach the log.
			string[] lines = headers.Split('\n');

			for (int i = 0; i < lines.Length; i++)
			{
				if (lines[i].StartsWith("Session:", StringComparison.OrdinalIgnoreCase))
					lines[i] = "Session: ***";
				else if (lines[i].StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase))
					lines[i] = "Authorization: ***";
			}

			return string.Join("\n", lines);
		}

		[NotNull]
		public string ReadHttpHeaderLine([NotNull] Stream stream)
		{
			byte[] buffer = new byte[_64K];
			int pos = 0;

			// Reads one byte at a time so nothing past the line is consumed; \r is dropped, and \n
			// or end of stream ends the line.
			while (stream.Read(buffer, pos, 1) > 0)
			{
				byte n = buffer[pos];

				if (n == '\r')
					continue;

				if (n == '\n')
					break;

				pos++;

				if (pos == _64K)
					throw new WebException("Request Header Fields Too Large", WebExceptionStatus.MessageLengthLimitExceeded);
			}

			// Empty when the stream ends at once or the line is blank.
			if (pos == 0)
				return string.Empty;

			
			var chars = new Char[pos];

			// Each byte maps straight to one char, with no UTF-8 decoding.
			for (int i = 0; i < pos; i++)
				chars[i] = (char) buffer[i];

		    string line = new string(chars);
            logger.Trace("Header line received: {0}", line);

		    return line;
		}

		private void OnProgress(long sent, long total)
		{
			Progress?.Invoke(this, new FileUploadProgressEventArgs(sent, total));
		}

		private static bool OnServerCertificateValidation(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			// The result is logged at Debug level as successful or failed.
			bool success = OpenSSLCerts.IsCertificateValid(sender, certificate, chain, sslPolicyErrors);
			logger.Debug($"{Resources.ServerCertificateValidation} {(success ? Resources.Successful.ToLower() : Resources.Failed.ToLower())}");
			return success;
		}
	}
}
