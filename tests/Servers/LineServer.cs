/*
 * Base for the loopback test servers: it listens on a port chosen by the system, accepts clients
 * in a background loop and runs the subclass's Serve for each connection on its own task. A
 * Session wraps the connection's stream, can switch it to TLS in place, and reads and writes
 * CRLF-terminated lines as Latin-1, so each byte maps to one character. Lines read through
 * ReadCommand are appended to the shared Commands list, which tests inspect after the client is
 * done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Telvovio.Support.Mail.Tests
{
    /// <summary>A line-based test server on 127.0.0.1 (plain or TLS from the first byte).</summary>
    internal abstract class LineServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly CancellationTokenSource stop = new CancellationTokenSource();

        /// <summary>The commands received, in order, with the secrets as sent.</summary>
        public List<string> Commands { get; } = new List<string>();

        public X509Certificate2 ImplicitTls { get; set; }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        protected LineServer()
        {
            listener.Start();
            Task.Run(AcceptLoop);
        }

        private async Task AcceptLoop()
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                // Cancelling stop or stopping the listener makes the accept throw, which ends the
                // loop.
                try { client = await listener.AcceptTcpClientAsync(stop.Token); }
                catch { return; }
                _ = Task.Run(() =>
                {
                    // The client is disposed when Serve returns or fails; I/O and disposal errors
                    // from a client that goes away are swallowed so they don't fault the task.
                    using (client)
                    {
                        try
                        {
                            var session = new Session(client.GetStream(), this);
                            // ImplicitTls is read as each client connects, and TLS starts before
                            // the subclass writes its greeting.
                            if (ImplicitTls != null)
                                session.StartTls(ImplicitTls);
                            Serve(session);
                        }
                        catch (IOException) { }
                        catch (ObjectDisposedException) { }
                    }
                });
            }
        }

        protected abstract void Serve(Session session);

        public void Dispose()
        {
            // Stopping the listener ends the accept loop; sessions already running are not waited
            // for.
            stop.Cancel();
            listener.Stop();
        }

        internal sealed class Session
        {
            private Stream stream;
            private readonly LineServer server;

            public Session(Stream stream, LineServer server)
            {
                this.stream = stream;
                this.server = server;
            }

            public bool IsTls => stream is SslStream;

            public void StartTls(X509Certificate2 certificate)
            {
                // The SslStream wraps the current stream and replaces it, so later reads and
                // writes go through TLS; this serves both implicit TLS and STARTTLS in
                // mid-session.
                var ssl = new SslStream(stream);
                ssl.AuthenticateAsServer(certificate);
                stream = ssl;
            }

            /// <summary>The next line without its CRLF, or null when the client has gone.</summary>
            public string ReadLine()
            {
                var line = new List<byte>();
                int b;
                // Reading byte by byte up to LF consumes nothing past the line, which matters when
                // a TLS handshake follows right after a command line.
                while ((b = stream.ReadByte()) >= 0 && b != '\n')
                    line.Add((byte)b);
                // A partial line at the end of the stream is still returned; null comes back only
                // when nothing was read.
                if (b < 0 && line.Count == 0)
                    return null;
                return Encoding.Latin1.GetString(line.ToArray()).TrimEnd('\r');
            }

            public string ReadCommand()
            {
                string line = ReadLine();
                if (line != null)
                    lock (server.Commands) server.Commands.Add(line);
                return line;
            }

            public void Write(string line)
            {
                // Flushed after every line so the client sees each reply at once.
                byte[] data = Encoding.Latin1.GetBytes(line + "\r\n");
                stream.Write(data, 0, data.Length);
                stream.Flush();
            }
        }
    }
}
