/*
 * Fetches mail from a POP3 server over a socket. Connect opens the socket, checks the greeting,
 * and logs in with USER/PASS or XOAUTH2. It then sends LIST, adds one item per listed line to
 * moPOP3Messages, and fetches each item's UIDL and headers with "TOP n 0". Callers then work by
 * list position: GetPop3Message downloads the body with RETR on demand, Delete sends DELE, and
 * MessageIndexByUidl maps a UIDL to a position. All of these share ClientSocket and the message
 * list, so Connect must run first; Disconnect sends QUIT, drops the socket and empties the list.
 */
namespace Telvovio.Support.Mail;

using System;
using System.Security;
using System.Text;
using Telvovio.General;
using Telvovio.Security.Service;

#nullable enable

public class GPOP3Support : GAbstractReceiver
{
	private static readonly IGLogger LOG = GLogManager.CurrentClassLogger();

	private int mnServerPort = 0;
	private string msMailProfile = string.Empty;

	/// <summary>
	/// Selects the POP3S socket in CreateSocket and the 995 default port in SetValues.
	/// </summary>
	protected bool mbUsePOP3S = false;
	private bool mbUsePOP3TLS = false;

	/// <summary>
	/// Holds one entry per LIST line in server order; public index parameters are positions in this
	/// list, not POP3 message numbers.
	/// </summary>
	protected GPOP3ItemArray moPOP3Messages = new GPOP3ItemArray();

	/// <summary>
	/// Stays null until the first ConnectSocket call; Disconnect sets it back to null, so the next
	/// connect builds a new socket.
	/// </summary>
	private GSocketParent? ClientSocket = null;

	private const string POP3_SRV_CLI = @"POP3 <<== ";
	private const string POP3_CLI_SRV = @"POP3 ==>> ";
	private const string C_POP3_OK = "+OK";
	private const string C_POP3_ERR = "-ERR";

	public GPOP3Support(string aServerName, int aServerPort, string aMailProfile, string aUser, string aPass, GString ixs_oap)
	{
		// IxpOap names the OAuth profile that GetAccessToken and GetServerAddressAndPort load when
		// IsOAuth is true.
		this.IxpOap = ixs_oap;
		this.SetValues(aServerName, aServerPort, aMailProfile, aUser, aPass, false);
	}

	public GPOP3Support(string aServerName, int aServerPort, string aMailProfile, string aUser, string aPass, bool UsePOP3S, GString ixp_oap)
	{
		this.IxpOap = ixp_oap;
		this.SetValues(aServerName, aServerPort, aMailProfile, aUser, aPass, UsePOP3S);
	}

	private void SetValues(string aServerName, int aServerPort, string aMailProfile, string aUser, string aPass, bool UsePOP3S)
	{
		this.ServerName = aServerName;
		// A positive port is kept, otherwise the POP3 default is used: port 0 with UsePOP3S true
		// gives 995, and port -5 with UsePOP3S false gives 110.
		this.mnServerPort = aServerPort > 0 ? aServerPort : UsePOP3S ? 995 : 110;
		this.msMailProfile = aMailProfile;
		this.User = aUser;
		this.Pass = aPass;
		this.mbUsePOP3S = UsePOP3S;
	}

	private void AddGPOP3Item(string InfoFromListCommand)
	{
		if (InfoFromListCommand is not { } str) return;

		var item = new GPOP3Item();
		// A LIST line such as "3 1204" gives MessageNum 3 and Size 1204; a non-numeric field
		// throws FormatException, and a number above 65535 throws OverflowException for
		// MessageNum.
		string[] fields = str.Split(new char[] { ' ' }, 3);
		if (fields.Length != 0)
		{
			item.MessageNum = Convert.ToUInt16(fields[0]);
		}

		if (fields.Length > 1)
		{
			item.Size = Convert.ToUInt32(fields[1]);
		}

		this.moPOP3Messages.Add(item);
	}

	private bool SocketConnected { get { return this.ClientSocket is { Connected: true }; } }

	/// <summary>open ClientSocket if needed and establish connection</summary>
	/// <exception cref="GTypicalException"></exception>
	/// <exception cref="SecurityException"></exception>
	/// <exception cref="NotImplementedException"></exception>

