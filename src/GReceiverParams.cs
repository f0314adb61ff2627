/*
 * Holds the settings for a mail receiver and turns them into an IGReceiver. The static
 * CreateReceiver fills a new instance from named parameters, picking the receiver type from an
 * interface number. It then calls the instance CreateReceiver, which builds the receiver for the
 * chosen type and copies the server, port, profile, credentials and unread-only setting onto it.
 * Types with no receiver class give null.
 */
using System;
using Telvovio.General;

namespace Telvovio.Support.Mail
{
  public class GReceiverParams : IGObject
  {
    /// <summary>
    /// These values are not the interface numbers read by the static CreateReceiver: interface 3
    /// maps to MapiExReceiver (0x01), and interface 2 maps to SimpleMapiReceiver (0x02).
    /// </summary>
    public enum ReceiverTypeEnum
    {
      POP3Receiver = 0x00,
      MapiExReceiver = 0x01,
      SimpleMapiReceiver = 0x02,
      NotDefined = 0x03,
      XOAuth_Microsoft_Device = 0x04,
      XOAuth_Microsoft_Default = 0x05,
      XOAuth_Microsoft_ClientCredentials = 0x06,
    }

    /// <summary>
    /// Starts as NotDefined, so a new instance creates no receiver until a supported type is set.
    /// </summary>
    private GReceiverParams.ReceiverTypeEnum m_oReceiverType
      = GReceiverParams.ReceiverTypeEnum.NotDefined;

    public GReceiverParams.ReceiverTypeEnum ReceiverType
    {
      get { return m_oReceiverType; }
      set { m_oReceiverType = value; }
    }

    private string m_sServerName = string.Empty;

    public string ServerName
    {
      get { return m_sServerName; }
      set { m_sServerName = value; }
    }

    private int m_nServerPort;

    public int ServerPort
    {
      get { return m_nServerPort; }
      set { m_nServerPort = value; }
    }

    private string m_sMailProfile = string.Empty;

    public string MailProfile
    {
      get { return m_sMailProfile; }
      set { m_sMailProfile = value; }
    }

    private string m_sUser = string.Empty;

    public string User
    {
      get { return m_sUser; }
      set { m_sUser = value; }
    }

    private string m_sPass = string.Empty;

    public string Pass
    {
      get { return m_sPass; }
      set { m_sPass = value; }
    }

    private bool m_bUnreadedOnly;
    /// <summary>
    /// Write-only; the stored value is read only when it is copied onto the created receiver.
    /// </summary>
    public bool UnreadedOnly
    {
      set { m_bUnreadedOnly = value; }
    }

    internal IGReceiver CreateReceiver()
    {
      // Only POP3Receiver, MapiExReceiver and SimpleMapiReceiver get a receiver here; NotDefined
      // and the three XOAuth types return null.
      IGReceiver poReceiver = null;

      if (this.m_oReceiverType == ReceiverTypeEnum.POP3Receiver)
      {
        poReceiver = new GPOP3Receiver(this);
      }
      else if (this.m_oReceiverType == ReceiverTypeEnum.MapiExReceiver)
      {
        poReceiver = new GEMapiReceiver(this);
      }
      else if (this.m_oReceiverType == ReceiverTypeEnum.SimpleMapiReceiver)
      {
        poReceiver = new GSimpleMAPIReceiver(this);
      }
      else
      {
        poReceiver = null;
      }

      // These assignments run after the receiver's constructor, so the values set here are the
      // last ones this method writes.
      if (poReceiver != null)
      {
        poReceiver.ServerName = this.m_sServerName;
        poReceiver.ServerPort = this.m_nServerPort;
        poReceiver.MailProfile = this.m_sMailProfile;
        poReceiver.User = this.m_sUser;
        poReceiver.Pass = this.m_sPass;
        poReceiver.UnreadedOnly = this.m_bUnreadedOnly;
      }

      return poReceiver;
    }

    public GReceiverParams()
    {
    }

    public static IGReceiver CreateReceiver(
      GDnpParamsClass moParamsClass
      )
    {
      GReceiverParams poReceiverParams = new GReceiverParams();

      int nClientInterface = moParamsClass.GetParameterInt("C_COM_MAIL_INTERFACE", 0);
      // Parameter 1 gives POP3, 2 gives Simple MAPI and 3 gives MapiEx. The default 0, or any
      // other number, throws. So this method never reaches the XOAuth types, and it never returns
      // null.
      if (nClientInterface == 1)
      {
        poReceiverParams.ReceiverType = GReceiverParams.ReceiverTypeEnum.POP3Receiver;
      }
      else if (nClientInterface == 2)
      {
        poReceiverParams.ReceiverType = GReceiverParams.ReceiverTypeEnum.SimpleMapiReceiver;
      }
      else if (nClientInterface == 3)
      {
        poReceiverParams.ReceiverType = GReceiverParams.ReceiverTypeEnum.MapiExReceiver;
      }
      else
      {
        throw new Exception("Unknown receiver type");
      }

      poReceiverParams.ServerName = moParamsClass.GetParameter("C_COM_SERVER", "");
      poReceiverParams.ServerPort = moParamsClass.GetParameterInt("C_COM_PORT", 0);
      poReceiverParams.MailProfile = moParamsClass.GetParameter("C_COM_SERVER", "");
      poReceiverParams.User = moParamsClass.GetParameter("C_COM_USER", "");
      poReceiverParams.Pass = moParamsClass.GetParameter("C_COM_PASS", "");
      // Only the exact value 1 turns unread-only on; 0, a missing parameter or any other number
      // leaves it off.
      poReceiverParams.UnreadedOnly = moParamsClass.GetParameterInt("C_COM_UNREAD_MESSAGES", 0) == 1;

      IGReceiver poReceiver = poReceiverParams.CreateReceiver();
      return poReceiver;
    }

    public const string Const_RecParamsClassName = "GReceiverParams";
  }
}
