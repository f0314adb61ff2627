using System.Linq;
using Telvovio.Support.CloudServiceConnector;
using System.Net.Mail;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Parameter name constants. Names are matched after trimming and upper-casing, so these values
    /// must stay upper case.
    /// </summary>
    public class GPrm
    {
        #region const defines

        public const string C_NULL = "C_NULL";

        /// <summary>
        /// Separator between entries of list parameters such as recipient addresses; only its first
        /// character is used when splitting.
        /// </summary>
        public const string C_COM_ADR_SEPARATOR = "C_COM_ADR_SEPARATOR";
        public const string C_COM_MAIL_INTERFACE = "C_COM_MAIL_INTERFACE";//' Activated interface for configuration dialog
        public const string C_COM_RESULT_TEXT = "C_COM_RESULT_TEXT";//' Result of the operation
        public const string C_COM_SERVER = "C_COM_SERVER";//' SMTP server name
        public const string C_COM_PORT = "C_COM_PORT";//' SMTP port
        public const string C_COM_USER = "C_COM_USER";//' User name
        public const string C_COM_PASS = "C_COM_PASS";//' Password
        public const string C_COM_PPROFILE = "C_COM_PPROFILE";//' Profile name (MAPI)
        public const string C_COM_CLIENTNAME = "C_COM_CLIENTNAME";//' Client Name --> Send in SMTP EHLO command
        public const string C_COM_USESMTPSSL = "C_COM_USESMTPSSL";//' Use secure sockets protocol.
        public const string C_COM_USETLS = "C_COM_USETLS";//' Use cleaer based TLS protocol.
        public const string C_COM_SAVETOSNTFLDR = "C_COM_SAVETOSNTFLDR";//'INTERNAL-MAPI Save mail  to send items folder too.
        public const string C_COM_USEDIALOG = "C_COM_USEDIALOG";//' Use Mail AskForm it needs at least subject in aprogram mode
        public const string C_COM_CODEBODY_QP = "C_COM_CODEBODY_QP";//' body text will be QP coded.In DX on this prm is possible 
        public const string C_COM_SOURCFILE = "C_COM_SOURCFILE";//' source file to read as mail body.
        public const string C_COM_MAXLEN = "C_COM_MAXLEN";//        ' body max size
        //================ parameter for the receive mail
        public const string C_COM_UNREAD_MESSAGES = "C_COM_UNREAD_MESSAGES";//        ' 1 - only unreaded messages, 0 - all messages
        public const string C_COM_MARK_READED = "C_COM_MARK_READED";//'           ' 0 - messages will stay unreaded, 1 - all messages will be readed
        public const string C_COM_SENDERFILTER = "C_COM_SENDERFILTER";//     ' All mesages from sender will be readed
        public const string C_COM_RECIPFILTER = "C_COM_RECIPFILTER";//'        ' All messages for recipient will be redaed - ignored at receive !
        public const string C_COM_SUBJECTFILTER = "C_COM_SUBJECTFILTER";//    ' All messages with subject will be readed
        public const string C_COM_DESTFILE = "C_COM_DESTFILE";//'          ' FULL PATH name to renamed file incomming messages file - just for manual testing
        public const string C_COM_RECMAILCOUNT = "C_COM_RECMAILCOUNT";//   ' How much email messages will be read - no parameter for Approach version !!!      
        //==== user defined types definition - gar drive
        public const string C_COM_DOVALIDATECERT = "C_COM_DOVALIDATECERT";//  ' 0 for Skip cert validate, 1 for Do cert Validation
        /// <summary>
        /// Cast directly to X509RevocationMode, so the number must match that enum.
        /// </summary>
        public const string C_COM_CERTREVOCMODE = "C_COM_CERTREVOCMODE";//      ' 0 for online, 1 for offline, 2 for no check
        /// <summary>
        /// Cast directly to X509RevocationFlag, so the number must match that enum.
        /// </summary>
        public const string C_COM_CERTREVOCFLAG = "C_COM_CERTREVOCFLAG";//    '  flag 0 for EndCertificateOnly, 1 for EntireChain

        public const string C_SND_FROM_ADR = "C_SND_FROM_ADR";
        public const string C_SND_FROM_NAME = "C_SND_FROM_NAME";    

        public const string C_SND_TO_ADRS = "C_SND_TO_ADRS";//' n;n;n
        public const string C_SND_TO_NAMES = "C_SND_TO_NAMES";// 'n;n;n

        public const string C_SND_CC_ADRS = "C_SND_CC_ADRS";
        public const string C_SND_CC_NAMES = "C_SND_CC_NAMES";

        public const string C_SND_BCC_ADRS = "C_SND_BCC_ADRS";
        public const string C_SND_BCC_NAMES = "C_SND_BCC_NAMES";

        public const string C_SND_SUBJECT = "C_SND_SUBJECT";

        public const string C_SND_BODY = "C_SND_BODY";//' body text
        public const string C_SND_HTMLBODY = "C_SND_HTMLBODY";//' html text
        /// <summary>
        /// Each add appends another attachment instead of replacing the last one.
        /// </summary>
        public const string C_SND_ATTACHEMENT = "C_SND_ATTACHEMENT";
        public const string C_SND_ADDSIGNATURE = "C_SND_ADDSIGNATURE";//       '1 ==>> Sign the message
        public const string C_SND_SGNHASH = "C_SND_SGNHASH";//'                 'MD2, MD5, SHA, SHA1, SHA1RSA, SHA256RSA, SHA384RSA, SHA512RSA etc. 

        public const string C_SND_CERT_ID = "C_SND_CERT_ID";
        public const string C_SND_CERT_TPRINT = "C_SND_CERT_TPRINT";
        public const string C_SND_CERT_PASSWORD = "C_SND_CERT_PASSWORD";
        public const string C_SND_CERT_STOREID = "C_SND_CERT_STOREID";
        public const string C_SND_CERT_STOREACCESS = "C_SND_CERT_STOREACCESS";
        public const string C_SND_CERT_FILE = "C_SND_CERT_FILE";

        /// <summary>
        /// Names starting with this prefix are served from the decoded mail, not from stored
        /// values.
        /// </summary>
        public const string C_REC = "C_REC";

        public const string C_REC_UIDL = "C_REC_UIDL";
        public const string C_REC_FROM_ADR = "C_REC_FROM_ADR";
        public const string C_REC_FROM_NAME = "C_REC_FROM_NAME";

        public const string C_REC_TO_ADRS = "C_REC_TO_ADRS";//' n;n;n
        public const string C_REC_TO_NAMES = "C_REC_TO_NAMES";// 'n;n;n

        public const string C_REC_CC_ADRS = "C_REC_CC_ADRS";
        public const string C_REC_CC_NAMES = "C_REC_CC_NAMES";

        public const string C_REC_SUBJECT = "C_REC_SUBJECT";
        public const string C_REC_BODY = "C_REC_BODY";//' body text
        /// <summary>
        /// Read with a position argument that selects the attachment.
        /// </summary>
        public const string C_REC_ATTACHENAME = "C_REC_ATTACHENAME"; //filename of the received file
        public const string C_REC_SIGNEDMAIL = "C_REC_SIGNEDMAIL";//       '1 ==>> mail has been signed
        public const string C_REC_VALIDSIGNATURE = "C_REC_VALIDSIGNATURE";//' 1 ==>> signature has been verified

        public const string C_REC_ATTACHECOUNT = "C_REC_ATTACHECOUNT";
        public const string C_REC_CERTCOUNT = "C_REC_CERTCOUNT";
        /// <summary>
        /// Read with a position argument; the value follows the pipe-separated layout built during
        /// certificate parsing.
        /// </summary>
        public const string C_REC_CERTI_INFO = "C_REC_CERTI_INFO";//'serial number|/n    INCOMMING certificate info: issuer|/n    '  number|/n INCOMMING certificate info: Subject|/n    INCOMMING certificate info: Date create|/n    INCOMMING certificate info: Date expired

        public const string C_SAV_SAVETOFOLE = "C_SAV_SAVETOFOLE";
        public const string C_SAV_DESTFILENAME = "C_SAV_DESTFILENAME";//' full targen filename. When index >0 then rename file.
        public const string C_SAV_CANOVERWITE = "C_SAV_CANOVERWITE";

        #endregion


    }
}