	private bool ConnectSocket(string ServerName, int port)
	{
		// wport only feeds CreateEndPoint; the connection itself uses the host and port returned
		// by GetServerAddressAndPort.
		int wport = port;
		// An existing socket is reused, so a connected socket skips the whole connect block.
		this.ClientSocket ??= this.CreateSocket();
		if (!this.ClientSocket.Connected)
		{
			if (wport == 0)
				wport = 110;
			if (!this.IsOAuth)
				GMailSupportClass.CreateEndPoint(ServerName, wport);
			var (server, outPort) = this.GetServerAddressAndPort();
			this.ClientSocket.Connect(server, outPort);
		}
		return this.ClientSocket.Connected;
	}

	private GSocketParent CreateSocket()
	{
		// OAuth connections ignore the configured flags and get the POP3S setting without TLS.
		if (this.IsOAuth)
			return GSocketParent.CreateSocket(true, false);
		return GSocketParent.CreateSocket(this.mbUsePOP3S, this.mbUsePOP3TLS);
	}

	private string ReadLine(bool doTrace, int maxchars)
	{
		// An unconnected socket yields an empty string instead of an exception, so the caller's
		// ThrowExcIfNotOK check fails on it.
		if (!this.SocketConnected)
		{
			LOG.Debug("POP3 error - socket is not connected");
			return string.Empty;
		}
		return this.ClientSocket!.ReadLine(doTrace, maxchars);
	}

	private byte[] ReadLineBytes(int maxchars)
	{
		if (!this.SocketConnected)
		{
			LOG.Debug("POP3 error - socket is not connected");
			return new byte[0];
		}
		return this.ClientSocket!.ReadLineBytes(maxchars);
	}

	private void RemoveDoubleDot(ref byte[] line)
	{
		// Undoes dot-stuffing: the server doubles a leading dot, so "..abc" becomes ".abc", while
		// ".abc" and a lone "." are left unchanged.
		if (line.Length > 1 && line[0] == '.' && line[1] == '.')
		{
			var unstuffed = new byte[line.Length - 1];
			System.Array.Copy(line, 1, unstuffed, 0, unstuffed.Length);
			line = unstuffed;
		}
	}

	private void ThrowExcIfNotOK(string result, string ErrorMessage)
	{
		// A reply passes when it starts with "+OK", or with "* OK" after leading whitespace is
		// trimmed; an empty reply fails and throws with the reply text appended.
		if (!result.StartsWith(C_POP3_OK) && !result.TrimStart(null).StartsWith("* OK"))
		{
			LOG.Debug("POP3 " + ErrorMessage);
			throw new Exception(ErrorMessage + " [" + result + "]");
		}
	}

	private void SendStringLn(string strtosend, bool doTrace)
	{
		if (this.SocketConnected)
		{
			if (doTrace)
			{
				LOG.Debug(POP3_CLI_SRV + strtosend);
			}
			// The CRLF terminator is added here, and the inner call passes false so a line is
			// logged at most once; callers pass false for the password and token lines to keep
			// them out of the log.
			this.SendString(strtosend + "\r\n", false);
		}
		else if (doTrace)
		{
			LOG.Debug("POP3 error - socket is not connected");
		}
	}

	private void SendString(string strtosend, bool doTrace)
	{
		if (this.SocketConnected)
			this.ClientSocket!.SendString(strtosend, doTrace);
		else if (doTrace)
			LOG.Debug("POP3 error - socket is not connected");
	}

	private void ParseMsgsList(int maxmessages)
	{
		string instr = string.Empty;
		string indata = string.Empty;
		// This loop ends on a line that is "." after trimming; a closed socket makes ReadLine
		// throw.
		while (true)
		{
			instr = this.ReadLine(true, 0);
			if (instr.Trim() == ".")
			{
				break;
			}
			else
			{
				if (indata.Length > 0)
				{
					// Joining with "\n" lets the block be split back into single LIST lines below.
					indata += "\n";
				}
				indata += instr;
			}
		}

		if (indata.Trim().Length > 0)
		{
			string[] tmpstr = indata.Split(new char[] { '\n' });
			for (int i = 0; i < tmpstr.Length; i++)
			{
				// A positive maxmessages takes only the first lines of the listing, so 2 with five
				// lines adds two items; zero or a negative value adds them all.
				if (maxmessages > 0 && i >= maxmessages)
				{
					// we've read "maxmessages" mails that is enough
					break;
				}
				this.AddGPOP3Item(tmpstr[i]);
			}
		}
	}

