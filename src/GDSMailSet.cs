/*
 * Defines a typed DataSet of two tables: one row per mail, and one row per mail part whose IdMail
 * holds the Index of its mail. Each table builds its columns from a pair of parallel name and type
 * arrays. Each table's Add method takes its values in exactly that column order. The mail table
 * overrides row creation so that NewRow yields GMailTableRow, whose two properties read and write
 * columns by name; the part table keeps plain DataRow.
 */
using System;
using System.Data;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// The mails of a mailbox (GMailTable) and their parts (GMailPartTable, IdMail = the mail's
    /// Index), as GMailsLoader fills them.
    /// </summary>
    public class GDSMailSet : DataSet
    {
        /// <summary>
        /// Auto-property initializers run before this body, so both tables already exist when they
        /// are added here.
        /// </summary>
        public GDSMailSet()
        {
            DataSetName = "GDSMailSet";
            Tables.Add(GMailTable);
            Tables.Add(GMailPartTable);
        }

        public GMailTableDataTable GMailTable { get; } = new GMailTableDataTable();
        public GMailPartTableDataTable GMailPartTable { get; } = new GMailPartTableDataTable();

        /// <summary>
        /// The two arrays are parallel, so column i gets names[i] and types[i]; a types array
        /// shorter than names makes the loop throw.
        /// </summary>
        private static void AddColumns(DataTable table, string[] names, Type[] types)
        {
            for (int i = 0; i < names.Length; i++)
                table.Columns.Add(names[i], types[i]);
        }

        public class GMailTableDataTable : DataTable
        {
            public GMailTableDataTable() : base("GMailTable")
            {
                Type s = typeof(string), b = typeof(bool), n = typeof(int);
                // There are 21 names and 21 types here; adding a column means editing both arrays
                // and the ItemArray in AddGMailTableRow at the same position.
                AddColumns(this,
                    new[] { "Index", "Hash", "Subject", "Date", "FromName", "FromAddress", "ToNames", "ToAddresses", "CcNames", "CcAddresses",
                        "BccNames", "BccAddresses", "IsSignedMail", "IsSinglepartMimeMail", "IsMultipartMimeMail", "IsUUMail", "IsSignedEnvelope",
                        "UIDL", "AttacheCount", "AttacheNames", "MessageID" },
                    new[] { n, s, s, typeof(DateTime), s, s, s, s, s, s, s, s, b, b, b, b, b, s, n, s, s });
            }

            /// <summary>
            /// Together with NewRowFromBuilder this makes NewRow produce GMailTableRow instances,
            /// so the cast in AddGMailTableRow holds.
            /// </summary>
            protected override Type GetRowType() => typeof(GMailTableRow);

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => new GMailTableRow(builder);

            public GMailTableRow AddGMailTableRow(int index, string hash, string subject, DateTime date, string fromName, string fromAddress,
                string toNames, string toAddresses, string ccNames, string ccAddresses, string bccNames, string bccAddresses,
                bool isSignedMail, bool isSinglepart, bool isMultipart, bool isUU, bool isSignedEnvelope, string uidl,
                int attacheCount, string attacheNames, string messageID)
            {
                var row = (GMailTableRow)NewRow();
                // ItemArray assigns values by position, so the order here must match the column
                // list in the constructor.
                row.ItemArray = new object[] { index, hash, subject, date, fromName, fromAddress, toNames, toAddresses, ccNames, ccAddresses,
                    bccNames, bccAddresses, isSignedMail, isSinglepart, isMultipart, isUU, isSignedEnvelope, uidl, attacheCount, attacheNames, messageID };
                Rows.Add(row);
                return row;
            }
        }

        public class GMailTableRow : DataRow
        {
            internal GMailTableRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int AttacheCount
            {
                // A DBNull value in the column makes this cast throw.
                get => (int)this["AttacheCount"];
                set => this["AttacheCount"] = value;
            }

            public string AttacheNames
            {
                get => (string)this["AttacheNames"];
                set => this["AttacheNames"] = value;
            }
        }

        public class GMailPartTableDataTable : DataTable
        {
            public GMailPartTableDataTable() : base("GMailPartTable")
            {
                Type s = typeof(string), b = typeof(bool), n = typeof(int);
                // There are 20 columns; ParentPart is an int and Data is stored as a string.
                AddColumns(this,
                    new[] { "IdMail", "Index", "Name", "ContentType", "ContentTypeCharset", "ContentTypeProtocol", "ContentTypeMicalg", "ContentTypeType",
                        "ContentTransferEncoding", "ContentDispositionString", "ContentDispositionAttachName", "Boundary", "PartType", "ParentPart",
                        "IsMultiPart", "IsText", "IsAttachment", "IsInline", "PartName", "Data" },
                    new[] { n, n, s, s, s, s, s, s, s, s, s, s, s, n, b, b, b, b, s, s });
            }

            public DataRow AddGMailPartTableRow(int idMail, int index, string name, string contentType, string charset, string protocol,
                string micalg, string type, string transferEncoding, string disposition, string attachName, string boundary,
                string partType, int parentPart, bool isMultiPart, bool isText, bool isAttachment, bool isInline, string partName,
                string data)
            {
                // Rows.Add takes the values by position, in the column order of the constructor,
                // and returns the new row.
                return Rows.Add(idMail, index, name, contentType, charset, protocol, micalg, type, transferEncoding, disposition, attachName,
                    boundary, partType, parentPart, isMultiPart, isText, isAttachment, isInline, partName, data);
            }
        }
    }
}
