/*
 * Holds the state of one POP3 message: header lines, raw content, message number, size, UIDL,
 * deletion flag and error details. DataLoaded and HeadersLoaded flag which parts have been filled
 * in.
 */
using System;
using System.Collections.Generic;

namespace Telvovio.Support.Mail
{

    public class GPOP3Item
    {
        public List<string> MailHeaders = new List<string>();
        /// <summary>
        /// Lines are joined with CRLF, and a separator is added only once the text so far is
        /// non-blank. ["A","B"] gives "A\r\nB", while leading blank lines get no separator.
        /// </summary>
        public string HeadersString
        {
            get
            {
                string st = "";
                foreach (string str in MailHeaders)
                {
                    if (st.Trim().Length > 0)
                    {
                        st += "\r\n";
                    }
                    st += str;
                }
                return st;
            }
        }
        public bool DataLoaded = false;
        public bool HeadersLoaded = false;
        public byte[] ContentData;
        public int MessageNum = -1;
        public long Size = -1;
        public String Uidl = String.Empty;
        public bool Deleted = false;
        public int ErrorNum = 0;
        public string ErrorText = String.Empty;
    }
}
