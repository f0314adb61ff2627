using System;
using System.Net;
using System.Text;
using System.Net.Sockets;
using Telvovio.General;
using Telvovio.General.IX509Certificates;
using System.Security.Cryptography.X509Certificates;
using Telvovio.Support.Security;

namespace Telvovio.Support.Mail
{
  /// <summary> Send mail via smtp</summary>
  public sealed class GSMTPSender : GAbstractSender, IGSender, IGSenderConfig, IDisposable
  {
    #region private
		#region private decl
		private static readonly IGLogger LOG = GLogManager.CurrentClassLogger();

    private GSocketParent ClientSocket = null;

    struct Response
    {
      public string Line;
      public int Code;
      public Response(string line, int code)
      {
        this.Line = line;
        this.Code = code;
      }
    }

    /// <summary>
    /// Keeps the last reply code so that error messages can report it after SendCommandGetNum; -1
    /// means no command was sent or the reply had no numeric code.
    /// </summary>
    private int mnReturnNum = -1;
		#endregion
    #region private conn, send, recv
    private bool SocketConnected
    {
      get
      {
        if (ClientSocket == null)
        {
          return false;
        }
        return ClientSocket.Connected;
      }
    }

    private void SendString(string sSend, bool DoTrace)
    {
      if (SocketConnected)
      {
        ClientSocket.SendString(sSend, DoTrace);
      }
    }

    private void SendData(byte[] data)
    {
      if (SocketConnected)
      {
        ClientSocket.SendData(data);
      }
    }

    private void SendStringLine(string sSend, bool DoTrace)
    {
      SendString(sSend + "\r\n", DoTrace);
    }

    private string ReadLine(bool DoTrace, int maxchars)
    {
      string ret = string.Empty;
      if (SocketConnected)
      {
        ret = ClientSocket.ReadLine(DoTrace, maxchars);
      }
      return ret;
    }

    /// <summary>
    /// Returns -1 without sending anything when the socket is not connected.
    /// </summary>
    private int SendCommandGetNum(string s, bool DoTrace)
    {
      // Send a smtp command and read the returned numeric.
      mnReturnNum = -1;

      if (SocketConnected)
      {
        SendStringLine(s, DoTrace);
        mnReturnNum = ReadReplay(DoTrace).Code;
      }

      return mnReturnNum;
    }

    private Response ReadReplay(bool DoTrace)
    {
      // Read the smtp replay.
      string sReply;
      Response ret;
      if (SocketConnected)
      {
        sReply = ReadLine(DoTrace, 0);
        // A reply of several lines ends with the line that has a space after its code.
        while (sReply.Length > 3 && sReply[3] == '-')
        {
          sReply = ReadLine(DoTrace, 0);
        }
        try
        {
          // The code is the first three characters. An empty or short line makes Substring throw,
          // and non-digits make Parse throw; both give -1.
          ret = new Response(sReply, int.Parse(sReply.Substring(0, 3)));
        }
        catch//Filled socket...all zero code
        {
          ret = new Response(sReply, -1);
        }
      }
      else
      {
        return new Response(string.Empty, -1);
      }

      return ret;
    } // end of read smtp replay function

    #endregion
    #region private esmtp stuff

    private bool IsNotNull(string s)
    {
      if (s == null) return false;
      if (s.Trim().Length == 0) return false;
      return true;
    }

    /// <summary>
    /// Detect SMTP server mail capabilities
    /// </summary>
    private void ExtendedSMTP_EHLO_CanAutorise(out bool doauthorize, out bool dostarttls)
    {
      // EHLO is sent only when both user and password are nonblank. Otherwise both flags stay
      // false and Connect falls back to HELO, so STARTTLS is then never detected from the server.
      doauthorize = false;
      dostarttls = false;
      string[] srvparams = null;

      if (IsNotNull(User) && IsNotNull(Pass))
      {
        if (SendEhloAndReadServerResults(out srvparams))
        {
          doauthorize = DetectParameterContains(srvparams, "AUTH", "LOGIN");
          dostarttls = DetectParameter(srvparams, "STARTTLS");
        }
      }
    }

