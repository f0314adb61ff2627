/*
 * Keeps an ordered list of GSingleAddress entries, each of which may carry a usage such as From,
 * To, Cc, Bcc, Notify or ReplyTo, and converts that list to and from other forms. Entries arrive
 * through the constructors, the Add family, LoadFrom, AddSet and the SetAddressString/SetAdrSet
 * parsers. They leave through ToMailAddressCollection, the usage filters, indexed Get and the
 * string builders that join per-entry text. The private list is the only state, so insertion order
 * is the order every output uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using Telvovio.General;

namespace Telvovio.Support.Mail
{
    public class GAddressList
    {
        #region ----------   Fields ----------
        /// <summary>
        /// Single backing store read and written by every method; entries keep the order in which
        /// they were added.
        /// </summary>
        private readonly List<GSingleAddress> AList = new List<GSingleAddress>();

        #endregion

        #region ----------   Constructory   ----------

        public GAddressList()
		{
		}

        public GAddressList(GSingleAddress Address)
        {
            this.Add(Address);
        }

        public GAddressList(String name, String address)
        {
            this.Add(name, address);
        }

        #endregion

        #region ----------   Add   ----------

        public void Add(GSingleAddress Address)
        {
            this.AList.Add(Address);
		}

        public void Add(String name, String address)
        {
            this.AList.Add(new GSingleAddress(name, address));
        }

        public void Add(String name, String address, GSingleAddress.AddressUssageEnum AddressUssage)
        {
            this.AList.Add(new GSingleAddress(name, address, AddressUssage));
        }

        public void AddFromAddress(String name, String address)
        {
            this.AList.Add(new GSingleAddress(name, address, GSingleAddress.AddressUssageEnum.From));
        }

        public void AddToAddress(String name, String address)
        {
            this.AList.Add(new GSingleAddress(name, address, GSingleAddress.AddressUssageEnum.To));
        }

        public void AddCcAddress(String name, String address)
        {
            this.AList.Add(new GSingleAddress(name, address, GSingleAddress.AddressUssageEnum.Cc));
        }

        public void AddBccAddress(String name, String address)
        {
            this.AList.Add(new GSingleAddress(name, address, GSingleAddress.AddressUssageEnum.Bcc));
        }

        public void AddNotifyAddress(String name, String address)
        {
            this.AList.Add(new GSingleAddress(name, address, GSingleAddress.AddressUssageEnum.Notify));
        }


        public void AddReplyToAddress(String name, String address)
        {
            this.AList.Add(new GSingleAddress(name, address, GSingleAddress.AddressUssageEnum.ReplyTo));
        }

        /// <summary>
        /// Appends to the current entries rather than replacing them. Only name and address are
        /// copied, so each new entry gets the usage chosen by the two-argument GSingleAddress
        /// constructor, not the source entry's usage. A null or empty source changes nothing.
        /// </summary>
        public void LoadFrom(GAddressList AdrList)
        {
            if (AdrList != null && AdrList.Count > 0)
            {
                for (Int32 i = 0; i < AdrList.Count; i++)
                {
                    this.Add(AdrList[i].Name, AdrList[i].Address);
                }
            }
        }
        #endregion

        #region ----------   Implementation of System.Net.Mail.MailAddressCollection  ----------

        public System.Net.Mail.MailAddressCollection ToMailAddressCollection()
        {
            // Folds every entry into one new MailAddressCollection, passing only the Address
            // string, so display names are not carried over and the collection parses each address
            // itself.
            return this.AList.Aggregate(new System.Net.Mail.MailAddressCollection(), (mac, b) => { mac.Add(b.Address); return mac; });
        }

        #endregion

        #region ----------   GetXXX   ----------

        /// <summary>
        /// Builds a new list from the entries whose usage equals Ussage. The same GSingleAddress
        /// objects are added, not copies, so a change to one shows in both lists. If nothing
        /// matches, the result is an empty list.
        /// </summary>
        public GAddressList GetAddressByUssage(GSingleAddress.AddressUssageEnum Ussage)
        {
            GAddressList Addresses = new GAddressList();
            foreach (GSingleAddress singleadd in this.AList)
            {
                if (singleadd.AddressUssage == Ussage)
                {
                    Addresses.Add(singleadd);
                }
            }
            return Addresses;
        }

        /// <summary>
        /// Scans in insertion order and returns the first match. When nothing matches it returns a
        /// fresh GSingleAddress from the parameterless constructor instead of null, so callers
        /// always get an object.
        /// </summary>
        public GSingleAddress GetFirstAddressByUssage(GSingleAddress.AddressUssageEnum Ussage)
        {
            GSingleAddress Address = new GSingleAddress();
            foreach (GSingleAddress singleadd in this.AList)
            {
                if (singleadd.AddressUssage == Ussage)
                {
                    Address = singleadd;
                    break;
                }
            }
            return Address;
        }

        /// <summary>
        /// Replaces the contents only when both arrays are non-null, non-empty and of equal length,
        /// pairing names[i] with addreses[i]. Otherwise the list is left exactly as it was.
        /// Example: names {"A","B"} with addresses {"a@x","b@x"} gives two entries, while arrays of
        /// lengths 2 and 3 change nothing.
        /// </summary>
        public void AddSet(String[] names, String[] addreses)
        {
            if (addreses != null && names != null && addreses.Length != 0 && names.Length != 0 && addreses.Length == names.Length)
            {
                this.Clear();
                for (Int32 i = 0; i < addreses.Length; i++)
                {
                    this.AList.Add(new GSingleAddress(names[i], addreses[i]));
                }
            }
        }

        /// <summary>
        /// Follows the same replace-only-with-content rule: an empty collection leaves the list
        /// untouched, and otherwise each MailAddress contributes its DisplayName and Address.
        /// </summary>
        public void AddSet(MailAddressCollection MailAddress)
        {
            if (MailAddress.Count > 0)
            {
                this.Clear();
                foreach (MailAddress oAdr in MailAddress)
                {
					this.AList.Add(new GSingleAddress(oAdr.DisplayName, oAdr.Address));
				}
			}
		}

		public GSingleAddress Get(Int32 index)
		{
            // An out-of-range index returns null instead of throwing. The indexer and every string
            // builder below read entries through here.
            if (index >= 0 & index < this.AList.Count)
            {
                return (GSingleAddress)this.AList[index];
			}
			return null;
    	}

        #endregion

        #region ----------   Clear   ----------

        public void Clear()
        {
            this.AList.Clear();
    	}

        #endregion

        #region ----------   Properties   ----------

        public Int32 Count
        {
            get { return this.AList.Count; }
		}

        public GSingleAddress this[Int32 index]
        {
            get { return this.Get(index); }
        }

        #endregion

        #region ----------   Implementation of IGAddress - GetXs...  ----------

        /// <summary>
        /// Each entry renders itself with empty affixes, and entries are joined by a comma, CR/LF
        /// and tab, a folded header continuation. Prefix and Sofix wrap the joined text only when
        /// it is non-empty, so an empty list yields "". Example: two entries give Prefix + e1 +
        /// ",\r\n\t" + e2 + Sofix.
        /// </summary>
        public String GetAddressString(String Prefix, String Sofix)
        {
            String sTmp = "";
            for (Int32 i = 0; i < this.Count; i++)
            {
                if (sTmp.Length > 0)
                {
                    sTmp += ",\r\n\t";
                }
                sTmp += this[i].GetAddressString("", "");
            }
            if (sTmp.Length > 0)
            {
                sTmp = Prefix + sTmp + Sofix;
            }
            return sTmp;
        }

        /// <summary>
        /// Passes ";" as each entry's suffix and separates entries with a space, so two entries
        /// that render as "e1" and "e2" come out as "e1; e2;" inside Prefix and Sofix. Nothing is
        /// wrapped when the result is empty.
        /// </summary>
        public String GetStringForView(String Prefix, String Sofix)
        {
            String sTmp = "";
            for (Int32 i = 0; i < this.Count; i++)
            {
                if (sTmp.Length > 0)
                {
                    sTmp += " ";
                }
                sTmp += this[i].GetStringForView("", ";");
            }
            if (sTmp.Length > 0)
            {
                sTmp = Prefix + sTmp + Sofix;
            }
            return sTmp;
        }

        /// <summary>
        /// Uses the same layout as GetStringForView but forwards adrPrefix and adrSofix to each
        /// entry. The outer sPrefix and sSofix are applied only when at least one entry produced
        /// text.
        /// </summary>
        public String GetStringForViewAdr(String sPrefix, String sSofix, String adrPrefix, String adrSofix)
        {
            String sTmp = "";
            for (Int32 i = 0; i < this.Count; i++)
            {
                if (sTmp.Length > 0)
                {
                    sTmp += " ";
                }
                sTmp += this[i].GetStringForViewAdr("", ";", adrPrefix, adrSofix);
            }
            if (sTmp.Length > 0)
            {
                sTmp = sPrefix + sTmp + sSofix;
            }
            return sTmp;
        }

        /// <summary>
        /// Joins the raw Address values with no outer wrapping. Example: "a" and "b" with ";" give
        /// "a;b". The separator is added only once text has accumulated, so a leading empty address
        /// adds no separator.
        /// </summary>
        public String GetAddressWithSeparator(String Separator)
        {
            String sTmp = "";
            for (Int32 i = 0; i < this.Count; i++)
            {
                if (sTmp.Length > 0)
                {
                    sTmp += Separator;
                }
                sTmp += this[i].Address;
            }
            return sTmp;
        }

        /// <summary>
        /// Works like GetAddressWithSeparator but joins the Name values.
        /// </summary>
        public String GetNamesWithSeparator(String Separator)
        {
            String sTmp = "";
            for (Int32 i = 0; i < this.Count; i++)
            {
                if (sTmp.Length > 0)
                {
                    sTmp += Separator;
                }
                sTmp += this[i].Name;
            }
            return sTmp;
        }

        #endregion
        #region ----------   Implementation of IGAddress - SetXs...  ----------

		/// <summary>
		/// Clears first, so a source that GCommon.IsNotNull rejects leaves the list empty. The
		/// source is split on every comma, and each piece, including any surrounding spaces, is
		/// parsed by a new GSingleAddress with noException passed through. Example: "a@x, b@y"
		/// yields two entries, the second parsed from " b@y".
		/// </summary>
		public void SetAddressString(String sSource, Boolean noException = false)
		{
			this.Clear();
			if (GCommon.IsNotNull(sSource))
			{
				String[] sLines = sSource.Split(',');
				foreach (String sOneLine in sLines)
				{
					GSingleAddress add = new GSingleAddress();
					add.SetAddressString(sOneLine, noException);
					this.Add(add);
				}
			}
		}

        /// <summary>
        /// Clears, then splits both strings on separator and pairs the i-th address with the i-th
        /// name. If the piece counts differ, nothing is added and the list stays empty. Example:
        /// "a@x;b@y" with "A;B" gives (A, a@x) and (B, b@y).
        /// </summary>
        public void SetAdrSet(String sAdress, String sNames, Char separator)
        {
            this.Clear();
            if (GCommon.IsNotNull(sAdress) & GCommon.IsNotNull(sNames))
            {
                String[] sLines1 = sAdress.Split(separator);
                String[] sLines2 = sNames.Split(separator);
                if (sLines1.Length == sLines2.Length & sLines1.Length != 0)
                {
                    GSingleAddress add;
                    for (Int32 i = 0; i < sLines1.Length; i++)
                    {
                        add = new GSingleAddress(sLines2[i], sLines1[i]);
                        this.Add(add);
                    }
                }
            }
        }

        #endregion
    }
}
