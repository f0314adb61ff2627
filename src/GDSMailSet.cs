using System;
using System.Data;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// The mails of a mailbox and their parts, as GMailsLoader fills them.
    /// </summary>
    public class GDSMailSet : DataSet
    {
        public GDSMailSet() => throw new NotImplementedException("issue 4");

        public GMailTableDataTable GMailTable { get; }
        public GMailPartTableDataTable GMailPartTable { get; }

        public class GMailTableDataTable : DataTable
        {
            public GMailTableRow AddGMailTableRow(int index, string hash, string subject, DateTime date, string fromName, string fromAddress,
                string toNames, string toAddresses, string ccNames, string ccAddresses, string bccNames, string bccAddresses,
                bool isSignedMail, bool isSinglepart, bool isMultipart, bool isUU, bool isSignedEnvelope, string uidl,
                int attacheCount, string attacheNames, string messageID) => throw new NotImplementedException("issue 4");
        }

        public class GMailTableRow : DataRow
        {
            internal GMailTableRow(DataRowBuilder builder) : base(builder) { }

            public int AttacheCount { get; set; }
            public string AttacheNames { get; set; }
        }

        public class GMailPartTableDataTable : DataTable
        {
            public DataRow AddGMailPartTableRow(int idMail, int index, string name, string contentType, string charset, string protocol,
                string micalg, string type, string transferEncoding, string disposition, string attachName, string boundary,
                string partType, int parentPart, bool isMultiPart, bool isText, bool isAttachment, bool isInline, string partName,
                string data) => throw new NotImplementedException("issue 4");
        }
    }
}