    private bool DetectParameter(string[] srvparams, string paramname)
    {
      bool ret = false;

      foreach (string s in srvparams)
      {
        string x = s.ToUpper().Trim();
        if (x.Length > 4)
        {
          // Drops the code and its separator: "250-STARTTLS" becomes "STARTTLS". A match must be
          // the whole keyword or the keyword followed by a space.
          x = x.Substring(4);
          if (x == paramname || x.StartsWith(paramname + " "))
          {
            ret = true;
          }
        }
        if (ret) break;
      }
      return ret;
    }

    private bool DetectParameterContains(string[] srvparams, string paramname, string paramcontains)
    {
      bool ret = false;
      foreach (string s in srvparams)
      {
        string x = s.ToUpper().Trim();
        if (x.Length > 4)
        {
          x = x.Substring(4);
          if ((x.StartsWith(paramname + " ")) || (x.StartsWith(paramname + "=")))
          {
            if (x.Length > 5)
            {
              // Skipping five characters only works because "AUTH " and "AUTH=" are both five
              // long. For example "250-AUTH PLAIN LOGIN" leaves "PLAIN LOGIN", which contains
              // LOGIN.
              x = x.Substring(5);
              string[] arr = x.Split(new char[] { ' ' });
              if (arr.Length > 0)
              {
                ret = ArrayContains(arr, paramcontains);
              }
            }
          }
        }
        if (ret) break;
      }
      return ret;
    }

    private bool SendEhloAndReadServerResults(
      out string[] srvparams)
    {
      bool ret = false;
      srvparams = new string[0];
      string rs = string.Empty;

      //EHLO [name]
      //Identify yourself and find out what mailserver you're connected to. ESMTP capable servers typically return a list of capabilites. Should be sent at the start of a connection, since EHLO is obsolete.
      string sE = LocalMachineName == null ? "" : LocalMachineName;
      // The literal placeholder @HOSTNAME@ stands for this machine's DNS name.
      if (sE.Trim().ToUpper() == "@HOSTNAME@") sE = GetHostName();

      if (IsNotNull(sE))
      {
        SendStringLine("EHLO " + sE, true);
      }
      else
      {
        SendStringLine("EHLO", true);
      }

      rs = ReadLine(true, 0);

      //server nekdy nevraci spravne jmeno serveru
      //vraci se "501 " vysledek...posleme manualne GetHostName() a retezec by nemel byt prazdny
      if (rs.StartsWith("501"))
      {
        // Retried only once; the second reply is used whatever its code.
        SendStringLine("EHLO " + GetHostName(), true);
        rs = ReadLine(true, 0);
      }


      while (true)
      {
        // Any line that does not start with 250 ends the loop with false, even after earlier 250-
        // lines. An empty read on a dropped socket ends it the same way, so the loop cannot spin.
        if (!rs.StartsWith("250"))
        {
          ret = false;
          break;
        }
        if (rs.StartsWith("250-"))
        {
          Array.Resize(ref srvparams, srvparams.Length + 1);
          // Lines are kept with their "250-" or "250 " prefix; DetectParameter and
          // DetectParameterContains strip it.
          srvparams[srvparams.Length - 1] = rs;
          ret = true;
        }
        if (rs.StartsWith("250 "))
        {
          Array.Resize(ref srvparams, srvparams.Length + 1);
          srvparams[srvparams.Length - 1] = rs;
          ret = true;
          break;
        }
        rs = ReadLine(true, 0);
      }
      return ret;
    }

    private bool ArrayContains(string[] arr, string value)
    {
      bool r = false;
      foreach (string x in arr)
      {
        if (x.Trim().ToUpper() == value.Trim().ToUpper())
        {
          r = true;
          break;
        }
      }
      return r;
    }

    /// <summary>
    /// returns host NAME
    /// </summary>
    /// <returns></returns>
    private string GetHostName()
    {
      string r = "";
      try
      {
        r = System.Net.Dns.GetHostName();
      }
      catch
      {
        r = "";
      }

      if (r.Trim().Length != 0)
      {
        return r.Trim();
      }
      else
      {
        // The literal fallback means EHLO and HELO always carry a nonblank name.
        return "HOSTNAME";
      }
    }