	protected void ReadUidlAndHeaders()
	{
		GPOP3Item tmpPOP3Item = null;
		string instr = string.Empty;
		if (this.moPOP3Messages != null)
		{
			if (this.moPOP3Messages.Count > 0)
			{
				for (int i = 0; i < this.moPOP3Messages.Count; i++)
				{
					// Read all headers from all messages
					tmpPOP3Item = this.moPOP3Messages.GetItem(i);
					// Reset before each attempt, so an item whose TOP fails is never left marked
					// as loaded.
					tmpPOP3Item.HeadersLoaded = false;
					try
					{
						this.SendStringLn("UIDL " + tmpPOP3Item.MessageNum.ToString(), true);
						instr = this.ReadLine(true, 0);
						this.ThrowExcIfNotOK(instr, "ERROR : Reply after command UIDL");

						{
							// A reply such as "+OK 3 abc" gives Uidl "abc"; a reply with fewer
							// than three fields makes the index throw, and the item gets ErrorNum
							// -1.
							string[] tmpUidlVals = instr.Split(new char[] { ' ' }, 3);
							tmpPOP3Item.Uidl = tmpUidlVals[2].Trim();
						}

						tmpPOP3Item.ErrorNum = 0;
					}
					catch (Exception ex)
					{
						// ErrorNum -1 marks a failed UIDL and -2 a failed TOP; any nonzero value
						// makes GetPop3Message, Delete, RetriveMessageData and MessageIndexByUidl
						// throw for this item.
						tmpPOP3Item.ErrorNum = -1;
						tmpPOP3Item.ErrorText = ex.Message;
					}

					// Headers are requested only after the UIDL step succeeded.
					if (tmpPOP3Item.ErrorNum == 0)
					{
						// get headers
						try
						{
							this.SendStringLn("TOP " + tmpPOP3Item.MessageNum.ToString() + " 0", true);
							instr = this.ReadLine(true, 0);
							this.ThrowExcIfNotOK(instr, "ERROR : Reply after command TOP " + tmpPOP3Item.MessageNum.ToString() + " 0");

							tmpPOP3Item.MailHeaders.Clear();
							// read headers
							while (true)
							{
								instr = string.Empty;
								instr = this.ReadLine(true, 0);
								// Only an exact "." line ends the headers, and header lines are
								// stored as received, without dot-unstuffing.
								if (instr == ".")
								{
									/* all headers are read */
									break;
								}
								else
								{
									tmpPOP3Item.MailHeaders.Add(instr);
								}
							}
							tmpPOP3Item.HeadersLoaded = true;
							tmpPOP3Item.ErrorNum = 0;
						}
						catch (Exception ex)
						{
							tmpPOP3Item.ErrorNum = -2;
							tmpPOP3Item.ErrorText = ex.Message;
						}
					}
				}
			}
		}
	}

	private void RetriveMessageData(int index, ref GPOP3Item POP3MsgItem)
	{
		// Get all header and all message data
		if (POP3MsgItem.ErrorNum != 0)
		{
			throw new Exception("Wrong message : " + POP3MsgItem.ErrorText);
		}

		string instr = string.Empty;

		// get message
		this.SendStringLn("RETR " + POP3MsgItem.MessageNum.ToString(), true);
		instr = this.ReadLine(true, 0);
		this.ThrowExcIfNotOK(instr, "ERROR : Reply after command RETR");

		using (var stream = new System.IO.MemoryStream())
		{
			// read all message data
			byte[] curContentLine = null;
			while (true)
			{
				curContentLine = this.ReadLineBytes(0);
				// A line made of a single '.' byte ends the message.
				if (curContentLine.Length == 1 && curContentLine[0] == '.')
				{
					/* all message is read */
					break;
				}
				else
				{
					this.RemoveDoubleDot(ref curContentLine);
					// CRLF is written between lines, not after the last one, so the lines "A" and
					// "B" give "A\r\nB" with no trailing break.
					if (stream.Length > 0)
					{
						stream.WriteByte(GGlobalConstants.C_CarriageReturn_CR);
						stream.WriteByte(GGlobalConstants.C_NewLine_LF);
					}
					if (curContentLine.Length > 0)
						stream.Write(curContentLine, 0, curContentLine.Length);
				}
			}
			stream.Flush();
			POP3MsgItem.ContentData = stream.ToArray();
		}
	}

