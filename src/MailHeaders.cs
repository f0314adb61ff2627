/*
 * Holds the headers of an e-mail and turns them into the header block of a MIME message.
 * GMailHeaders keeps the well-known headers in typed fields. SetHeader parses a raw name/value
 * pair into the matching field, Clear resets the typed fields, and GetAllHeadersString writes them
 * back in a fixed order, followed by custom headers kept in a GHeadersList. GHeadersList is an
 * ordered list of GSingleHeader name/value pairs, with range-checked access by index and
 * case-insensitive lookup by name. Parsed values and output go through GCommon helpers for
 * decoding, encoding and dates.
 */
using System;
using System.Collections.Generic;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Kolekce vlastních hlaviček
    /// </summary>
    public class GHeadersList
    {
        /// <summary>
        /// Keeps headers in insertion order; duplicate names are allowed and all are kept.
        /// </summary>
        private readonly List<GSingleHeader> AList = new List<GSingleHeader>();

        public GHeadersList() { }
        
        /// <summary>
        /// Konstruktor s definicí první hlavičky
        /// </summary>
        /// <param name="Header"></param>
        public GHeadersList(GSingleHeader Header)
        {
            Add(Header);
        }

        /// <summary>
        /// Konstruktor s definicí první hlavičky
        /// </summary>
        /// <param name="name">Název hlavičky</param>
        /// <param name="hdrvalue">hodnota hlavičky</param>
        public GHeadersList(string name, string hdrvalue)
        {
            Add(name, hdrvalue);
        }

        /// <summary>
        /// Vrací seznam hlaviček
        /// </summary>
        /// <returns></returns>
        public IEnumerable<GSingleHeader> GetHeaders() { return AList; }

        /// <summary>
        /// Přídá hlavičku do kolekce
        /// </summary>
        /// <param name="Header"></param>
        public void Add(GSingleHeader Header)
        {
            AList.Add(Header);
        }
        
        /// <summary>
        /// Přídá hlavičku do kolekce
        /// </summary>
        /// <param name="name">Název hlavičky</param>
        /// <param name="hdrvalue">Hodnota hlavičky</param>
        public void Add(string name, string hdrvalue)
        {
            AList.Add(new GSingleHeader(name, hdrvalue));
        }

        /// <summary>
        /// Vrací hlavičku z kolekce podle zadaného pořadového indexu
        /// </summary>
        /// <param name="index">Pořadový index</param>
        /// <returns></returns>
        public GSingleHeader Get(int index)
        {
            // Out-of-range indexes, negative ones included, return null instead of throwing; the
            // indexer below relies on this.
            if (index >= 0 && index < AList.Count)
                return AList[index];
            else
                return null;
        } // Get po indexu

        /// <summary>
        /// Vrací hodnotu hlavičky podle zadaného názvu
        /// </summary>
        /// <param name="Header">Název hlavičky</param>
        /// <returns></returns>
        public string Get(string Header)
        {
            // Both names are trimmed and compared in upper case, so " content-id" finds
            // "Content-ID". The first match in insertion order wins, and an absent name gives an
            // empty string. Header must not be null, since Trim is called on it.
            string hdr = Header.Trim().ToUpper();

            for (int i = 0; i < Count; i++)
            {
                if (this[i].Name.Trim().ToUpper() == hdr)
                    return this[i].Value;
            }

            return "";
        } // Get podle jména hlavičky

        /// <summary>
        /// Smaže všechny hlavičky v kolekci
        /// </summary>
        public void Clear() => AList.Clear();

        /// <summary>
        /// Vrací počet vlastních hlaviček
        /// </summary>
        public int Count => AList.Count;

        /// <summary>
        /// Indexovaný přístup k hlavičce
        /// </summary>
        /// <param name="index">Pořadový index</param>
        /// <returns></returns>
        public GSingleHeader this[int index] => Get(index);
    }
    /// <summary>
    /// Hlavičky emailu
    /// </summary>
    public class GMailHeaders : Telvovio.General.IGObject
    {
        /// <summary>
        /// Raw X-Priority number; 0 means not set and keeps the header out of the output.
        /// </summary>
        private int mnPriority = 0;
        private GSingleAddress moFrom = new GSingleAddress();
        private GAddressList moTo = new GAddressList();
        private GReceiveList moReceives = new GReceiveList();
        private GAddressList moCC = new GAddressList();
        private GAddressList moBCC = new GAddressList();
        private GSingleAddress moReplyTo = new GSingleAddress();
        private string msSubject = String.Empty;
        /// <summary>
        /// DateTime.MinValue marks an unset date, and GetAllHeadersString omits Date while it
        /// holds.
        /// </summary>
        private DateTime moDate = DateTime.MinValue;
        private string msMessageID = String.Empty;
        private string msTelvovioMailSource = String.Empty;
        /// <summary>
        /// Extra name/value headers that are only written out; SetHeader never adds to this list.
        /// </summary>
        private GHeadersList moCustomHeadersSet = new GHeadersList();
        private GSingleAddress moNotificationAddresss = new GSingleAddress();
        /// <summary>
        /// Always written as the first header line.
        /// </summary>
        private const string MIME_VersionHeader = "MIME-Version: 1.0";

        #region Konstruktory

        public GMailHeaders() { }

        #endregion Konstruktory
        /// <summary>
        /// Nastaví hodnotu hlavičky podle jejího názvu
        /// </summary>
        /// <param name="hdrname">Název hlavičky</param>
        /// <param name="hdrvalue">Hodnota hlavičky</param>
        /// <param name="noException">Potlačení výjimek při zpracování hodnoty</param>
        public void SetHeader(string hdrname, string hdrvalue, bool noException = false)
        {
            // Pairs with an empty name or value are ignored. A null name or value throws
            // NullReferenceException here, before the try block, so that exception is not wrapped.
            if (hdrname.Length > 0 && hdrvalue.Length > 0)
            {
                // The name is trimmed and upper-cased and compared with each upper-cased literal,
                // which makes the match case-insensitive. Names not listed below, BCC included,
                // are ignored.
                string hdrname2 = hdrname.Trim().ToUpper();
                try
                {
                    if (hdrname2 == "FROM".Trim().ToUpper())
                    {
                        moFrom.SetAddressString(hdrvalue, noException);
                    }
                    else if (hdrname2 == "Disposition-Notification-To".Trim().ToUpper())
                    {
                        moNotificationAddresss.SetAddressString(hdrvalue, noException);
                    }
                    else if (hdrname2 == "TO".Trim().ToUpper())
                    {
                        moTo.SetAddressString(hdrvalue, noException);
                    }
                    else if (hdrname2 == "CC".Trim().ToUpper())
                    {
                        moCC.SetAddressString(hdrvalue, noException);
                    }
                    else if (hdrname2 == "REPLY-TO".Trim().ToUpper())
                    {
                        moReplyTo.SetAddressString(hdrvalue, noException);
                    }
                    else if (hdrname2 == "SUBJECT".Trim().ToUpper())
                    {
                        // The subject is decoded on input and encoded again in
                        // GetAllHeadersString, so the field holds plain text.
                        msSubject = GCommon.DecodeString(hdrvalue, replaceQPlinetospace: true, noException: noException);
                    }
                    else if (hdrname2 == "DATE".Trim().ToUpper())
                    {
                        moDate = GCommon.GetDate(hdrvalue);
                    }
                    else if (hdrname2 == "X-TELVOVIO-MAILSOURCE".Trim().ToUpper())
                    {
                        msTelvovioMailSource = hdrvalue.Trim();
                    }
                    else if (hdrname2 == "X-Priority".Trim().ToUpper())
                    {
                        // A non-numeric value such as "high" leaves the priority at 0 instead of
                        // failing the whole header.
                        try { mnPriority = Convert.ToInt32(hdrvalue.Trim()); }
                        catch { mnPriority = 0; }
                    }
                    else if (hdrname2 == "MESSAGE-ID".Trim().ToUpper())
                    {
                        msMessageID = hdrvalue.Trim();
                    }
                    else if (hdrname2 == "RECEIVED".Trim().ToUpper())
                    {
                        // Received values are stored trimmed and upper-cased through TryAdd;
                        // GetAllHeadersString does not write them back.
                        moReceives.TryAdd(hdrvalue.Trim().ToUpper());
                    }
                }
                catch (Exception e)
                {
                    // A parse failure is rethrown with the upper-cased header name appended in
                    // brackets, and the original exception is kept as InnerException.
                    throw new Exception(e.Message + " [ položka - " + hdrname2 + " ]", e);
                }
            }
        }
        /// <summary>
        /// Vyčistí všechny hlavičky
        /// </summary>
        public void Clear()
        {
            // Resets every typed header; CustomHeadersSet is left unchanged.
            moFrom.Clear();
            moTo.Clear();
            moCC.Clear();
            moBCC.Clear();
            moReplyTo.Clear();
            moReceives.Clear();

            msSubject = String.Empty;
            moDate = DateTime.MinValue;
            moNotificationAddresss.Clear();

            msTelvovioMailSource = String.Empty;
            mnPriority = 0;
            msMessageID = String.Empty;
        } // Clear
        /// <summary>
        /// Vrací hlavičky natavené nacmail zprávě v podobě textového řetězce
        /// </summary>
        /// <param name="encoding">Kódování finální emailové zprávy, muže být null</param>
        /// <returns></returns>
        public string GetAllHeadersString(string encoding = null)
        {
            // The fixed order is MIME-Version, From, To, Cc, Reply-To, Subject, Date,
            // Disposition-Notification-To, X-TELVOVIO-MAILSOURCE, X-Priority, then custom headers.
            // BCC, Message-ID and Received are held but not written here. Each line ends in CRLF,
            // and no blank line follows the block.
            string AllHdrs = MIME_VersionHeader + "\r\n";

            AllHdrs += moFrom.GetAddressString("From: ", "\r\n");
            AllHdrs += moTo.GetAddressString("To: ", "\r\n");
            AllHdrs += moCC.GetAddressString("Cc: ", "\r\n");
            
            // ReplyTo can be set to null through its property; the other address fields are used
            // without this check.
            if (moReplyTo != null)
            {
                AllHdrs += moReplyTo.GetAddressString("Reply-To: ", "\r\n");
            }

            if (msSubject != String.Empty)
            {
                // The encoding comes from the caller (GMimeBuilder passes the first part's
                // SourceEncoding) and may be null.
                AllHdrs += "Subject: " + GCommon.EncodeString(msSubject, encoding) + "\r\n";
            }

            if (moDate != DateTime.MinValue)
            {
                AllHdrs += "Date: " + GCommon.GetDateStringGMT(moDate) + "\r\n";
            }

            // Because of Trim, an address made only of spaces counts as absent.
            if (moNotificationAddresss.Address.Trim().Length > 0)
            {
                AllHdrs += moNotificationAddresss.GetAddressString("Disposition-Notification-To: ", "\r\n");
            }

            if (msTelvovioMailSource != String.Empty)
            {
                AllHdrs += "X-TELVOVIO-MAILSOURCE: " + msTelvovioMailSource + "\r\n";
            }
            
            // Zero and negative values are not written.
            if (mnPriority > 0) 
            {
                AllHdrs += "X-Priority: " + mnPriority.ToString() + "\r\n";
            }
            
            if (moCustomHeadersSet.Count > 0)
            {
                for (int i = 0; i < moCustomHeadersSet.Count; i++)
                {
                    // Entries with a null name or value are skipped. Names and values are trimmed,
                    // so " Foo " and " bar " become "Foo: bar".
                    if (moCustomHeadersSet[i].Name != null &&
                        moCustomHeadersSet[i].Value != null
                        )
                    {
                        AllHdrs += moCustomHeadersSet[i].Name.Trim() + ": " +
                                   moCustomHeadersSet[i].Value.Trim() + "\r\n";
                    }
                }
            }

            return AllHdrs;
        } // GetAllHeadersString

        #region Properties

        public GSingleAddress From { get => moFrom; set => moFrom = value; }

        public GAddressList To { get => moTo; set => moTo = value; }

        public GAddressList CC { get => moCC; set => moCC = value; }

        public GAddressList BCC { get => moBCC; set => moBCC = value; }

        public GSingleAddress ReplyTo { get => moReplyTo; set => moReplyTo = value; }

        public string Subject { get => msSubject; set => msSubject = value; }

        public DateTime Date { get => moDate; set => moDate = value; }

        public string MessageID { get => msMessageID; set => msMessageID = value; }

        public GReceiveList Receives => moReceives;

        public string TelvovioMailSource { get => msTelvovioMailSource; set => msTelvovioMailSource = value; }

        public int PriorityNumber { get => mnPriority; set => mnPriority = value; }
        public GCommon.MailPriorityEnum Priority {
            get
            {
                // Only 1, 3 and 5 map to high, normal and low; any other stored number, 2 or 4
                // included, reads back as notset.
                if (mnPriority == 1)
                {
                    return GCommon.MailPriorityEnum.high;
                }
                else if (mnPriority == 3)
                {
                    return GCommon.MailPriorityEnum.normal;
                }
                else if (mnPriority == 5)
                {
                    return GCommon.MailPriorityEnum.low;
                }
                else
                {
                    return GCommon.MailPriorityEnum.notset;
                }
            }
            // The setter stores the enum's numeric value directly, so reading it back gives the
            // same member only when that value is 1, 3 or 5.
            set => mnPriority = (int)value; 
        }

        public short TelvovioMailSourceNum
        {
            get
            {
                short mnTelvovioMailSourceNum = 0;
                // Parses TelvovioMailSource as a 16-bit number; empty, non-numeric or out-of-range
                // text such as "40000" gives 0.
                try { mnTelvovioMailSourceNum = Convert.ToInt16(TelvovioMailSource); }
                catch { mnTelvovioMailSourceNum = 0; }

                return mnTelvovioMailSourceNum;
            }
        }

        public GSingleAddress NotificationAddresss { 
            get => moNotificationAddresss; set => moNotificationAddresss = value; 
        }
        public GHeadersList CustomHeadersSet { get => moCustomHeadersSet; set => moCustomHeadersSet = value; }

        #endregion
    }
}
