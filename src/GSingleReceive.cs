/*
 * Parses the value of a Received mail header into its FROM, BY, VIA, WITH, ID and FOR clauses and
 * the date after ';'. TryParse splits the value at those upper-case keywords and stores each
 * clause trimmed, and Date converts the stored date text through GCommon.GetDate each time it is
 * read.
 */
using System;
using Telvovio.General;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Datails about e-mail posing (Reseive header)
    /// </summary>
    [Serializable]
    public class GSingleReceive : IGObject
    {
        private static readonly IGLogger LOG = GLogManager.CurrentClassLogger();
        /// <summary>
        /// These are one-character markers that TryParse puts in front of each clause so the loop
        /// can tell the clauses apart; SetValue later cuts the marker and its '=' off.
        /// </summary>
        private const string C_FROM = "1";
        private const string C_BY = "2";
        private const string C_VIA = "3";
        private const string C_WITH = "4";
        private const string C_ID = "5";
        private const string C_FOR = "6";
        private const string C_DAT = "7";

        /// <summary>
        /// Default constructor
        /// </summary>
        public GSingleReceive() { }

        /// <summary>
        /// TryParse fills these fields and does not reset them; a clause missing from the header
        /// keeps its previous value.
        /// </summary>
        private string msHeaderContent = string.Empty;
        private string msFrom = string.Empty;
        private string msBy = string.Empty;
        private string msVia = string.Empty;
        private string msWith = string.Empty;
        private string msId = string.Empty;
        private string msFor = string.Empty;
        private string msDat = string.Empty;

        internal bool TryParse(string HeaderContent)
        {
            this.msHeaderContent = HeaderContent;

            if (msHeaderContent != null && msHeaderContent.Trim().Length > 0)
            {
                // Line breaks and tabs become spaces, and each keyword is replaced by a newline
                // plus a marker. Matching is case-sensitive and needs spaces around the keyword,
                // which is why a space is added in front. For example, "FROM a BY b; d" becomes
                // "", "1=a", "2=b" and "7= d".
                string[] comps = (" " + msHeaderContent).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Replace(" FROM ", "\n1=").Replace(" BY ", "\n2=").Replace(" VIA ", "\n3=").Replace(" WITH ", "\n4=").Replace(" ID ", "\n5=").Replace(" FOR ", "\n6=").Replace(";", "\n7=").Split('\n');

                foreach (string comp in comps)
                {
                    if (comp.Trim().Length > 0)
                    {
                        if (comp.StartsWith(C_FROM))
                        {
                            SetValue(ref msFrom, comp);
                        }
                        else if (comp.StartsWith(C_BY))
                        {
                            SetValue(ref msBy, comp);
                        }
                        else if (comp.StartsWith(C_VIA))
                        {
                            SetValue(ref msVia, comp);
                        }
                        else if (comp.StartsWith(C_WITH))
                        {
                            SetValue(ref msWith, comp);
                        }
                        else if (comp.StartsWith(C_ID))
                        {
                            SetValue(ref msId, comp);
                            // An ID containing a space stops parsing and returns false. Fields
                            // filled before this point keep their values, and later clauses such
                            // as the date are not read.
                            if (msId.Trim().IndexOf(' ') > -1) // non-compliant RFC822: spaces
                            {
                                LOG.Warn("Date will be ignored - non-compliant RFC 822 header: {date}", comp);
                                return false;
                            }
                        }
                        else if (comp.StartsWith(C_FOR))
                        {
                            SetValue(ref msFor, comp);
                        }
                        else if (comp.StartsWith(C_DAT))
                        {
                            SetValue(ref msDat, comp);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Setter
        /// </summary>
        /// <param name="sItem">Item to set</param>
        /// <param name="sValue">Value</param>
        private void SetValue(ref string sItem, string sValue)
        {
            // Drops the marker and the '=' (two characters), then trims. "1=a" gives "a".
            sItem = sValue.Substring(2).Trim();
        }

        /// <summary>
        /// Gets DateTime of DateString
        /// </summary>
        /// <returns></returns>
        private DateTime GetReceiveDate(string DateStr)
        {
            // The date is parsed again each time Date is read, and a change to msDat shows up on
            // the next read.
            return GCommon.GetDate(DateStr);
        }

        /// <summary>
        /// Gets header content
        /// </summary>
        private string HeaderContent
        {
            get { return msHeaderContent; }
        }

        /// <summary>
        /// Address begginning
        /// </summary>
        public string From
        {
            get { return msFrom; }
        }
        
        /// <summary>
        /// Pass through address
        /// </summary>
        public string By
        {
            get { return msBy; }
        }
        
        /// <summary>
        /// Via
        /// </summary>
        public string Via
        {
            get { return msVia; }
        }

        /// <summary>
        /// With
        /// </summary>
        public string With
        {
            get { return msWith; }
        }
        
        /// <summary>
        /// ID
        /// </summary>
        public string Id
        {
            get { return msId; }
        }
        
        /// <summary>
        /// Destination address
        /// </summary>
        public string For
        {
            get { return msFor; }
        }
        
        /// <summary>
        /// Date string
        /// </summary>
        public string DateString
        {
            get { return msDat; }
        }

        /// <summary>
        /// When mail was delivered
        /// </summary>
        public DateTime Date
        {
            get { return GetReceiveDate(msDat); }
        }
    }
}
