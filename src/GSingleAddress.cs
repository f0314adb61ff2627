using System;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Single e-mail address.
    /// </summary>
    public class GSingleAddress
    {
        private string msName = string.Empty;
        private string msAddress = string.Empty;
        private AddressUssageEnum moAddressUssage = AddressUssageEnum.Unknown;

        /// <summary>
        /// E-Mail address ussage enum
        /// </summary>
        public enum AddressUssageEnum { 
                From = 0, 
                To = 1, 
                Cc = 2, 
                Bcc = 3, 
                Notify = 4, 
                ReplyTo = 5, 
                Unknown = 6 
        };

        /// <summary>
        /// Constructor
        /// </summary>
        public GSingleAddress() {}

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="NameParam">Persons name</param>
        /// <param name="AddressParam">E-Mail adress</param>
        public GSingleAddress(string NameParam, string AddressParam)
        {
            Set(NameParam, AddressParam);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="NameParam">Persons name</param>
        /// <param name="AddressParam">E-Mail adress</param>
        /// <param name="AddressUssage">Ussage of E-Mail Address</param>
        public GSingleAddress(string NameParam, string AddressParam, AddressUssageEnum AddressUssage)
        {
            Set(NameParam, AddressParam, AddressUssage);
        }

        /// <summary>
        /// Set E-Mail address
        /// </summary>
        /// <param name="NameParam">Persons name</param>
        /// <param name="AddressParam">E-Mail adress</param>
        public void Set(string NameParam, string AddressParam)
        {
            Name = NameParam;
            Address = AddressParam;
            // This overload always resets usage to Unknown.
            moAddressUssage = AddressUssageEnum.Unknown;
        }

        /// <summary>
        /// Set E-Mail address
        /// </summary>
        /// <param name="NameParam">Persons name</param>
        /// <param name="AddressParam">E-Mail adress</param>
        /// <param name="AddressUssage">Ussage of E-Mail Address</param>
        public void Set(string NameParam, string AddressParam, AddressUssageEnum AddressUssage)
        {
            Name = NameParam;
            Address = AddressParam;
            moAddressUssage = AddressUssage;
        }


        /// <summary>
        /// Clear E-Mail address
        /// </summary>
        public void Clear()
        {
            // Usage is kept; only name and address are cleared.
            msName = string.Empty;
            msAddress = string.Empty;
        }

        /// <summary>
        /// Gets E-Mail address string
        /// </summary>
        /// <param name="sPrefix">Destination prefix</param>
        /// <param name="sSofix">Destination sofix</param>
        /// <returns>E-Mail address text</returns>
        public string GetAddressString(string sPrefix, string sSofix)
        {
            if (GCommon.IsNotNull(msName))
            {
                // Only the name is encoded for the header; the address is written as stored inside
                // angle brackets.
                return sPrefix + GCommon.EncodeString(msName, null) + " <" + msAddress + ">" + sSofix;
            }
            else if (GCommon.IsNotNull(msAddress))
            {
                return sPrefix + msAddress + sSofix;
            }
            else
            {
                // With neither name nor address the prefix and suffix are left out too.
                return "";
            }
        }

        /// <summary>
        /// Gets string for view
        /// </summary>
        /// <param name="sPrefix">Destination prefix</param>
        /// <param name="sSofix">Destination sofix</param>
        /// <returns>Text for view</returns>
        public string GetStringForView(string sPrefix, string sSofix)
        {
            string retVal = "";

            if (GCommon.IsNotNull(msName))
            {
                retVal += msName;
            }
            if (GCommon.IsNotNull(msAddress))
            {
                if (GCommon.IsNotNull(retVal))
                    retVal += " ";

                retVal += "<" + msAddress + ">";
            }

            // Prefix and suffix are added only when there is some text.
            if (GCommon.IsNotNull(retVal))
                retVal = sPrefix + retVal + sSofix;

            return retVal;
        }

        /// <summary>
        /// Gets string for view
        /// </summary>
        /// <param name="sPrefix">Destination prefix</param>
        /// <param name="sSofix">Destination sofix</param>
        /// <param name="adrPrefix">E-Mail address prefix</param>
        /// <param name="adrSofix">E-Mail address sofix</param>
        /// <returns>Text for view</returns>
        public string GetStringForViewAdr(string sPrefix, string sSofix, string adrPrefix, string adrSofix)
        {
            string retVal = "";

            if (GCommon.IsNotNull(msName))
            {
                retVal += msName;
            }
            if (GCommon.IsNotNull(msAddress))
            {
                if (GCommon.IsNotNull(retVal))
                    retVal += " ";

                retVal += adrPrefix + msAddress + adrSofix;
            }

            if (GCommon.IsNotNull(retVal))
                retVal = sPrefix + retVal + sSofix;

            return retVal;
        }

        /// <summary>
        /// Sets address by string
        /// </summary>
        /// <param name="sFullAdr">String with address</param>
        /// <param name="noException">No exception</param>
        public void SetAddressString(string sFullAdr, bool noException = false)
        {
            int Pos = -1;
            string sName = "";
            string sMail = "";

            Clear();
            // A null argument throws here.
            string testmsg = sFullAdr.Trim();
            if (GCommon.IsNotNull(testmsg))
            {
                Pos = testmsg.IndexOf("<");
                if (Pos >= 0)
                {
                    sName = testmsg.Substring(0, Pos).Trim();
                    sMail = testmsg.Substring(Pos);
                    sName = sName.Trim(new char[] { '"' });
                    // Trim only takes brackets from the ends, so any text after '>' stays in the
                    // address.
                    sMail = sMail.Trim(new char[] { '<', '>' });


                    msName = GCommon.DecodeString(sName, true, noException);
                    msAddress = sMail.Trim();
                }
                else
                {
                    // Without '<' the whole trimmed text is taken as the address.
                    msName = "";
                    msAddress = testmsg;
                }
            }
        }

        /// <summary>
        /// Person name
        /// </summary>
        public string Name
        {
            set { msName = value; }
            get { return msName; }
        }

        /// <summary>
        /// E-Mail address
        /// </summary>
        public string Address
        {
            set { msAddress = value; }
            get { return msAddress; }
        }

        /// <summary>
        /// Addres ussage enum
        /// </summary>
        public AddressUssageEnum AddressUssage
        {
            // value must be set before call of AddAddress method
            get { return moAddressUssage; }
            set { moAddressUssage = value; }
        }
    }
}