	public void Connect(int maxmessages)
	{
		// Clearing first means each Connect rebuilds the list from the server's current listing.
		this.moPOP3Messages.Clear();
		LOG.Debug("Connect(int maxmessages) : maxmessages = " + maxmessages.ToString());

		string inmessage = string.Empty;

		if (this.ConnectSocket(this.ServerName, this.mnServerPort))
		{
			LOG.Debug(" - Read initial message from server (+OK expected)");
			inmessage = this.ReadLine(true, 1000);
			this.ThrowExcIfNotOK(inmessage, "ERROR : Initial server message");

			this.DoAuth();
			this.SendStringLn("LIST", true);
			inmessage = this.ReadLine(true, 0);
			this.ThrowExcIfNotOK(inmessage, "ERROR : Reply after command LIST");

			// Get list of messages
			int avaible_mail_count = 0;
			try
			{
				// A reply "+OK 5 messages" gives a count of 5; with no second field the count is
				// -1, meaning unknown, and the listing is still read.
				string[] tmpstr = inmessage.Split(new char[] { ' ' });
				if (tmpstr.Length > 1)
				{
					avaible_mail_count = Convert.ToInt32(tmpstr[1].Trim());
				}
				else
				{
					avaible_mail_count = -1;
				}
			}
			catch (System.Exception tmpExc)
			{
				LOG.Debug("Read result error [ " + inmessage + " ]");
				LOG.Debug("    - Exception : [ " + tmpExc.Message + " ] ");

				// if the result is '*' - the message - <InfoSidAuth> INPUT connection=45369,user=1,group=0,profile='IServerTest',password=,pid=0,atime=0 </InfoSidAuth>
				// {within <InvalidSid> tag}       may cause an exception - the count cannot be parsed
				// it may be because of duplicate "LIST" requests
				avaible_mail_count = -1;
			}
			LOG.Debug("POP3 Message count is : " + avaible_mail_count.ToString() + " [ COUNT=-1 ] or [ COUNT>0 ] is OK");

			if (avaible_mail_count > 0 || avaible_mail_count == -1)
			{
				this.ParseMsgsList(maxmessages);
				// For each msg - read the headers
				this.ReadUidlAndHeaders();
			}
		}
	}

	private void DoAuth()
	{
		if (this.IsOAuth)
		{
			this.DoAuthXOAuth2();
		}
		else
		{
			this.DoAuthPlain();
		}
	}

	private void DoAuthPlain()
	{
		this.SendStringLn("USER " + this.User, true);
		string instr = this.ReadLine(true, 0);
		this.ThrowExcIfNotOK(instr, "ERROR : Reply after command USER");
		// Logs only the password length, never the password itself.
		LOG.Debug("POP3 ==>> PASS : (paasword len. " + this.Pass.Length.ToString());
		this.SendStringLn("PASS " + this.Pass, false);
		instr = this.ReadLine(true, 0);
		this.ThrowExcIfNotOK(instr, "ERROR : Reply after command PASS");
	}

	/// <summary> returns secret OAuth Token </summary>
	private IPasswordSecret GetAccessToken()
	{
		// The token provider is chosen from the POP3 service and the profile in IxpOap.
		var tokenProvider = TokenProviderFactory.CreateByProfile(OAuthService.POP3, this.IxpOap);

		return tokenProvider.NegotiateAccessToken()!;
	}

	private void DoAuthXOAuth2()
	{
		// The using declaration disposes the token secret when the method returns.
		using var accessToken = this.GetAccessToken();
		string result = "";
		LOG.Info("Got valid POP3-access token: [{accessToken}]", accessToken);

		this.SendStringLn("AUTH XOAUTH2", true);
		result = this.ReadLine(true, 0);
		this.SendStringLn(this.GetXOAuth2Token(this.User, accessToken), false);
		result = this.ReadLine(true, 0);
		this.ThrowExcIfNotOK(result, "XOAUTH2 failed");
	}

	private string GetXOAuth2Token(string user, IPasswordSecret accessToken)
	{
		// Builds the XOAUTH2 string as "user=", the user name, a 0x01 byte, "auth=Bearer " and the
		// token, ending with two 0x01 bytes; it is then UTF-8 encoded and sent as Base64.
		var token = "user=" + user + '\x01' + "auth=Bearer " + accessToken.Secret + '\x01' + '\x01';
		return Convert.ToBase64String(Encoding.UTF8.GetBytes(token));
	}

	public void Disconnect()
	{
		if (this.moPOP3Messages != null)
		{
			this.moPOP3Messages.Clear();
		}

		if (this.ClientSocket != null)
		{
			if (this.ClientSocket.Connected)
			{
				// QUIT is sent only on a live connection, and its reply is read and discarded.
				this.SendStringLn("QUIT", true);
				this.ReadLine(true, 0);

				this.ClientSocket.Disconnect();
				this.ClientSocket = null;
			}

			// The reference is dropped even when the socket was already closed, so the next
			// ConnectSocket creates a fresh one.
			this.ClientSocket = null;
		}
	}

