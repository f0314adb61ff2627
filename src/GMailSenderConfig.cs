namespace Telvovio.Support.Mail;

using System;
using Telvovio.General;
using Telvovio.General.ApplicationInterface;

public sealed class GMailSenderConfig
{
	/// <summary>SMTP - sends SMTP/ESMTP communication (depends on measurement client capabilities - not all clients can send email by SSL, TLS etc). When no credentials are entered, no
	/// authentication is attempted.</summary>
	/// <remarks>
	/// ExMapi - sends MAPI email using an internal MAPI 1.0 client (MAPI-SupportOffice)
	/// SimpleMapi - sends MAPI email using an external MAPI installation (e.g. on server as system applications like outlook express)
	/// NotSet - indicates that mailer type was not set
	/// SecureBlackBoxSMTP - SecureBlackbox API object for sending e-mail
	/// MS_Outlook_XOAuth: SMTP, with XOAuth2 secured access
	/// </remarks>
	public enum SenderTypeEnum
	{
		SMTP,
		ExMapi,
		SimpleMapi,
		NotSet,
		SecureBlackBoxSMTP,
		XOAuth_Microsoft_Device,
		XOAuth_Microsoft_Default,
		XOAuth_Microsoft_ClientCredentials,
		Microsoft_GraphApi,
	}

	/// <summary>
	/// Whether a type counts as XOAuth is decided in GMailSenderCore, not by this class.
	/// </summary>
	public bool IsXOAuth => GMailSenderCore.IsXOAuthType(this);

	// New initialization - without anything
	public GString IxsOap = string.Empty;

	// End of new initialization

	public string Server { get; set; } = string.Empty;
	public string MapiProfile { get; set; } = string.Empty;

	/// <summary>
	/// User name for C_COM_SMTPNEEDAUTH and C_COM_MAPINEEDAUTH
	/// </summary>
	public string User { get; set; } = string.Empty;

	/// <summary>
	/// Password for C_COM_SMTPNEEDAUTH and C_COM_MAPINEEDAUTH
	/// </summary>
	public string Password { get; set; } = string.Empty;

	/// <summary>
	/// Set port number for SMTP connection (C_COM_PORT)
	/// </summary>
	public int Port { get; set; } = 25;

	public bool UseDialog { get; set; } = false;
	public bool SaveToSndFolder { get; set; } = false;

	public bool UseSMTPSSL { get; set; }
	public bool UseSMTPTLS { get; set; }

	/// <summary>
	/// Shorten recipients of a mail (C_COM_MAPIMAXTO). The length (all recepients together) have to be less than this value.
	/// </summary>
	/// <remarks>
	/// ATTENTION LEGACY: set to 0 for actual recipient translations for: GDnpParamsClass.GetParameter("C_COM_MAPIMAXTO").ToUpper()
	/// "EXMAPI_MAXTO_RECIPIENTS=15" - max lenght 15 chars of recip address
	/// "EXMAPI_MAXTO_LENGTH=10240" - max lenght 10240 it's max. lenght of all recips delimited by ';', ',' or ' '
	/// "EXMAPI_MAXTO_MAXDISTANCE=500" - max lenght 500 it's distance of lenght of recips (from 10.240 down to 9.740); because someone can use ' ' or ';' or ',' or mixed delimiter -> different length
	/// </remarks>

	public int MaxSize { get; set; } = 0;

	/// <summary>
	/// Set sender name (application name) for MAPI sender.
	/// </summary>
	public string Client { get; set; } = string.Empty;

	/// <summary>
	/// If set to true, address in MAIL/RCPT TO will be bracketed into &lt;&gt;.
	/// </summary>
	public bool AddBracketsToRecipAddress { get; set; } = true;

	/// <summary>
	/// Main window handle of DAA program - to use with SMTP senders only
	/// </summary>
	public IntPtr Handle { get; set; }

	/// <summary>
	/// Type of used outgoing email server
	/// </summary>
	public SenderTypeEnum SenderType { get; set; }

	#region Constructors

	/// <summary>
	/// New initialization, with MailInfo class.
	/// </summary>
	public GMailSenderConfig(IGMailInfo? mailInfo = null)
	{
		// Without mailInfo the OAuth profile is left empty.
		this.SenderType = SenderTypeEnum.NotSet;
		IxsOap = (mailInfo == null) ? string.Empty : mailInfo.Profile;
	}

	/// <summary>
	/// New initialization, with mail sender type.
	/// </summary>
	public GMailSenderConfig(SenderTypeEnum SndType, GString? ixs_oap = null)
	{
		this.SenderType = SndType;
		IxsOap = ixs_oap ?? string.Empty;
	}

