using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace tests
{
    /// <summary>
    /// A mail server for the report tests: listens on a free loopback port, greets, accepts every
    /// command of a plain SMTP conversation and keeps each message it is given (envelope and text).
    /// </summary>
    public sealed class MailServerStandIn : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<string> messages = new List<string>();
        private int connections;

        public MailServerStandIn()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>How many connections were opened to it.</summary>
        public int Connections => Volatile.Read(ref connections);

        /// <summary>Each message taken: its MAIL FROM and RCPT TO lines, then the text.</summary>
        public string[] Messages { get { lock (messages) return messages.ToArray(); } }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                Interlocked.Increment(ref connections);
                new Thread(() => Talk(client)) { IsBackground = true }.Start();
            }
        }

        private void Talk(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                try
                {
                    writer.WriteLine("220 localhost mail stand-in");
                    var message = new StringBuilder();
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string command = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                        if (command == "MAIL" || command == "RCPT")
                        {
                            message.AppendLine(line);
                            writer.WriteLine("250 OK");
                        }
                        else if (command == "DATA")
                        {
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            while ((line = reader.ReadLine()) != null && line != ".")
                                message.AppendLine(line);
                            lock (messages) messages.Add(message.ToString());
                            message.Clear();
                            writer.WriteLine("250 OK queued");
                        }
                        else if (command == "QUIT")
                        {
                            writer.WriteLine("221 Bye");
                            return;
                        }
                        else
                        {
                            writer.WriteLine("250 localhost");
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        public void Dispose() => listener.Stop();
    }
}
