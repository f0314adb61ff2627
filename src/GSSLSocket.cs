/*
 * Socket for the GSocketParent base that runs over TLS. DoConnect opens a TcpClient to msServer
 * and mnPort, wraps it in an SslStream with a certificate check, and adds a StreamWriter for text
 * commands. DoReadLineBytes reads server lines byte by byte from the SslStream. DoSendString
 * writes through the writer, and DoSendData writes raw bytes after flushing it. When mbUseTLS is
 * set, the process-wide GServicePointManager48.SecurityProtocol is switched to TLS 1.2. The
 * earlier value is kept in m_oSavedProtocol for DoDisconnect to restore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Telvovio.General;

namespace Telvovio.Support.Mail
{
    internal class GSSLSocket : GSocketParent
    {
        private static readonly IGLogger LOG = GLogManager.CurrentClassLogger();
        private TcpClient tcpclient;
        private SslStream sslstream;
        private StreamWriter sw;
        /// <summary>
        /// Holds the protocol setting to restore; null when nothing is pending.
        /// </summary>
        private SecurityProtocolType? m_oSavedProtocol;

        public GSSLSocket(bool bUseSSL, bool bUseTLS)
            : base(bUseSSL, bUseTLS)
        { }

        protected override bool DoConnect()
        {
            LOG.Debug("GPOP3SSLSocket.DoConnect()");
            // Disconnecting first restores any value saved earlier before a new one is saved. This
            // way the saved value is not the TLS 1.2 setting this class applied itself.
            DoDisconnect();
            m_oSavedProtocol = GServicePointManager48.SecurityProtocol;
            if (mbUseTLS)
            {
                GServicePointManager48.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            try
            {
                tcpclient = new TcpClient();
                tcpclient.Connect(msServer, mnPort);
                // Reads that wait more than 10 seconds for server data fail with an exception from
                // the stream.
                tcpclient.ReceiveTimeout = 10000;
                LOG.Info("SSL stream is: [{connected}]", tcpclient.Connected);

                if (tcpclient.Connected)
                {
                    // With leaveInnerStreamOpen false, closing the SslStream also closes the
                    // network stream.
                    sslstream = new SslStream(tcpclient.GetStream(), false, ValidateCertificate);
                    if (mbUseTLS)
                    {
                        // With TLS, only TLS 1.2 is accepted and revocation is checked. Otherwise
                        // the default protocols are used without a revocation check.
                        sslstream.AuthenticateAsClient(msServer, null, SslProtocols.Tls12, true);
                    }
                    else
                    {
                        sslstream.AuthenticateAsClient(msServer);
                    }
                    sw = new StreamWriter(sslstream);
                    return true;
                }
                // A socket that is not connected returns false without throwing; the saved
                // protocol then stays set until DoDisconnect.
                return false;
            }
            catch (Exception ex)
            {
                LOG.Debug("   EXCEPTION : " + ex.Message);
                DoDisconnect();
                throw;
            }
        }

        /// <summary>
        /// Any policy error, such as a name mismatch, fails the handshake. DoConnect catches that
        /// failure, disconnects and rethrows it.
        /// </summary>
        private static bool ValidateCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None)
            {
                LOG.Info("GSSLSocket-ValidateCertificate: [{errors}]", errors);
                return true;
            }
            else
            {
                LOG.Error("GSSLSocket-ValidateCertificate: [{errors}]:: {subject}", errors, certificate.Subject);
                return false;
            }
        }

        protected override bool IsConnected()
        {
            return (tcpclient != null && tcpclient.Connected);
        }

        protected override void DoDisconnect()
        {
            LOG.Debug("GPOP3SSLSocket.DoDisconnect()");
            // The protocol saved by DoConnect is restored once.
            if (m_oSavedProtocol.HasValue)
            {
                GServicePointManager48.SecurityProtocol = m_oSavedProtocol.Value;
                m_oSavedProtocol = null;
            }
            // Streams are closed only while the TcpClient is connected. The writer goes first
            // because it wraps the SslStream, so its Close flushes into a stream that is still
            // open.
            if (IsConnected())
            {
                if (sw != null)
                {
                    sw.Close();
                    sw.Dispose();
                    sw = null;
                }
                if (sslstream != null)
                {
                    sslstream.Close();
                    sslstream.Dispose();
                    sslstream = null;
                }
                tcpclient.Close();
                tcpclient = null;
            }
        }

        protected override String DoReadLine(bool doTrace, int maxchars)
        {
            // Bytes above 127 decode as '?'.
            return Encoding.ASCII.GetString(DoReadLineBytes(maxchars));
        }

        /// <summary>
        /// Reads one byte at a time up to LF, dropping every CR wherever it appears. A maxchars of
        /// 0 or less means no limit. With a limit, reading stops at maxchars bytes and the rest of
        /// the line stays in the stream for the next read. End of stream closes the connection and
        /// throws, as no more lines can come.
        /// </summary>
        protected override byte[] DoReadLineBytes(int maxchars)
        //no chars == set to 0 or -1
        {
            List<byte> buffer = new List<byte>(GetPOP3LineBufferSize(maxchars));
            byte[] inchr = new Byte[1];
            int ignoredChars = 0;
            do
            {
                if (sslstream.Read(inchr, 0, 1) == 0)
                {
                    DoDisconnect();
                    throw new IOException("The server closed the connection");
                }
                if (inchr[0] == GGlobalConstants.C_CarriageReturn_CR)
                {
                    ignoredChars++;
                }
                else if (inchr[0] == GGlobalConstants.C_NewLine_LF)
                {
                    break;
                }
                else
                {
                    buffer.Add(inchr[0]);
                }
            }
            while ((maxchars <= 0) || (buffer.Count < maxchars));
            // With maxchars 5, the line "ABCDEFG\r\n" returns "ABCDE" and logs a warning, and the
            // next read returns "FG". A line of exactly five characters also warns, because the
            // loop stops before reading its CRLF; the next read then returns an empty line.
            if (maxchars > 0 && buffer.Count >= maxchars)
            {
                LOG.Warn("Line response too long ({maxchars})", maxchars);
            }
            LOG.Trace("DoReadLineBytes({maxchars}) ignoredChars={ignoredChars}", maxchars, ignoredChars);
            return buffer.ToArray();
        }

        /// <summary>
        /// When the socket is not connected, nothing is sent and no exception is raised; the case
        /// is logged only when doTrace is set.
        /// </summary>
        protected override void DoSendString(string strtosend, bool doTrace)
        {
            if (IsConnected())
            {
                if (doTrace)
                {
                    LOG.Debug(C_CLI_SRV + strtosend);
                }
                sw.Write(strtosend);
                sw.Flush();
            }
            else
            {
                if (doTrace)
                {
                    LOG.Debug("SSL Error - socket is not connected");
                }
            }
        }

        protected override void DoSendData(byte[] data)
        {
            if (IsConnected())
            {
                // The writer is flushed first so text queued by DoSendString reaches the stream
                // before the raw bytes, keeping the order on the wire.
                sw.Flush();
                sslstream.Write(data, 0, data.Length);
                sslstream.Flush();
            }
            else
            {
                LOG.Debug("SSL error - socket is not connected");
            }
        }
    }
}
