/*
 * Holds the ordered list of GPart objects that make up a decoded mail. It turns a simple body, UU
 * data or a multipart body into parts and appends them, tagging each part with its parent's index
 * and a PartType. DecodeMultipartMessage walks the raw bytes from one boundary to the next, and
 * DecodeMultipartPart applies it to a part already in the list, which appends nested parts at the
 * end. The class enumerates itself using one cursor field shared by all enumerations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Telvovio.Support.Mail
{
    /// <summary>
    /// Collection of parts
    /// </summary>
    public class GPartList : System.Collections.IEnumerator, System.Collections.IEnumerable
    {
        /// <summary>
        /// Insertion order gives each part its index, and ParentPart refers to that index.
        /// </summary>
        private System.Collections.ArrayList moGPartSet = new System.Collections.ArrayList();
        /// <summary>
        /// A value of -1 means "before the first part"; MoveNext advances it and Current reads it.
        /// </summary>
        private int cursor = -1;

        /// <summary>
        /// Passed to every GPart this list creates. It stays "UTF-8" unless the constructor
        /// receives a non-blank value.
        /// </summary>
        private string msSourceCodepage = "UTF-8";

        /// <summary>
        /// Constructor
        /// </summary>
        public GPartList(string SourceCodepage)
        {
            if (SourceCodepage != null && SourceCodepage.Trim().Length > 0)
                msSourceCodepage = SourceCodepage;
        }

        /// <summary>
        /// Inside a signed multipart, a part is marked as a signature if it has either PKCS#7
        /// signature content type, and as signed data otherwise. Outside a signed multipart, a part
        /// that is neither text nor an attachment keeps its current PartType.
        /// </summary>
        private void SetPartType(GPart singlepart, bool CanSetAsSigned)
        {
            if (CanSetAsSigned)
            {
                if (singlepart.PartHeaders.ContentType == GCommon.ContentTypeEnum.application_x_pkcs7_signature ||
                    singlepart.PartHeaders.ContentType == GCommon.ContentTypeEnum.application_pkcs7_signature)
                    singlepart.PartType = GCommon.PartType.signature;
                else
                    singlepart.PartType = GCommon.PartType.signeddata;
            }
            else
            {//!CanSetAsSigned
                if (singlepart.IsText)
                    singlepart.PartType = GCommon.PartType.body;
                else if (singlepart.IsAttachment)
                    singlepart.PartType = GCommon.PartType.attach;
            }
        }

        private bool IsNotInfoPart(byte[] DatPart)
        {
            // The bytes are read as ASCII so they can be compared with the preamble texts below.
            string strPart = GArrays.BytesToAscii(DatPart);
            return IsNotInfoPart(strPart);
        }

        private bool IsNotInfoPart(string StrPart)
        {
            string sChk = StrPart.ToUpper();

            // Both sides are upper-cased and only the start is compared. A body that begins with
            // one of these stock preamble lines is not added as a part.
            if (GCommon.StrBeginIs("This is a multi-part message in MIME format".ToUpper(), sChk)) return false;
            if (GCommon.StrBeginIs("This message is in MIME format".ToUpper(), sChk)) return false;
            if (GCommon.StrBeginIs("Mail podepsaný službou firmy TELVOVIO".ToUpper(), sChk)) return false;
            if (GCommon.StrBeginIs("This is a cryptographically signed message in MIME format.".ToUpper(), sChk)) return false;

            return true;
        }


        /// <summary>
        /// Add MIME part to list
        /// </summary>
        /// <param name="MimePart">MIME part</param>
        public void Add(GPart MimePart)
        {
            moGPartSet.Add(MimePart);
        }

        /// <summary>
        /// Removes all parts from list
        /// </summary>
        public void Clear()
        {
            moGPartSet.Clear();
        }

        /// <summary>
        /// Decodes simple Body to part
        /// </summary>
        public void DecodeSimpleBody(GPartHeaders PartsHeaders, string InputData)
        {
            GPart spart = null;

            // The check runs on trimmed text, but the untrimmed InputData is what gets decoded.
            if (GCommon.IsNotNull(InputData) && IsNotInfoPart(InputData.Trim()))
            {
                spart = new GPart(msSourceCodepage);
                spart.DecodeSimpleBody(InputData, PartsHeaders);
                spart.ParentPart = -1;
                SetPartType(spart, false);
                Add(spart);
            }
        }

        /// <summary>
        /// Decodes simple Body to part
        /// </summary>
        public void DecodeSimpleBody(GPartHeaders PartsHeaders, byte[] InputData)
        {
            GPart spart = null;

            if (!GArrays.NullOrEmpty(InputData))
            {
                // Unlike the string overload, this one trims the array in place, so the trimmed
                // bytes are both checked and decoded.
                GArrays.TrimArr(ref InputData);
                if (IsNotInfoPart(InputData))
                {
                    spart = new GPart(msSourceCodepage);
                    spart.DecodeSimpleBody(InputData, PartsHeaders);
                    spart.ParentPart = -1;
                    SetPartType(spart, false);
                    Add(spart);
                }
            }
        }

        /// <summary>
        /// Decodes UU attach to part
        /// </summary>
        public void DecodeUUData(string UUData, string AttachName)
        {
            GPart spart = null;

            if (GCommon.IsNotNull(UUData))
            {
                spart = new GPart(msSourceCodepage);
                // No SetPartType call is made here, so the part's type is whatever DecodeUUAttach
                // leaves.
                spart.DecodeUUAttach(UUData, AttachName);
                spart.ParentPart = -1;
                Add(spart);
            }
        }

        /// <summary>
        /// Decodes multi-part message to part
        /// </summary>
        public void DecodeMultipartMessage(GPartHeaders PartsHeaders, byte[] Content, int ParentPartPosition, bool MultipartSigned)
        {
            byte[] DecodeBuff = GArrays.CopyOf(Content);
            byte[] dataPart = null;
            // This yields "--" plus the boundary with no line ends, for example "--abc", which is
            // used as the byte separator.
            string boundary = PartsHeaders.BoundaryBegin(false, false);
            GPart spart = null;
            int NumOfAtchs = 0;

            if (!GArrays.NullOrEmpty(DecodeBuff))
            {
                // Skips everything up to and including the first delimiter, which is the preamble.
                DecodeBuff = GArrays.DataAfterSeparator(DecodeBuff, boundary, DecodeBuff);
                DecodeBuff = GArrays.Trim(DecodeBuff);
            }

            do
            {
                if (GArrays.NullOrEmpty(DecodeBuff))
                    break;

                // Split cuts at the next delimiter: dataPart gets the bytes before it and
                // DecodeBuff the rest. Trailing LF and then CR bytes are removed, so the line end
                // before the delimiter is not part of the content.
                if (GArrays.Split(DecodeBuff, boundary, out dataPart, out DecodeBuff))
                {
                    GArrays.TrimArr(ref DecodeBuff);
                    dataPart = GArrays.RTrim(dataPart, 0x0a);
                    dataPart = GArrays.RTrim(dataPart, 0x0d);

                    if (!GArrays.NullOrEmpty(dataPart))
                    {
                        spart = new GPart(msSourceCodepage);
                        spart.DecodeMIMEPart(dataPart);
                        spart.ParentPart = ParentPartPosition;
                        // NumOfAtchs counts only non-empty parts. In a signed multipart, the first
                        // two of them (counts 0 and 1) are classed as signed data or signature.
                        SetPartType(spart, MultipartSigned && NumOfAtchs <= 1);
                        Add(spart);
                        NumOfAtchs++;
                    }
                }
                // The loop ends on an empty remainder, or when the remainder is exactly "--". That
                // happens after the closing "--abc--" has been split at "--abc".
                GArrays.TrimArr(ref DecodeBuff);
            } while (!GArrays.Equal(DecodeBuff, "--"));
        }

        /// <summary>
        /// Decodes multi part message to parts
        /// </summary>
        public void DecodeMultipartPart(int index)
        {
            // The children of part index are appended to the end of this same list with ParentPart
            // = index, and never treated as signed.
            this.DecodeMultipartMessage(this[index].PartHeaders, this[index].Data, index, false);
        }

        /// <summary>
        /// Gets M-MIME part from list
        /// </summary>
        public GPart GetPart(int Position)
        {
            // An index at or past Count returns null, while a negative index throws
            // ArgumentOutOfRangeException from ArrayList.
            if (Position < Count)
            {
                return (GPart)moGPartSet[Position];
            }
            else
                return null;
        }

        /// <summary>
        /// Count of items
        /// </summary>
        public int Count
        {
            get { return moGPartSet.Count; }
        }

        /// <summary>
        /// Gets MIME part
        /// </summary>
        public GPart this[int index]
        {
            get
            {
                return GetPart(index);
            }
        }

        /// <summary>
        /// Source codepage
        /// </summary>
        public string SourceCodepage
        {
            get { return msSourceCodepage; }
            set { msSourceCodepage = value; }
        }

        #region IEnumerator Members

        /// <summary>
        /// Reset cursor
        /// </summary>
        public void Reset()
        {
            cursor = -1;
        }

        /// <summary>
        /// Gets current item
        /// </summary>
        public object Current
        {
            // Reading this before the first MoveNext uses index -1 and throws.
            get { return (this[cursor]); }
        }

        /// <summary>
        /// Move cursor to next element
        /// </summary>
        public bool MoveNext()
        {
            // This returns false once the cursor passes the last part, and the cursor stays past
            // the end until Reset.
            cursor = cursor + 1;
            if (cursor < Count) return (true);
            else return (false);
        }
        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Gets enumerator
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            // Each enumeration starts from the first part.
            Reset();
            // The list itself is the enumerator, so every enumeration moves the same cursor field.
            return this;
        }
        #endregion
    }
}