	/// <summary>
	/// Construct part of sender initialization.
	/// </summary>
	public GMailSenderConfig(GDnpParamsClass GDnpParamsClass)
	{
		this.SenderType = GetSndTypeForDnp(GDnpParamsClass.GetParameter("C_COM_MAIL_INTERFACE", ""));
		Server = GDnpParamsClass.GetParameter("C_COM_SERVER", "");
		MapiProfile = GDnpParamsClass.GetParameter("C_COM_PPROFILE", "");
		// MapiProfile and IxsOap are both read from the same key, C_COM_PPROFILE.
		IxsOap = GDnpParamsClass.GetParameter("C_COM_PPROFILE", "");
		User = GDnpParamsClass.GetParameter("C_COM_USER", "");
		Password = GDnpParamsClass.GetParameter("C_COM_PASS", "");
		// A missing C_COM_PORT gives 0 here, replacing the default of 25.
		Port = GDnpParamsClass.GetParameterInt("C_COM_PORT", 0);
		this.UseDialog = GDnpParamsClass.GetParameter("C_COM_USEDIALOG", "0") == "1";
		this.SaveToSndFolder = GDnpParamsClass.GetParameter("C_COM_SAVETOSNTFLDR", "0") == "1";
		this.MaxSize = GDnpParamsClass.GetParameterInt("C_COM_MAXLEN", 0);
		Client = GDnpParamsClass.GetParameter("C_COM_CLIENTNAME", "");
		// Flags count as on only when the value is exactly "1"; values such as "true" give false.
		this.UseSMTPSSL = GDnpParamsClass.GetParameter("C_COM_USESMTPSSL", "0") == "1";
		this.UseSMTPTLS = GDnpParamsClass.GetParameter("C_COM_USETLS", "0") == "1";
	}

	/// <summary>
	/// Extends the functionality on the GotoDnp class so we need to ask with the GDnpParamsClass instead of the Dnp class. This is becouse it uses the GetParameter
	///  and that is not accessible public.
	/// </summary>
	/// <remarks>
	/// Standardized with IGMailInfo.Transport - .IxsMailTransport.ToString().ToLowerInvariant();
	/// </remarks>
	public static SenderTypeEnum GetSndTypeForDnp(string strdef, string? oAuthType = null)
	{
		// The match ignores case and surrounding whitespace, so " smtp " gives SMTP.
		strdef = strdef.Trim().ToUpper();
		// oAuthType is not used in the mapping.
		switch (strdef)
		{
			// SMTP
			case "SMTP":
			case "SOCK":
			case "1":
				return SenderTypeEnum.SMTP;

			// MAPI
			case "MAPI":
			case "2":
				return SenderTypeEnum.SimpleMapi;

			//// EXMAPI
			case "EMAPI":
			case "EXMAPI":
			case "MAPIEX":
			case "3":
				return SenderTypeEnum.ExMapi;

			case "SBBSMTP":
			case "4":
				return SenderTypeEnum.SecureBlackBoxSMTP;
            case "MSOGRAPH":
                return SenderTypeEnum.Microsoft_GraphApi;
            // MSOSMTP always gives the Device flow; Default and ClientCredentials cannot be
            // reached from a name here.
            case "MSOSMTP":
                return SenderTypeEnum.XOAuth_Microsoft_Device;

            // Unknown or empty names give NotSet instead of throwing.
            default:
				return SenderTypeEnum.NotSet;
		}
	}

	public string GetDebugString()
	{
		// The output gives only the password's length and lists IxsOap twice.
		return "SenderType = "
		+ this.SenderType.ToString() + @"
Server = " + (this.Server ?? "<NULL>") + @"
IxsOap = " + (this.IxsOap ?? "<NULL>") + @"
MapiProfile = " + (this.MapiProfile ?? "<NULL>") + @"
User = " + (this.User ?? "<NULL>") + @"
Password = " + (this.Password == null ? "<NULL>" : "len:" + this.Password.Length) + @"
Port = " + this.Port.ToString() + @"
UseDialog = " + this.UseDialog.ToString() + @"
SaveToSndFolder = " + this.SaveToSndFolder.ToString() + @"
MaxSize = " + this.MaxSize.ToString() + @"
Client = " + (this.Client ?? "<NULL>") + @"
Handle = " + this.Handle.ToString() + @"
UseSMTPSSL = " + this.UseSMTPSSL + @"
UseSMTPTLS = " + this.UseSMTPTLS + @"
AddBracketsToRecipAddress = " + this.AddBracketsToRecipAddress + @"
IxsOap = " + IxsOap + @"
";
	}
	#endregion
}
