using System;

namespace Telvovio.Support.Mail
{
    public sealed class MailEnvelop
    {
        public string id;
        public DateTime date;
        public string from;
        public string fromaddress;
        public string subject;
        public string to_adr;
        public string to_name;
        public string cc_adr;
        public string cc_name;
    }

    public sealed class MailAttach
    {
        public string name;
    }

    public sealed class MapiMessage
    {
        public int flags;
    }

    public sealed class GSMAPIMessage
    {
        public GSMAPIMessage(MailEnvelop envelope) => throw new NotImplementedException("issue 7");

        public MailEnvelop MailEnvelope { get; }
        public string Body { get; set; }
        public MailAttach[] Attaches { get; set; }
        public bool Readed { get; set; }
    }

    /// <summary>
    /// Simple MAPI of the system's MAPI library.
    /// </summary>
    public sealed class GSimpleMAPIApi
    {
        public enum AdrTypeEnum
        {
            MapiTO,
            MapiCC
        }

        public GSimpleMAPIApi() => throw new NotImplementedException("issue 7");

        public bool Logon(IntPtr parentWnd, string profile, string password, bool unreadOnly) => throw new NotImplementedException("issue 7");
        public void Logoff() => throw new NotImplementedException("issue 7");
        public void Reset() => throw new NotImplementedException("issue 7");
        public bool Next(ref MailEnvelop envelope) => throw new NotImplementedException("issue 7");
        public string Read(string id, bool markOnly, out MailAttach[] attaches, out MapiMessage message) => throw new NotImplementedException("issue 7");
        public bool Delete(string id) => throw new NotImplementedException("issue 7");
        public void SaveAttachByPos(string id, int position, string fileName) => throw new NotImplementedException("issue 7");
        public void SetSender(string address, string name) => throw new NotImplementedException("issue 7");
        public void AddRecip(string name, string address, AdrTypeEnum type) => throw new NotImplementedException("issue 7");
        public void Attach(string fileName) => throw new NotImplementedException("issue 7");
        public void Send(string subject, string body, bool showDialog) => throw new NotImplementedException("issue 7");
    }
}
