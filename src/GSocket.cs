/*
 * Provides line-based socket I/O for the mail code. GSocketParent exposes Connect, ReadLine,
 * SendString and the rest as thin wrappers over protected Do* hooks, and CreateSocket returns a
 * GSSLSocket when SSL or TLS is requested and a GStandardSocket otherwise. GStandardSocket talks
 * over a plain TCP Socket, and after StartTls it sends every read and write through an SslStream
 * wrapped around the same socket. Lines are read one byte at a time; CR is dropped and LF ends the
 * line. Connect must come first, and disconnecting drops both the socket and the TLS stream, so
 * the next connect starts in plain text.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Telvovio.General;

namespace Telvovio.Support.Mail
{
    internal abstract class GSocketParent
    {
        private static readonly IGLogger LOG = GLogManager.CurrentClassLogger();

        /// <summary>
        /// Running average in MB/s. Each new sample is averaged with the previous value, so older
        /// samples weigh less and less.
        /// </summary>
        private double AvgRate = 0;

        /// <summary>
        /// Trace prefixes: C_SRV_CLI marks lines read from the server and C_CLI_SRV marks strings
        /// sent to it.
        /// </summary>
        protected const string C_SRV_CLI = "CLIENT <<== ";
        protected const string C_CLI_SRV = "CLIENT ==>> ";
        /// <summary>
        /// Status prefixes that begin POP3 server replies.
        /// </summary>
        protected const string C_OK = "+OK";
        protected const string C_ERR = "-ERR";
        protected int mnPort;

        protected bool mbUseSSL;

        protected bool mbUseTLS;

        protected string msServer = "";

        protected GSocketParent(bool bUseSSL, bool bUseTLS)
        {
            LOG.Debug("GSocketParent(bUseSSL={bUseSSL}, bUseTLS={bUseTLS}", bUseSSL, bUseTLS);
            mbUseSSL = bUseSSL;
            mbUseTLS = bUseTLS;
        }

        /// <summary>
        /// ASCII-encodes the text, so any non-ASCII character becomes '?'.
        /// </summary>
        protected Stream AsMemoryStream(string data)
        {
            return new MemoryStream(Encoding.ASCII.GetBytes(data.ToCharArray()));
        }

        /// <summary>
        /// n bytes per elapsed millisecond, times 1000, divided by 1024 twice gives MB/s. For
        /// example, 2,097,152 bytes in 1000 ms gives 2 MB/s; from an average of 0 that yields (2 +
        /// 0) / 2 = 1.
        /// </summary>
        protected void UpdateProgress(long total, long n, DateTime ts)
        {
            var tsn = new TimeSpan(DateTime.Now.Ticks - ts.Ticks);

            double data_rate = n / tsn.TotalMilliseconds;                   //kB/ms
            data_rate = (data_rate * 1000) / 1024 / 1024;                   //MB/s
            // With zero elapsed time the rate is positive infinity, and that sample is skipped so
            // it cannot take over the average.
            if (data_rate != Double.PositiveInfinity)
            {
                AvgRate = (data_rate + AvgRate) / 2;
            }

            // The logged value is floored, so an average of 1.9 is logged as 1.
            LOG.Info("average transfer rate: {avg_rate}MB/s", Math.Floor(AvgRate));
        }

        public static GSocketParent CreateStandardSocket()
        {
            return new GStandardSocket();
        }

        /// <summary>
        /// Either flag selects GSSLSocket; with neither, a GStandardSocket is returned.
        /// </summary>
        public static GSocketParent CreateSocket(bool bUseSSL, bool bUseTLS)
        {
            if (bUseSSL || bUseTLS)
            {
                LOG.Warn("CreateSocket(bUseSSL={bUseSSL}, bUseTLS={bUseTLS}) - pro SSL/TLS zvažte použití SecureBlackBoxSMTP", bUseSSL, bUseTLS);
                return new GSSLSocket(bUseSSL, bUseTLS);
            }

            LOG.Info("CreateSocket(bUseSSL={bUseSSL}, bUseTLS={bUseTLS})", bUseSSL, bUseTLS);
            return CreateStandardSocket();
        }

        public bool Connect(string Server, int Port)
        {
            msServer = Server;
            mnPort = Port;

            return DoConnect();
        }

        public void Disconnect()
        {
            DoDisconnect();
        }

        /// <summary>
        /// Used only as the StringBuilder's starting capacity: 512 when there is no limit,
        /// otherwise the limit itself.
        /// </summary>
        protected int GetPOP3LineBufferSize(int maxchars)
        {
            if (maxchars <= 0)
            {
                return 512;
            }

            return maxchars;
        }

        public string ReadLine(bool doTrace, int maxchars)
        {
            return DoReadLine(doTrace, maxchars);
        }

        public byte[] ReadLineBytes(int maxchars)
        {
            return DoReadLineBytes(maxchars);
        }

        public void SendString(string strtosend, bool doTrace)
        {
            DoSendString(strtosend, doTrace);
        }

        public void SendData(byte[] data)
        {
            DoSendData(data);
        }

        /// <summary>Upgrades the open connection to TLS after the server accepted STARTTLS.</summary>
        public void StartTls()
        {
            DoStartTls();
        }

        public bool Connected => IsConnected();

        /// <summary>
        /// The base hooks do nothing and report not connected, an empty line or null; subclasses
        /// override them.
        /// </summary>
        protected virtual bool DoConnect()
        {
            return false;
        }

        protected virtual bool IsConnected()
        {
            return false;
        }

        protected virtual string DoReadLine(bool doTrace, int maxchars)
        {
            return "";
        }

        protected virtual byte[] DoReadLineBytes(int maxchars)
        {
            return null;
        }

        protected virtual void DoSendString(string strtosend, bool doTrace)
        {
        }

        protected virtual void DoDisconnect()
        {
        }

        protected virtual void DoSendData(byte[] data)
        {
        }

        protected virtual void DoStartTls()
        {
        }
    }

    internal class GStandardSocket : GSocketParent
    {
        private static readonly IGLogger LOG = GLogManager.CurrentClassLogger();

        private Socket ClientSocket;

        /// <summary>Set by STARTTLS; from then on the data goes through it.</summary>
        private SslStream TlsStream;

        public GStandardSocket() : base(false, false)
        {
        }

        protected override bool DoConnect()
        {
            LOG.Debug("GStandardSocket.DoConnect()");

            LOG.Info("GStandardSocket.DoConnect(*)");

            try
            {
                // DoDisconnect sets ClientSocket to null, so the check below always creates a new
                // socket.
                DoDisconnect();

                var aPort = mnPort;

                LOG.Debug("     - ( new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) )");
                if (ClientSocket == null)
                {
                    ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                }

                if (!ClientSocket.Connected)
                {
                    // Port 0 falls back to 110.
                    if (aPort == 0)
                    {
                        aPort = 110;
                    }

                    LOG.Debug("     - ( GMailSupportClass.CreateEndPoint(" + msServer + ", " + aPort.ToString() + "))");
                    var endpoint = GMailSupportClass.CreateEndPoint(msServer, aPort);
                    LOG.Debug("     - (BEFORE : ClientSocket.Connect(endpoint) )");
                    ClientSocket.Connect(endpoint);
                    // Set after connecting. From then on, a receive that waits longer than 10
                    // seconds throws instead of blocking.
                    ClientSocket.ReceiveTimeout = 10000;
                    LOG.Debug("     - (AFTER : ClientSocket.Connect(endpoint) )");
                }
            }
            catch (Exception e)
            {
                LOG.Debug("EXCEPTION : " + e.Message + "\r\n" + e.StackTrace);
                // Logged, then passed on to the caller.
                throw e;
            }
            return ClientSocket.Connected;
        }

        protected override bool IsConnected()
        {
            if (ClientSocket == null)
            {
                return false;
            }
            return ClientSocket.Connected;
        }

        protected override void DoDisconnect()
        {
            LOG.Debug("GStandardSocket.DoDisconnect()");
            if (IsConnected())
            {
                try
                {
                    // The TLS stream is disposed before the socket it wraps is closed.
                    TlsStream?.Dispose();
                    ClientSocket.Close();
                    ClientSocket.Dispose();
                }
                catch (Exception e)
                {
                    LOG.Debug("EXCEPTION : " + e.Message + "\r\n" + e.StackTrace);
                }
            }
            // Cleared even when the socket was not connected, so no stale stream or socket
            // survives.
            TlsStream = null;
            ClientSocket = null;
        }

        protected override void DoStartTls()
        {
            // Needs a connected socket. The server name is used as the target host when
            // authenticating the server's certificate, and a failed handshake throws.
            TlsStream = new SslStream(new NetworkStream(ClientSocket));
            TlsStream.AuthenticateAsClient(msServer);
        }

        /// <summary>
        /// Reads one byte; a connection closed by the server is closed here too and throws, as no
        /// more lines can come.
        /// </summary>
        private void ReceiveByte(byte[] onebyte)
        {
            // A read of 0 bytes means the peer closed the connection in an orderly way.
            if ((TlsStream != null ? TlsStream.Read(onebyte, 0, 1) : ClientSocket.Receive(onebyte, 1, SocketFlags.None)) == 0)
            {
                DoDisconnect();
                throw new IOException("The server closed the connection");
            }
        }

        private void Send(byte[] data)
        {
            if (TlsStream != null)
            {
                TlsStream.Write(data, 0, data.Length);
            }
            else
            {
                ClientSocket.Send(data, 0, data.Length, SocketFlags.None);
            }
        }

        /// <summary>
        /// Returns at most maxchars characters, or the whole line when maxchars is 0 or less. Each
        /// byte becomes one char, and CR bytes do not count toward the limit. For example, with
        /// maxchars 5, "ABCDEFG\r\n" returns "ABCDE".
        /// </summary>
        protected override string DoReadLine(bool doTrace, int maxchars)
        {
            var resultValue = new StringBuilder(GetPOP3LineBufferSize(maxchars));
            int ignoredChars = 0;
            bool maxCharsReached = false;
            if (IsConnected())
            {
                var onebyte = new byte[1];
                do
                {
                    // Reads one byte per call.
                    ReceiveByte(onebyte);

                    if (onebyte[0] == GGlobalConstants.C_CarriageReturn_CR)
                    {
                        ignoredChars++; // 0x0d, ignorovat
                    }
                    else if (onebyte[0] == GGlobalConstants.C_NewLine_LF)
                    {
                        break;        // 0x0a, konec řádky
                    }
                    else
                    {
                        resultValue.Append((char)onebyte[0]);
                    }
                }
                while (maxchars <= 0 || resultValue.Length < maxchars);

                // Reaching the limit stops the read before the LF is consumed, so the rest of that
                // line stays in the socket for the next read.
                if (maxchars > 0 && resultValue.Length >= maxchars)
                {
                    LOG.Warn("DoReadLine - maxchars reached({maxchars})", maxchars);
                    maxCharsReached = true;
                }

                if (doTrace)
                {
                    var traceLine = resultValue.ToString();
                    if (ignoredChars > 0)
                    {
                        traceLine += string.Format(" ignoredChars={0}", ignoredChars);
                    }

                    if (maxCharsReached)
                    {
                        traceLine += string.Format(" maxCharsReached={0}", maxchars);
                    }

                    LOG.Debug(C_SRV_CLI + traceLine);
                }
            }
            else
            {
                // Without a connection, an empty string is returned and nothing is read.
                LOG.Debug("Socket error - socket is not connected");
            }
            return resultValue.ToString();
        }

        /// <summary>
        /// Same line rules as DoReadLine, but it returns the raw bytes, CR bytes excluded, with no
        /// char conversion and no trace. Without a connection it returns an empty array.
        /// </summary>
        protected override byte[] DoReadLineBytes(int maxchars)
        {
            using (var resultArray = new MemoryStream())
            {
                if (IsConnected())
                {
                    var onebyte = new byte[1];
                    do
                    {
                        ReceiveByte(onebyte);

                        if (onebyte[0] == GGlobalConstants.C_CarriageReturn_CR)
                        {
                            continue; // 0x0d, ignorovat
                        }
                        else if (onebyte[0] == GGlobalConstants.C_NewLine_LF)
                        {
                            break;        // 0x0a, konec řádky
                        }
                        else
                        {
                            resultArray.WriteByte(onebyte[0]);
                        }
                    }
                    while (maxchars <= 0 || resultArray.Length < maxchars);
                }
                resultArray.Flush();
                return resultArray.ToArray();
            }
        }

        /// <summary>
        /// Sends the string as given, ASCII-encoded, with no line ending added, so the caller must
        /// append CRLF. Without a connection nothing is sent.
        /// </summary>
        protected override void DoSendString(string strtosend, bool doTrace)
        {
            if (IsConnected())
            {
                if (doTrace)
                {
                    LOG.Debug(C_CLI_SRV + strtosend);
                }
                var data = Encoding.ASCII.GetBytes(strtosend.ToCharArray());
                Send(data);
            }
            else
            {
                if (doTrace)
                {
                    LOG.Debug("Socket error - socket is not connected");
                }
            }
        }

        /// <summary>
        /// Without a connection the data is dropped and nothing is logged.
        /// </summary>
        protected override void DoSendData(byte[] data)
        {
            if (IsConnected())
            {
                Send(data);
            }
        }
    }
}