	public bool Delete(int index)
	{
		// Returns false instead of throwing when there is no connection or the index is out of
		// range; only an item with a nonzero ErrorNum throws.
		if (!this.SocketConnected)
			return false;

		if (index >= 0 && index < this.moPOP3Messages.Count)
		{
			var tmpPOP3Item = this.moPOP3Messages.GetItem(index);
			if (tmpPOP3Item.ErrorNum != 0)
			{
				throw new Exception("Wrong message : " + tmpPOP3Item.ErrorText);
			}

			var msgNum = tmpPOP3Item.MessageNum;

			string instr = string.Empty;
			this.SendStringLn("DELE " + msgNum.ToString(), true);
			instr = this.ReadLine(true, 0);
			// The item is marked deleted only when the server accepted DELE.
			if (instr.StartsWith(C_POP3_OK))
				this.moPOP3Messages.GetItem(index).Deleted = true;
			return instr.StartsWith(C_POP3_OK);
		}
		return false;
	}

	public GPOP3Item? GetPop3Message(int index, bool AllContent)
	{
		GPOP3Item tmpPOP3Item = null;
		if (!this.SocketConnected)
		{
			throw new Exception("Client is not connected to POP3 server");
		}

		if (index < 0)
		{
			throw new Exception("Parameter [index] must be greater than -1 [current value is : " + index.ToString() + "].");
		}

		if (index >= this.moPOP3Messages!.Count)
		{
			throw new Exception("Parameter [index] is greater than the number of messages [current value is : " + index.ToString() + "] [number of messages is : " + this.moPOP3Messages.Count.ToString() + "].");
		}

		tmpPOP3Item = this.moPOP3Messages.GetItem(index);
		if (tmpPOP3Item.ErrorNum != 0)
		{
			throw new Exception("Wrong message : " + tmpPOP3Item.ErrorText);
		}

		if (AllContent)
		{
			// RETR runs at most once per item because DataLoaded records it; an item of Size 0 is
			// never retrieved.
			if (!tmpPOP3Item.DataLoaded && tmpPOP3Item.Size > 0)
			{
				this.RetriveMessageData(index, ref tmpPOP3Item);
				tmpPOP3Item.DataLoaded = true;
			}
		}

		return tmpPOP3Item;
	}

	public int MessageIndexByUidl(string uidl)
	{
		int retInd = -1;
		if (!this.SocketConnected)
		{
			throw new Exception("Client is not connected to POP3 server");
		}

		for (int i = 0; i < this.moPOP3Messages!.Count; i++)
		{
			var tmpMsg = this.moPOP3Messages.GetItem(i);

			// Comparison trims and ignores case, and the first match wins; -1 is returned when
			// none matches.
			if (tmpMsg.Uidl.Trim().ToUpper() == uidl.Trim().ToUpper())
			{
				if (tmpMsg.ErrorNum != 0)
				{
					throw new Exception("Wrong message : " + tmpMsg.ErrorText);
				}
				retInd = i;
				break;
			}
		}

		return retInd;
	}

	public int MessagesCount { get { return this.moPOP3Messages!.Count; } }

	public bool Connected { get { return this.SocketConnected; } }

	/// <summary>For XOAuth, POP3 server-adress must be different</summary>
	private Tuple<string, int> GetServerAddressAndPort()
	{
		if (this.IsOAuth)
		{
			// Only the Microsoft provider is handled; any other provider throws
			// NotImplementedException.
			var profile = OAuthRuntime.LoadProfile(this.IxpOap);
			if (profile.ServiceProvider == OAuthServiceProvider.Microsoft)
			{
				// For the Microsoft provider the host and port are system parameters that default to
				// Microsoft's server; the configured server and port are ignored.
				var config = GComponentCatalog.Mediate<IGSystemConfiguration>(false);
				// int.Parse throws FormatException when the configured port parameter is not a
				// number.
				return new Tuple<string, int>(config?.GetSystemParameter("gin_gms_xoauth_pop3_server", null) ?? "outlook.office365.com",
					int.Parse(config?.GetSystemParameter("gin_gms_xoauth_pop3_port", null) ?? "995"));
			}
			throw new NotImplementedException($"XOAuth pop-mail for: {profile.ServiceProvider} is not implemented");
		}
		// Non-OAuth connections use the server and port stored by SetValues.
		return new Tuple<string, int>(this.ServerName, this.mnServerPort);
	}
}
