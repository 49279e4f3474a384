/*
 * Runs a loopback SMTP server for tests. The constructor starts listening on a system-chosen port,
 * and an accept loop hands each connection to Serve on its own task. Serve answers every command
 * with success, collects the lines after DATA up to a lone ".", and parses them with MimeKit into
 * Messages. It does this before replying, so a client's awaited send finds its message already
 * queued.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MimeKit;

namespace QuaratiaCloudMailerTemplates.Tests
{
    /// <summary>
    /// A minimal SMTP server on a loopback port: accepts every message and keeps it.
    /// </summary>
    public sealed class SmtpSink
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Port reads the chosen one from LocalEndpoint
        /// after Start.
        /// </summary>
        private readonly TcpListener _Listener = new TcpListener(IPAddress.Loopback, 0);

        /// <summary>
        /// Concurrent because each connection is served on its own task.
        /// </summary>
        public ConcurrentQueue<MimeMessage> Messages { get; } = new ConcurrentQueue<MimeMessage>();
        public int Port => ((IPEndPoint)_Listener.LocalEndpoint).Port;

        public SmtpSink()
        {
            _Listener.Start();
            // The accept loop runs on the thread pool; its task is discarded.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _Listener.AcceptTcpClientAsync();
                    // Each client is served on its own task, so several connections can run at
                    // once.
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            using (var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                // Greets first, because an SMTP client waits for the 220 greeting before sending
                // its first command.
                await writer.WriteLineAsync("220 sink ESMTP");
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    // Only the first word counts, upper-cased, so "ehlo" and "EHLO" match.
                    var command = line.Split(' ')[0].ToUpperInvariant();
                    if (command == "DATA")
                    {
                        await writer.WriteLineAsync("354 go ahead");
                        var data = new StringBuilder();
                        while ((line = await reader.ReadLineAsync()) != ".")
                        {
                            // SMTP dot-unstuffing: a leading doubled dot loses one dot, and CRLF
                            // is restored after each line.
                            data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                        }
                        // The collected text is re-encoded as UTF-8 and parsed into a MimeMessage.
                        Messages.Enqueue(MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(data.ToString()))));
                        // Replies only after the message is enqueued.
                        await writer.WriteLineAsync("250 queued");
                    }
                    else if (command == "QUIT")
                    {
                        await writer.WriteLineAsync("221 bye");
                        // Returning disposes the writer, reader, stream and client.
                        return;
                    }
                    else
                    {
                        await writer.WriteLineAsync(command == "EHLO" ? "250 sink" : "250 ok");
                    }
                }
            }
        }
    }
}