    /// <summary>
    /// Autorize mail server : User,Pass
    /// </summary>
    /// <returns></returns>
    private bool DoAutenticate(out string sError)
    {
      bool ret = false;
      sError = "";

      string sSend = string.Empty;
      string rs = string.Empty;

      //AUTH LOGIN
      SendStringLine("AUTH LOGIN", true);
      rs = ReadLine(true, 0);

      //334 VXNlcm5hbWU6
      if (rs.StartsWith("334 "))
      {
        //username
        sSend = Convert.ToBase64String(Encoding.ASCII.GetBytes(User)) + "\r\n";
        SendString(sSend, true);
        rs = ReadLine(true, 0);

        //334 UGFzc3dvcmQ6
        if (rs.StartsWith("334 "))
        {
          //password
          sSend = Convert.ToBase64String(Encoding.ASCII.GetBytes(Pass)) + "\r\n";
          LOG.Debug("    - Password length: " + Pass.Length.ToString());
          // Sent with tracing off so that the password line is not logged; only its length is
          // written.
          SendString(sSend, false);

          //235
          rs = ReadLine(true, 0);
          if (rs.StartsWith("235 "))
          {
            ret = true;
          }
          else
          {
            sError = "[PASSWORD : " + rs + "]";
          }
        }
        else
        {
          sError = "[USER NAME : " + rs + "]";
        }
      }
      else
      {
        sError = "[AUTH LOGIN ERROR : " + rs + "]";
      }
      return ret;
    }
    #endregion
    #endregion
    #region GAbstractSender + constructors
    /// <summary> IGObject override </summary> 
    public override string ToString()
    {
      return this.GetType().Name;
    }

    /// <summary>Create new instance of GSender</summary>
    public GSMTPSender(IGSessionInfo sessionInfo)
      : base(sessionInfo)
    {
    }

    [Obsolete("Dne 6.9.2024 ukončena podpora volání. Přejděte na GSMTPSender(SessionInfo)")]
    public GSMTPSender() : base(null)
    {
      throw new NotSupportedException("Dne 6.9.2024 ukončena podpora volání. Přejděte na GSMTPSender(SessionInfo)");
    }
    #endregion
    #region Connect, Disconnect, SendMimeMail

    /// <summary>
    /// IGSender Send Message
    /// - Existing connection will be used if exists, new connection e created/destroyed if not
    /// To use single connection, use Connect/Disconnect method and inpro use of SendMimeMail.
    /// - A failure drops the connection, so no later send goes on in a broken session.
    /// </summary>
    public void SendMimeMail(string mailData)
    {
      try
      {
        // Socket errors are journaled and the connection is dropped without rethrowing; other
        // errors are journaled, dropped and rethrown. Either way the next send opens a fresh
        // session.
        string code = SendMimeMail_Internal(mailData);
        JournalOk(code);
      }
      catch (SocketException e)
      {
        JournalError(e, e.ErrorCode);
        Disconnect();
      }
      catch (Exception e)
      {
        JournalError(e, 0);
        Disconnect();
        throw;
      }
    }

