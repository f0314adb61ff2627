/*
 * Represents one MIME message part that holds its payload as a byte array, which can be filled
 * from a file, a stream, a byte array or a string, or bound to a file or an external save callback
 * for later. The source-setting methods each reset the fields of the other sources, and the moData
 * array with the mbDelayLoad and mbEMapiRelation flags then decides which path SaveToFile and
 * GetPartLength take. The decoding methods parse raw MIME text or bytes into PartHeaders and
 * decoded Data, while GenerateMimeHeaders and GenerateMimeContent turn headers and Data back into
 * MIME text. Adding a payload calls PrepareHeaders, which sets default headers from the part type,
 * so the type should be set before the data is added.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Telvovio.General;


namespace Telvovio.Support.Mail
{
    public class GPart : IGObject
    {
        private static readonly IGLogger Logger = GLogManager.CurrentClassLogger();

        /// <summary>
        /// Raw header block text captured by DecodeMIMEPart when it finds a header/body separator;
        /// empty otherwise.
        /// </summary>
        private string msHeaders = "";
        private GPartHeaders moPartHeaders = new GPartHeaders();
        /// <summary>
        /// Decoded or loaded payload. It is null when nothing is loaded yet, when the source is a
        /// delayed file or an EMapi callback, or when a Base64 or quoted-printable body was empty.
        /// </summary>
        private byte[] moData = null;
        /// <summary>
        /// Raw input bytes last given to the byte-array DecodeMIMEPart, exposed as SourceData.
        /// </summary>
        private byte[] moSourceData = null;
        private string msSourceString = string.Empty;
        /// <summary>
        /// Raw input text last given to the string DecodeMIMEPart, exposed as OriginalPartData; the
        /// byte-array overload resets it to an empty string.
        /// </summary>
        private string msInputData = null;
        private GCommon.PartType moPartType = GCommon.PartType.unknown;
        private string msPartName = "";
        /// <summary>
        /// Index of the parent part, -1 by default; this class only stores it through ParentPart.
        /// </summary>
        private int mnParentPart = -1;
        /// <summary>
        /// When true, the payload lives outside this object and is produced only through
        /// moSaveEMapiAttach; it also makes IsAttachment return true whatever the headers say.
        /// </summary>
        private bool mbEMapiRelation = false;
        private int moMapiMessageIndex = -1;
        private int moMapiAttachIndex = -1;
        private GCommon.GSaveEMapiAttach moSaveEMapiAttach = null;
        private string msSourceFileName = "";
        /// <summary>
        /// Set by DefineFile: msSourceFileName names a file that has not been read into moData yet.
        /// </summary>
        private bool mbDelayLoad = false;
        /// <summary>
        /// Fallback charset used by GetEncoding when the header charset cannot be resolved, and
        /// passed to the headers of body parts in PrepareHeaders.
        /// </summary>
        private string msSourceEncoding = "iso-8859-2";
        /// <summary>
        /// Child parts given to AddAlternativeParts; their generated multipart text becomes this
        /// part's payload.
        /// </summary>
        private GPart[] moSubParts = null;

        public GPart(GCommon.PartType PartType, string PartName, string SourceEncoding)
        {
            this.moPartType = PartType;
            this.msPartName = PartName;
            msSourceEncoding = SourceEncoding;
        }

        public GPart(string SourceEncoding)
        {
            moPartType = GCommon.PartType.unknown;
            msPartName = "";
            msSourceEncoding = SourceEncoding;
        }
        
        /// <summary>
        /// These constructors keep the default value of msSourceEncoding, unlike the ones that take
        /// a SourceEncoding argument.
        /// </summary>
        public GPart(GCommon.PartType PartType, string PartName)
        {
            this.moPartType = PartType;
            this.msPartName = PartName;
        }

        public GPart(GCommon.PartType PartType)
        {
            this.moPartType = PartType;
            this.msPartName = "";
        }

        public GPart()
        {
            moPartType = GCommon.PartType.unknown;
            msPartName = "";
        }

        /// <summary>
        /// Replaces any existing file with the bytes of moData, so moData must be non-null when
        /// this is called.
        /// </summary>
        private void DataToFile(string FileName)
        {
            if (File.Exists(FileName))
            {
                File.Delete(FileName);
            }
            using (FileStream fs = new FileStream(FileName, FileMode.CreateNew, FileAccess.ReadWrite))
            {
                fs.Write(moData, 0, moData.Length);
            }
        }

        /// <summary>
        /// Deletes any existing file first so that FileMode.CreateNew cannot fail, and leaves a
        /// zero-length file behind.
        /// </summary>
        private void CreateEmptyFile(string FileName)
        {
            if (File.Exists(FileName))
            {
                File.Delete(FileName);
            }
            using (FileStream fs = new FileStream(FileName, FileMode.CreateNew, FileAccess.ReadWrite))
            {
            }
        }

        /// <summary>
        /// Sets default headers by part type using three independent checks; for the unknown and
        /// alternative types the headers are left as they are, which lets AddAlternativeParts keep
        /// its own header settings.
        /// </summary>
        private void PrepareHeaders()
        {
            if (moPartType == GCommon.PartType.body)
            {
                moPartHeaders.SetAsCommonText(this.msSourceEncoding);
            }

            if (moPartType == GCommon.PartType.attach)
            {
                moPartHeaders.SetAsCommonAttach(msPartName, msPartName);
            }

            if (moPartType == GCommon.PartType.signature)
            {
                moPartHeaders.SetAsSignature();
            }
        }

        //Pridani dat z externiho souboru do prvku.
        public void AddFile(string FileName)
        {
            // Clears every other source mode so that SaveToFile and GetPartLength take the
            // in-memory path.
            mbDelayLoad = false;
            mbEMapiRelation = false;
            moSaveEMapiAttach = null;
            moMapiMessageIndex = -1;
            moMapiAttachIndex = -1;
            msSourceFileName = FileName;
            moData = null;
            // Reads the whole file into memory at once; the buffer is sized from the file length
            // when it is opened.
            using (FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.Read))
            {
                moData = new byte[fs.Length];
                fs.Read(moData, 0, (int)fs.Length);
            }//using
            PrepareHeaders();
        }

        //Pridani dat z externiho souboru bez načtení dat - načtou se až přístupem na property Data.
        public void DefineFile(string FileName)
        {
            // Unlike AddFile, this neither reads the file nor calls PrepareHeaders, so default
            // headers appear only once LoadDefinedFile or SaveToFile loads the file through
            // AddFile.
            moData = null;
            mbDelayLoad = true;
            mbEMapiRelation = false;
            moSaveEMapiAttach = null;
            moMapiMessageIndex = -1;
            moMapiAttachIndex = -1;
            msSourceFileName = FileName;
        }

        //Pridani dat z projektu EMapi.
        public void DefineEMapiAttach(string FileName, int mapiindex, int attachindex, GCommon.GSaveEMapiAttach SaveEMapiAttach)
        {
            // No bytes are held. SaveToFile later passes both indices and the target file name to
            // SaveEMapiAttach, which is expected to write the file itself.
            moData = null;
            mbDelayLoad = false;
            mbEMapiRelation = true;
            moSaveEMapiAttach = SaveEMapiAttach;
            moMapiMessageIndex = mapiindex;
            moMapiAttachIndex = attachindex;
            msSourceFileName = FileName;
        }

        //Nacteni dat, která byly dříve definovány jako odloždné - nutno nacitat manualne.
        public void LoadDefinedFile()
        {
            // Does nothing unless the part was set up by DefineFile. AddFile loads the bytes,
            // prepares the headers and clears the delay flag.
            if (mbDelayLoad)
            {
                AddFile(msSourceFileName);
                mbDelayLoad = false;
            }
        }

        /// <summary>
        /// Picks the source in a fixed order: bytes in memory, then a delayed file, then the EMapi
        /// callback, and otherwise an empty file. The order matters because a delayed file is
        /// copied into moData on its first save, so later saves use the first branch.
        /// </summary>
        public void SaveToFile(string FileName)
        {
            // A zero-length array still counts as data and produces an empty file, which is
            // different from the null case.
            if (moData != null)
            {
                if (moData.Length != 0)
                {
                    //Data to file
                    DataToFile(FileName);
                }
                else
                {
                    //Create empty file. 
                    CreateEmptyFile(FileName);
                }
                return;
            }

            if (mbDelayLoad)
            {
                //Read data and save tofile
                LoadDefinedFile();
                DataToFile(FileName);
                return;
            }

            // In this branch no file is created here. The callback writes it, and only when the
            // delegate is set and both indices are zero or more; otherwise the call returns
            // without creating anything.
            if (mbEMapiRelation)
            {
                //Syncronize with source
                if ((moSaveEMapiAttach != null) & (moMapiMessageIndex >= 0) & (moMapiAttachIndex >= 0))
                {
                    moSaveEMapiAttach.Invoke(moMapiMessageIndex, moMapiAttachIndex, FileName);
                }
            }
            else
            {
                //Create empty file. 
                CreateEmptyFile(FileName);
                return;
            }
        }

        //Pridani dat ze streamu
        public void AddData(Stream sourcestream)
        {
            mbDelayLoad = false;
            msSourceFileName = "";
            mbEMapiRelation = false;
            moSaveEMapiAttach = null;
            moMapiMessageIndex = -1;
            moMapiAttachIndex = -1;
            moData = null;
            // The buffer is sized from the stream's total Length, so the stream has to support
            // Length.
            moData = new byte[sourcestream.Length];
            sourcestream.Read(moData, 0, (int)sourcestream.Length);
            PrepareHeaders();
        }

        //Přidání dat z pole bytů.
        public void AddData(byte[] sourcedata)
        {
            mbDelayLoad = false;
            msSourceFileName = "";
            mbEMapiRelation = false;
            moSaveEMapiAttach = null;
            moMapiMessageIndex = -1;
            moMapiAttachIndex = -1;
            moData = null;
            // The caller's array is stored by reference, so later changes to that array show up in
            // Data.
            moData = sourcedata;
            PrepareHeaders();
        }

        //Pridani textu, bodu extend
        public void AddString(string sourcestring)
        {
            AddString(sourcestring, null);
        }

        /// <summary>
        /// Builds multipart/alternative content from the given parts and stores the generated text
        /// as this part's payload. A null or empty array is still stored in SubParts, but the
        /// payload and headers are left as they were.
        /// </summary>
        public void AddAlternativeParts(GPart[] parts)
        {
            moSubParts = parts;
            if (moSubParts != null)
            {
                if (moSubParts.Length > 0)
                {
                    GMimeBuilder mb = new GMimeBuilder("",GCommon.ContentTypeEnum.multipart_alternative, false);

                    for (int cnt=0; cnt < moSubParts.Length; cnt++)
                    {
                        mb.AddPart(moSubParts[cnt]);
                    }//for

                    string bufferstr;
                    bufferstr = mb.GenerateContent(true);
                    // The type is switched to alternative before AddString runs, so the
                    // PrepareHeaders call inside AddString leaves the headers, including
                    // NoEncoding, untouched.
                    moPartType = GCommon.PartType.alternative;
                    moPartHeaders.ContentTransferEncoding = GCommon.ContentTransferEncodingEnum.NoEncoding;
                    AddString(bufferstr);
                }//if (moSubParts.Length > 0)
            }//if (moSubParts != null)
        }

        /// <summary>
        /// Stores the text as bytes. A null or blank CodePage encodes through the header charset by
        /// way of DoAddString. A named code page that the runtime knows is used directly, so
        /// "utf-8" turns "é" into 2 bytes. An unknown name throws inside the try, is caught, and
        /// also falls back to DoAddString.
        /// </summary>
        public void AddString(string sourcestring, string CodePage)
        {
            mbDelayLoad = false;
            msSourceFileName = "";
            mbEMapiRelation = false;
            moSaveEMapiAttach = null;
            moMapiMessageIndex = -1;
            moMapiAttachIndex = -1;
            msSourceString = sourcestring;
            moData = null;
            if ((CodePage == null) || (CodePage.Trim().Length == 0))
            {
                //Bez konverze či změny
                DoAddString(sourcestring);
            }
            else
            {
                // Je nastavena CodePage  
                // Je zvoleno, že se používá určitá codepage
                System.Text.Encoding encoding = null;
                try
                {
                    encoding = Encoding.GetEncoding(CodePage);
                }
                catch
                {
                    encoding = null; //Nutne k behu
                }

                if (encoding != null)
                {
                    // Null and empty input both give a zero-length array rather than null, so
                    // SaveToFile still writes an empty file.
                    if ((sourcestring != null) && (sourcestring.Length > 0))
                    {
                        this.moData = encoding.GetBytes(sourcestring);
                    }
                    else
                    {
                        this.moData = new byte[0];
                    }
                }
                else
                {
                    DoAddString(sourcestring);
                }
            }//if (CodePage != null)
            PrepareHeaders();
       }

        /// <summary>
        /// Reports the size without loading the payload. For a delayed file it reads the file
        /// length from disk and returns 0 if the file is missing. For EMapi or unset parts it
        /// returns 0.
        /// </summary>
        private int GetPartLength()
        {
            if (moData != null)
            {
                return moData.Length;
            }

            if (mbDelayLoad)
            {
                if (File.Exists(msSourceFileName))
                {
                    FileInfo fi = new FileInfo(msSourceFileName);
                    return (int)fi.Length;
                }
                else
                {
                    return 0;
                }
            }

            return 0;
        }

        /// <summary>
        /// Encodes the text with the charset taken from the current headers, so the headers must be
        /// loaded before this is called. The charset goes through the fallback chain in
        /// GetEncoding.
        /// </summary>
        private void DoAddString(string sourcestring)
        {
            msSourceString = sourcestring;
            moData = null;
            if ((sourcestring != null) && (sourcestring.Length > 0))
            {
                System.Text.Encoding encoding;
                encoding = GetEncoding(PartHeaders.ContentTypeCharset);
                moData = encoding.GetBytes(sourcestring);
            }
            else
            {
                this.moData = new byte[0];
            }
        }

        /// <summary>
        /// Resolves the encoding in three steps: the given name, then msSourceEncoding, then UTF-16
        /// (Encoding.Unicode). A null or unknown name makes Encoding.GetEncoding throw, which is
        /// caught, so this method never fails. For example, charset "x-unknown" with a source
        /// encoding of "iso-8859-2" gives ISO-8859-2.
        /// </summary>
        private System.Text.Encoding GetEncoding(string specificEnc)
        {
            System.Text.Encoding encoding = null;

            try
            {
                encoding = System.Text.Encoding.GetEncoding(specificEnc);
            }
            catch
            {
                encoding = null;
            }

            //Není specificEkk tak bere kódování z konfigurace
            if (encoding == null)
            {
                try
                {
                    encoding = System.Text.Encoding.GetEncoding(msSourceEncoding);
                }
                catch
                {
                    encoding = null;
                }
            }//if (encoding == null)

            if (encoding == null)
            {
                //Ani kódování není podporováno
                encoding = System.Text.Encoding.Unicode;
            }

            return encoding;
        }

        //Decoduje prvek ze zadaného textu a zadaného jména.
        public void DecodeUUAttach(string InputData, string AttachName)
        {
            PartHeaders.Clear();
            PartHeaders.ContentDisposition = GCommon.ContentDispositionEnum.attachment;
            PartHeaders.ContentDispositionAttachName = AttachName;
            moData = GCommon.UUDecodeString(InputData);
        }

        /// <summary>
        /// Copies the headers from the given object, then decodes by transfer encoding. Any other
        /// encoding trims the text and re-encodes it with the copied charset through DoAddString.
        /// </summary>
        public void DecodeSimpleBody(string InputData, GPartHeaders PartsHeaders)
        {
            PartHeaders.LoadFrom(PartsHeaders);
            if (moPartHeaders.ContentTransferEncoding == GCommon.ContentTransferEncodingEnum.Base64)
            {
                // Convert.FromBase64String throws FormatException on malformed input; that
                // exception is not caught here.
                moData = System.Convert.FromBase64String(InputData);
            }
            else if (moPartHeaders.ContentTransferEncoding == GCommon.ContentTransferEncodingEnum.QPrintable)
            {
                moData = GQPrintable.DecodeToBuff(InputData, false);
            }
            else
            {
                DoAddString(InputData.Trim());
            }
        }

        /// <summary>
        /// The byte-array form of DecodeSimpleBody: Base64 bytes are decoded directly,
        /// quoted-printable bytes are first turned into ASCII text, and anything else is kept as
        /// trimmed raw bytes.
        /// </summary>
        public void DecodeSimpleBody(byte[] InputData, GPartHeaders PartsHeaders)
        {
            PartHeaders.LoadFrom(PartsHeaders);
            if (moPartHeaders.ContentTransferEncoding == GCommon.ContentTransferEncodingEnum.Base64)
            {
                //Base64
                moData = GArrays.AsciiB64ToBytes(InputData);
            }
            else if (moPartHeaders.ContentTransferEncoding == GCommon.ContentTransferEncodingEnum.QPrintable)
            {
                string bufferstr;
                bufferstr = GArrays.BytesToAscii(InputData);
                //Quoted Printable
                moData = GQPrintable.DecodeToBuff(bufferstr, false);
            }
            else
            {
                //Binary
                this.moData = GArrays.Trim(InputData);
            }
        }

        /// <summary>
        /// Parses a raw MIME part. The headers are cleared first and refilled from the text before
        /// the "\r\n\r\n" separator, and the body is decoded according to the resulting
        /// Content-Type and Content-Transfer-Encoding. If the separator split fails, the whole
        /// input is kept as data with its end trimmed and the headers stay empty.
        /// </summary>
        public void DecodeMIMEPart(byte[] aInputData)
        {
            moSourceData = aInputData;
            msInputData = "";
            msHeaders = "";
            GHeadersList headerslist = new GHeadersList();
            byte[] Headers = null;
            byte[] Data = null;

            moPartHeaders.Clear();
            if (GArrays.Split(aInputData, "\r\n\r\n", out Headers, out Data))
            {
                // MIME attach has headers
                this.msHeaders = GArrays.BytesToAscii(Headers);
                headerslist.Clear();
                GCommon.HeadersListFromString(msHeaders, ref headerslist);
                GCommon.DecodeHeadersList(ref headerslist, ref this.moPartHeaders, false);

                string Ctype = this.moPartHeaders.ContentString;

                // Multipart related or alternative parts keep their body undecoded with only
                // trailing bytes trimmed, so nested multipart content stays intact for later
                // parsing.
                if ((moPartHeaders.ContentType == GCommon.ContentTypeEnum.multipart_related) || (moPartHeaders.ContentType == GCommon.ContentTypeEnum.multipart_alternative))
                {
                    moData = GArrays.RTrim(Data);
                    return;
                }
                else if ((Ctype == null) || (Ctype.Trim().Length == 0))
                {
                    moPartHeaders.ContentType = GCommon.ContentTypeEnum.text_plain;
                    moData = GArrays.RTrim(aInputData);
                    return;
                }


                if (this.moPartHeaders.ContentTransferEncoding == GCommon.ContentTransferEncodingEnum.Base64)
                {
                    // A Base64 body that is empty after trimming leaves Data null, not a
                    // zero-length array.
                    GArrays.TrimArr(ref Data);
                    bool emptycast = GArrays.NullOrEmpty(Data);
                    if (emptycast)
                    {
                        this.moData = null;
                    }
                    else
                    {
                        this.moData = GArrays.AsciiB64ToBytes(Data);
                    }
                }
                else if (this.moPartHeaders.ContentTransferEncoding == GCommon.ContentTransferEncodingEnum.QPrintable)
                {
                    PartHeaders.ContentString.Trim().ToUpper().StartsWith("TEXT");

                    GArrays.TrimArr(ref Data);
                    string BuffStr = GArrays.BytesToAscii(Data);

                    // Only one trailing line break is dropped before quoted-printable decoding:
                    // "text\r\n\r\n" becomes "text\r\n". A body made only of whitespace leaves
                    // Data null.
                    if (BuffStr.Trim().Length > 0)
                    {
                        if (BuffStr.EndsWith("\r\n\r\n"))
                        {
                            BuffStr = BuffStr.Remove(BuffStr.Length - 2);
                        }
                        else if (BuffStr.EndsWith("\n\n"))
                        {
                            BuffStr = BuffStr.Remove(BuffStr.Length - 1);
                        }
                        this.moData = GQPrintable.DecodeToBuff(BuffStr, false);
                    }
                    else
                    {
                        this.moData = null;
                    }
                }
                else
                {
                    // Bodies with other transfer encodings are kept as raw bytes with only their
                    // end trimmed.
                    this.moData = GArrays.RTrim(Data);
                }
            }
            else
            {
                this.moData = GArrays.RTrim(aInputData);
            }
        }

        /// <summary>
        /// The text form of DecodeMIMEPart. It keeps the raw input for OriginalPartData, splits
        /// headers from body at the first blank line, and decodes the body. Unlike the byte-array
        /// overload it has no special multipart or missing-content-type branch, and non-encoded
        /// bodies are re-encoded through the header charset.
        /// </summary>
        public void DecodeMIMEPart(string aInputData)
        {
            msInputData = aInputData;
            msHeaders = "";
            string buffer = "";
            GHeadersList headerslist = new GHeadersList();

            moPartHeaders.Clear();
            if (GCommon.SplitString(aInputData, "\r\n\r\n", ref msHeaders, ref buffer))
            {
                // MIME attach has headers
                headerslist.Clear();
                GCommon.HeadersListFromString(msHeaders, ref headerslist);
                GCommon.DecodeHeadersList(ref headerslist, ref this.moPartHeaders, false);

                if (this.moPartHeaders.ContentTransferEncoding == GCommon.ContentTransferEncodingEnum.Base64)
                {
                    if (buffer.Trim().Length > 0)
                    {
                        // Convert.FromBase64String throws on malformed Base64, and the exception
                        // propagates to the caller.
                        this.moData = System.Convert.FromBase64String(buffer);
                    }
                    else
                    {
                        this.moData = null;
                    }
                }
                else if (this.moPartHeaders.ContentTransferEncoding == GCommon.ContentTransferEncodingEnum.QPrintable)
                {
                    if (buffer.Trim().Length > 0)
                    {
                        if (buffer.EndsWith("\r\n\r\n"))
                        {
                            buffer = buffer.Remove(buffer.Length - 2);
                        }
                        else if (buffer.EndsWith("\n\n"))
                        {
                            buffer = buffer.Remove(buffer.Length - 1);
                        }
                        this.moData = GQPrintable.DecodeToBuff(buffer, false);
                    }
                    else
                    {
                        this.moData = null;
                    }
                }
                else
                {
                    // Strips at most one trailing "\n" and then one "\r", so "hello\r\n" and
                    // "hello\n" both become "hello", while "hello\r\n\r\n" keeps one CRLF.
                    if (buffer.Length > 0)
                    {
                        if (buffer[buffer.Length - 1] == '\n')
                        {
                            buffer = buffer.Remove(buffer.Length - 1, 1);
                        }
                        if ((buffer.Length > 0) && (buffer[buffer.Length - 1] == '\r'))
                        {
                            buffer = buffer.Remove(buffer.Length - 1, 1);
                        }
                    }
                    this.DoAddString(buffer);
                }
            }
            else
            {
                // MIME attach without headers
                this.DoAddString(aInputData);
            }
        }

        /// <summary>
        /// Derives the part type from the headers: text content becomes body and an attachment
        /// becomes attach; any other type is left unchanged. IsText checks for an attachment first,
        /// so an attached text file becomes attach.
        /// </summary>
        private void SetPartType()
        {
            if (this.IsText)
            {
                moPartType = GCommon.PartType.body;
            }
            else if (this.IsAttachment)
            {
                moPartType = GCommon.PartType.attach;
            }
            else
            {
                if (this.IsAttachment)
                {
                    moPartType = GCommon.PartType.attach;
                }
            }
        }

        //Generuje obsah části zakódovaný podle Content-Transfer-Encoding.
        public string GenerateMimeContent()
        {
            // Returns an empty string when Data is null. Any failure, such as an unknown charset
            // name, is logged and rethrown.
            try
            {
                string mimecontent = "";
                if (this.Data != null)
                {
                    if (PartHeaders.ContentTransferEncoding == GCommon.ContentTransferEncodingEnum.Base64)
                    {
                        // InsertLineBreaks wraps the Base64 output every 76 characters, as MIME
                        // line length limits expect.
                        mimecontent = System.Convert.ToBase64String(this.Data, Base64FormattingOptions.InsertLineBreaks);
                    }
                    else if (PartHeaders.ContentTransferEncoding == GCommon.ContentTransferEncodingEnum.QPrintable)
                    {
                        // The bytes are first decoded to text with the platform default encoding,
                        // and that text is then quoted-printable encoded.
                        mimecontent = GQPrintable.Encode(System.Text.Encoding.Default.GetString(this.Data), "=");
                    }
                    else
                    {
                        System.Text.Encoding encoding = null;
                        if ((PartHeaders.ContentTypeCharset != null) && (PartHeaders.ContentTypeCharset.Trim().Length > 0))
                        {
                            // Unlike StringData, an unknown charset here throws instead of falling
                            // back through GetEncoding.
                            encoding = System.Text.Encoding.GetEncoding(PartHeaders.ContentTypeCharset);
                        }
                        else
                        {
                            encoding = System.Text.Encoding.Default;
                        }
                        mimecontent = encoding.GetString(this.Data);
                    }
                }//if (this.Data != null)
                return mimecontent;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "GenerateMimeContent()");
                throw;
            }
        }

        /// <summary>
        /// Concatenates the four header strings in a fixed order: content type, transfer encoding,
        /// disposition and content ID.
        /// </summary>
        public string GenerateMimeHeaders()
        {
            string mimeheaders = "";
            mimeheaders = mimeheaders + this.PartHeaders.GenerateContentTypeString(false);
            mimeheaders = mimeheaders + this.PartHeaders.GenerateContentEncodingString();
            mimeheaders = mimeheaders + this.PartHeaders.GenerateContentDispositionString();
            mimeheaders = mimeheaders + this.PartHeaders.GenerateContentIDString();
            return mimeheaders;
        }

        //Vrací název přílohy, v případě že jméno je prázdné, je přebráno jméno z hlaviček a když neexistuje, je dán název z parametru.
        public string GetAttacheFileName(bool MandatoryExtension, string DefaultName)
        {
            string resultfilename = "";

            if (this.IsAttachmentNoSign)
            {
                resultfilename = PartName;
                if ((resultfilename == null) || (resultfilename.Trim().Length == 0))
                {
                    resultfilename = PartHeaders.ContentDispositionAttachName;
                }
                else
                {
                    // If the name has no extension, it is replaced by the disposition name, which
                    // may be empty and then falls through to DefaultName below.
                    if (MandatoryExtension)
                    {
                        System.IO.FileInfo fileinfo = new FileInfo(resultfilename);
                        if ((fileinfo.Extension == null) || (fileinfo.Extension.Trim().Length == 0))
                        {
                            resultfilename = PartHeaders.ContentDispositionAttachName;
                        }
                    }//if(Mandatory)
                }

                if ((resultfilename == null) || (resultfilename.Trim().Length == 0))
                {
                    resultfilename = DefaultName;
                }
                else // Existuje jméno, zkusit zkontrolovat koncovku.
                {
                    if (MandatoryExtension)
                    {
                        System.IO.FileInfo fileinfo = new FileInfo(resultfilename);
                        if ((fileinfo.Extension == null) || (fileinfo.Extension.Trim().Length == 0))
                        {
                            string fileext = GCommon.GetMimeExtensionFromRegistry(moPartHeaders.ContentString, "");
                            if ((fileext != null) && (fileext.Trim().Length > 0))
                            {
                                resultfilename = resultfilename + "." + fileext;
                            }
                            else
                            {
                                resultfilename = DefaultName;
                            }
                        }//if(Mandatory)
                    }
                }
            }
            else
            {
                resultfilename = DefaultName;
            }
            return resultfilename;
        }

        public GPartHeaders PartHeaders
        {
            get
            {
                return moPartHeaders;
            }
        }

        /// <summary>
        /// Returns moData as it is. For a part set up by DefineFile it stays null until
        /// LoadDefinedFile or SaveToFile loads the file, and for an EMapi part it stays null.
        /// </summary>
        public byte[] Data
        {
            get
            {
                return moData;
            }
        }

        public string SourceString
        {
            get
            {
                return this.msSourceString;
            }
        }

        /// <summary>
        /// Decodes the payload with the header charset through the GetEncoding fallback chain.
        /// Without a charset it uses the platform default encoding, and null data gives an empty
        /// string.
        /// </summary>
        public string StringData
        {
            get
            {
                if (this.moData == null)
                {
                    return string.Empty;
                }

                if ((this.moPartHeaders.ContentTypeCharset != null) && (this.moPartHeaders.ContentTypeCharset.Trim().Length > 0))
                {
                    System.Text.Encoding encoding = this.GetEncoding(moPartHeaders.ContentTypeCharset);
                    return encoding.GetString(this.moData);
                }

                return System.Text.Encoding.Default.GetString(this.moData, 0, this.moData.Length);
            }
        }

        public GCommon.PartType PartType
        {
            get
            {
                return moPartType;
            }
            set
            {
                moPartType = value;
            }
        }

        public int ParentPart
        {
            get
            {
                return mnParentPart;
            }
            set
            {
                this.mnParentPart = value;
            }
        }

        public bool IsMultiPart
        {
            get
            {
                return GCommon.StrBeginIs("multipart/", this.moPartHeaders.ContentString);
            }
        }

        /// <summary>
        /// An attachment disposition or a multipart type takes priority, so an attached text file
        /// or a multipart container is not treated as text.
        /// </summary>
        public bool IsText
        {
            get
            {
                if (this.IsAttachment)
                {
                    return false;
                }

                if (IsMultiPart)
                {
                    return false;
                }

                return GCommon.StrBeginIs("text/", this.moPartHeaders.ContentString);
            }
        }

        public bool IsAttachment
        {
            get
            {
                if (this.mbEMapiRelation)
                {
                    return true;
                }
                return (this.moPartHeaders.ContentDisposition == GCommon.ContentDispositionEnum.attachment);
            }
        }

        /// <summary>
        /// Signature parts are excluded, so GetAttacheFileName gives them DefaultName.
        /// </summary>
        public bool IsAttachmentNoSign
        {
            get
            {
                return this.IsAttachment && !(this.PartType == GCommon.PartType.signature);
            }
        }

        public bool IsInline
        {
            get
            {
                return (moPartHeaders.ContentDisposition == GCommon.ContentDispositionEnum.inline);
            }
        }

        public string Headers
        {
            get
            {
                return msHeaders;
            }
        }

        public bool DelayLoad
        {
            get
            {
                return mbDelayLoad;
            }
        }

        public bool EMapiRelation
        {
            get
            {
                return mbEMapiRelation;
            }
        }

        public GCommon.GSaveEMapiAttach SaveEMapiAttachDelegate
        {
            get
            {
                return moSaveEMapiAttach;
            }
            set
            {
                moSaveEMapiAttach = value;
            }
        }

        public int MapiMessageIndex
        {
            get
            {
                return moMapiMessageIndex;
            }
        }

        public int MapiAttachIndex
        {
            get
            {
                return moMapiAttachIndex;
            }
        }

        public string SourceFileName
        {
            get
            {
                return msSourceFileName;
            }
        }

        /// <summary>
        /// Uses the explicit name if it is not blank, then the Content-Type name, then the
        /// disposition attachment name, which may itself be empty or null.
        /// </summary>
        public string PartName
        {
            get
            {
                string result = "";
                if ((msPartName == null) || (msPartName.Trim().Length == 0))
                {
                    if ((this.moPartHeaders.ContentTypeName == null) || (this.moPartHeaders.ContentTypeName.Trim().Length == 0))
                    {
                        result = this.moPartHeaders.ContentDispositionAttachName;
                    }
                    else
                    {
                        result = this.moPartHeaders.ContentTypeName;
                    }
                }
                else
                {
                    result = msPartName;
                }
                return result;
            }
        }

        public string OriginalPartData
        {
            get
            {
                return this.msInputData;
            }
        }

        /// <summary>
        /// Unlike Data.Length, this gives the size of a delayed file without loading it; see
        /// GetPartLength.
        /// </summary>
        public int PartDataLength
        {
            get
            {
                return GetPartLength();
            }
        }

        public GPart[] SubParts
        {
            get
            {
                return moSubParts;
            }
        }

        /// <summary>
        /// Changing this affects later encoding fallbacks and later PrepareHeaders calls only;
        /// bytes already stored are not re-encoded.
        /// </summary>
        public string SourceEncoding
        {
            get
            {
                return this.msSourceEncoding;
            }
            set
            {
                this.msSourceEncoding = value;
            }
        }

        /// <summary>
        /// Set only by the byte-array DecodeMIMEPart.
        /// </summary>
        public byte[] SourceData
        {
            get
            {
                return this.moSourceData;
            }
        }




    }
}
