/*
 * Assembles a MIME message as one string from a list of GPart objects, the mail headers in a
 * GMailHeaders and a set of top-level part headers. A constructor sets the top-level content type
 * and a boundary from GCommon.CreateBoundary. The content type is multipart/signed with a hash
 * algorithm name, multipart/mixed or multipart/alternative. Parts are then appended with AddPart,
 * and GenerateContent or GenerateContentAndContType render the result. Rendering branches on the
 * part count: two or more parts are wrapped in boundaries, a single part is written with its own
 * headers and no top-level multipart Content-Type, and zero parts give only headers or nothing.
 * Parts marked DelayLoad have their file data loaded just before they are rendered.
 */
using System;
using Telvovio.General.ApplicationInterface;
using Telvovio.General;
using static Telvovio.Support.Mail.GCommon;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Sestavuje MIME zprávu z jejích částí
    /// </summary>
    public class GMimeBuilder : Telvovio.General.IGObject
    {
        private static readonly IGLogger Logger = GLogManager.CurrentClassLogger();
        /// <summary>
        /// Preamble text written before the first boundary of multipart output; it stays null
        /// unless a constructor gets AddInfoBody, and single-part output never uses it.
        /// </summary>
        private string SimpleBody;
        /// <summary>
        /// Zda je emailová zpráva typu multipart/signed
        /// </summary>
        private bool mbMutipartSigned;
        /// <summary>
        /// Message-level headers, written first by GenerateTopHeader; the first part's
        /// SourceEncoding is passed to them.
        /// </summary>
        private GMailHeaders moMailHeaders = new GMailHeaders();
        /// <summary>
        /// Shared top-level Content-Type and boundary, used for the begin and end markers around
        /// every part in multipart output.
        /// </summary>
        private GPartHeaders moAllPartsHeaders = new GPartHeaders();
        /// <summary>
        /// Parts are rendered in the order they were added, and the first one also supplies the
        /// encoding for the mail headers.
        /// </summary>
        private GPartList moMimePartSet = new GPartList(null);

        public const string ClientContentBoundary = "Telvovio-MIME-Boundary";

        public GMimeBuilder(bool MultipartSigned, string SHAAlg, bool AddInfoBody)
        {
            moAllPartsHeaders.ContentTypeBoundary = GCommon.CreateBoundary("Boundary_");
            mbMutipartSigned = MultipartSigned;  
            if (MultipartSigned)
            { 
                // A null, empty or whitespace-only SHAAlg falls back to "SHA1"; any other value is
                // passed untrimmed, so " SHA256 " keeps its spaces.
                moAllPartsHeaders.SetAsMultipartSigned(SHAAlg == null ? "SHA1" : SHAAlg.Trim().Length == 0 ? "SHA1" : SHAAlg);
            }
            else
            {
                moAllPartsHeaders.SetAsMultipartMixed();
            }
            
            if (AddInfoBody)
            {
                SimpleBody = "This is a multi-part message in MIME format\r\n\r\n";
            }
        }

        public GMimeBuilder(bool MultipartSigned, GHashAlgEnum HashAlg, bool AddInfoBody)
        {
            moAllPartsHeaders.ContentTypeBoundary = GCommon.CreateBoundary("Boundary_");
            mbMutipartSigned = MultipartSigned;  
            if (MultipartSigned)
            { 
                // GHashAlgEnum.undefined maps to "SHA1"; any other member is passed by its enum
                // name as returned by ToString.
                var EmailSHAlg = HashAlg == GHashAlgEnum.undefined ? "SHA1" : HashAlg.ToString();
                moAllPartsHeaders.SetAsMultipartSigned(EmailSHAlg);
            }
            else
            {
                moAllPartsHeaders.SetAsMultipartMixed();
            }
            
            if (AddInfoBody)
            {
                SimpleBody = "This is a multi-part message in MIME format\r\n\r\n";
            }
        }        
        
        public GMimeBuilder(string SHAAlg, ContentTypeEnum ContentType, bool AddInfoBody)
        {
            moAllPartsHeaders.ContentTypeBoundary = GCommon.CreateBoundary("Boundary_");
            // Only multipart_signed sets the signed flag, which later decides the BoundaryBegin
            // argument; for a ContentType other than the three handled below, no content-type
            // setter is called.
            mbMutipartSigned = (ContentType == ContentTypeEnum.multipart_signed);  
            if (mbMutipartSigned)
            { 
                moAllPartsHeaders.SetAsMultipartSigned(SHAAlg == null ? "SHA1" : SHAAlg.Trim().Length == 0 ? "SHA1" : SHAAlg);
            }
            else if (ContentType == ContentTypeEnum.multipart_mixed)
            {
                moAllPartsHeaders.SetAsMultipartMixed();
            }
            else if (ContentType == ContentTypeEnum.multipart_alternative)
            {
                moAllPartsHeaders.SetAsAlter();
            }
            
            if (AddInfoBody)
            {
                SimpleBody = "This is a multi-part message in MIME format\r\n\r\n";
            }
        }
        
        /// <summary>
        /// Appends the mail headers to ResultStr, then optionally the Content-Type line of
        /// aPartsHeaders and a CRLF. The header encoding comes from the first part's
        /// SourceEncoding, so it depends on the order in which parts were added; with no parts,
        /// GetAllHeadersString uses its default.
        /// </summary>
        private void GenerateTopHeader(ref string ResultStr, GPartHeaders aPartsHeaders, bool AddGenerateContent, bool AddEol)
        {
            if (MimePartSet.Count > 0)
            {
                Logger.Info("Encoding:{encoding} taken from the body of the email", MimePartSet[0].SourceEncoding);
                ResultStr += moMailHeaders.GetAllHeadersString(MimePartSet[0].SourceEncoding);
            }
            else
            {
                Logger.Warn("Encoding cannot be taken from the body of the email");
                ResultStr += moMailHeaders.GetAllHeadersString();
            }
            if (AddGenerateContent) ResultStr += aPartsHeaders.GenerateContentTypeString();
            if (AddEol) ResultStr += "\r\n";
        }

        private void GenerateSinglePartHeader(ref string sResult, GPart part)
        {
            string sHeaders = part.GenerateMimeHeaders();
            // A part with no MIME headers adds nothing, not even the CRLF that otherwise separates
            // its headers from its data.
            if (sHeaders.Length > 0) sResult += sHeaders + "\r\n";
        }

        private void GenerateSinglePartData(ref string AllPartsString, GPart SinglePart, bool addEOL)
        {
            string SinglePartString = SinglePart.GenerateMimeContent();
            
            AllPartsString += SinglePartString;
            if (addEOL) AllPartsString += "\r\n";
        }

        /// <summary>
        /// Output order: optional top header with Content-Type and CRLF, then the preamble if set,
        /// then for each part in list order a begin boundary, its headers and its content plus
        /// CRLF, and last the closing boundary.
        /// </summary>
        private string GenerateMutipartContent(bool GetTopHeader)
        {
            string MultipartMimeString = "";
            
            if (GetTopHeader)
            {
                GenerateTopHeader(ref MultipartMimeString, moAllPartsHeaders, true, true);
            }

            if (SimpleBody != null)
            {
                MultipartMimeString += SimpleBody;
            }
            
            for (int i = 0; i < Count; i++)
            {
                var LastPart = moMimePartSet[i];

                if (LastPart.DelayLoad) // Load delayed data
                {
                    LastPart.LoadDefinedFile();
                }

                // The flag is true only for the second and later parts of a message that is not
                // multipart/signed; it is false for the first part and for any signed message.
                // With three mixed parts, i = 0, 1, 2 give false, true, true.
                MultipartMimeString += moAllPartsHeaders.BoundaryBegin(!mbMutipartSigned && i > 0);
            
                GenerateSinglePartHeader(ref MultipartMimeString, LastPart);
                GenerateSinglePartData(ref MultipartMimeString, LastPart, true);
            }

            MultipartMimeString += moAllPartsHeaders.BoundaryEnd();

            return MultipartMimeString;
        }

        private string GenerateSingleContent(bool GetTopHeader)
        {
            // Reached only when Count is 1, so index 0 exists.
            var OnePart = moMimePartSet[0];
            if (OnePart.DelayLoad)
            {
                OnePart.LoadDefinedFile();
            }

            // Only one part body, no boundaries
            string OnePartMimeString = "";
            
            if (GetTopHeader)
            {
                // No top-level Content-Type and no CRLF here: the single part's own headers follow
                // directly and complete the header block.
                GenerateTopHeader(ref OnePartMimeString, moAllPartsHeaders, false, false);
                GenerateSinglePartHeader(ref OnePartMimeString, OnePart);
            }

            GenerateSinglePartData(ref OnePartMimeString, OnePart, true);

            // The closing marker comes from the part's own headers, not from the shared
            // moAllPartsHeaders.
            OnePartMimeString += OnePart.PartHeaders.BoundaryEnd(false);

            return OnePartMimeString;
        }

        public void AddPart(GPart MimePart)
        {
            moMimePartSet.Add(MimePart);
        }

        /// <summary>
        /// Vygenaruje celou mimezpravu s hlavickou nebo jenom parts
        /// </summary>
        public string GenerateContent(bool getTopHeader)
        {
            Logger.Debug("GenerateContent{GetTopHeader}=", getTopHeader, Count);

            if (Count > 1)
            {
                return GenerateMutipartContent(getTopHeader);
            }
            else if (Count == 1)
            {
                return GenerateSingleContent(getTopHeader);
            }
            else 
            {
                // With no parts, only the mail headers are produced, without Content-Type or a
                // trailing CRLF; without the top header the result is empty.
                if (getTopHeader) {
                    string s = string.Empty;
                    GenerateTopHeader( ref s, moAllPartsHeaders, false, false);
                    return s;
                }

                return string.Empty;
            }
        }
        
        /// <summary>
        /// Ze svých partů vygeneruje ContentType a body, připrave část mail
        /// </summary>
        public string GenerateContentAndContType()
        {
            // Unlike GenerateContent, mail headers are never included here. The multipart branch
            // starts with the shared Content-Type and a CRLF. The single-part branch starts with
            // the part's own headers, which GenerateSingleContent(false) then leaves out, so they
            // appear once. Zero parts give an empty string.
            if (Count > 1)
            {
                string MultipartMimeString = moAllPartsHeaders.GenerateContentTypeString() + "\r\n";
                
                MultipartMimeString += GenerateMutipartContent(false);

                return MultipartMimeString;
            }
            else if (Count == 1)
            {
                string OnePartMimeString = "";
                GenerateSinglePartHeader(ref OnePartMimeString, moMimePartSet[0]);

                string s = GenerateSingleContent(false);
                return OnePartMimeString + s;
            }
                
            return "";
        }

        public int Count => moMimePartSet.Count;

        public GPartHeaders AllPartsHeaders => moAllPartsHeaders;

        public GMailHeaders MailHeaders => moMailHeaders;

        #region Properties

        public GPartList MimePartSet => moMimePartSet;

        /// <summary>
        /// Zprava je podepsana - ma part s podpisem
        /// </summary>
        public bool IsSigned
        {
            get
            {
                // True when any part has PartType.signature, whatever content type the constructor
                // chose; the loop checks every part even after a match.
                bool bSigned = false;
                for (int i = 0; i < MimePartSet.Count; i++)
                {
                    if (MimePartSet[i].PartType == PartType.signature)
                    {
                        bSigned = true;
                    }
                }
                return bSigned;
            }
        }
        
        /// <summary>
        /// Délka datové kapacity všech attachů. Vypočítá se pro všechny části
        /// </summary>
        public int AllAttachesLen
        {
            get
            {
                var len = 0;
                foreach (GPart mimePart in MimePartSet)
                {
                    // Each part adds its PartDataLength plus a fixed 500, so parts of 1000 and 200
                    // give 1000+500+200+500 = 2200; an empty list gives 0.
                    len += mimePart.PartDataLength + 500;
                }

                return len;
            }
        }

        #endregion
    }
}