    /// <summary>
    /// IGSender Send Message
    /// - Existing connection will be used if exists, new connection e created/destroyed if not
    /// To use single connection, use Connect/Disconnect method and inpro use of SendMimeMail.
    /// </summary>
    private string SendMimeMail_Internal(string mailData)
    {
      LOG.Debug("SMTP SendMimeMail;+ [data len." + mailData.Length.ToString() + "]");
      // A MaxMailLength of zero or less means no limit. The length is counted in characters, not
      // bytes.
      if (MaxMailLength > 0 && mailData.Length > MaxMailLength)
      {
        throw new GLargeMailException(24201022);
      }

      bool lPrivateConnection = false;
      if (!SocketConnected)
      {
        LOG.Debug("Socket is not connected - Do connect !");
        // A connection opened here is closed again after a successful send. On failure, the
        // Disconnect in SendMimeMail closes it.
        Connect();
        lPrivateConnection = true;
      }

      if (!SocketConnected)
      {
        throw new GException(24201036);
      }

      Response nResult;
      int i;

      string sFrom = FromAddress;
      if (AddBracketsToRecipAddress)
      {
        // Only a missing side is added: "a@b" becomes "<a@b>" and "<a@b" becomes "<a@b>".
        if (!sFrom.StartsWith("<")) sFrom = "<" + sFrom;
        if (!sFrom.EndsWith(">")) sFrom = sFrom + ">";
      }

      if (SendCommandGetNum("MAIL FROM: " + sFrom, true) != 250)
      {
        throw new GException(24200011, 24200011, new object[] { sFrom, mnReturnNum });
      }

      // ToAddress is read without a null check, unlike CcAddress and BCcAddress, so it must be set
      // before sending.
      for (i = 0; i < ToAddress.Length; i++)
      {
        string sRecp = ToAddress[i];
        if (AddBracketsToRecipAddress)
        {
          if (!sRecp.StartsWith("<")) sRecp = "<" + sRecp;
          if (!sRecp.EndsWith(">")) sRecp = sRecp + ">";
        }

        // Any reply other than 250 aborts the whole send, including other 2xx codes.
        if (SendCommandGetNum("RCPT TO: " + sRecp, true) != 250)
        {
          throw new GException(24200012, 24200012, new object[] { sRecp, mnReturnNum });
        }
      }

      i = 0;
      if (CcAddress != null)
      {
        for (i = 0; i < CcAddress.Length; i++)
        {
          string sRecp = CcAddress[i];
          if (AddBracketsToRecipAddress)
          {
            if (!sRecp.StartsWith("<")) sRecp = "<" + sRecp;
            if (!sRecp.EndsWith(">")) sRecp = sRecp + ">";
          }

          if (SendCommandGetNum("RCPT TO: " + sRecp, true) != 250)
          {
            throw new GException(24201023, 24201023, new object[] { sRecp, mnReturnNum });
          }
        }
      }

      i = 0;
      if (BCcAddress != null)
      {
        for (i = 0; i < BCcAddress.Length; i++)
        {
          string sRecp = BCcAddress[i];
          if (AddBracketsToRecipAddress)
          {
            if (!sRecp.StartsWith("<")) sRecp = "<" + sRecp;
            if (!sRecp.EndsWith(">")) sRecp = sRecp + ">";
          }

          if (SendCommandGetNum("RCPT TO: " + sRecp, true) != 250)
          {
            throw new GException(24201024, 24201024, new object[] { sRecp, mnReturnNum });
          }
        }
      }

      if (SendCommandGetNum("DATA", true) != 354)
      {
        throw new GException(24200013, 24200013, new object[] { mnReturnNum });
      }

      // Dot-stuffing: a data line that starts with "." is sent with one more.
      SendString(mailData.Replace("\r\n.", "\r\n..") + "\r\n." + "\r\n", false);
      nResult = ReadReplay(true);
      if (nResult.Code != 250)
      {
        throw new GException(24200015, 24200015, new object[] { nResult.Code });
      }

      if (lPrivateConnection)
      {
        LOG.Debug("Socket disconnect flag detected - Do disconnect !");
        Disconnect();
      }

      // 2012-08-09 muze se hodit
      return nResult.Line;
    }

