/*
 * Keeps a parameter store for sending and receiving mail, plus lists of attachment definitions and
 * certificate descriptions. Names are trimmed and uppercased on every add and lookup. A sender
 * adds values with AddParam, and GetAdressesList splits the separator-joined address and name
 * parameters into a GAddressList. ParseReceiveMail takes a decoded mail: it clears earlier receive
 * data, keeps the decoder, collects attachments and the text body, and describes the signature
 * certificates. After that, GetParameter answers names starting with C_REC from the decoder and
 * those lists rather than from the dictionary, and SaveAttache writes a listed part to disk.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Attachment definition data struct
    /// </summary>
    public class AttachementDef
    {
        /// <summary>
        /// The defaults, an empty name and position -1, mark an entry that is not tied to a decoded
        /// part, such as an attachment added as a send parameter.
        /// </summary>
        public string AttacheName = "";
        public int PartPosition =-1;
        public AttachementDef() { }
        public AttachementDef(string aAttacheName, int aPartPosition)
        {
            AttacheName = aAttacheName;
            PartPosition = aPartPosition;
        }
    }
    public class GDnpParamsClass
    {
        /// <summary>
        /// Keys are stored trimmed and uppercased, so "c_snd_subject " and "C_SND_SUBJECT" address
        /// one entry.
        /// </summary>
        Dictionary<string, string> moParamsDict = new Dictionary<string, string>();
        List<AttachementDef> moAttachesDict = new List<AttachementDef>();
        List<string> moCertificatesDict = new List<string>();
        /// <summary>
        /// Text body assembled by ParseAttaches and returned for C_REC_BODY.
        /// </summary>
        string msMailBody = "";
        /// <summary>
        /// Decoder from the last ParseReceiveMail; while it is null, every C_REC query returns the
        /// caller's default.
        /// </summary>
        GMimeDecoder moDecoder;
        string PrepareInParamName(string name)
        {
            if ((name == null) || (name.Trim().Length == 0))
            {
                // A null, empty or whitespace-only name throws, and this applies to every add and
                // every lookup.
                throw new Exception("Error - empty input parameter name");
            }
            return name.Trim().ToUpper();
        }
        void RemoveIfExists(string name)
        {
            if (moParamsDict.ContainsKey(name))
            {
                moParamsDict.Remove(name);
            }
        }
        /// <summary>
        /// The attachment check compares the normalized name, as every other parameter does.
        /// </summary>
        void AddParamLocal(string name, string value)
        {
            string realname = PrepareInParamName(name);
            // The attachment name is not a dictionary key: each call appends a new entry with
            // position -1, so repeated calls queue several files, while any other name keeps only
            // its latest value.
            if (realname == GPrm.C_SND_ATTACHEMENT)
            {
                moAttachesDict.Add(new AttachementDef(value, -1));
            }
            else
            {
                RemoveIfExists(realname);
                moParamsDict.Add(realname, value);
            }
        }
        string GetParam(string prmname, string defval)
        {
            string retval = defval;
            string realname = PrepareInParamName(prmname);

            if (moParamsDict.ContainsKey(realname))
            {
                retval = moParamsDict[realname];
            }

            return retval;
        }
        string ParseAdresses(GAddressList adrlist)
        {
            string retval = "";
            // The separator is itself a parameter and defaults to ";".
            string sep = GetParam(GPrm.C_COM_ADR_SEPARATOR, ";");
            for (int x = 0; x < adrlist.Count; x++)
            {
                GSingleAddress adr = adrlist[x];
                // A separator is written only after something non-empty, so "a@x" and "b@y" give
                // "a@x;b@y", and leading empty addresses leave no separator.
                if (retval.Length > 0)
                {
                    retval = retval + sep;
                }
                retval = retval + adr.Address;
            }
            return retval;
        }
        /// <summary>
        /// Same join as the address version, over display names; empty names still add a separator,
        /// so "" and "Bob" give ";Bob", in line with the addresses.
        /// </summary>
        string ParseNames(GAddressList adrlist)
        {
            string retval = "";
            string sep = GetParam(GPrm.C_COM_ADR_SEPARATOR, ";");
            for (int x = 0; x < adrlist.Count; x++)
            {
                GSingleAddress adr = adrlist[x];
                if (x > 0)
                {
                    retval = retval + sep;
                }
                retval = retval + adr.Name;
            }
            return retval;
        }

        int ParseCertificates(GMimeDecoder Decoder)
        {
            moCertificatesDict.Clear();
            int retcnt = 0;
            // Only a signed mail whose signature verified gets a certificate count and
            // descriptions; otherwise the list stays empty after the Clear above.
            if (Decoder.MailSignature.IsSignedMail && Decoder.MailSignature.VerifyStatus)
            {
                string atribname = GPrm.C_REC_CERTCOUNT;
                int certsCount = Decoder.MailSignature.Certificates.Length;
                // Stored in the dictionary, but GetParameter answers C_REC names from the decoder,
                // and CleraReceiveParams removes this entry on the next parse.
                AddParam(atribname, certsCount.ToString());
                if (Decoder.MailSignature.Certificates.Length != 0)
                {
                    Telvovio.Security.Service.GCertificateValidator certificateValidator = new Telvovio.Security.Service.GCertificateValidator();
                    Telvovio.Security.Service.GVerifyCertConfig config = new Telvovio.Security.Service.GVerifyCertConfig();

                    // Both values are cast straight to the .NET enums, so the default of 1 means
                    // X509RevocationMode.Online and X509RevocationFlag.EntireChain.
                    int x509RevocationMode = GetParameterInt("C_COM_CERTREVOCMODE", 1);
                    int x509RevocationFlag = GetParameterInt("C_COM_CERTREVOCFLAG", 1);
                    config.SetDotNet(
                        (X509RevocationFlag)x509RevocationFlag,
                        (X509RevocationMode)x509RevocationMode
                    );

                    string parVal = "";
                    string parName = "";

                    foreach (Telvovio.Security.Service.GCertificate cert in Decoder.MailSignature.Certificates)
                    {
                        // Read again for each certificate; only the value 1 runs PKI validation,
                        // and anything else, including a missing or non-numeric value, yields
                        // "UNKNOWN".
                        if (GetParameterInt("C_COM_DOVALIDATECERT", 0) == 1)
                        {
                            parName = "";
                            // Validity is judged at the current local time with the revocation
                            // settings chosen above.
                            var result = certificateValidator.VerifyByPKI(new Telvovio.Security.Service.GCertificateInfoDTO(cert), DateTime.Now, config);
                            if (result.Validity == Telvovio.Security.Service.GCertificateValidity.VALID)
                            {
                                parName = "VALID";
                            }
                            else
                            {
                                parName = $"ERROR[{result.InvalidityReason.ToString()} / {result.ReasonText}]";
                            }
                        }
                        else
                        {
                            parName = "UNKNOWN";
                        }
                        // Each entry has seven pipe-separated fields: status, serial number,
                        // subject, issuer, not-before and not-after in dd.MM.yyyy form, and
                        // thumbprint.
                        parVal = parName;
                        parVal = parVal + "|" + cert.SerialNumber;
                        parVal = parVal + "|" + cert.Subject;
                        parVal = parVal + "|" + cert.Issuer;
                        parVal = parVal + "|" + cert.NotBefore.ToString("dd.MM.yyyy");
                        parVal = parVal + "|" + cert.NotAfter.ToString("dd.MM.yyyy");
                        parVal = parVal + "|" + cert.Thumbprint;

                        moCertificatesDict.Add(parVal);
                    }
                }

            }
            return retcnt;
        }
        /// <summary>
        /// Parse 
        /// Return attach count
        /// </summary>
        int ParseAttaches(GMimeDecoder Decoder, out string body)
        {
            int retval = 0;
            body = "";
            moAttachesDict.Clear();
            // The index x into Decoder.MailParts is stored with each attachment, so SaveAttache
            // can find the part again later.
            for (int x = 0; x < Decoder.MailParts.Count; x++)
            {
                GPart prt = Decoder.MailParts[x];
                // Attachment and inline parts other than signatures become attachment entries,
                // text parts are joined into the body, and parts that are neither are skipped.
                if (prt.IsAttachment || prt.IsInline)
                {
                    if (prt.PartType != GCommon.PartType.signature)
                    {
                        // It's inline file + attachment for sure
                        string nm = prt.PartName;
                        // Names are not made unique, so two unnamed parts without a disposition
                        // name both become "attache.dat".
                        if (nm.Trim().Length == 0)
                        {
                            // It's not name of file/attach, but it's body send by Thunderbird and maybe by others (outlook :-)
                            nm = prt.PartHeaders.ContentDispositionAttachName;
                        }
                        if (nm.Trim().Length == 0)
                        {
                            nm = "attache.dat";
                        }
                        moAttachesDict.Add(new AttachementDef(nm, x));
                        retval++;
                    }
                }
                else if (prt.IsText)
                {
                    if (body.Length > 0)
                    {
                        // Text parts are separated by a blank line, so "A" and "B" give
                        // "A\r\n\r\nB".
                        body = body + "\r\n\r\n";
                    }
                    body = body + prt.StringData;
                }
            }
            return retval;
        }
        string GetCertParam(int index)
        {
            string retval = "";
            // A negative index and an index past the end throw with different messages.
            if (index >= 0)
            {
                if (index < moCertificatesDict.Count)
                {
                    retval = moCertificatesDict[index];
                }
                else
                {
                    throw new Exception("Index out of bound");
                }

            }
            else
            {
                throw new Exception("Error reading parameter [certificate]");
            }
            return retval;

        }
        /// <summary>
        /// Add parameter to internal dictionary.
        /// </summary>
        /// <param name="name">Parameter name</param>
        /// <param name="value">parameter value</param>
        public void AddParam(string name, string value)
        {
            AddParamLocal(name, value);
        }
        /// <summary>
        /// Clear all sending parameters from list.
        /// </summary>
        public void ClearParams()
        {
            // Attachments and certificates are kept here, so files queued through AddParam
            // survive; ClearAll empties all three stores.
            moParamsDict.Clear();
        }
        /// <summary>
        /// Clear all data.
        /// </summary>
        public void ClearAll()
        {
            ClearParams();
            moAttachesDict.Clear();
            moCertificatesDict.Clear();
        }
        /// <summary>
        /// Clear all receive parameters from list.
        /// </summary>
        public void CleraReceiveParams()
        {
            moAttachesDict.Clear();
            moCertificatesDict.Clear();
            // Matching keys are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating its Keys throws InvalidOperationException.
            string[] delparams = new string[0];
            foreach (string key in moParamsDict.Keys)
            {
                if (key.ToUpper().StartsWith(GPrm.C_REC + "_"))
                {
                    Array.Resize<string>(ref delparams, delparams.Length + 1);
                    delparams[delparams.Length - 1] = key;
                }
            }
            if (delparams.Length > 0)
            {
                foreach (string parname in delparams)
                {
                    moParamsDict.Remove(parname);
                }
            }
        }
        /// <summary>
        /// Add Certificate also
        /// </summary>
        public void AddCertificate(string certdef)
        {
            // Appended without checking its format; the text then shows in CertArray and in
            // C_REC_CERTI_INFO lookups.
            moCertificatesDict.Add(certdef);
        }
        /// <summary>
        /// Attaches count
        /// </summary>  
        public int AttachesCount
        {
            get
            {
                return moAttachesDict.Count;
            }
        }
        /// <summary>
        /// Return certificates count
        /// </summary>
        public int CertsCount
        {
            get
            {
                return moCertificatesDict.Count;
            }
        }
        /// <summary>
        /// All current attaches definitions
        /// </summary>
        public List<AttachementDef> Attaches
        {
            get
            {
                // Returns the live list, so a caller's changes alter this object's state.
                return moAttachesDict;
            }
        }
        /// <summary>
        /// Certificates definitions as list of string
        /// </summary>
        public List<string> Certificates
        {
            get
            {
                return moCertificatesDict;
            }
        }
        /// <summary>
        /// Array of all attche names.
        /// </summary>
        public string[] AttachesArray
        {
            get
            {
                // Names come out in the same order as the attachment list, one array slot per
                // entry.
                string[] retval = new string[0];
                foreach (AttachementDef attach in moAttachesDict)
                {
                    Array.Resize<string>(ref retval, retval.Length + 1);
                    retval[retval.Length - 1] = attach.AttacheName;
                }
                return retval;
            }
        }
        /// <summary>
        /// Certificate properties array.
        /// </summary>
        public string[] CertArray
        {
            get
            {
                return moCertificatesDict.ToArray();
            }
        }
        /// <summary>
        /// Return attach name at given position.
        /// </summary>
        public string AttacheName(int index)
        {
            string retval = "";
            if ((index >= 0) && (index < moAttachesDict.Count))
            {
                retval = moAttachesDict[index].AttacheName;
            }
            else
            {
                throw new Exception("Index is out of bound");
            }
            return retval;
        }
        public int AttachePosition(int index)
        {
            int retval = -1;
            if ((index >= 0) && (index < moAttachesDict.Count))
            {
                retval = moAttachesDict[index].PartPosition;
            }
            else
            {
                throw new Exception("Index is out of bound");
            }
            return retval;
        }
        /// <summary>
        /// Return adresses list filled with all data to send.
        /// </summary>
        public GAddressList GetAdressesList()
        {
            GAddressList retval = new GAddressList();
            // Only the first character is used, so "; " splits on ';' alone; a value set to an
            // empty string throws IndexOutOfRangeException.
            char separchar = GetParam(GPrm.C_COM_ADR_SEPARATOR, ";")[0];

            string fromname = GetParam(GPrm.C_SND_FROM_NAME, "");
            string fromadr = GetParam(GPrm.C_SND_FROM_ADR, "");


            // The sender is added only when an address is present; a name without an address is
            // ignored.
            if (fromadr.Length > 0)
            {
                retval.AddFromAddress(fromname, fromadr);
            }

            string to_names = GetParam(GPrm.C_SND_TO_NAMES, "");
            string to_adrs = GetParam(GPrm.C_SND_TO_ADRS, "");

            if (to_adrs.Length > 0)
            {
                // Names pair with addresses by position: "a@x;b@y" with "Ann" gives (Ann, a@x) and
                // ("", b@y); extra names are dropped, and a trailing separator yields an empty
                // address.
                string[] innames = to_names.Split(separchar);
                string[] inadrs = to_adrs.Split(separchar);
                for (int x = 0; x < inadrs.Length; x++)
                {
                    retval.AddToAddress((x < innames.Length) ? innames[x] : "", inadrs[x]);
                }
            }

            string cc_names = GetParam(GPrm.C_SND_CC_NAMES, "");
            string cc_adrs = GetParam(GPrm.C_SND_CC_ADRS, "");

            if (cc_adrs.Length > 0)
            {
                // The same position pairing applies to CC.
                string[] innames = cc_names.Split(separchar);
                string[] inadrs = cc_adrs.Split(separchar);
                for (int x = 0; x < inadrs.Length; x++)
                {
                    retval.AddCcAddress((x < innames.Length) ? innames[x] : "", inadrs[x]);
                }
            }

            string bcc_names = GetParam(GPrm.C_SND_BCC_NAMES, "");
            string bcc_adrs = GetParam(GPrm.C_SND_BCC_ADRS, "");

            if (bcc_adrs.Length > 0)
            {
                // The same position pairing applies to BCC.
                string[] innames = bcc_names.Split(separchar);
                string[] inadrs = bcc_adrs.Split(separchar);
                for (int x = 0; x < inadrs.Length; x++)
                {
                    retval.AddBccAddress((x < innames.Length) ? innames[x] : "", inadrs[x]);
                }
            }
            return retval;
        }

        /// <summary>
        /// For internal use !
        /// </summary>
        public void ParseReceiveMail(GMimeDecoder Decoder)
        {
            // Old receive data is cleared before the new decoder is stored, and the attachment
            // list and body are filled before the certificate list, because the C_REC lookups read
            // these fields.
            CleraReceiveParams();
            moDecoder = Decoder;
            ParseAttaches(moDecoder, out msMailBody);
            ParseCertificates(moDecoder);
        }
        /// <summary>
        /// Get parameter as integer.
        /// Return default if parameter is not defined.
        /// Return default if any error occurs.
        /// </summary>
        public int GetParameterInt(string name, int defaultval)
        {
            int retval = defaultval;
            // The default goes in as text, so a missing name converts back to the same number, and
            // a non-numeric value such as "abc" also yields defaultval.
            string parval = GetParameter(name, defaultval.ToString());
            try
            {
                retval = Convert.ToInt32(parval);
            }
            catch
            {
                retval = defaultval;
            }
            return retval;
        }
        /// <summary>
        /// Return parameter as string.
        /// </summary>
        /// <param name="name">Parameter name</param>
        /// <param name="defaultval">Default value if no parameter found.</param>
        public string GetParameter(string name, string defaultval)
        {
            return GetParameter(name, 0, defaultval);
        }
        /// <summary>
        /// Position is used only by the indexed attachment-name and certificate lookups.
        /// </summary>
        public string GetParameter(string name, int position, string defaultval)
        {
            string retval = defaultval;
            string realname = PrepareInParamName(name);

            // Any name with this prefix bypasses the dictionary; an unrecognised one returns the
            // default, and so does every such name before a mail is parsed.
            if (realname.StartsWith(GPrm.C_REC))
            {
                if (moDecoder != null)
                {
                    if (realname == GPrm.C_REC_UIDL)
                    {
                        retval = moDecoder.UIDL;
                    }
                    else if (realname == GPrm.C_REC_ATTACHECOUNT)
                    {
                        retval = AttachesCount.ToString();
                    }
                    else if (realname == GPrm.C_REC_FROM_ADR)
                    {
                        retval = moDecoder.MailHeaders.From.Address;
                    }
                    else if (realname == GPrm.C_REC_FROM_NAME)
                    {
                        retval = moDecoder.MailHeaders.From.Name;
                    }
                    else if (realname == GPrm.C_REC_TO_ADRS)
                    {
                        retval = ParseAdresses(moDecoder.MailHeaders.To);
                    }
                    else if (realname == GPrm.C_REC_TO_NAMES)
                    {
                        retval = ParseNames(moDecoder.MailHeaders.To);
                    }
                    else if (realname == GPrm.C_REC_CC_ADRS)
                    {
                        retval = ParseAdresses(moDecoder.MailHeaders.CC);
                    }
                    else if (realname == GPrm.C_REC_CC_NAMES)
                    {
                        retval = ParseNames(moDecoder.MailHeaders.CC);
                    }
                    else if (realname == GPrm.C_REC_SUBJECT)
                    {
                        retval = moDecoder.MailHeaders.Subject;
                    }
                    else if (realname == GPrm.C_REC_BODY)
                    {
                        retval = msMailBody;
                    }
                    else if (realname == GPrm.C_REC_SIGNEDMAIL)
                    {
                        retval = moDecoder.MailSignature.IsSignedMail ? "1" : "0";
                    }
                    else if (realname == GPrm.C_REC_VALIDSIGNATURE)
                    {
                        retval = moDecoder.MailSignature.VerifyStatus ? "1" : "0";
                    }
                    else if (realname == GPrm.C_REC_CERTCOUNT)
                    {
                        retval = moDecoder.MailSignature.Certificates.Length.ToString();
                    }
                    else if (realname.StartsWith(GPrm.C_REC_ATTACHENAME))
                    {
                        retval = AttacheName(position);
                    }
                    else if (realname.StartsWith(GPrm.C_REC_CERTI_INFO))
                    {
                        retval = GetCertParam(position);
                    }
                }
            }
            else
            {
                retval = GetParam(realname, defaultval);
            }
            return retval;
        }
        public bool SaveAttache(int position, string destfilename)
        {
            int itemposition = -1;
            // Positions out of range and entries with position -1, which were added as send
            // parameters, return false without touching the file system.
            if ((position >= 0) && (position < moAttachesDict.Count))
            {
                itemposition = AttachePosition(position);
            }
            if (itemposition >= 0)
            {
                // An existing file is deleted first, so the final Exists check reflects only this
                // write.
                if (System.IO.File.Exists(destfilename))
                {
                    System.IO.File.Delete(destfilename);
                }
                // Positions refer to the parts of the decoder kept by the last ParseReceiveMail.
                moDecoder.MailParts[itemposition].SaveToFile(destfilename);
                return System.IO.File.Exists(destfilename);
            }
            return false;
        }
    }

}
