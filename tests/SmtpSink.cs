/*
 * Runs a minimal SMTP server on a loopback port the system picks and keeps the text after each
 * DATA command in Mails. A background thread serves one connection at a time. It greets the
 * client, answers DATA, QUIT and every other command, and collects mail lines until a line holding
 * only a dot. When Dispose stops the listener, the pending accept throws, which ends the thread.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace dramerio.Obiwan.Tests
{
    /// <summary>A local SMTP server that keeps each mail it gets, headers and body, as text.</summary>
    public sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, and Port reads the chosen number back after
        /// Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public SmtpSink()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        /// <summary>
        /// It is a blocking collection, so a test can wait for a mail that the server thread adds
        /// later.
        /// </summary>
        public BlockingCollection<string> Mails { get; } = new BlockingCollection<string>();

        private void Serve()
        {
            // Any error ends the server loop silently, including the one thrown when Dispose stops
            // the listener.
            try
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    using (var reader = new StreamReader(stream, Encoding.ASCII))
                    using (var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
                    {
                        writer.WriteLine("220 sink");
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Commands are matched upper-cased, so "data" and "Data" both count as
                            // DATA.
                            var command = line.ToUpperInvariant();
                            if (command.StartsWith("DATA"))
                            {
                                writer.WriteLine("354 go on");
                                var mail = new StringBuilder();
                                // Collection stops at the lone dot or when the client closes, and
                                // each kept line ends with Environment.NewLine.
                                while ((line = reader.ReadLine()) != null && line != ".")
                                {
                                    mail.AppendLine(line);
                                }
                                Mails.Add(mail.ToString());
                                writer.WriteLine("250 kept");
                            }
                            else if (command.StartsWith("QUIT"))
                            {
                                writer.WriteLine("221 bye");
                                break;
                            }
                            else
                            {
                                writer.WriteLine("250 ok");
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        public void Dispose() => listener.Stop();
    }
}