    /// <summary>
    /// Connect smtp server
    /// - user server and port from constructor
    /// - existing connection will be disconnected
    /// </summary>
    public void Connect()
    {
    LOG.Debug("SMTP socket connect");
      // An existing session is always closed first, so Connect never reuses a session.
      if (SocketConnected)
      {
        Disconnect();
      }

      // TLS alone starts plain and is upgraded by STARTTLS below.
      ClientSocket = GSocketParent.CreateSocket(this.UseSMTPSSL, false);
      ClientSocket.Connect(this.ServerName, this.ServerPort);

      if (SocketConnected)
      {
        //3) connected, wait for greeting
        if (ReadReplay(true).Code != 220)
        {
          throw new GException(24200010, 24200010, new object[] { " " });
        }
        
        //generic session
        LOG.Debug("SMTP socket connected");

        //implicitne se jeste jednou ptam jestli muze autorizovat
        //parametry pouziju pro DoAutenticate
        bool l_canauth = false;
        bool l_canstarttls = false;

        //Now we need to check if the server wants list of ESMTP(XHELO) supported
        //services, or ordinary HELO handshake..
        int replyCode = -1;
        //4) eZMTP - find if can do eZMTP
        ExtendedSMTP_EHLO_CanAutorise(out l_canauth, out l_canstarttls);

        if (l_canstarttls)
        {
          replyCode = SendCommandGetNum("STARTTLS", true);
          if (replyCode != 220)
          {
            //Authorize error...PLASE note that Error text will be transported
            //to caller via MailError list
            throw new System.Exception("STARTTLS Error : " + replyCode.ToString());
          }
          // The session starts anew over TLS, so the capabilities are asked for again.
          ClientSocket.StartTls();
          ExtendedSMTP_EHLO_CanAutorise(out l_canauth, out l_canstarttls);
        }
        else if (UseSMTPTLS)
        {
          replyCode = SendCommandGetNum("STARTTLS", true);
          if (replyCode != 220)
          {
            //Authorize error...PLASE note that Error text will be transported
            //to caller via MailError list
            throw new System.Exception("STARTTLS Error : " + replyCode.ToString());
          }
          // The session starts anew over TLS, so the capabilities are asked for again.
          ClientSocket.StartTls();
          ExtendedSMTP_EHLO_CanAutorise(out l_canauth, out l_canstarttls);

        }

        // ========== AUTH SERVICES ============
        if (l_canauth)// = yes we can and we should authorize
        {
          //we are OK with auth capabile server...
          //its time for authorizeing ourself..

          string sErr = "";
          //perform authorization session...

          if (DoAutenticate(out sErr))
          {
            //Yuppy done nothing here..because Mail server should be ready
            //to accept emails
          }
          else
          {
            //Authorize error...PLASE note that Error text will be transported
            //to caller via MailError list
            throw new System.Exception("ESMTP Autenticate Error : " + sErr);
          }
        }
        else
        {
          //no we can't we try ordinary HELO greeting
          string SendCmd;
          if (IsNotNull(LocalMachineName))
          {
            SendCmd = "HELO " + LocalMachineName;
          }
          else
          {
            SendCmd = "HELO";
          }

          //simple one, local machine parameter is optional
          int respNum = this.SendCommandGetNum(SendCmd, true);

          // we try getting host name
          if (respNum == 501 && !HeloErrorDisable)
          {
            var l_hostname = GetHostName();
            // The host name is retried only when it differs from the name already sent, and only
            // when HeloErrorDisable is off.
            if (!SendCmd.ToUpper().Contains(l_hostname.ToUpper()))
            {
              //we can try with simple HELO filled with this.GetHostName()
              this.SendStringLine("HELO " + l_hostname, true);

              //then we get response..verify greeting was OK, which is 250 :-)
              string resp = this.ReadLine(true, 0); //(4)
              try
              {
                respNum = int.Parse(resp.Substring(0, 3));
              }
              catch
              {
                respNum = -1;
              }
            }
          }

          if (respNum != 250)
          {
            // With HeloErrorDisable, a failed HELO is only logged and the session is left open for
            // sending.
            if(HeloErrorDisable)
            {
              LOG.Debug("SMTP - HELO error [" + respNum.ToString() + "]");
              return;
            }
            throw new GException(24200037, 24200037, new object[] { " " });
          }
        }
      }
      //tudy by mel projit normalni session.. (EHLO)
    }

		/// <summary>
		/// Disconnect smtp server
		/// </summary>
		public void Disconnect()
		{
			LOG.Debug("SMTP socket disconnect");
			if (ClientSocket != null)
			{
				if (ClientSocket.Connected)
				{
					// QUIT is sent without waiting for its reply. ClientSocket is cleared on both
					// branches, so SocketConnected is false afterwards.
					SendStringLine("QUIT", true);
					ClientSocket.Disconnect();
					ClientSocket = null;
				}
				else
				{
					ClientSocket = null;
				}
			}
			LOG.Debug("SMTP disconnected");
		}

    #endregion

    /// <summary>
    /// IGSender Send mime data
    /// </summary>
    public void SendMimeMail(GMimeBuilder builder)
    {
      // The content is generated before any recipients are filled in. FillEmptyRecipients runs
      // only when ToAddress is null or empty, so addresses set by the caller take precedence.
      string mailData = builder.GenerateContent(true);

      if (ToAddress == null)
      {
        this.FillEmptyRecipients(builder);
      }
      else if (ToAddress.Length == 0)
      {
        this.FillEmptyRecipients(builder);
      }

      SendMimeMail(mailData);
    }

    /// <summary>
    /// Rozhrani IDispose
    /// </summary>
    public void Dispose()
    {
      Disconnect();
    }

  }
}
